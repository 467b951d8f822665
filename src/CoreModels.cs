/*
 * Data holders for a two-run frame-capture comparison. BenchmarkFrameMetrics carries summary
 * numbers for one capture. PresentMonCaptureResult ties those numbers to one process, one swap
 * chain and a raw CSV file with its hash. PresentMonComparisonSession groups a baseline capture
 * and an optimized capture with before-and-after snapshots of processes and services.
 */
using System.Text.Json.Serialization;

namespace PubgLatencyOptimizer;


/// <summary>
/// Summary numbers for one capture, set once through init-only setters; nothing here computes or
/// checks them.
/// </summary>
internal sealed class BenchmarkFrameMetrics
{
    public double AverageFps { get; init; }
    public double OnePercentLowFps { get; init; }
    public double PointOnePercentLowFps { get; init; }
    public double FrametimeStdDevMs { get; init; }
    public double P99FrametimeMs { get; init; }
    public int FrameCount { get; init; }
    public int Over25Ms { get; init; }
    public int Over33Ms { get; init; }
    public double Over25PerMinute { get; init; }
    public double Over33PerMinute { get; init; }
    public double DurationSeconds { get; init; }
}

internal sealed class PresentMonCaptureResult
{
    public required string Label { get; init; }
    public required int ProcessId { get; init; }
    public required DateTime ProcessStartUtc { get; init; }
    public required string SwapChainAddress { get; init; }
    public required string RawCsvPath { get; init; }
    public required string RawCsvSha256 { get; init; }
    public required BenchmarkFrameMetrics Presented { get; init; }
    /// <summary>
    /// May stay null while Presented is always required, so readers must handle a capture with no
    /// displayed-frame metrics.
    /// </summary>
    public BenchmarkFrameMetrics? Displayed { get; init; }
    public required DateTime StartedUtc { get; init; }
    public required DateTime EndedUtc { get; init; }
    public int RawRows { get; init; }
    public int DroppedFrames { get; init; }
    public double DominantSwapChainSharePercent { get; init; }
    public double AverageHalfSpreadPercent { get; init; }
    public double OnePercentLowHalfSpreadPercent { get; init; }
    public double ForegroundLostSeconds { get; init; }
    public double LongestForegroundLossSeconds { get; init; }
    public bool CollectorReportedLoss { get; init; }
    /// <summary>
    /// All three limits are inclusive. For example, half-spreads of 4 and 10 with a longest loss of
    /// 1.5 s give true, and a longest loss of 2.1 s gives false.
    /// </summary>
    public bool SceneStable =>
        AverageHalfSpreadPercent <= 5 &&
        OnePercentLowHalfSpreadPercent <= 12 &&
        LongestForegroundLossSeconds <= 2;
}

internal sealed class PresentMonComparisonSession
{
    public required string SessionId { get; init; }
    public required string SessionDirectory { get; init; }
    public required string ToolPath { get; init; }
    public required DateTime CreatedUtc { get; init; }
    /// <summary>
    /// Unlike the init-only identity fields, these stay settable, so the session can be updated in
    /// place as work proceeds.
    /// </summary>
    public PresentMonComparisonStage Stage { get; set; }
    public string StaticFingerprintBefore { get; set; } = "";
    public string StaticFingerprintAfter { get; set; } = "";
    public PresentMonTarget? Target { get; set; }
    public string[] SelectedTargets { get; set; } = [];
    public ManagedProcessSnapshot[] ProcessesBeforeCleanup { get; set; } = [];
    public ManagedProcessSnapshot[] ProcessesAfterCleanup { get; set; } = [];
    /// <summary>
    /// Keys compare ignoring case, so lookups match service names in any casing, and two names
    /// differing only by case share one entry.
    /// </summary>
    public Dictionary<string, string> ServicesBeforeCleanup { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> ServicesAfterCleanup { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both stay null until the matching capture is assigned.
    /// </summary>
    public PresentMonCaptureResult? Baseline { get; set; }
    public PresentMonCaptureResult? Optimized { get; set; }
}
