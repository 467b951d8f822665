namespace PubgLatencyOptimizer;

internal static class PubgTelemetryWorkflow
{
    public const int MinimumCaptureSeconds = 60;
    public const int MinimumRawFrames = 3000;
}
