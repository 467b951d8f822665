using Microsoft.Win32;
using PubgLatencyOptimizer.Hardware;

namespace PubgLatencyOptimizer;

internal sealed class InputLagOptimizer
{
    internal sealed class LegacyMemoryDpeMigrationResult
    {
        public bool DisablePagingExecutiveChanged { get; init; }
    }

    private const string Category = "Input";
    // Older builds kept vendor-specific runtime affinity originals in this category.
    private const string LegacyBoosterCategory = "Booster";
    private const string ProcessorSubgroup = "SUB_PROCESSOR";
    private const string MaximumProcessorState = "PROCTHROTTLEMAX";
    internal const int MaximumProcessorStateTarget = 100;
    private const string MemoryManagementKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    private const string DisablePagingExecutive = "DisablePagingExecutive";

    /// <summary>
    /// The values the verifier checks under category "Input": Game DVR and capture off, Game Mode
    /// on, widgets off, and the accessibility hotkeys that pop up over the game off.
    /// </summary>
    private static readonly (string Hive, string KeyPath, string Name, RegistryValueKind Kind, object Value)[] InputValues =
    [
        ("CurrentUser", @"System\GameConfigStore", "GameDVR_Enabled", RegistryValueKind.DWord, 0),
        ("CurrentUser", @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", RegistryValueKind.DWord, 0),
        ("LocalMachine", @"SOFTWARE\Policies\Microsoft\Windows\GameDVR", "AllowGameDVR", RegistryValueKind.DWord, 0),
        ("CurrentUser", @"Software\Microsoft\GameBar", "AllowAutoGameMode", RegistryValueKind.DWord, 1),
        ("CurrentUser", @"Software\Microsoft\GameBar", "AutoGameModeEnabled", RegistryValueKind.DWord, 1),
        ("LocalMachine", @"SOFTWARE\Policies\Microsoft\Dsh", "AllowNewsAndInterests", RegistryValueKind.DWord, 0),
        ("CurrentUser", @"Control Panel\Accessibility\StickyKeys", "Flags", RegistryValueKind.String, "506"),
        ("CurrentUser", @"Control Panel\Accessibility\ToggleKeys", "Flags", RegistryValueKind.String, "58"),
        ("CurrentUser", @"Control Panel\Accessibility\Keyboard Response", "Flags", RegistryValueKind.String, "122")
    ];

    private readonly AppSettings _settings;

    public InputLagOptimizer(AppSettings settings)
    {
        _settings = settings;
    }

    public bool DisablePagingExecutiveChangedThisRun { get; private set; }

    /// <summary>
    /// Blank means no scheme was recorded. An unreadable active scheme counts as changed, so the
    /// full apply runs and reports the read failure.
    /// </summary>
    public static bool HasActivePowerSchemeChanged(string savedSchemeGuid)
    {
        if (string.IsNullOrWhiteSpace(savedSchemeGuid))
        {
            return false;
        }

        var active = SystemTweakHelpers.GetActivePowerSchemeGuid();
        return active == null || !active.Equals(savedSchemeGuid, StringComparison.OrdinalIgnoreCase);
    }

    public static bool HasLegacyDpeJournalRestorePending(AppSettings settings)
    {
        return !string.IsNullOrWhiteSpace(settings.LegacyDpeRebootBootMarker);
    }

    public static bool HasLegacyMemoryDpeMigrationPending(AppSettings settings)
    {
        return settings.RegistryBackups.Any(backup =>
            backup.Category.Equals(Category, StringComparison.OrdinalIgnoreCase) &&
            backup.Name.Equals(DisablePagingExecutive, StringComparison.OrdinalIgnoreCase));
    }

    public static bool HasLegacyRuntimeVendorAffinityPending(AppSettings settings)
    {
        return settings.RegistryBackups.Any(backup =>
            backup.Category.Equals(LegacyBoosterCategory, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Power backups of settings other than the CPU maximum were made by older builds and are
    /// restored on the next apply.
    /// </summary>
    public static bool HasRetiredPowerRestorePending(AppSettings settings)
    {
        return settings.PowerBackups.Any(backup => !IsMaximumProcessorState(backup));
    }

    /// <summary>
    /// True while any input value is off its target (Windows or the user changed it), so the
    /// start must apply again before the game instead of a light start.
    /// </summary>
    public static bool ShouldPrepareBeforeGame()
    {
        try
        {
            return InputValues.Any(value =>
                !SystemTweakHelpers.RegistryValueMatches(value.Hive, value.KeyPath, value.Name, value.Kind, value.Value));
        }
        catch (Exception ex)
        {
            SystemTweakHelpers.LogApplicationFailure("입력 설정 확인 실패", ex);
            return true;
        }
    }

    /// <summary>
    /// The restored policy counts as the Windows default when DisablePagingExecutive is absent or 0.
    /// </summary>
    public static bool VerifyLegacyMemoryDpeMigration(out string detail)
    {
        try
        {
            using var key = SystemTweakHelpers.OpenHive("LocalMachine", MemoryManagementKey, false);
            var value = key?.GetValue(DisablePagingExecutive);
            detail = value == null || value is int and 0 ? "" : $"{DisablePagingExecutive}={value} 남아 있음";
            return detail == "";
        }
        catch (Exception ex)
        {
            detail = "메모리 정책 읽기 실패: " + ex.Message;
            return false;
        }
    }

    public void Apply(bool enabled, Func<bool>? shouldAbort)
    {
        if (AdvancedOptimizer.AbortRequested(shouldAbort))
        {
            return;
        }
        if (!enabled)
        {
            Restore(shouldAbort);
            return;
        }

        SystemTweakHelpers.RestoreRegistryValues(_settings, LegacyBoosterCategory);
        foreach (var value in InputValues)
        {
            if (AdvancedOptimizer.AbortRequested(shouldAbort))
            {
                return;
            }
            SystemTweakHelpers.SetRegistryValueWithBackup(
                _settings, Category, value.Hive, value.KeyPath, value.Name, value.Kind, value.Value);
        }

        foreach (var retired in _settings.PowerBackups.Where(backup => !IsMaximumProcessorState(backup)).ToArray())
        {
            if (AdvancedOptimizer.AbortRequested(shouldAbort))
            {
                return;
            }
            RestorePowerSetting(retired, onlyWhileApplied: false);
        }
        if (AdvancedOptimizer.AbortRequested(shouldAbort))
        {
            return;
        }

        ApplyMaximumProcessorState();
        _settings.InputLagCapabilityFingerprint = PubgCapabilityService.Fingerprint;
        _settings.Save();
    }

    /// <summary>
    /// true while the restored DisablePagingExecutive still waits for the reboot that makes it
    /// take effect; after that reboot the journal marker is cleared.
    /// </summary>
    public bool ReconcileLegacyDpeRebootJournal()
    {
        if (!HasLegacyDpeJournalRestorePending(_settings))
        {
            return false;
        }
        if (_settings.LegacyDpeRebootBootMarker == OptimizationEffectValidation.GetBootMarker())
        {
            return true;
        }

        _settings.LegacyDpeRebootBootMarker = "";
        _settings.Save();
        return false;
    }

    public void ResetLegacyMemoryDpeTransientState()
    {
        DisablePagingExecutiveChangedThisRun = false;
        _settings.LegacyMemoryDpeMigrationChangedThisRun = false;
    }

    /// <summary>
    /// Restores the DisablePagingExecutive original an older build forced. A change needs a
    /// reboot, so the current boot is written to the journal.
    /// </summary>
    public LegacyMemoryDpeMigrationResult RunLegacyMemoryDpeMigration(Func<bool>? shouldAbort)
    {
        if (AdvancedOptimizer.AbortRequested(shouldAbort) || !HasLegacyMemoryDpeMigrationPending(_settings))
        {
            return new LegacyMemoryDpeMigrationResult();
        }

        var before = ReadDisablePagingExecutive();
        SystemTweakHelpers.RestoreRegistryValuesByName(_settings, Category, DisablePagingExecutive);
        var changed = !Equals(before, ReadDisablePagingExecutive());
        if (changed)
        {
            DisablePagingExecutiveChangedThisRun = true;
            _settings.LegacyMemoryDpeMigrationChangedThisRun = true;
            _settings.LegacyDpeRebootBootMarker = OptimizationEffectValidation.GetBootMarker();
            _settings.Save();
        }
        return new LegacyMemoryDpeMigrationResult { DisablePagingExecutiveChanged = changed };
    }

    private void Restore(Func<bool>? shouldAbort)
    {
        SystemTweakHelpers.RestoreRegistryValues(_settings, Category);
        SystemTweakHelpers.RestoreRegistryValues(_settings, LegacyBoosterCategory);
        foreach (var backup in _settings.PowerBackups.ToArray())
        {
            if (AdvancedOptimizer.AbortRequested(shouldAbort))
            {
                return;
            }
            RestorePowerSetting(backup, onlyWhileApplied: IsMaximumProcessorState(backup));
        }
        if (AdvancedOptimizer.AbortRequested(shouldAbort))
        {
            return;
        }

        _settings.PowerSchemeGuid = "";
        _settings.InputLagCapabilityFingerprint = PubgCapabilityService.Fingerprint;
        _settings.Save();
    }

    /// <summary>
    /// Sets the active scheme's AC CPU maximum to 100%. The first change records the scheme and
    /// its original value, saved before the write; a value already at 100 gets no record.
    /// </summary>
    private void ApplyMaximumProcessorState()
    {
        var (scheme, acValue) = SystemTweakHelpers.QueryPowerSetting("SCHEME_CURRENT", ProcessorSubgroup, MaximumProcessorState);
        if (scheme == null || acValue == null)
        {
            throw new InvalidOperationException("활성 전원 계획의 CPU 최대 성능 값을 읽지 못했습니다.");
        }

        var recorded = _settings.PowerBackups.Any(backup =>
            IsMaximumProcessorState(backup) && ResolveScheme(backup).Equals(scheme, StringComparison.OrdinalIgnoreCase));
        _settings.PowerSchemeGuid = scheme;
        if (acValue == MaximumProcessorStateTarget)
        {
            return;
        }

        if (!recorded)
        {
            _settings.PowerBackups.Add(new PowerSettingBackupSetting
            {
                Scheme = scheme,
                Subgroup = ProcessorSubgroup,
                Setting = MaximumProcessorState,
                AcValue = acValue.Value
            });
        }
        if (!_settings.Save())
        {
            throw new IOException("전원 설정 원본을 저장하지 못해 변경하지 않았습니다.");
        }
        if (!SystemTweakHelpers.SetPowerAcValue(scheme, ProcessorSubgroup, MaximumProcessorState, MaximumProcessorStateTarget))
        {
            throw new InvalidOperationException("CPU 최대 성능을 100%로 설정하지 못했습니다.");
        }
    }

    /// <summary>
    /// The CPU maximum goes back only while it is still the app's 100%; a value changed since then
    /// is kept. Either way the record is dropped.
    /// </summary>
    private void RestorePowerSetting(PowerSettingBackupSetting backup, bool onlyWhileApplied)
    {
        var scheme = ResolveScheme(backup);
        var restore = true;
        if (onlyWhileApplied)
        {
            var current = SystemTweakHelpers.QueryPowerSetting(scheme, backup.Subgroup, backup.Setting).AcValue
                ?? throw new InvalidOperationException("전원 설정 현재값을 읽지 못해 원본을 복원하지 않았습니다.");
            restore = current == MaximumProcessorStateTarget;
        }
        if (restore && !SystemTweakHelpers.SetPowerAcValue(scheme, backup.Subgroup, backup.Setting, backup.AcValue))
        {
            throw new InvalidOperationException("전원 설정 원본을 복원하지 못했습니다.");
        }

        _settings.PowerBackups.Remove(backup);
        _settings.Save();
    }

    /// <summary>
    /// A record stored as SCHEME_CURRENT belongs to the scheme saved at apply time, when known.
    /// </summary>
    private string ResolveScheme(PowerSettingBackupSetting backup)
    {
        return backup.Scheme.Equals("SCHEME_CURRENT", StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(_settings.PowerSchemeGuid)
            ? _settings.PowerSchemeGuid
            : backup.Scheme;
    }

    private static bool IsMaximumProcessorState(PowerSettingBackupSetting backup)
    {
        return backup.Subgroup.Equals(ProcessorSubgroup, StringComparison.OrdinalIgnoreCase) &&
               backup.Setting.Equals(MaximumProcessorState, StringComparison.OrdinalIgnoreCase);
    }

    private static object? ReadDisablePagingExecutive()
    {
        using var key = SystemTweakHelpers.OpenHive("LocalMachine", MemoryManagementKey, false);
        return key?.GetValue(DisablePagingExecutive);
    }
}
