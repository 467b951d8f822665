/*
 * Runs an end-to-end self test of the effect-validation logic against synthetic data and also
 * holds small shared helpers for number formatting, fixture building and network path identity.
 * RunSelfTest works in a private temporary folder and exercises file fingerprints, frame
 * statistics, phase and runtime checks, saved-state structure rules, condition fingerprints, frame
 * and consensus verdicts, raw CSV integrity and network verdicts, each recorded as a boolean. All
 * booleans and the expected metric values are combined into one result, so a single wrong outcome
 * makes the test fail. Any exception also yields false, and the temporary folder is removed
 * whether the test passes or not.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.IO;

namespace PubgLatencyOptimizer;

internal static partial class OptimizationEffectValidation
{
    private static readonly string[] RequiredConditionComponents =
    [
        RegistrySystemComponent,
        PowerComponent,
        NicComponent,
        NvidiaComponent,
        UnicornNetworkComponent
    ];

    /// <summary>
    /// Display labels keyed by the same component constants, compared ordinally, so a key must
    /// match its constant exactly.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ConditionComponentLabels =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [RegistrySystemComponent] = "레지스트리/시스템",
            [PowerComponent] = "전원",
            [NicComponent] = "NIC",
            [NvidiaComponent] = "NVIDIA",
            [UnicornNetworkComponent] = "Unicorn 서비스/소유 WinDivert"
        };

    /// <summary>
    /// Serializer settings that write indented JSON and match property names without regard to case
    /// when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Returns true only when every scenario below behaves as expected; it never throws, because
    /// failures of any kind become false.
    /// </summary>
    public static bool RunSelfTest()
    {
        // A fresh GUID in "N" form makes the folder name unique per run, so parallel or leftover
        // runs cannot share fixtures.
        var root = Path.Combine(Path.GetTempPath(), "LanrodorEffectSelfTest_" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(root);
            var fixturePath = Path.Combine(root, "TslGame.exe");
            // A four-byte file is too small to carry a version resource, which lets the test check
            // that fingerprinting works without version data.
            File.WriteAllBytes(fixturePath, [0x4D, 0x5A, 0x00, 0x00]);
            var versionInfo = FileVersionInfo.GetVersionInfo(fixturePath);
            var versionResourceAbsent = string.IsNullOrWhiteSpace(versionInfo.FileVersion)
                && string.IsNullOrWhiteSpace(versionInfo.ProductVersion);
            // Fingerprinting the same unchanged file twice must give ordinally equal strings;
            // otherwise fingerprintRepeatable is false.
            var fingerprintCaptured = PubgTargets.TryGetFileIdentityFingerprint(fixturePath, out var first);
            var fingerprintRepeatable = PubgTargets.TryGetFileIdentityFingerprint(fixturePath, out var second)
                && first.Equals(second, StringComparison.Ordinal);
            // Appending one byte with no sharing changes the content and length, so the
            // fingerprint taken afterwards must differ from the first one.
            using (var writer = new FileStream(fixturePath, FileMode.Append, FileAccess.Write, FileShare.None)) writer.WriteByte(1);
            var changedContent = PubgTargets.TryGetFileIdentityFingerprint(fixturePath, out var changed)
                && !first.Equals(changed, StringComparison.Ordinal);
            File.Delete(fixturePath);
            // Once the file is deleted, TryGetFileIdentityFingerprint is expected to report
            // failure rather than throw.
            var missingFixture = !PubgTargets.TryGetFileIdentityFingerprint(fixturePath, out _);
            var fileIdentityChecksPassed = versionResourceAbsent && fingerprintCaptured && fingerprintRepeatable && changedContent && missingFixture;

            // 9900 frames at 4 ms, 90 at 10 ms and 10 at 20 ms give 10000 frames with a mean of
            // 40700/10000 = 4.07 ms; the final check expects average FPS between 240 and 250, 0.1%
            // low exactly 50 (1000/20), P99 frametime 4 ms and 10 frames over 16 ms.
            var frames = Enumerable.Repeat(4d, 9900).Concat(Enumerable.Repeat(10d, 90)).Concat(Enumerable.Repeat(20d, 10)).ToArray();
            var overall = CalculateFrameMetrics(frames);
            var shortSeries = false;
            // A 2999-frame series must throw InvalidOperationException; that is the only way
            // shortSeries becomes true.
            try { CalculateFrameMetrics(frames.Take(2999).ToArray()); }
            catch (InvalidOperationException) { shortSeries = true; }

            var start = DateTime.UtcNow.AddMinutes(-4);
            // Two phases 122 seconds apart, each lasting 120 seconds and reporting the workflow's
            // minimum capture time and frame count, with average FPS 101 and 102.
            var phases = Enumerable.Range(1, 2).Select(i => new BenchmarkPhaseResult
            {
                PhaseNumber = i,
                StartedUtc = start.AddSeconds((i - 1) * 122),
                EndedUtc = start.AddSeconds((i - 1) * 122 + 120),
                ElapsedSeconds = PubgTelemetryWorkflow.MinimumCaptureSeconds,
                FrameCount = PubgTelemetryWorkflow.MinimumRawFrames,
                AvgFps = 100 + i,
                OnePercentLowFps = 100 * 0.99f,
                PointOnePercentLowFps = 100 * 0.999f
            }).ToArray();
            // The untouched phases must pass; if this call throws, the outer catch makes the whole
            // test return false.
            ValidatePhases(false, phases);
            var boosterMismatchRejected = false;
            // Turning the booster on for only the second phase must be rejected, and it is
            // switched back off so that later steps use matching phases.
            phases[1].BoosterEnabled = true;
            try { ValidatePhases(false, phases); } catch (InvalidOperationException) { boosterMismatchRejected = true; }
            phases[1].BoosterEnabled = false;
            var repeats = CalculateRepeatMetrics(phases.Select(phase => (phase.PhaseNumber, (IReadOnlyList<double>)phase.FrametimeMs)));
            overall.Repeats = repeats.ToList();
            PopulateRepeatSpreads(overall, repeats);
            var runtimeConditions = CreateRuntimeConditions(phases);
            var runtimeConditionsValid = HasValidRuntimeConditions(runtimeConditions);
            // A copy of the first phase's runtime snapshot with RequestedEnabled set to true; the
            // check expects normalizing both to give the same text, so RequestedEnabled must not
            // affect the normalized conditions.
            var expectedRuntimeState = new BenchmarkRuntimeSnapshot
            {
                RequestedEnabled = true,
                TimerRequestActive = phases[0].RuntimeState.TimerRequestActive,
                ActualTimerResolutionMs = phases[0].RuntimeState.ActualTimerResolutionMs,
                CollectorProcessPriority = phases[0].RuntimeState.CollectorProcessPriority,
                CollectorThreadPriority = phases[0].RuntimeState.CollectorThreadPriority,
                GamePriorities = phases[0].RuntimeState.GamePriorities,
                ServiceStates = phases[0].RuntimeState.ServiceStates,
                PriorityVerifiedProcessCount = phases[0].RuntimeState.PriorityVerifiedProcessCount
            };
            var requestedEnabledIgnored = string.Equals(
                NormalizeRuntimeConditions(phases[0].RuntimeState),
                NormalizeRuntimeConditions(expectedRuntimeState),
                StringComparison.Ordinal);

            var defaultState = new EffectValidationState();
            // A default state is expected to make the next runtime comparison start in the on
            // state.
            var newSessionStartsOn = GetNextRuntimeComparisonState(defaultState);
            ValidateStateStructure(defaultState);
            var missingOriginalStateRejected = false;
            // Marking the original state as captured on an otherwise empty state must make
            // structure validation throw InvalidDataException.
            defaultState.OriginalStateCaptured = true;
            try { ValidateStateStructure(defaultState); }
            catch (InvalidDataException) { missingOriginalStateRejected = true; }

            // Each of the four older schema and protocol pairs (schema 3 to 6) must throw
            // LegacyEffectStateException rather than be accepted or fail with another error.
            var v1State = new EffectValidationState { SchemaVersion = 3, ProtocolVersion = "quick-effect-v1" };
            var v1Rejected = false;
            try { ValidateStateStructure(v1State); } catch (LegacyEffectStateException) { v1Rejected = true; }
            var v2State = new EffectValidationState { SchemaVersion = 4, ProtocolVersion = "quick-effect-v2" };
            var v2Rejected = false;
            try { ValidateStateStructure(v2State); } catch (LegacyEffectStateException) { v2Rejected = true; }
            var v3State = new EffectValidationState { SchemaVersion = 5, ProtocolVersion = "quick-effect-v3" };
            var v3Rejected = false;
            try { ValidateStateStructure(v3State); } catch (LegacyEffectStateException) { v3Rejected = true; }
            var v4State = new EffectValidationState { SchemaVersion = 6, ProtocolVersion = "quick-effect-v4" };
            var v4Rejected = false;
            try { ValidateStateStructure(v4State); } catch (LegacyEffectStateException) { v4Rejected = true; }
            var legacySettings = new AppSettings { NetworkAdapterRestartPending = true };
            // A pending network adapter restart alone must count as a pending reboot.
            var adapterRestartCountsAsPending = HasPendingReboot(legacySettings);
            legacySettings.NetworkAdapterRestartPending = false;
            legacySettings.LegacyDpeRebootBootMarker = "BOOTID:SELFTEST";
            // With only the legacy boot marker set, the pending-reboot answer must be true in
            // non-public builds and false in public ones.
            var legacyDpeMarkerFollowsBuildProfile = HasPendingReboot(legacySettings) ==
                                           !BuildProfile.IsPublicDistribution;

            // Every required component gets a unique raw entry and summary, so the fingerprint
            // covers all of them.
            var requiredComponents = RequiredConditionComponents.ToDictionary(
                name => name,
                name => CreateConditionComponent(
                    ["raw-" + name],
                    "값=" + name),
                StringComparer.Ordinal);
            var componentFingerprint = ComputeConditionFingerprint(requiredComponents);
            ValidateConditionComponents(requiredComponents, componentFingerprint);
            // Changing one summary after the fingerprint was computed must make validation against
            // the old fingerprint throw InvalidDataException.
            requiredComponents[RegistrySystemComponent].Summary = "값=변조";
            var tamperedComponentRejected = false;
            try { ValidateConditionComponents(requiredComponents, componentFingerprint); }
            catch (InvalidDataException) { tamperedComponentRejected = true; }

            var measurementComponents = new Dictionary<string, EffectConditionComponent>(StringComparer.Ordinal);
            // Summaries written in the target form for each component, so that the measurement
            // checks below accept them.
            measurementComponents[RegistrySystemComponent] = CreateConditionComponent(
                ["registry-target"],
                "DVR=user:0,capture:0,policy:0; " +
                "GameMode=allow:1,enabled:1; Widgets=0; Mouse=speed:0,thresholds:0,0;");
            measurementComponents[PowerComponent] = CreateConditionComponent(
                ["power-target"],
                "활성=selftest; CPU_MAX=AC:0x00000064,DC:0x00000064; 전체조회=성공");
            measurementComponents[NicComponent] = CreateConditionComponent(
                ["nic-target"],
                "드라이버=조회성공; 대상값일치=3/3; 속성=3");
            measurementComponents[NvidiaComponent] = CreateConditionComponent(
                ["nvidia-target"],
                "관리=예; NVAPI=가능; PUBG프로필=발견; 최대성능=예; 전체목표=예");
            measurementComponents[UnicornNetworkComponent] = CreateConditionComponent(
                ["unicorn-target"],
                "자동관리=예; 목록조회=성공");
            var measurementFingerprint = ComputeConditionFingerprint(measurementComponents);
            var measurementSnapshot = new EffectConditionSnapshot(
                measurementFingerprint,
                measurementComponents);
            var measurementDecisionValid = true;
            try
            {
                // Both calls must pass with target values, with and without the includeNvidia
                // check; any exception sets measurementDecisionValid to false.
                ValidateConditionSnapshotForMeasurement(measurementSnapshot, includeNvidia: false);
                ValidateConditionSnapshotForMeasurement(measurementSnapshot, includeNvidia: true);
            }
            catch
            {
                measurementDecisionValid = false;
            }

            // Replacing the includeNvidia component with a summary whose mode flags are negative,
            // and refingerprinting, isolates the mode check from the tamper check.
            measurementComponents[NvidiaComponent] = CreateConditionComponent(
                ["nvidia-wrong"],
                "관리=예; NVAPI=가능; PUBG프로필=발견; 최대성능=아니오; 전체목표=아니오");
            var wrongModeSnapshot = new EffectConditionSnapshot(
                ComputeConditionFingerprint(measurementComponents),
                measurementComponents);
            var wrongModeRejected = false;
            // With a valid fingerprint but the wrong mode, the includeNvidia check must throw
            // InvalidOperationException.
            try { ValidateConditionSnapshotForMeasurement(wrongModeSnapshot, includeNvidia: true); }
            catch (InvalidOperationException) { wrongModeRejected = true; }

            // Baseline overall and both repeats at 100 average, 80 one-percent low and 60
            // point-one-percent low FPS, with 5000 frames each.
            var baselineFrames = CreateFrames(100, 80, 60, (100, 80, 60, 5000), (100, 80, 60, 5000));
            // The second repeat's one-percent low of 79 falls below the baseline's 80 while the
            // first rises to 85, so RepeatDirectionConsistent must be false.
            var inconsistentRepeats = EvaluateFrameEvidence(
                baselineFrames,
                CreateFrames(102.5, 82, 62, (103, 85, 62, 5000), (102, 79, 62, 5000)));
            // One-percent lows of 88 and 78 are 10 FPS apart across repeats, and this case must be
            // reported as not Stable.
            var unstableOnePercentLow = EvaluateFrameEvidence(
                baselineFrames,
                CreateFrames(105, 83, 65, (105, 88, 65, 5000), (105, 78, 65, 5000)));
            // Both repeats equal at 105, 86 and 64 against the baseline, and this must be reported
            // as a preliminary signal.
            var preliminarySignal = EvaluateFrameEvidence(
                baselineFrames,
                CreateFrames(105, 86, 64, (105, 86, 64, 5000), (105, 86, 64, 5000)));
            // Same values as the preliminary case, but the first repeat has only 2999 frames, and
            // Stable must then be false.
            var shortMetricEvidence = EvaluateFrameEvidence(
                baselineFrames,
                CreateFrames(105, 86, 64, (105, 86, 64, 2999), (105, 86, 64, 5000)));
            // A verdict needs two rounds measured in opposite orders. Two rounds that both
            // measured the baseline first are not opposite and cannot verify.
            var orderedVerification = EvaluateConsensusEvidence(preliminarySignal, firstBaselineMeasuredFirst: true, preliminarySignal, secondBaselineMeasuredFirst: false);
            var sameOrderVerification = EvaluateConsensusEvidence(preliminarySignal, firstBaselineMeasuredFirst: true, preliminarySignal, secondBaselineMeasuredFirst: true);
            // Opposite orders alone are not enough: when one round fails its frame checks,
            // OppositeOrder stays true but Verified must be false.
            var oppositeOrderWithFailingRound = EvaluateConsensusEvidence(preliminarySignal, firstBaselineMeasuredFirst: true, inconsistentRepeats, secondBaselineMeasuredFirst: false);

            // Restores the target-mode summary and fingerprint before the state-structure
            // scenarios.
            measurementComponents[NvidiaComponent] = CreateConditionComponent(
                ["nvidia-target"],
                "관리=예; NVAPI=가능; PUBG프로필=발견; 최대성능=예; 전체목표=예");
            measurementFingerprint = ComputeConditionFingerprint(measurementComponents);
            var structureSessionId = Guid.NewGuid().ToString("N");
            var structureStart = DateTime.UtcNow.AddHours(-1);
            // The first round measures off at +0 min and then on at +1 min, matching
            // BaselineMeasuredFirst = true.
            var preparedOff = CreateValidRawSample(false, structureStart, "a-off");
            var preparedOn = CreateValidRawSample(true, structureStart.AddMinutes(1), "b-on");
            var preparationRound = new EffectValidationRound
            {
                BaselineMeasuredFirst = true,
                BaselineOff = preparedOff,
                OptimizedOn = preparedOn
            };
            // A state that has finished its first round and awaits the reverse round must pass
            // structure validation.
            var preparedReverse = new EffectValidationState
            {
                SessionId = structureSessionId,
                Stage = StageAwaitingReverseRound,
                OriginalStateCaptured = true,
                PreparationBootMarker = "BOOTID:SELFTEST",
                FirstRound = preparationRound
            };
            var preparedReverseAccepted = true;
            try { ValidateStateStructure(preparedReverse); }
            catch { preparedReverseAccepted = false; }

            preparedReverse.Stage = StageAwaitingOtherState;
            // For the reverse round the on sample comes first at +2 min, and the state that awaits
            // the other sample must still be accepted.
            preparedReverse.OptimizedOn = CreateValidRawSample(true, structureStart.AddMinutes(2), "c-on");
            var preparedFinalAccepted = true;
            try { ValidateStateStructure(preparedReverse); }
            catch { preparedFinalAccepted = false; }

            preparedReverse.Stage = StageCompleted;
            // Completing the reverse round with the off sample at +3 min gives on-then-off, the
            // opposite of the first round, so the completed state must be accepted.
            preparedReverse.BaselineOff = CreateValidRawSample(false, structureStart.AddMinutes(3), "d-off");
            preparedReverse.LastReportFile = "verified.txt";
            var preparedCompletedAccepted = true;
            try { ValidateStateStructure(preparedReverse); }
            catch { preparedCompletedAccepted = false; }

            // Off at +2 min and on at +3 min repeat the first round's baseline-first order, so
            // this completed state must be rejected with InvalidDataException.
            var invalidCompleted = new EffectValidationState
            {
                SessionId = structureSessionId,
                Stage = StageCompleted,
                OriginalStateCaptured = true,
                PreparationBootMarker = "BOOTID:SELFTEST",
                FirstRound = preparationRound,
                BaselineOff = CreateValidRawSample(false, structureStart.AddMinutes(2), "e-off"),
                OptimizedOn = CreateValidRawSample(true, structureStart.AddMinutes(3), "f-on"),
                LastReportFile = "invalid.txt"
            };
            var invalidCompletedRejected = false;
            try { ValidateStateStructure(invalidCompleted); }
            catch (InvalidDataException) { invalidCompletedRejected = true; }

            var sid = Guid.NewGuid().ToString("N");
            // The raw CSV is written under the temporary root, and its SHA-256, byte length and
            // row count (10000) are stored in the sample so validation can compare them.
            var raw = WriteRawCsvAtRoot(root, sid, false, phases);
            var rawPath = GetSafeArtifactPath(root, raw);
            var sample = new EffectStateSample { SessionId = sid, Optimized = false, Frame = overall, RawCsvFile = raw, RawCsvSha256 = ComputeSha256(rawPath), RawCsvLength = new FileInfo(rawPath).Length, RawCsvRows = frames.Length };
            ValidateRawArtifactAtRoot(sample, root);
            // Appending text changes both the hash and the length, so validating again must throw
            // InvalidDataException.
            File.AppendAllText(rawPath, "tamper");
            var tamperedRawRejected = false;
            try { ValidateRawArtifactAtRoot(sample, root); } catch (InvalidDataException) { tamperedRawRejected = true; }

            // A target with 119 received replies must still be eligible.
            var nearlyFullTarget = CreateNetworkMetrics("192.0.2.1", "selftest", 1d, 119, "192.0.2.254");
            ValidateNetworkMetrics([nearlyFullTarget]);
            // -1 marks a lost reply, as in CreatePingSamples; with a loss between the two replies,
            // jitter must be reported as -1.
            var lossySeries = SummarizeNetwork("192.0.2.1", "selftest", [1d, -1d, 9d], "adapter-selftest", "Ethernet", 7, "192.0.2.254");
            // 108 received replies must stay eligible and 107 must not, which fixes the loss
            // tolerance at this boundary.
            var toleratedLoss = CreateNetworkMetrics("192.0.2.1", "gateway", 10d, 108, "192.0.2.254");
            var excessiveLoss = CreateNetworkMetrics("192.0.2.1", "gateway", 10d, 107, "192.0.2.254");
            var gatewayBaseline = CreateNetworkMetrics("192.0.2.1", "gateway", 10d, PingSamples, "192.0.2.254");
            var gatewayOptimized = CreateNetworkMetrics("192.0.2.1", "gateway", 10d, PingSamples, "192.0.2.254");
            var baselineMissingDns = CreateNetworkMetrics("192.0.2.2", "dns", 10d, 0, "192.0.2.254");
            var optimizedMissingDns = CreateNetworkMetrics("192.0.2.2", "dns", 10d, 0, "192.0.2.254");
            // If the gateway is unchanged and DNS has no replies, the result is no threshold
            // crossing. A DNS target alone without replies leaves the status Unavailable.
            var gatewayStatus = GetNetworkVerdict([gatewayBaseline, baselineMissingDns], [gatewayOptimized, optimizedMissingDns]).Status;
            var dnsUnavailableNoDecision = GetNetworkVerdict([baselineMissingDns], [optimizedMissingDns]).Status;
            // Gateway latency falling from 10 to 7 ms with full replies must give
            // ImprovementSignal.
            var latencyImprovement = GetNetworkVerdict(
                [CreateNetworkMetrics("192.0.2.1", "gateway", 10d, PingSamples, "192.0.2.254")],
                [CreateNetworkMetrics("192.0.2.1", "gateway", 7d, PingSamples, "192.0.2.254")]).Status;
            // When gateway latency improves from 10 to 7 ms but DNS worsens from 10 to 13 ms, the
            // verdict must be WorseningSignal.
            var latencyRegression = GetNetworkVerdict(
                [CreateNetworkMetrics("192.0.2.1", "gateway", 10d, PingSamples, "192.0.2.254"), CreateNetworkMetrics("192.0.2.2", "dns", 10d, PingSamples, "192.0.2.254")],
                [CreateNetworkMetrics("192.0.2.1", "gateway", 7d, PingSamples, "192.0.2.254"), CreateNetworkMetrics("192.0.2.2", "dns", 13d, PingSamples, "192.0.2.254")]).Status;
            // The same target reached through a different gateway must make the comparison
            // Unavailable instead of comparing latencies.
            var gatewayChangedStatus = GetNetworkVerdict(
                [gatewayBaseline],
                [CreateNetworkMetrics("192.0.2.1", "gateway", 10d, PingSamples, "192.0.2.253")]).Status;
            return overall.Frames == 10000 && overall.AverageFps > 240 && overall.AverageFps < 250
                   && overall.OnePercentLowFps > 90 && overall.OnePercentLowFps < 92 && overall.PointOnePercentLowFps == 50
                   && overall.P99FrametimeMs == 4 && overall.Over16Ms == 10
                   && fileIdentityChecksPassed && shortSeries && boosterMismatchRejected
                   && missingOriginalStateRejected && v1Rejected && v2Rejected && v3Rejected && v4Rejected
                   && newSessionStartsOn
                   && adapterRestartCountsAsPending && legacyDpeMarkerFollowsBuildProfile
                   && runtimeConditionsValid && requestedEnabledIgnored
                   && !inconsistentRepeats.RepeatDirectionConsistent && !unstableOnePercentLow.Stable
                   && preliminarySignal.PreliminarySignal && !shortMetricEvidence.Stable
                   && orderedVerification.Verified
                   && !sameOrderVerification.OppositeOrder && !sameOrderVerification.Verified
                   && oppositeOrderWithFailingRound.OppositeOrder && !oppositeOrderWithFailingRound.Verified
                   && tamperedComponentRejected
                   && measurementDecisionValid && wrongModeRejected
                   && preparedReverseAccepted && preparedFinalAccepted && preparedCompletedAccepted
                   && invalidCompletedRejected
                   && tamperedRawRejected
                   && IsEligibleNetworkTarget(nearlyFullTarget)
                   && lossySeries.JitterMs == -1d
                   && IsEligibleNetworkTarget(toleratedLoss) && !IsEligibleNetworkTarget(excessiveLoss)
                   && gatewayStatus == NetworkComparisonStatus.NoThresholdCrossing
                   && dnsUnavailableNoDecision == NetworkComparisonStatus.Unavailable
                   && latencyImprovement == NetworkComparisonStatus.ImprovementSignal
                   && latencyRegression == NetworkComparisonStatus.WorseningSignal
                   && gatewayChangedStatus == NetworkComparisonStatus.Unavailable;
        }
        catch
        {
            // Any unexpected exception, including one from a step meant to pass, counts as a
            // failed self test.
            return false;
        }
        finally
        {
            // Cleanup errors are swallowed so that deleting the temporary folder cannot throw out
            // of the method and replace its result.
            try { Directory.Delete(root, true); } catch { }
        }
    }

    internal static string FormatNumber(double value)
    {
        // One decimal place with invariant culture, so 12.34 becomes "12.3" whatever the user's
        // locale.
        return value.ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Wraps a percentage in a span whose class is good, bad or same; with lowerIsBetter the
    /// meaning flips, so +12.3 gives "good" normally and "bad" when lower is better, and 0 gives
    /// "same" with no sign.
    /// </summary>
    internal static string FormatChangePercent(double value, bool lowerIsBetter = false)
    {
        var prefix = value > 0 ? "+" : "";
        var good = lowerIsBetter ? value < 0d : value > 0d;
        var bad = lowerIsBetter ? value > 0d : value < 0d;
        var css = good ? "good" : bad ? "bad" : "same";
        return $"<span class=\"{css}\">{prefix}{FormatNumber(value)}%</span>";
    }

    /// <summary>
    /// Builds frame metrics with given overall values and exactly two repeats, phases 1 and 2, then
    /// computes the spreads from those repeats the same way real data would be.
    /// </summary>
    internal static EffectFrameMetrics CreateFrames(
        double average,
        double oneLow,
        double pointOne,
        (double Average, double OnePercentLow, double PointOnePercentLow, int Frames) first,
        (double Average, double OnePercentLow, double PointOnePercentLow, int Frames) second)
    {
        var result = new EffectFrameMetrics { AverageFps = average, OnePercentLowFps = oneLow, PointOnePercentLowFps = pointOne };
        result.Repeats = [
            new() { PhaseNumber = 1, Frames = first.Frames, AverageFps = first.Average, OnePercentLowFps = first.OnePercentLow, PointOnePercentLowFps = first.PointOnePercentLow },
            new() { PhaseNumber = 2, Frames = second.Frames, AverageFps = second.Average, OnePercentLowFps = second.OnePercentLow, PointOnePercentLowFps = second.PointOnePercentLow }
        ];
        PopulateRepeatSpreads(result, result.Repeats);
        return result;
    }

    /// <summary>
    /// Returns PingSamples entries: received copies of rtt followed by -1 markers for the lost
    /// replies; a received value above PingSamples makes Enumerable.Repeat throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal static double[] CreatePingSamples(double rtt, int received = PingSamples)
    {
        return Enumerable.Repeat(rtt, received).Concat(Enumerable.Repeat(-1d, PingSamples - received)).ToArray();
    }

    /// <summary>
    /// Runs synthetic samples through the real SummarizeNetwork, using a fixed adapter name, type
    /// and interface index so that only target, latency, loss and gateway differ between cases.
    /// </summary>
    internal static EffectNetworkMetrics CreateNetworkMetrics(string target, string kind, double rtt, int received = PingSamples, string gateway = "192.0.2.254")
    {
        return SummarizeNetwork(target, kind, CreatePingSamples(rtt, received), "adapter-selftest", "Ethernet", 7, gateway);
    }

    /// <summary>
    /// Identifies the network path in use; the fingerprint changes when the adapter id, name or
    /// type, the gateway or the DNS server list changes.
    /// </summary>
    private sealed record NetworkPathContext(
        NetworkInterface Adapter,
        int InterfaceIndex,
        string Gateway,
        string[] DnsServers)
    {
        /// <summary>
        /// The DNS servers are joined in the order they are stored, so the same servers in a
        /// different order give a different fingerprint.
        /// </summary>
        public string Fingerprint => string.Join('|', Adapter.Id, Adapter.Name, Adapter.NetworkInterfaceType,
            Gateway, string.Join(",", DnsServers));
    }

    /// <summary>
    /// Pairs a service name with a hash of its image path.
    /// </summary>
    private sealed record OwnedUnicornDriver(string ServiceName, string ImagePathHash);

    /// <summary>
    /// A separate type lets callers tell states from older protocols apart from other invalid data,
    /// while it can still be caught as an IOException.
    /// </summary>
    private sealed class LegacyEffectStateException : IOException
    {
        public LegacyEffectStateException()
            : base("이전 효과 검증 프로토콜 상태입니다.")
        {
        }
    }
}
