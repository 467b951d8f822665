namespace PubgLatencyOptimizer.Hardware;

internal enum PubgCapabilityGroup
{
    Network,
    AdvancedPower,
    Nvidia
}

internal sealed class PubgCapabilitySnapshot
{
    public bool ShouldDelayNonRuntimeMutations(out string reason) => throw new NotImplementedException();
}

internal static class PubgCapabilityService
{
    public static string Fingerprint => throw new NotImplementedException();
    public static PubgCapabilitySnapshot Current(bool requireFresh) => throw new NotImplementedException();
    public static IEnumerable<PubgCapabilityGroup> EnabledHardwareGroups() => throw new NotImplementedException();
}
