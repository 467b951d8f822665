/*
 * Turns saved settings into a snapshot of what a recovery pass would still have to undo. Capture
 * checks backups and flags in five groups: Windows, wired network, NVIDIA, in-game app cleanup and
 * old-version startup cleanup. Each group that is present adds a label, and the labels are joined
 * into one summary string. The snapshot stores that summary with the game-running flag, the
 * pending adapter restart flag and the restore record count.
 */
namespace PubgLatencyOptimizer;

internal readonly record struct RecoveryOperationResult(RecoveryOutcomeKind Kind, string Message);

internal sealed record RecoveryModeSnapshot(
    bool HasRecoveryWork,
    bool GameRunning,
    bool RestartPending,
    int RestoreRecordCount,
    string TargetSummary)
{
    /// <summary>
    /// Needs non-null settings. A backup list counts only when it is non-null and non-empty, and a
    /// string marker counts only when it is not blank.
    /// </summary>
    internal static RecoveryModeSnapshot Capture(AppSettings settings, bool gameRunning, bool legacyStartupCleanupPending = false)
    {
        ArgumentNullException.ThrowIfNull(settings);

        int restoreRecordCount = settings.CountRestoreRecords();
        bool windowsTargetsPresent = settings.PingOptimizeEnabled
            || settings.InputLagOptimizeEnabled
            || settings.AdvancedOptimizeEnabled
            || settings.VbsDisableEnabled
            || (settings.RegistryBackups?.Count ?? 0) > 0
            || (settings.PowerBackups?.Count ?? 0) > 0
            || (settings.BcdBackups?.Count ?? 0) > 0
            || settings.MemoryCompressionWasOn.HasValue
            || !string.IsNullOrWhiteSpace(settings.PowerSchemeGuid);
        bool networkTargetsPresent = (settings.AdapterBackups?.Count ?? 0) > 0
            || (settings.AdapterPowerBackups?.Count ?? 0) > 0
            || (settings.OffloadBackups?.Count ?? 0) > 0
            || !string.IsNullOrWhiteSpace(settings.NetworkDriverFingerprint)
            || settings.NetworkAdapterRestartPending
            || !string.IsNullOrWhiteSpace(settings.NetworkAdapterRestartBootMarker);
        bool nvidiaTargetsPresent = settings.NvidiaPubgProfileBackup is not null
            || settings.NvidiaPreferredPStateBackup is not null;
        bool runtimeTargetsPresent = settings.RuntimeBoosterEnabled;
        bool managedStatePresent = settings.HasManagedSystemSettings
            || settings.ApplyInProgress
            || !string.IsNullOrWhiteSpace(settings.AppliedVersion)
            || settings.PendingBenchmarkOriginalState.HasValue;

        List<string> targetLabels = new(5);
        if (windowsTargetsPresent)
        {
            targetLabels.Add("Windows 설정");
        }

        if (networkTargetsPresent)
        {
            targetLabels.Add("유선 랜 설정");
        }

        if (nvidiaTargetsPresent)
        {
            targetLabels.Add("NVIDIA PUBG 프로필");
        }

        if (runtimeTargetsPresent)
        {
            targetLabels.Add("게임 중 앱 정리 상태");
        }

        if (legacyStartupCleanupPending)
        {
            targetLabels.Add("구버전 자동 시작 정리");
        }

        // The interrupted-apply label is only a fallback. It is added when managed state exists
        // but no group matched, so it never appears beside other labels.
        if (managedStatePresent && targetLabels.Count == 0)
        {
            targetLabels.Add("중단된 적용 상태");
        }

        // Restore records alone count as work. For example, no labels and 2 records still gives
        // true, but the summary is then empty because joining no labels yields an empty string.
        bool hasRecoveryWork = targetLabels.Count > 0 || restoreRecordCount > 0;
        string targetSummary = hasRecoveryWork
            ? string.Join(
                " · ",
                targetLabels.Distinct(StringComparer.Ordinal))
            : "현재 복구할 시스템 변경이 없습니다.";
        return new RecoveryModeSnapshot(
            hasRecoveryWork,
            gameRunning,
            settings.NetworkAdapterRestartPending,
            restoreRecordCount,
            targetSummary);
    }
}
