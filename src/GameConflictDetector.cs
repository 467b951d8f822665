namespace PubgLatencyOptimizer;

internal static class GameConflictDetector
{
    public static IReadOnlyList<string> DetectLightweightAtGameStart() => throw new NotImplementedException();
}
