namespace PubgLatencyOptimizer;

internal static class StartupRegistration
{
    public static bool Apply(bool enabled) => throw new NotImplementedException();
    public static bool IsRegistered() => throw new NotImplementedException();
    public static bool TryHasOwnedLegacyRegistration(out bool hasLegacyArgument) => throw new NotImplementedException();
}
