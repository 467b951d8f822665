namespace PubgLatencyOptimizer;

internal sealed class DefenderOptimizer
{
    private readonly AppSettings _settings;

    public DefenderOptimizer(AppSettings settings)
    {
        _settings = settings;
    }

    public static bool TryQueryExclusion(string path, out bool exists) => throw new NotImplementedException();
    public void Apply(bool enabled, Func<bool>? shouldAbort) => throw new NotImplementedException();
}
