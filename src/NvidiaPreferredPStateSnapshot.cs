/*
 * Two immutable records: one holds a preferred power-state setting with its effective value and
 * where that value lives, and one wraps an optional snapshot with success flags, an optional
 * status code and a message.
 */
namespace PubgLatencyOptimizer;

internal sealed record NvidiaPreferredPStateSnapshot(
    int SchemaVersion,
    string ApplicationName,
    string ProfileName,
    uint EffectiveValue,
    NvidiaProfileSettingLocation Location,
    bool IsCurrentPredefined)
{
    public bool HasCurrentProfileValue => Location == NvidiaProfileSettingLocation.CurrentProfile;

    /// <summary>
    /// True only when the value sits in the current profile and is not predefined there.
    /// </summary>
    public bool HadCurrentProfileOverride =>
        HasCurrentProfileValue && !IsCurrentPredefined;

    /// <summary>
    /// Only an effective value of exactly 1 makes this true.
    /// </summary>
    public bool PreferMaximumPerformanceEffective =>
        EffectiveValue == 1u;
}

internal sealed record NvidiaProfileProbeResult(
    bool Success,
    bool NvApiAvailable,
    bool ApplicationProfileFound,
    bool PreferMaximumPerformanceApplied,
    NvidiaPreferredPStateSnapshot? Snapshot,
    int? NvApiStatus,
    string Message);
