namespace PubgLatencyOptimizer;

internal static class NvidiaProfileOptimizer
{
    public static NvidiaOptimizedProfileOperationResult ApplyOptimizedProfile(NvidiaPubgProfileSnapshot? snapshot) => throw new NotImplementedException();
    public static bool AreCompatibleJournals(NvidiaPubgProfileSnapshot profile, NvidiaPreferredPStateSnapshot pstate) => throw new NotImplementedException();
    public static NvidiaOptimizedProfileProbeResult ProbeOptimizedProfile(NvidiaPubgProfileSnapshot? snapshot) => throw new NotImplementedException();
    public static NvidiaProfileOperationResult Restore(NvidiaPreferredPStateSnapshot snapshot) => throw new NotImplementedException();
    public static NvidiaOptimizedProfileOperationResult RestoreOptimizedProfile(NvidiaPubgProfileSnapshot snapshot) => throw new NotImplementedException();
    public static bool TryUpgradeLegacySnapshot(NvidiaPreferredPStateSnapshot legacy, out NvidiaPubgProfileSnapshot? snapshot, out NvidiaOptimizedProfileProbeResult result) => throw new NotImplementedException();
    public static NvidiaOptimizedProfileOperationResult VerifyOptimizedProfile(NvidiaPubgProfileSnapshot? snapshot) => throw new NotImplementedException();
}
