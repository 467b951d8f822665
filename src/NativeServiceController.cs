namespace PubgLatencyOptimizer;

internal static class NativeServiceController
{
    public static NativeServiceStatus Query(string serviceName) => throw new NotImplementedException();
}
