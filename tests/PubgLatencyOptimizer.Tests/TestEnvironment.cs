using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace PubgLatencyOptimizer.Tests;

/// <summary>
/// Every test run gets its own home (settings, reports, HKCU) and machine registry folder, so no
/// test touches this machine's real state.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "pubg-optimizer-tests-" + Guid.NewGuid().ToString("N"));

    private static readonly BlockingCollection<Action> UiWork = new();

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Path.Combine(Root, "home"));
        Directory.CreateDirectory(Path.Combine(Root, "registry"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "home", ".local", "share"));
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        // Mono reads HOME once at start-up, so HKCU would stay in the real ~/.mono/registry.
        typeof(Microsoft.Win32.RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler")?
            .GetField("user_store", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?
            .SetValue(null, Path.Combine(Root, "home", ".mono", "registry"));
        // Mono's WinForms posts every await continuation to the thread that first made its
        // synchronization context, so all forms live on this one thread, as in the program.
        new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var work in UiWork.GetConsumingEnumerable())
                work();
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Runs test code that shows forms on the forms' thread and rethrows what it throws.
    /// </summary>
    public static void OnUiThread(Action body)
    {
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try { body(); }
            catch (Exception exception) { failure = ExceptionDispatchInfo.Capture(exception); }
            finally { done.Set(); }
        });
        done.Wait();
        failure?.Throw();
    }

    /// <summary>
    /// Puts the PowerShell stand-in (stubs/powershell) and pwsh first on PATH and points the
    /// stand-in at the given state file.
    /// </summary>
    public static void UsePowerShellStandIn(string statePath)
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "powershell", "powershell.exe")))
            root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("stubs/powershell not found");
        var stubs = Path.Combine(root, "stubs", "powershell");
        // HOME is moved for the tests, so the dotnet tools folder comes from the account entry.
        var home = File.ReadLines("/etc/passwd").Select(line => line.Split(':')).First(fields => fields[0] == Environment.UserName)[5];
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(stubs + Path.PathSeparator, StringComparison.Ordinal))
            Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator.ToString(), stubs, Path.Combine(home, ".dotnet", "tools"), path));
        Environment.SetEnvironmentVariable("PUBG_STANDIN_STATE", statePath);
    }

    /// <summary>
    /// Removes the settings file and reports left by an earlier test.
    /// </summary>
    public static void ResetDataFolder()
    {
        if (Directory.Exists(AppSettings.DirectoryPath))
            Directory.Delete(AppSettings.DirectoryPath, true);
    }
}
