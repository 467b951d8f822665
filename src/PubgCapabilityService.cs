using System.Runtime.InteropServices;

namespace PubgLatencyOptimizer.Hardware;

internal enum PubgCapabilityGroup
{
    Network,
    AdvancedPower,
    Nvidia
}

/// <summary>
/// What the machine allows right now: whether PUBG or its launcher is starting or running, which
/// asks non-runtime system changes to wait.
/// </summary>
internal sealed class PubgCapabilitySnapshot
{
    public PubgCapabilitySnapshot(DateTime capturedUtc, bool gameSessionActive)
    {
        CapturedUtc = capturedUtc;
        GameSessionActive = gameSessionActive;
    }

    public DateTime CapturedUtc { get; }
    public bool GameSessionActive { get; }

    public bool ShouldDelayNonRuntimeMutations(out string reason)
    {
        reason = GameSessionActive ? "게임 또는 런처 실행 중" : "";
        return GameSessionActive;
    }
}

internal static class PubgCapabilityService
{
    private static readonly TimeSpan SnapshotLifetime = TimeSpan.FromSeconds(10);
    private static readonly object SnapshotSync = new();
    private static PubgCapabilitySnapshot? _snapshot;

    /// <summary>
    /// The platform the input and power settings were applied on: Windows build, architecture and
    /// logical processor count. A change (a Windows update, a new CPU) asks for a full apply.
    /// </summary>
    public static string Fingerprint =>
        $"{Environment.OSVersion.Version}|{RuntimeInformation.OSArchitecture}|{Environment.ProcessorCount}";

    /// <summary>
    /// A snapshot younger than 10 seconds is reused unless requireFresh is set.
    /// </summary>
    public static PubgCapabilitySnapshot Current(bool requireFresh)
    {
        lock (SnapshotSync)
        {
            if (requireFresh || _snapshot == null || DateTime.UtcNow - _snapshot.CapturedUtc >= SnapshotLifetime ||
                DateTime.UtcNow < _snapshot.CapturedUtc)
            {
                _snapshot = new PubgCapabilitySnapshot(DateTime.UtcNow, PubgTargets.IsSessionStartingOrRunning());
            }
            return _snapshot;
        }
    }

    /// <summary>
    /// Hardware-specific tuning, chosen per adapter, power or GPU capability at every start, exists
    /// only in builds with advanced hardware tweaks. The public build's adapter and NVIDIA settings
    /// are re-checked by their driver and profile drift checks instead.
    /// </summary>
    public static IEnumerable<PubgCapabilityGroup> EnabledHardwareGroups()
    {
        if (!BuildProfile.ApplyAdvancedHardwareTweaks)
        {
            yield break;
        }

        yield return PubgCapabilityGroup.Network;
        yield return PubgCapabilityGroup.AdvancedPower;
        yield return PubgCapabilityGroup.Nvidia;
    }
}
