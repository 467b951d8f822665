/*
 * Declares two private positional records that bundle evidence flags and delta values inside the
 * partial validation class.
 */
namespace PubgLatencyOptimizer;

internal static partial class OptimizationEffectValidation
{
    private sealed record ConsensusEvidence(bool OppositeOrder, bool Verified);
    /// <summary>
    /// Record equality compares the three array members by reference, not by their contents.
    /// </summary>
    private sealed record FrameEvidence(bool Stable, bool RepeatDirectionConsistent, bool PreliminarySignal, double AverageDelta, double OnePercentLowDelta, double PointOnePercentLowDelta, double RequiredAverageDelta, double RequiredOnePercentLowDelta, double[] AverageRepeatDeltas, double[] OnePercentLowRepeatDeltas, double[] PointOnePercentLowRepeatDeltas);
}
