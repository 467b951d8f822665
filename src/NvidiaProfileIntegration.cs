/*
 * Keeps the game's GPU driver application profile either optimized or restored to its original
 * values, following an enabled flag, and keeps restore journals in AppSettings. Apply sends
 * enabled calls to ApplyEnabled and disabled calls to RestoreDisabled, and HasDesiredStateDrift
 * tells whether Apply would find work to do. A snapshot of the original profile, plus a
 * legacy-format alias, is saved before any change is written, and journals are cleared only once a
 * verified result no longer needs a restore. Every settings change is undone in memory when Save
 * returns false. Failures surface as exceptions, and LastSummary holds the status text.
 */
namespace PubgLatencyOptimizer;

internal sealed class NvidiaProfileIntegration
{
    private readonly AppSettings _settings;

    /// <summary>
    /// Status text for the last Apply, replaced on every path that returns normally; a thrown
    /// exception leaves the previous text.
    /// </summary>
    public string LastSummary { get; private set; } = "NVIDIA 프로필 유지";

    public NvidiaProfileIntegration(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// When disabled, any stored journal means a restore is pending. When enabled, an unverified
    /// state counts as drift only when the driver API and the application profile both exist, so a
    /// machine without them never reports drift.
    /// </summary>
    public bool HasDesiredStateDrift(bool enabled)
    {
        if (!BuildProfile.ManageNvidiaPubgProfile)
        {
            return false;
        }

        if (!enabled)
        {
            return _settings.NvidiaPubgProfileBackup != null
                || _settings.NvidiaPreferredPStateBackup != null;
        }

        // A legacy-only journal is drift because ApplyEnabled must upgrade it to the full snapshot
        // before it can use it.
        if (_settings.NvidiaPubgProfileBackup == null
            && _settings.NvidiaPreferredPStateBackup != null)
        {
            return true;
        }

        // The backup may be null here, in which case verification runs without a recorded
        // original.
        NvidiaOptimizedProfileOperationResult verification =
            NvidiaProfileOptimizer.VerifyOptimizedProfile(_settings.NvidiaPubgProfileBackup);
        if (verification.Success && verification.Verified)
        {
            return false;
        }

        NvidiaOptimizedProfileProbeResult probe = verification.Verification;
        return probe.NvApiAvailable && probe.ApplicationProfileFound;
    }

    public void Apply(bool enabled)
    {
        if (!BuildProfile.ManageNvidiaPubgProfile)
        {
            LastSummary = "NVIDIA 프로필 관리 제외";
            return;
        }

        if (enabled)
        {
            ApplyEnabled();
            return;
        }

        RestoreDisabled();
    }

    /// <summary>
    /// A stored journal is treated as the original state and reused. Without one, the live profile
    /// is probed, and its snapshot is persisted before the first write. Because of that order, a
    /// failed or interrupted apply still leaves the original on record.
    /// </summary>
    private void ApplyEnabled()
    {
        NvidiaPubgProfileSnapshot? backup = _settings.NvidiaPubgProfileBackup;
        if (backup == null && _settings.NvidiaPreferredPStateBackup != null)
        {
            backup = UpgradeLegacyJournalOrThrow(_settings.NvidiaPreferredPStateBackup);
        }

        if (backup != null)
        {
            NvidiaOptimizedProfileOperationResult existingResult =
                NvidiaProfileOptimizer.VerifyOptimizedProfile(backup);
            // The profile already matches the journal, so nothing is written and the journal is
            // kept for a later restore.
            if (existingResult.Success && existingResult.Verified)
            {
                LastSummary = ManagedSummary(backup, changed: false);
                return;
            }

            NvidiaOptimizedProfileOperationResult result =
                NvidiaProfileOptimizer.ApplyOptimizedProfile(backup);
            if (result.Success && result.Verified)
            {
                // The journals are kept while the optimizer reports that a restore is still
                // required, and RestoreDisabled consumes them later.
                if (!result.RestoreRequired)
                {
                    ClearRestoreJournalsOrThrow();
                }
                LastSummary = ManagedSummary(backup, result.Changed);
                return;
            }

            // The journals are cleared even on failure when no restore is needed, so no stale
            // journal outlives the exception.
            if (!result.RestoreRequired)
            {
                ClearRestoreJournalsOrThrow();
            }
            throw new InvalidOperationException(
                $"NVIDIA PUBG 프로필 묶음 적용을 검증하지 못했습니다: {result.Message}");
        }

        NvidiaOptimizedProfileProbeResult probe =
            NvidiaProfileOptimizer.ProbeOptimizedProfile(null);
        // A missing driver API or a missing application profile is skipped quietly. Any other
        // probe failure throws.
        if (!probe.Success)
        {
            if (!probe.NvApiAvailable)
            {
                LastSummary = "NVIDIA GPU 미사용 - 프로필 건너뜀";
            }
            else if (!probe.ApplicationProfileFound)
            {
                LastSummary = "NVIDIA PUBG 프로필 없음 - 건너뜀";
            }
            else
            {
                throw new InvalidOperationException(
                    $"NVIDIA PUBG 프로필을 읽지 못했습니다: {probe.Message}");
            }

            return;
        }

        // When the optimized values are already present, no journal is written. A later disable
        // then finds no backup and leaves the profile as it is.
        if (probe.DesiredStateApplied)
        {
            LastSummary = probe.ShaderCacheEligible
                ? "기존 NVIDIA PUBG 최고 성능·셰이더 캐시 유지"
                : "기존 NVIDIA PUBG 최고 성능 선호 유지";
            return;
        }

        NvidiaPubgProfileSnapshot? snapshot = probe.Snapshot;
        if (snapshot == null)
        {
            throw new InvalidOperationException(
                "NVIDIA PUBG 프로필 원본 상태가 없습니다.");
        }

        PersistRestoreJournalsOrThrow(snapshot);
        NvidiaOptimizedProfileOperationResult applyResult =
            NvidiaProfileOptimizer.ApplyOptimizedProfile(snapshot);
        if (applyResult.Success && applyResult.Verified)
        {
            if (!applyResult.RestoreRequired)
            {
                ClearRestoreJournalsOrThrow();
            }
            LastSummary = ManagedSummary(snapshot, applyResult.Changed);
            return;
        }

        if (!applyResult.RestoreRequired)
        {
            ClearRestoreJournalsOrThrow();
        }
        throw new InvalidOperationException(
            $"NVIDIA PUBG 프로필 묶음 적용을 검증하지 못했습니다: {applyResult.Message}");
    }

    /// <summary>
    /// If Save fails, only the new snapshot field is reset. The legacy journal stays, so the
    /// original value is not lost and the upgrade can be retried.
    /// </summary>
    private NvidiaPubgProfileSnapshot UpgradeLegacyJournalOrThrow(
        NvidiaPreferredPStateSnapshot legacy)
    {
        if (!NvidiaProfileOptimizer.TryUpgradeLegacySnapshot(
                legacy,
                out NvidiaPubgProfileSnapshot? snapshot,
                out NvidiaOptimizedProfileProbeResult result)
            || snapshot == null)
        {
            throw new InvalidOperationException(
                $"구버전 NVIDIA 복원 저널을 안전하게 확장하지 못했습니다: {result.Message}");
        }

        _settings.NvidiaPubgProfileBackup = snapshot;
        if (_settings.Save())
        {
            return snapshot;
        }

        _settings.NvidiaPubgProfileBackup = null;
        throw new IOException(
            "NVIDIA 프로필 묶음 복원 정보를 저장하지 못해 적용을 중단했습니다.");
    }

    /// <summary>
    /// Both formats are written together, so a reader of either field finds the original. If Save
    /// fails, both are reset and nothing is applied.
    /// </summary>
    private void PersistRestoreJournalsOrThrow(NvidiaPubgProfileSnapshot snapshot)
    {
        NvidiaPreferredPStateSnapshot legacyAlias = CreateLegacyAlias(snapshot);
        _settings.NvidiaPubgProfileBackup = snapshot;
        _settings.NvidiaPreferredPStateBackup = legacyAlias;

        if (_settings.Save())
        {
            return;
        }

        _settings.NvidiaPubgProfileBackup = null;
        _settings.NvidiaPreferredPStateBackup = null;
        throw new IOException(
            "NVIDIA 프로필 묶음 원복 정보를 저장하지 못해 적용을 중단했습니다.");
    }

    /// <summary>
    /// The full snapshot takes priority over the legacy single-setting journal. When neither
    /// exists, the profile was never changed here and is left untouched. Journals are cleared only
    /// after a verified restore.
    /// </summary>
    private void RestoreDisabled()
    {
        NvidiaPubgProfileSnapshot? managed =
            _settings.NvidiaPubgProfileBackup;
        if (managed != null)
        {
            NvidiaOptimizedProfileOperationResult result =
                NvidiaProfileOptimizer.RestoreOptimizedProfile(managed);
            if (!result.Success || !result.Verified)
            {
                throw new InvalidOperationException(
                    $"NVIDIA PUBG 프로필 묶음 원복을 검증하지 못했습니다: {result.Message}");
            }

            ClearRestoreJournalsOrThrow();
            LastSummary = result.Changed
                ? "NVIDIA PUBG 프로필 원본 복구"
                : "NVIDIA PUBG 프로필 원본 확인";
            return;
        }

        NvidiaPreferredPStateSnapshot? legacyBackup =
            _settings.NvidiaPreferredPStateBackup;
        if (legacyBackup == null)
        {
            LastSummary = "NVIDIA 프로필 사용자 설정 유지";
            return;
        }

        NvidiaProfileOperationResult legacyResult =
            NvidiaProfileOptimizer.Restore(legacyBackup);
        if (!legacyResult.Success || !legacyResult.Verified)
        {
            throw new InvalidOperationException(
                $"NVIDIA PUBG 최고 성능 선호 원복을 검증하지 못했습니다: {legacyResult.Message}");
        }

        ClearRestoreJournalsOrThrow();
        LastSummary = legacyResult.Changed
            ? "NVIDIA PUBG 프로필 원본 복구"
            : "NVIDIA PUBG 프로필 원본 확인";
    }

    /// <summary>
    /// Both journals are nulled before one Save call. If Save fails, the old values are put back so
    /// that the in-memory settings still hold a restorable journal.
    /// </summary>
    private void ClearRestoreJournalsOrThrow()
    {
        NvidiaPubgProfileSnapshot? managedBackup =
            _settings.NvidiaPubgProfileBackup;
        NvidiaPreferredPStateSnapshot? legacyBackup =
            _settings.NvidiaPreferredPStateBackup;
        _settings.NvidiaPubgProfileBackup = null;
        _settings.NvidiaPreferredPStateBackup = null;

        if (_settings.Save())
        {
            return;
        }

        _settings.NvidiaPubgProfileBackup = managedBackup;
        _settings.NvidiaPreferredPStateBackup = legacyBackup;
        throw new IOException(
            "NVIDIA 프로필 원복 저널을 정리하지 못했습니다.");
    }

    /// <summary>
    /// Single throws unless the snapshot holds exactly one preferred power-state entry, so any
    /// snapshot passed here must contain it.
    /// </summary>
    private static NvidiaPreferredPStateSnapshot CreateLegacyAlias(
        NvidiaPubgProfileSnapshot snapshot)
    {
        NvidiaDrsSettingSnapshot powerSetting = snapshot.Settings.Single(
            static setting => setting.SettingId == NvidiaProfileOptimizer.PreferredPStateId);

        return new NvidiaPreferredPStateSnapshot(
            NvidiaProfileOptimizer.LegacySchemaVersion,
            snapshot.ApplicationName,
            snapshot.ProfileName,
            powerSetting.EffectiveValue,
            powerSetting.Location,
            powerSetting.IsCurrentPredefined);
    }

    /// <summary>
    /// Picks one of four texts from two flags. For example, a snapshot that includes the shader
    /// disk cache setting with changed false gives the shader-cache "kept" variant.
    /// </summary>
    private static string ManagedSummary(
        NvidiaPubgProfileSnapshot snapshot,
        bool changed)
    {
        bool managesShaderCache = snapshot.Settings.Any(static setting =>
            setting.SettingId == NvidiaProfileOptimizer.ShaderDiskCacheId);
        if (!managesShaderCache)
        {
            return changed
                ? "NVIDIA PUBG 최고 성능 선호 적용"
                : "NVIDIA PUBG 최고 성능 선호 유지";
        }

        return changed
            ? "NVIDIA PUBG 최고 성능·셰이더 캐시 적용"
            : "NVIDIA PUBG 최고 성능·셰이더 캐시 유지";
    }
}
