/*
 * Immutable records carry the outcome of NVIDIA driver profile changes and probes, along with
 * per-setting snapshots that are grouped into an application profile snapshot.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace PubgLatencyOptimizer
{
    internal sealed record NvidiaProfileOperationResult(
        bool Success,
        bool Changed,
        bool Verified,
        bool RestoreRequired,
        bool RollbackAttempted,
        bool RollbackSucceeded,
        NvidiaPreferredPStateSnapshot RestoreSnapshot,
        NvidiaProfileProbeResult Verification,
        int? NvApiStatus,
        string Message);

    internal sealed record NvidiaDrsSettingSnapshot(
        uint SettingId,
        int SettingType,
        uint EffectiveValue,
        uint PredefinedValue,
        NvidiaProfileSettingLocation Location,
        bool IsCurrentPredefined,
        bool IsPredefinedValid)
    {
        /// <summary>
        /// True only when the setting's location is the current profile; a value found in any other
        /// location gives false.
        /// </summary>
        public bool HasCurrentProfileValue => Location == NvidiaProfileSettingLocation.CurrentProfile;

        /// <summary>
        /// Counts as an override only when the current profile holds the value and
        /// IsCurrentPredefined is false, so a predefined value stored in the profile does not
        /// count.
        /// </summary>
        public bool HadCurrentProfileOverride => HasCurrentProfileValue && !IsCurrentPredefined;
    }

    internal sealed record NvidiaPubgProfileSnapshot(
        int SchemaVersion,
        string ApplicationName,
        string ProfileName,
        List<NvidiaDrsSettingSnapshot> Settings);

    internal sealed record NvidiaOptimizedProfileProbeResult(
        bool Success,
        bool NvApiAvailable,
        bool ApplicationProfileFound,
        bool ShaderCacheEligible,
        bool DesiredStateApplied,
        NvidiaPubgProfileSnapshot Snapshot,
        int? NvApiStatus,
        string Message);
}
