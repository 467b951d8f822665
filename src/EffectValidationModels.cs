/*
 * Plain data shapes for a before-and-after effect check. Each EffectStateSample captures one
 * measured state: frame figures, network figures per target, condition hashes, and the raw CSV
 * file it came from with that file's length, row count and SHA-256. EffectValidationState carries
 * a session through its stages. It holds the baseline and optimized samples and, in FirstRound, an
 * earlier pair together with the order in which that pair was measured. Collections and strings
 * start empty rather than null, so a new object can be read without checks.
 */
namespace PubgLatencyOptimizer;

internal sealed class EffectStateSample
{
    public int ActualSettingChecks { get; set; }
    public string BootMarker { get; set; } = "";
    public string BuildVersion { get; set; } = "";
    public DateTime CapturedUtc { get; set; }
    /// <summary>
    /// This sits beside ConditionFingerprint in the same pairing that EffectConditionSnapshot
    /// carries.
    /// </summary>
    public Dictionary<string, EffectConditionComponent> ConditionComponents { get; set; } = new();
    public string ConditionFingerprint { get; set; } = "";
    public string EnvironmentFingerprint { get; set; } = "";
    public bool EtwLossCounterUnavailable { get; set; }
    public EffectFrameMetrics Frame { get; set; } = new();
    public List<EffectNetworkMetrics> Network { get; set; } = new();
    public bool Optimized { get; set; }
    public string RawCsvFile { get; set; } = "";
    public long RawCsvLength { get; set; }
    public int RawCsvRows { get; set; }
    public string RawCsvSha256 { get; set; } = "";
    public EffectRuntimeConditions RuntimeConditions { get; set; } = new();
    public string SessionId { get; set; } = "";
    public bool VbsDisabled { get; set; }
}

internal sealed class EffectFrameMetrics
{
    public double AverageFps { get; set; }
    public int Frames { get; set; }
    public double FrametimeStdDevMs { get; set; }
    public double OnePercentLowFps { get; set; }
    public double OnePercentLowPhaseSpreadPercent { get; set; }
    public int Over16Ms { get; set; }
    public double P99FrametimeMs { get; set; }
    public double PhaseSpreadPercent { get; set; }
    public double PointOnePercentLowFps { get; set; }
    public double PointOnePercentLowPhaseSpreadPercent { get; set; }
    /// <summary>
    /// Per-phase figures, each identified by its PhaseNumber.
    /// </summary>
    public List<EffectRepeatMetrics> Repeats { get; set; } = new();
}

internal sealed class EffectRepeatMetrics
{
    public int PhaseNumber { get; set; }
    public int Frames { get; set; }
    public double AverageFps { get; set; }
    public double OnePercentLowFps { get; set; }
    public double PointOnePercentLowFps { get; set; }
}

internal sealed class EffectNetworkMetrics
{
    public string Target { get; set; } = "";
    public string Kind { get; set; } = "";
    public string AdapterId { get; set; } = "";
    public string AdapterName { get; set; } = "";
    public string Gateway { get; set; } = "";
    public int InterfaceIndex { get; set; }
    /// <summary>
    /// Sent and Received are counts; LossPercent is stored beside them and is not computed here.
    /// </summary>
    public int Sent { get; set; }
    public int Received { get; set; }
    public double LossPercent { get; set; }
    public double MedianMs { get; set; }
    public double P95Ms { get; set; }
    public double JitterMs { get; set; }
}

/// <summary>
/// A default Status reads as Unavailable, because that is the enum's first member.
/// </summary>
internal sealed record NetworkComparisonResult(NetworkComparisonStatus Status, string Message);

internal sealed class EffectValidationRound
{
    /// <summary>
    /// Records which of this round's two samples was taken first.
    /// </summary>
    public bool BaselineMeasuredFirst { get; set; }
    public EffectStateSample? BaselineOff { get; set; }
    public EffectStateSample? OptimizedOn { get; set; }
}

internal sealed class EffectValidationState
{
    /// <summary>
    /// A state created in code is stamped with the current schema and protocol constants; any value
    /// assigned afterwards, such as one from stored data, replaces them.
    /// </summary>
    public int SchemaVersion { get; set; } = OptimizationEffectValidation.StateSchemaVersion;
    public string ProtocolVersion { get; set; } = OptimizationEffectValidation.StateProtocolVersion;
    public string SessionId { get; set; } = "";
    public string Stage { get; set; } = "";
    public bool OriginalStateCaptured { get; set; }
    public string PreparationBootMarker { get; set; } = "";
    public EffectStateSample? BaselineOff { get; set; }
    public EffectStateSample? OptimizedOn { get; set; }
    public EffectValidationRound? FirstRound { get; set; }
    public string LastReportFile { get; set; } = "";
}

internal sealed class EffectConditionComponent
{
    public string Hash { get; set; } = "";
    public string Summary { get; set; } = "";
}

internal sealed record EffectConditionSnapshot(string Fingerprint, IReadOnlyDictionary<string, EffectConditionComponent> Components);

internal sealed class EffectRuntimeConditions
{
    public string Hash { get; set; } = "";
    public string Summary { get; set; } = "";
}
