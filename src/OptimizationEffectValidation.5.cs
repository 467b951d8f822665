using System.Text;

namespace PubgLatencyOptimizer;

internal static partial class OptimizationEffectValidation
{
    private const double MaximumOnePercentLowRepeatSpreadPercent = 0;
    private const double MaximumPointOnePercentLowRepeatSpreadPercent = 0;
    private const int MinimumFramesPerRepeatForLowTail = 0;
    private const string NicComponent = "nic";
    private const string NvidiaComponent = "nvidia";
    private const int PingSamples = 120;
    private const string PowerComponent = "power";
    private const string RegistrySystemComponent = "registry";
    private const string StageAwaitingOtherState = "awaiting-other-state";
    private const string StageAwaitingReverseRound = "awaiting-reverse-round";
    private const string StageCompleted = "completed";
    private const string UnicornNetworkComponent = "unicorn";

    private static void AppendFrame(StringBuilder builder, string label, EffectFrameMetrics frame) => throw new NotImplementedException();
    private static EffectFrameMetrics CalculateFrameMetrics(double[] frametimesMs) => throw new NotImplementedException();
    private static EffectRepeatMetrics[] CalculateRepeatMetrics(IEnumerable<(int PhaseNumber, IReadOnlyList<double> FrametimesMs)> phases) => throw new NotImplementedException();
    private static string ComputeConditionFingerprint(IReadOnlyDictionary<string, EffectConditionComponent> components) => throw new NotImplementedException();
    private static string ComputeSha256(string path) => throw new NotImplementedException();
    private static EffectConditionComponent CreateConditionComponent(string[] rawValues, string summary) => throw new NotImplementedException();
    private static EffectRuntimeConditions CreateRuntimeConditions(IReadOnlyList<BenchmarkPhaseResult> phases) => throw new NotImplementedException();
    private static EffectStateSample CreateValidRawSample(bool optimized, DateTime capturedUtc, string suffix) => throw new NotImplementedException();
    private static double DeltaPercent(double current, double original) => throw new NotImplementedException();
    /// <summary>
    /// Identifies the current Windows boot: the boot time (now less the uptime) to the minute.
    /// </summary>
    internal static string GetBootMarker()
    {
        var bootUtc = DateTime.UtcNow.AddMilliseconds(-Environment.TickCount64);
        return "BOOTID:" + new DateTime(bootUtc.Ticks - bootUtc.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc).ToString("yyyyMMddHHmm");
    }
    private static string GetNetworkKey(EffectNetworkMetrics metrics) => throw new NotImplementedException();
    private static bool GetNextRuntimeComparisonState(EffectValidationState state) => throw new NotImplementedException();
    private static string GetSafeArtifactPath(string root, string relativeFile) => throw new NotImplementedException();
    private static bool HasPendingReboot(AppSettings settings) => throw new NotImplementedException();
    private static bool HasValidRepeatMetrics(IReadOnlyList<EffectRepeatMetrics> repeats) => throw new NotImplementedException();
    private static bool HasValidRuntimeConditions(EffectRuntimeConditions conditions) => throw new NotImplementedException();
    private static bool IsEligibleNetworkTarget(EffectNetworkMetrics metrics) => throw new NotImplementedException();
    private static bool IsSafeSessionId(string sessionId) => throw new NotImplementedException();
    private static bool IsValidIpv4Address(string value) => throw new NotImplementedException();
    private static string NormalizeRuntimeConditions(BenchmarkRuntimeSnapshot snapshot) => throw new NotImplementedException();
    private static string Pct(double value, bool lowerIsBetter) => throw new NotImplementedException();
    private static void PopulateRepeatSpreads(EffectFrameMetrics metrics, IReadOnlyList<EffectRepeatMetrics> repeats) => throw new NotImplementedException();
    private static string Signed(double value) => throw new NotImplementedException();
    private static EffectNetworkMetrics SummarizeNetwork(string target, string kind, double[] samples, string adapterId, string adapterName, int interfaceIndex, string gateway) => throw new NotImplementedException();
    private static void ValidateConditionComponents(IReadOnlyDictionary<string, EffectConditionComponent> components, string fingerprint) => throw new NotImplementedException();
    private static void ValidateConditionSnapshotForMeasurement(EffectConditionSnapshot snapshot, bool includeNvidia) => throw new NotImplementedException();
    private static void ValidateNetworkMetrics(IReadOnlyList<EffectNetworkMetrics> metrics) => throw new NotImplementedException();
    private static void ValidatePhases(bool optimized, IReadOnlyList<BenchmarkPhaseResult> phases) => throw new NotImplementedException();
    private static void ValidateRawArtifactAtRoot(EffectStateSample sample, string root) => throw new NotImplementedException();
    private static void ValidateRuntimeConditions(EffectRuntimeConditions conditions) => throw new NotImplementedException();
    private static void ValidateStateStructure(EffectValidationState state) => throw new NotImplementedException();
    private static string WriteRawCsvAtRoot(string root, string sessionId, bool optimized, IReadOnlyList<BenchmarkPhaseResult> phases) => throw new NotImplementedException();
}
