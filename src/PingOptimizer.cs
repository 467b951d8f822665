namespace PubgLatencyOptimizer;

internal sealed class PingOptimizer
{
    public const string AdapterPrefix = "";
    private readonly AppSettings _settings;

    public PingOptimizer(AppSettings settings)
    {
        _settings = settings;
    }

    public static string GetActiveNetworkDriverFingerprint() => throw new NotImplementedException();
    public static bool HasActiveTcpInterfaceDrift() => throw new NotImplementedException();
    public static bool HasNetworkDriverChanged(string savedFingerprint) => throw new NotImplementedException();
    public void Apply(bool enabled, Func<bool>? shouldAbort, bool allowGameInterruption, bool allowNetworkAdapterRestart) => throw new NotImplementedException();
}
