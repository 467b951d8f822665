namespace PubgLatencyOptimizer;

internal sealed class RuntimeBooster : IDisposable
{
    private readonly AppSettings _settings;

    public RuntimeBooster(AppSettings settings)
    {
        _settings = settings;
    }

    public static IReadOnlyList<string> BackgroundServiceNames { get; } = Array.Empty<string>();
    public bool IsGameSessionActive { get; private set; }
    public bool IsGameTimerResolutionActive { get; private set; }
    public int LastPriorityVerifiedProcessCount { get; private set; }
    public int LastTrustedRenderProcessCount { get; private set; }
    public bool NeedsCleanup { get; private set; }
    public bool NeedsSessionObservation { get; private set; }

    public static string GetLegacyRuntimeProcessName() => throw new NotImplementedException();
    public void Apply(bool enabled) => throw new NotImplementedException();
    public void ApplyBenchmarkState(bool optimized, bool unknownSecondFlag) => throw new NotImplementedException();
    public void ObserveGame(ref bool refreshRuntimeControlled) => throw new NotImplementedException();
    public void Refresh(bool forceNow) => throw new NotImplementedException();
    public void Refresh(bool gameRunning, bool launcherRunning, bool forceNow) => throw new NotImplementedException();
    public void Dispose()
    {
    }
}
