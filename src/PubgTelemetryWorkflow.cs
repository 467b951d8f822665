namespace PubgLatencyOptimizer;

internal static class PubgTelemetryWorkflow
{
    // Each state is measured as 45 s phases (the reports say "45초 × 2구간"), and a phase
    // needs enough frames for a 0.1% Low.
    public const int MinimumCaptureSeconds = 45;
    public const int MinimumRawFrames = 3000;
}
