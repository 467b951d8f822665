using System.ComponentModel;
using System.Diagnostics;

namespace PubgLatencyOptimizer;

/// <summary>
/// Protects a PUBG session while it runs. It follows the session (with a grace period after the
/// game disappears, so a quick relaunch is the same session) and closes the apps the user picked
/// once when a session starts; closed apps are never started again. The service, timer and QoS
/// parts are switched off in the public build (BuildProfile).
/// </summary>
internal sealed class RuntimeBooster : IDisposable
{
    /// <summary>
    /// How long a session stays active after the game was last seen.
    /// </summary>
    public static readonly TimeSpan SessionGracePeriod = TimeSpan.FromSeconds(20);

    // Windows processes the kill list never touches, whatever the settings file holds.
    private static readonly HashSet<string> CriticalProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "Memory Compression", "smss", "csrss", "wininit", "winlogon",
        "services", "lsass", "lsaiso", "svchost", "fontdrvhost", "dwm", "explorer", "sihost", "ctfmon",
        "taskhostw", "RuntimeBroker", "conhost", "audiodg", "spoolsv", "dllhost", "LogonUI", "userinit",
        "MsMpEng", "SecurityHealthService", "StartMenuExperienceHost", "ShellExperienceHost",
        "SearchHost", "TextInputHost", "WUDFHost"
    };

    // The game, its companions and the launchers it is started from.
    private static readonly HashSet<string> GameAndLauncherNames = new(
        PubgTargets.GameProcessNames
            .Concat(PubgTargets.LauncherProcessNames)
            .Concat(new[] { "TslGame_SE", "steam", "steamwebhelper", "steamservice" }),
        StringComparer.OrdinalIgnoreCase);

    private readonly AppSettings _settings;
    private readonly object _sync = new();
    private bool _enabled;
    private bool _killListDone;
    private long _lastGameSeenTick;
    private bool _disposed;

    public RuntimeBooster(AppSettings settings)
    {
        _settings = settings;
        _enabled = settings.RuntimeBoosterEnabled && BuildProfile.EnableRuntimeBooster;
    }

    public static IReadOnlyList<string> BackgroundServiceNames { get; } = new[] { "BITS", "DoSvc" };
    public bool IsGameSessionActive { get; private set; }
    // The public build requests no timer resolution (EnableGameTimerResolution is off).
    public bool IsGameTimerResolutionActive => false;
    // The public build corrects no process priority or QoS (EnableGameProcessQoSCorrection is off).
    public int LastPriorityVerifiedProcessCount => 0;
    public int LastTrustedRenderProcessCount { get; private set; }
    // Closed apps are never relaunched and no service or timer is held, so nothing waits for cleanup.
    public bool NeedsCleanup => false;
    // A session must be followed to its end, even with the optimization off, to release deferred work.
    public bool NeedsSessionObservation => IsGameSessionActive;

    /// <summary>
    /// This build runs no separate runtime process, so no preparation state names one.
    /// </summary>
    public static string GetLegacyRuntimeProcessName() => string.Empty;

    /// <summary>
    /// Records whether the runtime part runs; the next refresh acts on it.
    /// </summary>
    public void Apply(bool enabled)
    {
        lock (_sync)
            _enabled = enabled && BuildProfile.EnableRuntimeBooster;
    }

    public void ApplyBenchmarkState(bool optimized, bool unused) => Apply(optimized);

    /// <summary>
    /// Updates the session from the running processes without acting on it. The flag is set while a
    /// session is active with the booster on, when the runtime items are the booster's to refresh.
    /// </summary>
    public void ObserveGame(ref bool refreshRuntimeControlled)
    {
        var gameRunning = PubgTargets.GetRunningPubgProcessIds().Count > 0;
        lock (_sync)
        {
            if (_disposed)
                return;
            ObserveSession(gameRunning);
            refreshRuntimeControlled = IsGameSessionActive && _enabled;
        }
    }

    public void Refresh(bool forceNow)
    {
        var snapshot = PubgTargets.GetRuntimeProcessSnapshot();
        Refresh(snapshot.GameProcessIds.Count > 0, snapshot.LauncherRunning, forceNow);
    }

    /// <summary>
    /// One pass with the caller's view of the game: follows the session, counts the render
    /// processes and, the first time a session is seen with the booster on, runs the kill list.
    /// The caller throttles; forceNow only bypasses that throttle.
    /// </summary>
    public void Refresh(bool gameRunning, bool launcherRunning, bool forceNow)
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            ObserveSession(gameRunning);
            LastTrustedRenderProcessCount = gameRunning ? CountRenderProcesses() : 0;
            if (gameRunning && _enabled && BuildProfile.ManageBackgroundProcesses && !_killListDone)
            {
                _killListDone = true;
                CloseKillListApps(_settings.KillListProcesses.ToArray());
            }
        }
    }

    /// <summary>
    /// True for processes the kill list must leave alone: Windows' own, the game, its launchers and
    /// this program.
    /// </summary>
    public static bool IsProtectedProcessName(string processName)
    {
        using var current = Process.GetCurrentProcess();
        return CriticalProcessNames.Contains(processName) ||
            GameAndLauncherNames.Contains(processName) ||
            string.Equals(processName, current.ProcessName, StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        // Nothing to restore: closed apps stay closed and the switched-off parts hold nothing.
        lock (_sync)
            _disposed = true;
    }

    private void ObserveSession(bool gameRunning)
    {
        var now = Environment.TickCount64;
        if (gameRunning)
        {
            if (!IsGameSessionActive)
            {
                IsGameSessionActive = true;
                _killListDone = false;
            }
            _lastGameSeenTick = now;
        }
        else if (IsGameSessionActive && now - _lastGameSeenTick >= (long)SessionGracePeriod.TotalMilliseconds)
        {
            IsGameSessionActive = false;
        }
    }

    private static int CountRenderProcesses()
    {
        var count = 0;
        foreach (var name in PubgTargets.RenderProcessNames)
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    if (PubgTargets.IsInCurrentSession(process))
                        count++;
                }
            }
        }
        return count;
    }

    private static void CloseKillListApps(IEnumerable<string> names)
    {
        using var current = Process.GetCurrentProcess();
        foreach (var entry in names)
        {
            var name = entry.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? entry[..^4] : entry;
            if (string.IsNullOrWhiteSpace(name) || IsProtectedProcessName(name))
                continue;
            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    // Apps of other sessions (services, other users) are not the user's to close.
                    if (process.Id == current.Id || !PubgTargets.IsInCurrentSession(process))
                        continue;
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
                    {
                        SystemTweakHelpers.LogApplicationFailure("게임 중 종료할 앱 종료 실패: " + name, exception);
                    }
                }
            }
        }
    }
}
