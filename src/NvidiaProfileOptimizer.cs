namespace PubgLatencyOptimizer;

internal static class NvidiaProfileOptimizer
{
    public static NvidiaOptimizedProfileOperationResult ApplyOptimizedProfile(NvidiaPubgProfileSnapshot? snapshot) => throw new NotImplementedException();
    // TEMP: stand-in until the NVIDIA helper's version lands. Both journals name the same
    // application and profile, and a preferred-PState entry in the profile journal holds the same
    // original value and location as the PState journal.
    public static bool AreCompatibleJournals(NvidiaPubgProfileSnapshot profile, NvidiaPreferredPStateSnapshot pstate)
        => string.Equals(profile.ApplicationName, pstate.ApplicationName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(profile.ProfileName, pstate.ProfileName, StringComparison.Ordinal)
            && profile.Settings.Where(setting => setting.SettingId == 0x1057EB71u)
                .All(setting => setting.EffectiveValue == pstate.EffectiveValue && setting.Location == pstate.Location);
    public static NvidiaOptimizedProfileProbeResult ProbeOptimizedProfile(NvidiaPubgProfileSnapshot? snapshot) => throw new NotImplementedException();
    public static NvidiaProfileOperationResult Restore(NvidiaPreferredPStateSnapshot snapshot) => throw new NotImplementedException();
    public static NvidiaOptimizedProfileOperationResult RestoreOptimizedProfile(NvidiaPubgProfileSnapshot snapshot) => throw new NotImplementedException();
    public static bool TryUpgradeLegacySnapshot(NvidiaPreferredPStateSnapshot legacy, out NvidiaPubgProfileSnapshot? snapshot, out NvidiaOptimizedProfileProbeResult result) => throw new NotImplementedException();
    public static NvidiaOptimizedProfileOperationResult VerifyOptimizedProfile(NvidiaPubgProfileSnapshot? snapshot) => throw new NotImplementedException();
}
