namespace PubgLatencyOptimizer;

internal static class SystemCheck
{
    public static SystemCheckResult? LastDetailedResult { get; private set; }
    public static List<string>? Run(Func<bool>? shouldAbort) => throw new NotImplementedException();
}
