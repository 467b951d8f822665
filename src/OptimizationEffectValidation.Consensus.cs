/*
 * Checks that two OFF/ON frame-rate comparison rounds, measured in opposite order, form a fair
 * reproduction, and turns them into a text report; it also holds helpers that describe condition
 * differences and compare network probe results. BuildConsensusReport first runs BuildReport on
 * each pair. It then throws InvalidOperationException on any mismatch in order, session, boot,
 * build, environment, VBS state, reproduced fingerprints, reused raw CSVs or changed components.
 * Per-round deltas come from EvaluateFrameEvidence, and EvaluateConsensusEvidence passes only when
 * the orders differ and both rounds show a preliminary signal. The network helpers sort both lists
 * by GetNetworkKey so that OFF and ON entries pair up by target.
 */
using System.Text;

namespace PubgLatencyOptimizer;

internal static partial class OptimizationEffectValidation
{
    public static string BuildConsensusReport(EffectValidationRound firstRound, EffectStateSample secondBaseline, EffectStateSample secondOptimized)
    {
        // Both first-round samples must be present, because a round missing either side cannot be
        // paired with the second round.
        var firstBaseline = firstRound.BaselineOff ?? throw new InvalidOperationException("1차 OFF 표본이 없습니다.");
        var firstOptimized = firstRound.OptimizedOn ?? throw new InvalidOperationException("1차 ON 표본이 없습니다.");
        // The returned text is discarded here. Any exception these calls throw stops the consensus
        // report before the cross-round checks run.
        BuildReport(firstBaseline, firstOptimized);
        BuildReport(secondBaseline, secondOptimized);
        // Order comes from capture timestamps, and equal timestamps count as baseline first.
        var firstBaselineMeasuredFirst = firstBaseline.CapturedUtc <= firstOptimized.CapturedUtc;
        var secondBaselineMeasuredFirst = secondBaseline.CapturedUtc <= secondOptimized.CapturedUtc;
        // The stored first-round flag must agree with the timestamps, and the two rounds must
        // differ. For example, OFF→ON followed by ON→OFF passes, while OFF→ON twice throws.
        if (firstRound.BaselineMeasuredFirst != firstBaselineMeasuredFirst || firstBaselineMeasuredFirst == secondBaselineMeasuredFirst)
            throw new InvalidOperationException("두 FPS 비교 라운드가 서로 반대 순서로 측정되지 않았습니다.");
        var samples = new[] { firstBaseline, firstOptimized, secondBaseline, secondOptimized };
        // All four samples must share one session, boot marker, build and VBS state. Only the
        // environment fingerprint is compared case-insensitively; the other strings must match
        // exactly.
        if (samples.Select(sample => sample.SessionId).Distinct(StringComparer.Ordinal).Count() != 1
            || samples.Select(sample => sample.BootMarker).Distinct(StringComparer.Ordinal).Count() != 1
            || samples.Select(sample => sample.BuildVersion).Distinct(StringComparer.Ordinal).Count() != 1
            || samples.Select(sample => sample.EnvironmentFingerprint).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1
            || samples.Select(sample => sample.VbsDisabled).Distinct().Count() != 1)
            throw new InvalidOperationException("반대 순서 재검증 사이에 부팅·앱·게임·그래픽·VBS 환경이 달라졌습니다.");
        // OFF must reproduce OFF and ON must reproduce ON across the rounds, in both the condition
        // fingerprint and the runtime-condition hash.
        if (!string.Equals(firstBaseline.ConditionFingerprint, secondBaseline.ConditionFingerprint, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(firstOptimized.ConditionFingerprint, secondOptimized.ConditionFingerprint, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(firstBaseline.RuntimeConditions.Hash, secondBaseline.RuntimeConditions.Hash, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(firstOptimized.RuntimeConditions.Hash, secondOptimized.RuntimeConditions.Hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("같은 OFF 또는 ON 상태가 두 라운드에서 동일하게 재현되지 않았습니다.");
        var csvFiles = samples.Select(sample => sample.RawCsvFile).ToArray();
        var csvHashes = samples.Select(sample => sample.RawCsvSha256).ToArray();
        static string OrderLabel(bool baselineFirst) => baselineFirst ? "OFF → ON" : "ON → OFF";
        // Four distinct file names and four distinct hashes are required, so a CSV copied under a
        // new name is still rejected by the hash check.
        if (csvFiles.Distinct(StringComparer.OrdinalIgnoreCase).Count() != samples.Length || csvHashes.Distinct(StringComparer.OrdinalIgnoreCase).Count() != samples.Length)
            throw new InvalidOperationException("반대 순서 검증에 같은 원시 FPS 표본이 재사용됐습니다.");
        // A component counts as changed when its hash or its summary differs between OFF and ON in
        // the same round.
        var firstChanged = GetChangedConditionComponents(firstBaseline, firstOptimized);
        var secondChanged = GetChangedConditionComponents(secondBaseline, secondOptimized);
        // The lists must match in content and in order. Order is stable because both lists filter
        // the same RequiredConditionComponents sequence.
        if (!firstChanged.SequenceEqual(secondChanged, StringComparer.Ordinal))
            throw new InvalidOperationException("두 라운드의 실제 ON/OFF 변경 구성요소가 다릅니다.");
        var firstFrame = EvaluateFrameEvidence(firstBaseline.Frame, firstOptimized.Frame);
        var secondFrame = EvaluateFrameEvidence(secondBaseline.Frame, secondOptimized.Frame);
        // Opposite order was already enforced above, so here the result depends on both rounds
        // giving a preliminary signal.
        var consensus = EvaluateConsensusEvidence(firstFrame, firstBaselineMeasuredFirst, secondFrame, secondBaselineMeasuredFirst);
        var sb = new StringBuilder();
        // The title and method wording depend on BuildProfile.EnableRuntimeBooster, and the
        // timestamp uses local time.
        sb.AppendLine(BuildProfile.EnableRuntimeBooster
            ? $"=== 배그 실시간 최적화 반대 순서 재현 검증 ({DateTime.Now:yyyy-MM-dd HH:mm}) ==="
            : $"=== 배그 최적화 반대 순서 재현 검증 ({DateTime.Now:yyyy-MM-dd HH:mm}) ===");
        sb.AppendLine(BuildProfile.EnableRuntimeBooster
            ? "[방식] 정적 최적화와 서비스 상태를 고정하고 0.5ms·렌더 QoS OFF/ON을 각각 45초 × 2회 측정한 뒤 반대 순서로 반복"
            : "[방식] 같은 Windows 부팅에서 OFF와 ON을 각각 45초 × 2회 측정하고, 반대 순서로 한 번 더 반복");
        sb.AppendLine($"[1차 순서] {OrderLabel(firstBaselineMeasuredFirst)}");
        sb.AppendLine($"  평균 {Signed(firstFrame.AverageDelta)} | 1% Low {Signed(firstFrame.OnePercentLowDelta)} | " +
                      $"0.1% Low {Signed(firstFrame.PointOnePercentLowDelta)} | 판정 {(firstFrame.PreliminarySignal ? "개선 신호" : "통과 아님")}");
        sb.AppendLine($"[2차 순서] {OrderLabel(secondBaselineMeasuredFirst)}");
        sb.AppendLine($"  평균 {Signed(secondFrame.AverageDelta)} | 1% Low {Signed(secondFrame.OnePercentLowDelta)} | " +
                      $"0.1% Low {Signed(secondFrame.PointOnePercentLowDelta)} | 판정 {(secondFrame.PreliminarySignal ? "개선 신호" : "통과 아님")}");
        sb.AppendLine();
        // For each metric this line reports the weaker of the two rounds. For example, average
        // deltas of 4.1 and 2.7 report 2.7, so a single strong round cannot inflate the summary.
        sb.AppendLine($"[재현 최저 변화] 평균 {Signed(Math.Min(firstFrame.AverageDelta, secondFrame.AverageDelta))} | " +
                      $"1% Low {Signed(Math.Min(firstFrame.OnePercentLowDelta, secondFrame.OnePercentLowDelta))} | " +
                      $"0.1% Low {Signed(Math.Min(firstFrame.PointOnePercentLowDelta, secondFrame.PointOnePercentLowDelta))}");
        sb.AppendLine(BuildProfile.EnableRuntimeBooster
            ? "[실제 OFF/ON 조건] 정적 최적화 ON 지문은 네 표본에서 동일하고, 상태별 실제 런타임 관측값을 재현"
            : $"[실제 ON/OFF 조건] 두 라운드 모두 동일한 {firstChanged.Length}개 정적 구성요소와 상태별 런타임을 재현");
        sb.AppendLine(BuildProfile.EnableRuntimeBooster
            ? "[네트워크 범위] NIC 설정과 경로는 동일하게 유지했으며, 이 FPS 비교는 핑 개선을 측정하거나 증명하지 않습니다."
            : "[네트워크 범위] NIC·전원·경로 설정 상태는 검증하지만 PUBG 서버 UDP 핑은 이 FPS 검사로 측정하거나 보증하지 않습니다.");
        sb.AppendLine();
        // The verdict text follows the consensus flags; the non-opposite-order branch is checked
        // before the generic failure.
        if (consensus.Verified)
            sb.AppendLine("[최종 판정] 검증 통과: 평균 FPS와 1% Low가 두 반대 순서의 모든 반복에서 함께 상승했고 0.1% Low도 악화되지 않았습니다.");
        else if (!consensus.OppositeOrder)
            sb.AppendLine("[최종 판정] 검증 통과 아님: 측정 순서가 반대로 재현되지 않았습니다.");
        else
            sb.AppendLine("[최종 판정] 검증 통과 아님: 두 반대 순서 모두에서 개선 기준이 재현되지 않았습니다.");
        sb.AppendLine();
        sb.AppendLine("[원시 프레임타임]");
        sb.AppendLine($"- 1차 OFF {firstBaseline.RawCsvFile} | ON {firstOptimized.RawCsvFile}");
        sb.AppendLine($"- 2차 OFF {secondBaseline.RawCsvFile} | ON {secondOptimized.RawCsvFile}");
        return sb.ToString();
    }

    private static ConsensusEvidence EvaluateConsensusEvidence(
        FrameEvidence first,
        bool firstBaselineMeasuredFirst,
        FrameEvidence second,
        bool secondBaselineMeasuredFirst)
    {
        var oppositeOrder = firstBaselineMeasuredFirst != secondBaselineMeasuredFirst;
        // Verification needs both opposite order and a signal in each round; one passing round is
        // not enough.
        return new ConsensusEvidence(oppositeOrder, oppositeOrder && first.PreliminarySignal && second.PreliminarySignal);
    }

    /// <summary>개선 신호는 반복별 원시 지표가 모두 같은 방향으로 재현되고 반복 편차에 따른 요구 변화량을 넘을 때만 true입니다.</summary>
    private static FrameEvidence EvaluateFrameEvidence(EffectFrameMetrics baseline, EffectFrameMetrics optimized)
    {
        // Missing or invalid per-repeat summaries on either side make the comparison impossible,
        // so it throws rather than returning a weak result.
        if (!HasValidRepeatMetrics(baseline.Repeats) || !HasValidRepeatMetrics(optimized.Repeats))
            throw new InvalidDataException("반복별 FPS/Low 요약이 없습니다.");
        // Sorting by PhaseNumber lets Zip pair each ON repeat with the OFF repeat of the same
        // phase. If the counts differ, Zip stops at the shorter list.
        var baselineRepeats = baseline.Repeats.OrderBy(value => value.PhaseNumber).ToArray();
        var optimizedRepeats = optimized.Repeats.OrderBy(value => value.PhaseNumber).ToArray();
        // Each array holds one delta per paired repeat, with the ON value passed to DeltaPercent
        // first and the OFF value second.
        var deltas = optimizedRepeats.Zip(baselineRepeats, (current, original) => DeltaPercent(current.AverageFps, original.AverageFps)).ToArray();
        var lowDeltas = optimizedRepeats.Zip(baselineRepeats, (current, original) => DeltaPercent(current.OnePercentLowFps, original.OnePercentLowFps)).ToArray();
        var pointOneDeltas = optimizedRepeats.Zip(baselineRepeats, (current, original) => DeltaPercent(current.PointOnePercentLowFps, original.PointOnePercentLowFps)).ToArray();
        // Low-tail figures are trusted only when every repeat on both sides has enough frames. The
        // average phase spread must be at most 5 on each side, and the 1% and 0.1% spreads must
        // stay within their own maxima.
        var lowTailSamplingIsSufficient = baselineRepeats.Concat(optimizedRepeats).All(value => value.Frames >= MinimumFramesPerRepeatForLowTail)
            && baseline.PhaseSpreadPercent <= 5 && optimized.PhaseSpreadPercent <= 5
            && baseline.OnePercentLowPhaseSpreadPercent <= MaximumOnePercentLowRepeatSpreadPercent
            && optimized.OnePercentLowPhaseSpreadPercent <= MaximumOnePercentLowRepeatSpreadPercent
            && baseline.PointOnePercentLowPhaseSpreadPercent <= MaximumPointOnePercentLowRepeatSpreadPercent
            && optimized.PointOnePercentLowPhaseSpreadPercent <= MaximumPointOnePercentLowRepeatSpreadPercent;
        // Average and 1% Low must rise in every single repeat, while 0.1% Low may stay flat but
        // must not drop.
        var repeatsImproved = deltas.All(value => value > 0) && lowDeltas.All(value => value > 0) && pointOneDeltas.All(value => value >= 0);
        var averageDelta = DeltaPercent(optimized.AverageFps, baseline.AverageFps);
        var onePercentLowDelta = DeltaPercent(optimized.OnePercentLowFps, baseline.OnePercentLowFps);
        var pointOneLowDelta = DeltaPercent(optimized.PointOnePercentLowFps, baseline.PointOnePercentLowFps);
        // The required gains grow with the noisier side. For example, average spreads of 2 and 6
        // require 2 + 0.5 × 6 = 5, and 1% Low spreads of 4 and 8 require 3 + 0.5 × 8 = 7.
        var averageRequiredDelta = 2 + 0.5 * Math.Max(baseline.PhaseSpreadPercent, optimized.PhaseSpreadPercent);
        var onePercentLowRequiredDelta = 3 + 0.5 * Math.Max(baseline.OnePercentLowPhaseSpreadPercent, optimized.OnePercentLowPhaseSpreadPercent);
        // The overall deltas must clear these thresholds on top of the per-repeat checks, and the
        // overall 0.1% Low must not fall.
        var preliminarySignal = lowTailSamplingIsSufficient && repeatsImproved
            && averageDelta >= averageRequiredDelta && onePercentLowDelta >= onePercentLowRequiredDelta && pointOneLowDelta >= 0;
        return new FrameEvidence(
            lowTailSamplingIsSufficient, repeatsImproved, preliminarySignal, averageDelta, onePercentLowDelta, pointOneLowDelta,
            averageRequiredDelta, onePercentLowRequiredDelta, deltas, lowDeltas, pointOneDeltas);
    }

    /// <summary>
    /// Hashes are compared case-insensitively and summaries case-sensitively. The result keeps
    /// RequiredConditionComponents order, which the round comparison relies on.
    /// </summary>
    private static string[] GetChangedConditionComponents(EffectStateSample baseline, EffectStateSample optimized) =>
        RequiredConditionComponents.Where(name =>
        {
            var originalComponent = baseline.ConditionComponents[name];
            var currentComponent = optimized.ConditionComponents[name];
            return !string.Equals(originalComponent.Hash, currentComponent.Hash, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(originalComponent.Summary, currentComponent.Summary, StringComparison.Ordinal);
        }).ToArray();

    private static void AppendConditionDifferences(
        StringBuilder sb,
        EffectStateSample baseline,
        EffectStateSample optimized,
        IReadOnlyList<string> changedComponents)
    {
        // In the runtime-booster build only a fixed note is written for the static state, but the
        // changed components are still listed below it.
        sb.AppendLine(BuildProfile.EnableRuntimeBooster
            ? "[정적 최적화] ON 고정 · OFF/ON 지문 동일"
            : $"[실제 ON/OFF 조건 차이] {changedComponents.Count}개 구성요소");
        foreach (var name in changedComponents) {
            var originalComponent = baseline.ConditionComponents[name];
            var currentComponent = optimized.ConditionComponents[name];
            // The [..12] slices show hash prefixes and need hashes of at least 12 characters; a
            // shorter hash throws.
            sb.AppendLine($"- {ConditionComponentLabels[name]}: OFF {originalComponent.Summary} → ON {currentComponent.Summary} " +
                          $"(해시 {originalComponent.Hash[..12]}→{currentComponent.Hash[..12]})");
        }
        // The runtime line appears only when the OFF and ON runtime hashes differ.
        if (!string.Equals(baseline.RuntimeConditions.Hash, optimized.RuntimeConditions.Hash, StringComparison.OrdinalIgnoreCase)) {
            sb.AppendLine($"- 게임 중 런타임: OFF {baseline.RuntimeConditions.Summary} → " +
                          $"ON {optimized.RuntimeConditions.Summary} " +
                          $"(해시 {baseline.RuntimeConditions.Hash[..12]}→{optimized.RuntimeConditions.Hash[..12]})");
        }
    }

    private static void AppendNetworkComparison(
        StringBuilder sb,
        IReadOnlyList<EffectNetworkMetrics> baseline,
        IReadOnlyList<EffectNetworkMetrics> optimized)
    {
        // Both sides are sorted by the same key and comparer, so the sorted key lists can be
        // compared element by element.
        var baselineOrdered = baseline.OrderBy(GetNetworkKey, StringComparer.OrdinalIgnoreCase).ToArray();
        var optimizedOrdered = optimized.OrderBy(GetNetworkKey, StringComparer.OrdinalIgnoreCase).ToArray();
        var baselineTargets = baselineOrdered.Select(GetNetworkKey).ToArray();
        var optimizedTargets = optimizedOrdered.Select(GetNetworkKey).ToArray();
        // An empty baseline, or any difference in target keys, makes the whole comparison
        // unavailable instead of partial.
        if (baselineTargets.Length == 0 || !baselineTargets.SequenceEqual(optimizedTargets, StringComparer.OrdinalIgnoreCase)) {
            sb.AppendLine("- 비교 불가: 같은 기본 경로와 게이트웨이/DNS 대상이 아닙니다.");
            return;
        }
        // Adapter, interface index and gateway are printed once, taken from the first baseline
        // entry after sorting.
        var path = baselineOrdered[0];
        sb.AppendLine($"- 경로: {path.AdapterName} (ifIndex {path.InterfaceIndex}), " + $"gateway {path.Gateway}");
        foreach (var off in baselineOrdered) {
            // The ON entry is found by key. After the sequence check, a match exists for every
            // baseline key.
            var on = optimizedOrdered.First(item => string.Equals(GetNetworkKey(item), GetNetworkKey(off), StringComparison.OrdinalIgnoreCase));
            // Targets without enough replies on either side are still listed with their
            // received/sent counts, but they are excluded from judgement.
            if (!IsEligibleNetworkTarget(off) || !IsEligibleNetworkTarget(on)) {
                sb.AppendLine(
                    $"- {off.Kind} {off.Target}: 응답 표본 부족 " +
                    $"(OFF {off.Received}/{off.Sent}, ON {on.Received}/{on.Sent}) — 판정 제외");
                continue;
            }
            sb.AppendLine($"- {off.Kind} {off.Target}: 중앙값 {off.MedianMs:0.0}→{on.MedianMs:0.0}ms, " +
                          $"P95 {off.P95Ms:0.0}→{on.P95Ms:0.0}ms, 지터 {off.JitterMs:0.0}→{on.JitterMs:0.0}ms, " +
                          $"ICMP 무응답 {off.LossPercent:0.0}→{on.LossPercent:0.0}% ({off.Sent}회)");
        }
    }

    /// <summary>
    /// The verdict uses the same sorting and key check as AppendNetworkComparison, so pairing by
    /// index below lines up the same targets.
    /// </summary>
    private static NetworkComparisonResult GetNetworkVerdict(IReadOnlyList<EffectNetworkMetrics> baseline, IReadOnlyList<EffectNetworkMetrics> optimized)
    {
        var baselineOrdered = baseline.OrderBy(GetNetworkKey, StringComparer.OrdinalIgnoreCase).ToArray();
        var optimizedOrdered = optimized.OrderBy(GetNetworkKey, StringComparer.OrdinalIgnoreCase).ToArray();
        var baselineTargets = baselineOrdered.Select(GetNetworkKey).ToArray();
        var optimizedTargets = optimizedOrdered.Select(GetNetworkKey).ToArray();
        if (baselineTargets.Length == 0 || !baselineTargets.SequenceEqual(optimizedTargets, StringComparer.OrdinalIgnoreCase))
            return new NetworkComparisonResult(NetworkComparisonStatus.Unavailable, "측정 불가 — 같은 기본 경로와 대상이 아닙니다.");
        var eligiblePairs = 0;
        var improvementSignal = false;
        var worseningSignal = false;
        for (var index = 0; index < baselineOrdered.Length; index++) {
            var off = baselineOrdered[index];
            var on = optimizedOrdered[index];
            if (!IsEligibleNetworkTarget(off) || !IsEligibleNetworkTarget(on))
                continue;
            eligiblePairs++;
            // A worsening overrides any improvement. For example, a P95 change of 20→22.5 ms on
            // one target yields WorseningSignal even if another target's loss fell by 3 points.
            if (on.P95Ms - off.P95Ms >= 2.0 || on.LossPercent - off.LossPercent >= 2.0)
                worseningSignal = true;
            if (off.P95Ms - on.P95Ms >= 2.0 || off.LossPercent - on.LossPercent >= 2.0)
                improvementSignal = true;
        }
        // Unavailable is returned when no pair is eligible, even if the target lists matched.
        if (eligiblePairs == 0)
            return new NetworkComparisonResult(NetworkComparisonStatus.Unavailable, "측정 불가 — 90% 이상 응답한 공통 ICMP 대상이 없습니다.");
        if (worseningSignal)
            return new NetworkComparisonResult(NetworkComparisonStatus.WorseningSignal, "사전 기준(2ms 또는 2%p)을 넘는 악화 신호가 관찰됐습니다.");
        if (improvementSignal)
            return new NetworkComparisonResult(NetworkComparisonStatus.ImprovementSignal, "사전 기준을 넘어 P95 또는 ICMP 무응답률이 낮아진 신호가 관찰됐습니다.");
        // This is reached only when at least one eligible pair exists and no change reached 2 ms
        // or 2 points either way.
        return new NetworkComparisonResult(NetworkComparisonStatus.NoThresholdCrossing, "사전 기준을 넘는 변화가 관찰되지 않았습니다.");
    }
}
