using System.Threading;

namespace PubgLatencyOptimizer;

internal static class Program
{
    private const string InstanceMutexName = "Local\\PubgLatencyOptimizerPublic_Instance";
    private const string ReadyEventName = "Local\\PubgLatencyOptimizerPublic_Ready";
    private const string ShowEventName = "Local\\PubgLatencyOptimizerPublic_Show";
    private static EventWaitHandle? _readyEvent;

    /// <summary>
    /// Arguments: --self-test runs the built-in self-tests and exits; --autostart is the logon
    /// start; --force-apply applies the saved settings in full at start.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        bool HasArgument(string name) => args.Any(arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));
        if (HasArgument("--self-test"))
        {
            ApplicationConfiguration.Initialize();
            return RunSelfTests(Console.Out) ? 0 : 1;
        }

        using var instanceMutex = new Mutex(true, InstanceMutexName, out var firstInstance);
        using var readyEvent = new EventWaitHandle(false, EventResetMode.ManualReset, ReadyEventName);
        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        if (!firstInstance)
        {
            // A second start asks the running window to show itself once it is ready, then exits.
            if (readyEvent.WaitOne(TimeSpan.FromSeconds(15)))
                showEvent.Set();
            return 0;
        }

        _readyEvent = readyEvent;
        ApplicationConfiguration.Initialize();
        using var form = new MainForm(HasArgument("--autostart"), HasArgument("--force-apply"));
        var listener = new Thread(() =>
        {
            while (showEvent.WaitOne())
            {
                if (form.IsDisposed)
                    return;
                try
                {
                    form.BeginInvoke(new Action(form.ShowFromOtherInstance));
                }
                catch (InvalidOperationException)
                {
                    return;
                }
            }
        })
        {
            IsBackground = true,
            Name = "Instance show requests"
        };
        listener.Start();
        Application.Run(form);
        _readyEvent = null;
        return 0;
    }

    public static void SignalInstanceReady() => _readyEvent?.Set();

    public static void SignalInstanceNotReady() => _readyEvent?.Reset();

    /// <summary>
    /// Runs the five built-in self-tests, writes one line each and returns true only if all pass.
    /// </summary>
    internal static bool RunSelfTests(TextWriter output)
    {
        (string Name, Func<bool> Run)[] tests =
        {
            ("DiagnosticHtmlReport", DiagnosticHtmlReport.RunSelfTest),
            ("DriverLatencyHistory", DriverLatencyHistory.RunSelfTest),
            ("OptimizationEffectValidation", OptimizationEffectValidation.RunSelfTest),
            ("OptimizationVerifier.RestoreAccounting", OptimizationVerifier.RunRestoreAccountingSelfTest),
            ("PublicRecoveryMode.Ui", () => PublicRecoveryMode.RunUiSelfTest(message => output.WriteLine("  " + message)))
        };
        var passed = 0;
        foreach (var (name, run) in tests)
        {
            bool ok;
            try
            {
                ok = run();
            }
            catch (Exception ex)
            {
                output.WriteLine($"  {name}: {ex.GetType().Name}: {ex.Message}");
                ok = false;
            }
            output.WriteLine($"{(ok ? "PASS" : "FAIL")} {name}");
            if (ok)
                passed++;
        }
        output.WriteLine($"{passed} passed, {tests.Length - passed} failed");
        return passed == tests.Length;
    }
}
