using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace PubgLatencyOptimizer;

internal static partial class OptimizationEffectValidation
{
    // Repeat spread is (max - min) / mean of the repeats, in percent; the low tails are noisier
    // than the average (limit 5), so they get wider limits.
    private const double MaximumOnePercentLowRepeatSpreadPercent = 8;
    private const double MaximumPointOnePercentLowRepeatSpreadPercent = 12;
    private const int MinimumFramesPerRepeatForLowTail = PubgTelemetryWorkflow.MinimumRawFrames;
    private const string NicComponent = "nic";
    private const string NvidiaComponent = "nvidia";
    private const int PingSamples = 120;
    private const string PowerComponent = "power";
    private const string RegistrySystemComponent = "registry-system";
    private const string StageAwaitingOtherState = "awaiting-other-state";
    private const string StageAwaitingReverseRound = "awaiting-reverse-round";
    private const string StageCompleted = "completed";
    private const string UnicornNetworkComponent = "unicorn-network";
    // The state file's current format; older schemas and protocols are legacy.
    internal const int StateSchemaVersion = 7;
    internal const string StateProtocolVersion = "quick-effect-v5";

    // Summary values a condition snapshot must show before a measurement may start.
    private static readonly (string Component, string Key, string Expected)[] MeasurementTargets =
    [
        (RegistrySystemComponent, "DVR", "user:0,capture:0,policy:0"),
        (RegistrySystemComponent, "GameMode", "allow:1,enabled:1"),
        (RegistrySystemComponent, "Widgets", "0"),
        (PowerComponent, "전체조회", "성공"),
        (NicComponent, "드라이버", "조회성공"),
        (NvidiaComponent, "NVAPI", "가능"),
        (NvidiaComponent, "PUBG프로필", "발견"),
        (NvidiaComponent, "최대성능", "예"),
        (NvidiaComponent, "전체목표", "예"),
        (UnicornNetworkComponent, "목록조회", "성공")
    ];

    private static void AppendFrame(StringBuilder builder, string label, EffectFrameMetrics frame)
    {
        builder.AppendLine($"[{label}] 평균 {FormatNumber(frame.AverageFps)} FPS | 1% Low {FormatNumber(frame.OnePercentLowFps)} | " +
            $"0.1% Low {FormatNumber(frame.PointOnePercentLowFps)} | 프레임타임 편차 {FormatNumber(frame.FrametimeStdDevMs)} ms | " +
            $"P99 프레임타임 {FormatNumber(frame.P99FrametimeMs)} ms | 16ms 초과 {frame.Over16Ms}/{frame.Frames}프레임");
    }

    /// <summary>
    /// FPS is 1000 / mean frametime; a Low is 1000 / the mean of the worst 1% (0.1%) frametimes,
    /// at least one frame. An empty series gives zeros.
    /// </summary>
    private static (double Average, double OnePercentLow, double PointOnePercentLow) SummarizeFrametimes(IReadOnlyList<double> frametimesMs)
    {
        if (frametimesMs.Count == 0)
            return (0, 0, 0);
        var worstFirst = frametimesMs.OrderByDescending(static value => value).ToArray();
        double Low(int count) => 1000d / worstFirst.Take(Math.Max(1, count)).Average();
        return (1000d / frametimesMs.Average(), Low(worstFirst.Length / 100), Low(worstFirst.Length / 1000));
    }

    private static EffectFrameMetrics CalculateFrameMetrics(double[] frametimesMs)
    {
        var count = frametimesMs.Length;
        if (count < PubgTelemetryWorkflow.MinimumRawFrames)
            throw new InvalidOperationException($"프레임 표본이 부족합니다. ({count}/{PubgTelemetryWorkflow.MinimumRawFrames}프레임)");
        var (average, onePercentLow, pointOnePercentLow) = SummarizeFrametimes(frametimesMs);
        var mean = frametimesMs.Average();
        var ascending = frametimesMs.OrderBy(static value => value).ToArray();
        return new EffectFrameMetrics
        {
            Frames = count,
            AverageFps = average,
            OnePercentLowFps = onePercentLow,
            PointOnePercentLowFps = pointOnePercentLow,
            FrametimeStdDevMs = Math.Sqrt(frametimesMs.Sum(value => (value - mean) * (value - mean)) / count),
            // Nearest rank: the ceil(0.99 n)-th smallest frametime.
            P99FrametimeMs = ascending[(99 * count + 99) / 100 - 1],
            Over16Ms = frametimesMs.Count(static value => value > 16)
        };
    }

    private static EffectRepeatMetrics[] CalculateRepeatMetrics(IEnumerable<(int PhaseNumber, IReadOnlyList<double> FrametimesMs)> phases) =>
        phases.Select(phase =>
        {
            var (average, onePercentLow, pointOnePercentLow) = SummarizeFrametimes(phase.FrametimesMs);
            return new EffectRepeatMetrics
            {
                PhaseNumber = phase.PhaseNumber,
                Frames = phase.FrametimesMs.Count,
                AverageFps = average,
                OnePercentLowFps = onePercentLow,
                PointOnePercentLowFps = pointOnePercentLow
            };
        }).ToArray();

    /// <summary>The hash covers each component's name, raw-value hash and summary, in name order.</summary>
    private static string ComputeConditionFingerprint(IReadOnlyDictionary<string, EffectConditionComponent> components) =>
        HashText(string.Join("\n", components
            .OrderBy(static pair => pair.Key, StringComparer.Ordinal)
            .Select(static pair => pair.Key + "=" + pair.Value.Hash + "|" + pair.Value.Summary)));

    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        return ToHex(sha.ComputeHash(stream));
    }

    private static string HashText(string text)
    {
        using var sha = SHA256.Create();
        return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    private static string ToHex(byte[] bytes) => string.Concat(bytes.Select(static value => value.ToString("x2", CultureInfo.InvariantCulture)));

    private static bool IsSha256Hex(string value) =>
        value is { Length: 64 } && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');

    /// <summary>The hash covers only the raw values, so a summary may change with an equal hash.</summary>
    private static EffectConditionComponent CreateConditionComponent(string[] rawValues, string summary) =>
        new() { Hash = HashText(string.Join("\n", rawValues)), Summary = summary };

    private static EffectRuntimeConditions CreateRuntimeConditions(IReadOnlyList<BenchmarkPhaseResult> phases)
    {
        var summary = string.Join(" | ", phases.Select(static phase => NormalizeRuntimeConditions(phase.RuntimeState)).Distinct(StringComparer.Ordinal));
        return new EffectRuntimeConditions { Summary = summary, Hash = HashText(summary) };
    }

    /// <summary>
    /// A sample with every structural field in order, for the self-test's state checks. It writes
    /// no file, so the raw CSV fields describe the suffix text.
    /// </summary>
    private static EffectStateSample CreateValidRawSample(bool optimized, DateTime capturedUtc, string suffix)
    {
        var components = RequiredConditionComponents.ToDictionary(
            static name => name,
            name => CreateConditionComponent([name + (optimized ? "-on" : "-off")], "값=" + name),
            StringComparer.Ordinal);
        var frame = CreateFrames(100, 80, 60, (100, 80, 60, 5000), (100, 80, 60, 5000));
        frame.Frames = 10000;
        return new EffectStateSample
        {
            SessionId = Guid.NewGuid().ToString("N"),
            Optimized = optimized,
            CapturedUtc = capturedUtc,
            BootMarker = GetBootMarker(),
            ConditionComponents = components,
            ConditionFingerprint = ComputeConditionFingerprint(components),
            RuntimeConditions = CreateRuntimeConditions([new BenchmarkPhaseResult { PhaseNumber = 1, BoosterEnabled = optimized, RuntimeState = new BenchmarkRuntimeSnapshot { RequestedEnabled = optimized, TimerRequestActive = optimized } }]),
            Frame = frame,
            RawCsvFile = "effect-selftest-" + suffix + ".csv",
            RawCsvSha256 = HashText(suffix),
            RawCsvLength = suffix.Length,
            RawCsvRows = frame.Frames
        };
    }

    /// <summary>Relative change of current against original in percent; 0 when original is 0 or less.</summary>
    private static double DeltaPercent(double current, double original) => original <= 0 ? 0 : (current / original - 1.0) * 100.0;

    /// <summary>
    /// Identifies the current Windows boot: the boot time (now less the uptime) to the minute.
    /// </summary>
    internal static string GetBootMarker()
    {
        var bootUtc = DateTime.UtcNow.AddMilliseconds(-Environment.TickCount64);
        return "BOOTID:" + new DateTime(bootUtc.Ticks - bootUtc.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc).ToString("yyyyMMddHHmm");
    }
    // Two measurements of one target compare only over the same adapter, interface and gateway.
    private static string GetNetworkKey(EffectNetworkMetrics metrics) =>
        string.Join("|", metrics.Kind, metrics.Target, metrics.AdapterId, metrics.InterfaceIndex.ToString(CultureInfo.InvariantCulture), metrics.Gateway);

    /// <summary>
    /// The state (true = ON) to measure next: the missing half of the current round, the reverse
    /// of the first round's start, or ON (the state the game already runs in) for a new session.
    /// </summary>
    private static bool GetNextRuntimeComparisonState(EffectValidationState state)
    {
        if (string.Equals(state.Stage, StageCompleted, StringComparison.Ordinal))
            throw new InvalidOperationException("효과 검증이 이미 완료됐습니다.");
        if (state.BaselineOff is not null || state.OptimizedOn is not null)
            return state.OptimizedOn is null;
        if (state.FirstRound is not null)
            return state.FirstRound.BaselineMeasuredFirst;
        return true;
    }

    /// <summary>Resolves a stored relative file under root; anything pointing outside root is rejected.</summary>
    private static string GetSafeArtifactPath(string root, string relativeFile)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (string.IsNullOrWhiteSpace(relativeFile) || Path.IsPathRooted(relativeFile))
            throw new InvalidDataException("원시 프레임타임 파일 경로가 올바르지 않습니다.");
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativeFile));
        if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("원시 프레임타임 파일이 저장 폴더 밖을 가리킵니다.");
        return fullPath;
    }

    /// <summary>
    /// A network adapter restart left in settings is a pending reboot; the legacy DPE reboot
    /// marker counts only outside the public build, which never migrates DPE.
    /// </summary>
    private static bool HasPendingReboot(AppSettings settings) =>
        settings.NetworkAdapterRestartPending
        || !BuildProfile.IsPublicDistribution && !string.IsNullOrWhiteSpace(settings.LegacyDpeRebootBootMarker);

    private static bool HasValidRepeatMetrics(IReadOnlyList<EffectRepeatMetrics> repeats) =>
        repeats is { Count: >= 2 }
        && repeats.Select(static repeat => repeat.PhaseNumber).Distinct().Count() == repeats.Count
        && repeats.All(static repeat => repeat.Frames > 0 && repeat.AverageFps > 0 && repeat.OnePercentLowFps > 0 && repeat.PointOnePercentLowFps > 0);

    /// <summary>The hash must be the SHA-256 of the summary, so an edited summary is caught.</summary>
    private static bool HasValidRuntimeConditions(EffectRuntimeConditions conditions) =>
        !string.IsNullOrWhiteSpace(conditions.Summary)
        && IsSha256Hex(conditions.Hash)
        && string.Equals(conditions.Hash, HashText(conditions.Summary), StringComparison.OrdinalIgnoreCase);

    /// <summary>A target counts when at least 90% of the pings it was sent were answered.</summary>
    private static bool IsEligibleNetworkTarget(EffectNetworkMetrics metrics) =>
        metrics.Sent > 0 && metrics.Received * 100 >= metrics.Sent * 90;

    /// <summary>Sessions are Guid.ToString("N"): 32 lower-case hex digits, safe in file names.</summary>
    private static bool IsSafeSessionId(string sessionId) =>
        sessionId is { Length: 32 } && sessionId.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>Only the canonical dotted form passes, so the value is safe inside a quoted script.</summary>
    private static bool IsValidIpv4Address(string value) =>
        IPAddress.TryParse(value, out var address)
        && address.AddressFamily == AddressFamily.InterNetwork
        && string.Equals(address.ToString(), value, StringComparison.Ordinal);

    /// <summary>
    /// The observed runtime values only; RequestedEnabled is left out because a request is not
    /// an observation.
    /// </summary>
    private static string NormalizeRuntimeConditions(BenchmarkRuntimeSnapshot snapshot) =>
        string.Join("; ",
            "0.5ms요청=" + (snapshot.TimerRequestActive ? "예" : "아니오"),
            "실제타이머=" + (snapshot.ActualTimerResolutionMs < 0 ? "미측정" : snapshot.ActualTimerResolutionMs.ToString("0.0##", CultureInfo.InvariantCulture) + "ms"),
            "수집기=" + snapshot.CollectorProcessPriority + "/" + snapshot.CollectorThreadPriority,
            "게임=" + snapshot.GamePriorities,
            "서비스=" + snapshot.ServiceStates,
            "우선순위확인=" + snapshot.PriorityVerifiedProcessCount.ToString(CultureInfo.InvariantCulture));

    private static string Pct(double value, bool lowerIsBetter) => FormatChangePercent(value, lowerIsBetter);

    private static void PopulateRepeatSpreads(EffectFrameMetrics metrics, IReadOnlyList<EffectRepeatMetrics> repeats)
    {
        static double Spread(IReadOnlyList<EffectRepeatMetrics> values, Func<EffectRepeatMetrics, double> select)
        {
            if (values.Count == 0)
                return 0;
            var mean = values.Average(select);
            return mean <= 0 ? 0 : (values.Max(select) - values.Min(select)) / mean * 100.0;
        }

        metrics.PhaseSpreadPercent = Spread(repeats, static repeat => repeat.AverageFps);
        metrics.OnePercentLowPhaseSpreadPercent = Spread(repeats, static repeat => repeat.OnePercentLowFps);
        metrics.PointOnePercentLowPhaseSpreadPercent = Spread(repeats, static repeat => repeat.PointOnePercentLowFps);
    }

    private static string Signed(double value) => (value > 0 ? "+" : "") + FormatNumber(value) + "%";

    /// <summary>
    /// Lost pings are -1. Median, P95 (nearest rank) and jitter (mean change between successive
    /// replies) are -1 unless the target is eligible.
    /// </summary>
    private static EffectNetworkMetrics SummarizeNetwork(string target, string kind, double[] samples, string adapterId, string adapterName, int interfaceIndex, string gateway)
    {
        var replies = samples.Where(static value => value >= 0).ToArray();
        var metrics = new EffectNetworkMetrics
        {
            Target = target,
            Kind = kind,
            AdapterId = adapterId,
            AdapterName = adapterName,
            InterfaceIndex = interfaceIndex,
            Gateway = gateway,
            Sent = samples.Length,
            Received = replies.Length,
            LossPercent = samples.Length == 0 ? 100 : (samples.Length - replies.Length) * 100.0 / samples.Length,
            MedianMs = -1,
            P95Ms = -1,
            JitterMs = -1
        };
        if (!IsEligibleNetworkTarget(metrics))
            return metrics;
        var ascending = replies.OrderBy(static value => value).ToArray();
        var middle = ascending.Length / 2;
        metrics.MedianMs = ascending.Length % 2 == 1 ? ascending[middle] : (ascending[middle - 1] + ascending[middle]) / 2;
        metrics.P95Ms = ascending[(95 * ascending.Length + 99) / 100 - 1];
        metrics.JitterMs = replies.Length < 2 ? 0 : replies.Zip(replies.Skip(1), static (previous, next) => Math.Abs(next - previous)).Average();
        return metrics;
    }

    private static void ValidateConditionComponents(IReadOnlyDictionary<string, EffectConditionComponent> components, string fingerprint)
    {
        if (components.Count != RequiredConditionComponents.Length
            || RequiredConditionComponents.Any(name => !components.TryGetValue(name, out var component) || !IsSha256Hex(component.Hash))
            || !string.Equals(ComputeConditionFingerprint(components), fingerprint, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("측정 조건 구성요소 기록이 손상됐거나 변조됐습니다.");
    }

    /// <summary>
    /// Summaries are "key=value; key=value". Every target value must be shown, and the NIC must
    /// match all of its target properties (대상값일치=n/n).
    /// </summary>
    private static void ValidateConditionSnapshotForMeasurement(EffectConditionSnapshot snapshot, bool includeNvidia)
    {
        ValidateConditionComponents(snapshot.Components, snapshot.Fingerprint);
        Dictionary<string, string> Values(string component) => snapshot.Components[component].Summary
            .Split(';')
            .Select(static part => part.Trim())
            .Where(static part => part.Contains('='))
            .Select(static part => part.Split(['='], 2))
            .GroupBy(static pair => pair[0])
            .ToDictionary(static group => group.Key, static group => group.Last()[1], StringComparer.Ordinal);
        foreach (var (component, key, expected) in MeasurementTargets)
        {
            if (!includeNvidia && component == NvidiaComponent)
                continue;
            if (!Values(component).TryGetValue(key, out var actual) || !string.Equals(actual, expected, StringComparison.Ordinal))
                throw new InvalidOperationException($"측정 조건이 목표 상태가 아닙니다: {ConditionComponentLabels[component]} {key}={actual ?? "없음"}");
        }

        var matched = Values(NicComponent).TryGetValue("대상값일치", out var nicMatch) ? nicMatch.Split('/') : [];
        if (matched.Length != 2 || !int.TryParse(matched[0], out var matchedCount) || !int.TryParse(matched[1], out var targetCount) || matchedCount != targetCount)
            throw new InvalidOperationException($"측정 조건이 목표 상태가 아닙니다: NIC 대상값일치={nicMatch ?? "없음"}");
    }

    private static void ValidateNetworkMetrics(IReadOnlyList<EffectNetworkMetrics> metrics)
    {
        if (metrics.Select(GetNetworkKey).Distinct(StringComparer.OrdinalIgnoreCase).Count() != metrics.Count)
            throw new InvalidDataException("같은 ICMP 대상이 중복 기록됐습니다.");
        foreach (var item in metrics)
        {
            if (!IsValidIpv4Address(item.Target) || !IsValidIpv4Address(item.Gateway) || string.IsNullOrWhiteSpace(item.Kind)
                || item.Sent <= 0 || item.Received < 0 || item.Received > item.Sent
                || IsEligibleNetworkTarget(item) && (item.MedianMs < 0 || item.P95Ms < item.MedianMs || item.JitterMs < 0))
                throw new InvalidDataException($"ICMP 측정 기록이 올바르지 않습니다: {item.Kind} {item.Target}");
        }
    }

    private static void ValidatePhases(bool optimized, IReadOnlyList<BenchmarkPhaseResult> phases)
    {
        if (phases.Count < 2)
            throw new InvalidOperationException("같은 상태를 2구간 이상 측정해야 합니다.");
        var runtime = NormalizeRuntimeConditions(phases[0].RuntimeState);
        for (var index = 0; index < phases.Count; index++)
        {
            var phase = phases[index];
            if (phase.PhaseNumber != index + 1
                || phase.EndedUtc <= phase.StartedUtc
                || index > 0 && phase.StartedUtc < phases[index - 1].EndedUtc)
                throw new InvalidOperationException("측정 구간 번호나 시간이 올바르지 않습니다.");
            if (phase.ElapsedSeconds < PubgTelemetryWorkflow.MinimumCaptureSeconds || phase.FrameCount < PubgTelemetryWorkflow.MinimumRawFrames)
                throw new InvalidOperationException($"{phase.PhaseNumber}구간의 측정 시간 또는 프레임 수가 부족합니다.");
            // In the booster profile the booster flag is the state being measured.
            if (phase.BoosterEnabled != phases[0].BoosterEnabled || BuildProfile.EnableRuntimeBooster && phase.BoosterEnabled != optimized)
                throw new InvalidOperationException("같은 상태의 측정 구간 사이에 실시간 최적화 상태가 다릅니다.");
            if (!string.Equals(NormalizeRuntimeConditions(phase.RuntimeState), runtime, StringComparison.Ordinal))
                throw new InvalidOperationException("측정 구간 사이에 게임 중 런타임 조건이 달라졌습니다.");
        }
    }

    /// <summary>Checks path safety, existence, length and SHA-256 of the stored raw CSV.</summary>
    private static void ValidateRawArtifactAtRoot(EffectStateSample sample, string root)
    {
        var path = GetSafeArtifactPath(root, sample.RawCsvFile);
        if (!File.Exists(path)
            || new FileInfo(path).Length != sample.RawCsvLength
            || !string.Equals(ComputeSha256(path), sample.RawCsvSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("원시 프레임타임 파일이 없거나 기록과 다릅니다.");
    }

    private static void ValidateRuntimeConditions(EffectRuntimeConditions conditions)
    {
        if (!HasValidRuntimeConditions(conditions))
            throw new InvalidDataException("게임 중 런타임 조건 기록이 손상됐습니다.");
    }

    /// <summary>
    /// Checks a loaded state: current format, a captured original state with its session and boot,
    /// and the samples each stage holds. The reverse round must run opposite to the first round.
    /// </summary>
    private static void ValidateStateStructure(EffectValidationState state)
    {
        if (state.SchemaVersion < StateSchemaVersion
            || state.ProtocolVersion is "quick-effect-v1" or "quick-effect-v2" or "quick-effect-v3" or "quick-effect-v4")
            throw new LegacyEffectStateException();
        if (state.SchemaVersion != StateSchemaVersion || !string.Equals(state.ProtocolVersion, StateProtocolVersion, StringComparison.Ordinal))
            throw new InvalidDataException("알 수 없는 효과 검증 상태 형식입니다.");
        static InvalidDataException Corrupt() => new("효과 검증 상태 파일이 손상됐습니다.");
        var hasSamples = state.FirstRound is not null || state.BaselineOff is not null || state.OptimizedOn is not null;
        if (!state.OriginalStateCaptured)
        {
            // Nothing is measured before the original state is stored.
            if (hasSamples || state.Stage.Length > 0 || state.SessionId.Length > 0 && !IsSafeSessionId(state.SessionId))
                throw Corrupt();
            return;
        }

        if (!IsSafeSessionId(state.SessionId) || string.IsNullOrWhiteSpace(state.PreparationBootMarker))
            throw Corrupt();
        void CheckSample(EffectStateSample? sample, bool optimized)
        {
            if (sample is null)
                return;
            if (sample.Optimized != optimized || sample.CapturedUtc == default || !IsSafeSessionId(sample.SessionId)
                || string.IsNullOrWhiteSpace(sample.RawCsvFile) || !IsSha256Hex(sample.RawCsvSha256) || sample.RawCsvLength <= 0
                || !HasValidRepeatMetrics(sample.Frame.Repeats))
                throw Corrupt();
            ValidateConditionComponents(sample.ConditionComponents, sample.ConditionFingerprint);
            ValidateRuntimeConditions(sample.RuntimeConditions);
        }

        var round = state.FirstRound;
        if (round is not null)
        {
            if (round.BaselineOff is null || round.OptimizedOn is null
                || round.BaselineMeasuredFirst != round.BaselineOff.CapturedUtc <= round.OptimizedOn.CapturedUtc)
                throw Corrupt();
            CheckSample(round.BaselineOff, false);
            CheckSample(round.OptimizedOn, true);
        }

        CheckSample(state.BaselineOff, false);
        CheckSample(state.OptimizedOn, true);
        var currentCount = (state.BaselineOff is null ? 0 : 1) + (state.OptimizedOn is null ? 0 : 1);
        switch (state.Stage)
        {
            case "":
                if (round is not null || currentCount > 0)
                    throw Corrupt();
                break;
            case StageAwaitingOtherState:
                if (currentCount != 1)
                    throw Corrupt();
                // In the reverse round the state measured first is the one the first round measured last.
                if (round is not null && (state.OptimizedOn is not null) != round.BaselineMeasuredFirst)
                    throw Corrupt();
                break;
            case StageAwaitingReverseRound:
                if (round is null || currentCount > 0)
                    throw Corrupt();
                break;
            case StageCompleted:
                if (round is null || currentCount != 2 || string.IsNullOrWhiteSpace(state.LastReportFile)
                    || state.BaselineOff!.CapturedUtc <= state.OptimizedOn!.CapturedUtc == round.BaselineMeasuredFirst)
                    throw Corrupt();
                break;
            default:
                throw Corrupt();
        }
    }

    /// <summary>
    /// Writes the phases' frametimes as "Phase,Frame,FrametimeMs" rows under
    /// effect-validation/&lt;session&gt;/ and returns the path relative to root.
    /// </summary>
    private static string WriteRawCsvAtRoot(string root, string sessionId, bool optimized, IReadOnlyList<BenchmarkPhaseResult> phases)
    {
        if (!IsSafeSessionId(sessionId))
            throw new InvalidOperationException("검증 세션 ID가 올바르지 않습니다.");
        var relative = Path.Combine("effect-validation", sessionId,
            (optimized ? "on_" : "off_") + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N")[..8] + ".csv");
        var path = GetSafeArtifactPath(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var builder = new StringBuilder("Phase,Frame,FrametimeMs\n");
        foreach (var phase in phases)
        {
            for (var index = 0; index < phase.FrametimeMs.Length; index++)
                builder.Append(phase.PhaseNumber.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append((index + 1).ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(phase.FrametimeMs[index].ToString("R", CultureInfo.InvariantCulture)).Append('\n');
        }

        File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
        return relative;
    }
}
