namespace PubgLatencyOptimizer;

internal sealed class VbsOptimizer
{
    private readonly AppSettings _settings;

    public VbsOptimizer(AppSettings settings)
    {
        _settings = settings;
    }

    public void Apply(bool enabled, Func<bool>? shouldAbort) => throw new NotImplementedException();
}
