/*
 * Drives the recovery dialog, the main form's tray and help behaviour, and the recovery self-test
 * through their real WinForms controls. Each test runs its body through
 * TestEnvironment.OnUiThread, so forms and their async continuations share one thread, and calls
 * Application.DoEvents after each action so handlers run before the asserts. Protected or private
 * members (ProcessDialogKey, OnKeyDown, OnLinkClicked and the _trayIcon field) are reached by
 * reflection to imitate key presses, link clicks and tray use. The helpers at the end walk the
 * control tree recursively to collect texts and find buttons.
 */
using System.Diagnostics;
using System.Reflection;

namespace PubgLatencyOptimizer.Tests;

public sealed class RecoveryModeTests
{
    [Fact]
    public void GameRunningIsShownBeforeTheRestore() => TestEnvironment.OnUiThread(() =>
    {
        // The snapshot marks a network adapter restart as pending while the game runs, and the
        // restore action throws, so the dialog has to show both the running-game state and the
        // failure.
        using var dialog = new RecoveryModeForm(
            () => RecoveryModeSnapshot.Capture(new AppSettings { NetworkAdapterRestartPending = true }, gameRunning: true),
            () => throw new InvalidOperationException());
        dialog.Show();
        // DoEvents lets Show finish and the dialog's first update run before its texts are read.
        Application.DoEvents();

        // Single fails if no text, or more than one, starts with the running-game marker; Texts
        // collects the Text of every nested control, not only the top-level ones.
        var state = Texts(dialog).Single(text => text.StartsWith("⚠ PUBG 실행 중", StringComparison.Ordinal));
        Assert.Contains("Windows 재부팅이 필요합니다", state);
        // An action that throws ends as a failure the dialog shows, not as a crash.
        Click(dialog, "복구 실행");
        Assert.Contains(Texts(dialog), text => text.StartsWith("✕ 복구 실패", StringComparison.Ordinal));
    });

    [Fact]
    public void EnterWithNothingToRestoreClosesOnlyTheDialog() => TestEnvironment.OnUiThread(() =>
    {
        // Default settings and no running game leave nothing to restore, and the throwing action
        // would fail visibly if Enter started a restore anyway.
        using var dialog = new RecoveryModeForm(
            () => RecoveryModeSnapshot.Capture(new AppSettings(), gameRunning: false),
            () => throw new InvalidOperationException());
        dialog.Show();
        Application.DoEvents();

        // ProcessDialogKey is protected, so reflection passes Enter in as the form's own key
        // handling would receive it.
        typeof(Form).GetMethod("ProcessDialogKey", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(dialog, [Keys.Enter]);
        Application.DoEvents();

        Assert.False(dialog.Visible);
        // Enter must close only this dialog; ExitRequested staying false shows it did not ask the
        // program to quit.
        Assert.False(dialog.ExitRequested);
    });

    [Fact]
    public void ClosingHidesToTheTrayWhoseMenuReopensAndExitsSavingTheSettings() => TestEnvironment.OnUiThread(() =>
    {
        TestEnvironment.ResetDataFolder();
        // The notice is saved as accepted before the form starts; Save returns false when it
        // fails, and the Load at the end checks that exit wrote this value back.
        Assert.True(new AppSettings { PublicSafetyNoticeAccepted = true }.Save());
        ApplicationConfiguration.Initialize();
        var form = new MainForm();
        try
        {
            form.Show();
            Application.DoEvents();
            // A location away from the default is set after Show, so reopening from the tray can
            // be checked against the same point.
            form.Location = new Point(123, 77);
            Application.DoEvents();

            // The close button asks "창 닫기"; 예 hides the window to the tray.
            using (var answer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                // form.Close shows the question modally and blocks this thread, so the timer ticks
                // inside that modal loop. It polls every 50 ms until a form titled "창 닫기" appears,
                // then stops itself and answers Yes.
                answer.Tick += (_, _) =>
                {
                    var question = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Text == "창 닫기");
                    if (question is null)
                        return;
                    answer.Stop();
                    question.DialogResult = DialogResult.Yes;
                };
                answer.Start();
                form.Close();
            }
            Application.DoEvents();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);

            // _trayIcon is private, so the test reads it by reflection to drive the tray menu as a
            // user would.
            var tray = (NotifyIcon)typeof(MainForm)
                .GetField("_trayIcon", BindingFlags.Instance | BindingFlags.NonPublic)!
                .GetValue(form)!;
            Assert.True(tray.Visible);
            // ToDictionary throws if two menu items share a text, and the lookups below throw if
            // "열기" or "종료" is missing.
            var menu = tray.ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().ToDictionary(item => item.Text);
            menu["열기"].PerformClick();
            Application.DoEvents();
            Assert.True(form.Visible);
            Assert.Equal(new Point(123, 77), form.Location);

            // Exit writes the settings again, so a file removed meanwhile comes back.
            File.Delete(AppSettings.FilePath);
            menu["종료"].PerformClick();
            // Exit finishes asynchronously, so messages are pumped in 20 ms rounds for up to 15
            // seconds until the form is disposed.
            var wait = Stopwatch.StartNew();
            while (!form.IsDisposed && wait.Elapsed < TimeSpan.FromSeconds(15))
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }

            Assert.True(form.IsDisposed);
            Assert.False(tray.Visible);
            var saved = AppSettings.Load();
            Assert.True(saved.PublicSafetyNoticeAccepted);
        }
        finally
        {
            // Disposing in finally releases the form and its tray icon even when an assertion
            // fails before exit.
            form.Dispose();
        }
    });

    [Fact]
    public void HelpLinkAndF1ShowOneHelpWindowThatReopensAfterClosing() => TestEnvironment.OnUiThread(() =>
    {
        TestEnvironment.ResetDataFolder();
        using var form = new MainForm();
        form.Show();
        Application.DoEvents();
        var helpLink = form.Controls.OfType<ModernDashboardView>().Single().HelpLink;
        var pressF1 = () => typeof(MainForm).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(form, [new KeyEventArgs(Keys.F1)]);

        // OnLinkClicked is protected, so it is invoked with the link's first Link to imitate a
        // click. F1 right after must reuse the window the link opened and leave a single HelpForm.
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(helpLink, [new LinkLabelLinkClickedEventArgs(helpLink.Links[0])]);
        pressF1();
        Application.DoEvents();
        var help = Assert.Single(Application.OpenForms.OfType<HelpForm>());
        Assert.True(help.Visible);

        help.Close();
        Application.DoEvents();
        pressF1();
        Application.DoEvents();
        var reopened = Assert.Single(Application.OpenForms.OfType<HelpForm>());
        // The closed window is gone, so F1 must create a new HelpForm instead of showing the old
        // one again.
        Assert.NotSame(help, reopened);
        Assert.True(reopened.Visible);
        reopened.Close();
    });

    [Fact]
    public void RecoveryUiSelfTestPasses() => TestEnvironment.OnUiThread(() =>
    {
        var failures = new List<string>();
        // RunUiSelfTest reports each failure through the callback, and joining them into the
        // assertion message shows every failed check when it returns false.
        Assert.True(PublicRecoveryMode.RunUiSelfTest(failures.Add), string.Join("\n", failures));
    });

    /// <summary>
    /// Depth first, each control's Text comes before the texts of its descendants; the root's own
    /// Text is left out.
    /// </summary>
    private static List<string> Texts(Control root)
        => root.Controls.Cast<Control>().SelectMany(control => Texts(control).Prepend(control.Text)).ToList();

    private static Button FindButton(Control root, string text)
        => Descendants(root).OfType<Button>().Single(button => button.Text == text);

    /// <summary>
    /// Same depth-first order as Texts, yielding the controls themselves.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root)
        => root.Controls.Cast<Control>().SelectMany(control => Descendants(control).Prepend(control));

    /// <summary>
    /// Clicks and pumps messages until the dialog's async handler has finished.
    /// </summary>
    private static void Click(Form dialog, string text)
    {
        FindButton(dialog, text).PerformClick();
        // Ten rounds of DoEvents with 10 ms sleeps, about 100 ms in all, give the async click
        // handler time to finish; a slower handler's result would not be seen.
        for (var i = 0; i < 10; i++)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
