using System.Diagnostics;

namespace PubgLatencyOptimizer.Tests;

/// <summary>
/// Game sessions through the runtime booster, with the stand-in game (stubs/game/TslGame, built by
/// gcc) and copies of it under other names as throwaway apps.
/// </summary>
[Collection("Stand-in game")]
public sealed class GameSessionTests : IDisposable
{
    private readonly List<Process> _started = new();

    [Fact]
    public void KillListClosesPickedAppOncePerSession()
    {
        TestEnvironment.ResetDataFolder();
        var settings = new AppSettings();
        var app = Start("KillTestAppA");
        // Picked in "게임 중 종료할 앱" from the running apps and saved.
        TestEnvironment.OnUiThread(() =>
        {
            using var picker = new KillListForm(settings);
            picker.Show();
            var running = picker.Controls.OfType<ListBox>().First();
            running.SetSelected(running.Items.IndexOf("KillTestAppA"), true);
            var buttons = picker.Controls.OfType<Button>().ToDictionary(button => button.Text);
            buttons["추가 →"].PerformClick();
            buttons["저장"].PerformClick();
        });
        Assert.Equal(["KillTestAppA"], AppSettings.Load().KillListProcesses);
        using var booster = new RuntimeBooster(settings);
        booster.Apply(true);
        var game = Start("TslGame");

        PollAsStatusTimer(booster);
        Assert.True(booster.IsGameSessionActive);
        Assert.Equal(1, booster.LastTrustedRenderProcessCount);
        Assert.True(app.WaitForExit(5000));

        // Relaunched during the same session: left alone.
        var relaunched = Start("KillTestAppA");
        PollAsStatusTimer(booster);
        Assert.False(relaunched.WaitForExit(1000));

        // The session outlives the game by the grace period, then ends.
        game.Kill();
        game.WaitForExit();
        PollAsStatusTimer(booster);
        Assert.True(booster.IsGameSessionActive);
        Assert.True(booster.NeedsSessionObservation);
        Thread.Sleep(RuntimeBooster.SessionGracePeriod + TimeSpan.FromSeconds(1));
        PollAsStatusTimer(booster);
        Assert.False(booster.IsGameSessionActive);
        Assert.False(relaunched.HasExited);

        // The next session closes it again.
        Start("TslGame");
        PollAsStatusTimer(booster);
        Assert.True(relaunched.WaitForExit(5000));
    }

    [Fact]
    public void KillListRunsOnlyWithBoosterOnAndNeverClosesGameLauncherOrThisProgram()
    {
        using var self = Process.GetCurrentProcess();
        var settings = new AppSettings
        {
            KillListProcesses = { "KillTestAppB", "TslGame", "ExecPubg", self.ProcessName, "svchost" }
        };
        using var booster = new RuntimeBooster(settings);
        var game = Start("TslGame");
        var launcher = Start("ExecPubg");
        var app = Start("KillTestAppB");

        booster.Apply(false);
        booster.Refresh(true);
        Assert.False(app.WaitForExit(1000));

        // Turned on mid-session: the list runs once, sparing the protected names.
        booster.Apply(true);
        booster.Refresh(true);
        Assert.True(app.WaitForExit(5000));
        Assert.False(game.HasExited);
        Assert.False(launcher.HasExited);
    }

    public void Dispose()
    {
        foreach (var process in _started)
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }

    // What the status poll does: one process snapshot, then the booster refresh with it.
    private static void PollAsStatusTimer(RuntimeBooster booster)
    {
        var snapshot = PubgTargets.GetRuntimeProcessSnapshot();
        booster.Refresh(snapshot.GameProcessIds.Count > 0, snapshot.LauncherRunning, true);
    }

    // The stand-in game itself, or a copy of it under another process name.
    private Process Start(string processName)
    {
        var standIn = FindStandInGame();
        var path = standIn;
        if (processName != "TslGame")
        {
            var folder = Path.Combine(TestEnvironment.Root, "apps");
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, processName);
            if (!File.Exists(path))
            {
                File.Copy(standIn, path);
                Process.Start("chmod", "+x \"" + path + "\"")!.WaitForExit();
            }
        }
        var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false })!;
        _started.Add(process);
        // Wait until the process list shows it under its name.
        for (var i = 0; i < 50 && !Process.GetProcessesByName(processName).Any(p => p.Id == process.Id); i++)
            Thread.Sleep(100);
        return process;
    }

    private static string FindStandInGame()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
        {
            var candidate = Path.Combine(folder.FullName, "stubs", "game", "TslGame");
            if (File.Exists(candidate))
                return candidate;
        }
        throw new FileNotFoundException("stubs/game/TslGame is not built (gcc -o stubs/game/TslGame stubs/game/tslgame.c).");
    }
}
