/*
 * Reverses hardware-level tweaks left by earlier settings: Advanced-category registry backups, MSI
 * values, the memory compression state and retired boot configuration (BCD) entries. Apply with
 * enabled false hands off to Restore, and both stop at once when the build profile excludes
 * advanced tweaks. Every stage checks the optional abort callback, and an abort returns early
 * without updating LastSummary or _applied. Runs that finish persist settings with _settings.Save.
 */
namespace PubgLatencyOptimizer;

internal sealed class AdvancedOptimizer
{
    /// <summary>
    /// BCD element names cleared on every apply and restore; RemoveRetiredBootOverrides counts only
    /// those actually found set.
    /// </summary>
    private static readonly string[] RetiredBootOverrideNames =
    [
        "disabledynamictick",
        "tscsyncpolicy",
        "useplatformclock",
        "useplatformtick",
        "numproc"
    ];

    private readonly AppSettings _settings;
    /// <summary>
    /// Set true only when Apply removed at least one BCD value; Restore sets it back to false.
    /// </summary>
    private bool _applied;

    public string LastSummary { get; private set; } = "고급 끔";

    public AdvancedOptimizer(AppSettings settings)
    {
        _settings = settings;
    }

    public void Apply(bool enabled, Func<bool>? shouldAbort = null)
    {
        if (AbortRequested(shouldAbort))
        {
            return;
        }

        if (!BuildProfile.ApplyAdvancedHardwareTweaks)
        {
            LastSummary = "공용판: MSI/BCD 고급값 제외";
            return;
        }
        if (!enabled)
        {
            Restore(shouldAbort);
            return;
        }

        // Runs before the MSI, memory and BCD steps, and only for the two named Advanced entries.
        SystemTweakHelpers.RestoreRegistryValuesByName(
            _settings,
            "Advanced",
            "DevicePolicy",
            "AssignmentSetOverride");
        if (AbortRequested(shouldAbort))
        {
            return;
        }

        RestoreRetiredMsiOverrides(shouldAbort);
        if (AbortRequested(shouldAbort))
        {
            return;
        }

        RestoreRetiredMemoryCompressionOverride(shouldAbort);
        if (AbortRequested(shouldAbort))
        {
            return;
        }

        var removed = RemoveRetiredBootOverrides(shouldAbort);
        if (AbortRequested(shouldAbort))
        {
            return;
        }
        // If two of the five names were set, removed is 2 and the summary reports two entries
        // removed and a reboot needed; if none were set, the no-limits message is shown.
        _applied = removed > 0;
        LastSummary = _applied
            ? $"고급 정리: 잘못된 BCD {removed}개 제거 (재부팅 필요)"
            : "고급 정리: CPU 코어·타이머 제한 없음";
        _settings.Save();
    }

    /// <summary>
    /// A null callback never aborts. A callback that throws counts as an abort, so a faulty
    /// cancellation check stops the work instead of raising an error.
    /// </summary>
    internal static bool AbortRequested(Func<bool>? shouldAbort)
    {
        if (shouldAbort == null)
        {
            return false;
        }

        try
        {
            return shouldAbort();
        }
        catch
        {
            return true;
        }
    }

    private void RestoreRetiredMemoryCompressionOverride(Func<bool>? shouldAbort)
    {
        if (AbortRequested(shouldAbort))
        {
            return;
        }

        // Compression is re-enabled only if it was recorded as originally on. A failure throws
        // before the flag is cleared, so a later run tries again.
        if (_settings.MemoryCompressionWasOn == true
            && !SystemTweakHelpers.RunPowerShell("Enable-MMAgent -MemoryCompression"))
        {
            throw new InvalidOperationException("구버전 메모리 압축 강제 OFF를 원복하지 못했습니다.");
        }

        // The flag is cleared whether it was true or false, so this step acts once. Settings are
        // saved only when a value was present.
        if (_settings.MemoryCompressionWasOn.HasValue)
        {
            _settings.MemoryCompressionWasOn = null;
            _settings.Save();
        }
    }

    private void RestoreRetiredMsiOverrides(Func<bool>? shouldAbort)
    {
        // ToArray gives the loop a fixed copy, because entries are restored or forgotten while it
        // runs.
        foreach (var setting in _settings.RegistryBackups
                     .Where(backup =>
                         backup.Category.Equals("Advanced", StringComparison.OrdinalIgnoreCase)
                         && backup.Name.Equals("MSISupported", StringComparison.OrdinalIgnoreCase))
                     .ToArray())
        {
            if (AbortRequested(shouldAbort))
            {
                return;
            }
            try
            {
                using var key = SystemTweakHelpers.OpenHive(setting.Hive, setting.KeyPath, false);
                // A live value still at 1 is put back from the backup. Otherwise the backup is
                // dropped without writing. Any exception is logged and rethrown.
                if (key?.GetValue("MSISupported") is int existing && existing == 1)
                {
                    if (!SystemTweakHelpers.RestoreRegistryValue(
                            _settings,
                            "Advanced",
                            setting.Hive,
                            setting.KeyPath,
                            setting.Name))
                    {
                        throw new InvalidOperationException("구버전 MSI 강제값을 원복하지 못했습니다.");
                    }
                }
                else
                {
                    SystemTweakHelpers.ForgetRegistryValue(
                        _settings,
                        "Advanced",
                        setting.Hive,
                        setting.KeyPath,
                        setting.Name);
                }
            }
            catch (Exception ex)
            {
                SystemTweakHelpers.LogApplicationFailure("구버전 MSI 강제값 원복 실패", ex);
                throw;
            }
        }
    }

    private int RemoveRetiredBootOverrides(Func<bool>? shouldAbort)
    {
        var removed = 0;

        // An abort between names returns the count so far, for example 1 if only the first name
        // was deleted.
        foreach (var name in RetiredBootOverrideNames)
        {
            if (AbortRequested(shouldAbort))
            {
                return removed;
            }
            if (SystemTweakHelpers.DeleteRetiredBcdValueIfSet(name, shouldAbort))
            {
                removed++;
            }
        }

        if (AbortRequested(shouldAbort))
        {
            return removed;
        }

        // Stored BCD backups are forgotten only after every name was handled; an abort skips this
        // step.
        SystemTweakHelpers.ForgetBcdValues(_settings, RetiredBootOverrideNames);

        return removed;
    }

    public void Restore(Func<bool>? shouldAbort = null)
    {
        if (AbortRequested(shouldAbort))
        {
            return;
        }
        if (!BuildProfile.ApplyAdvancedHardwareTweaks)
        {
            LastSummary = "공용판: MSI/BCD 고급값 제외";
            return;
        }

        // Follows the same rule as the Apply path, but settings are saved only once, at the end of
        // Restore.
        if (_settings.MemoryCompressionWasOn == true)
        {
            if (!SystemTweakHelpers.RunPowerShell("Enable-MMAgent -MemoryCompression"))
            {
                throw new InvalidOperationException("메모리 압축 원본 상태를 복원하지 못했습니다.");
            }
            _settings.MemoryCompressionWasOn = null;
        }
        else
        {
            _settings.MemoryCompressionWasOn = null;
        }
        if (AbortRequested(shouldAbort))
        {
            return;
        }

        RemoveRetiredBootOverrides(shouldAbort);
        if (AbortRequested(shouldAbort))
        {
            return;
        }
        // Restores every remaining Advanced-category registry backup after BCD cleanup.
        SystemTweakHelpers.RestoreRegistryValues(_settings, "Advanced");
        _applied = false;
        LastSummary = "고급 끔";
        _settings.Save();
    }
}
