/*
 * Drives MainForm's main toggle on a UI thread, as a user would, and checks the whole pipeline end
 * to end: current-user registry values, saved restore records, the NVIDIA backup, the receipt HTML
 * and recovery mode. Each test calls Start to reset the data folder, point PowerShell at a fresh
 * state file, delete the registry trees it touches and save settings with the public notice
 * already accepted. RunForm then opens a new MainForm and hands the script its toggle. The form
 * does its work behind its message loop, so Switch and WaitUntilIdle pump messages until the
 * toggle is enabled again and the saved ApplyInProgress flag is clear. Modal dialogs are answered
 * by WinForms timers that fire inside the dialog's own loop.
 */
using System.Threading;
using Microsoft.Win32;

namespace PubgLatencyOptimizer.Tests;

/// <summary>
/// The main toggle as a user drives it: the form's own apply pipeline with every optimizer
/// against Mono's registry and the stand-ins.
/// </summary>
public sealed class MainToggleTests
{
    /// <summary>
    /// The DVR value is seeded at 1 in most tests, so apply has to change it and keep a record of
    /// the 1.
    /// </summary>
    private const string GameDvrKey = @"System\GameConfigStore";
    /// <summary>
    /// AppCaptureEnabled is seeded at 0, already its target, so it is expected to get no record.
    /// </summary>
    private const string CaptureKey = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";

    [Fact]
    public void OnAppliesWithRecordsAndWritesTheReceiptThenOffPutsEveryOriginalBack()
    {
        Start();
        SetUserValue(GameDvrKey, "GameDVR_Enabled", 1);
        SetUserValue(CaptureKey, "AppCaptureEnabled", 0);

        RunForm(toggle =>
        {
            Switch(toggle, true);
            var applied = AppSettings.Load();
            Assert.Equal(0, UserValue(GameDvrKey, "GameDVR_Enabled"));
            // Exactly one GameDVR record exists, and it holds the original 1.
            Assert.Equal(1, Assert.Single(applied.RegistryBackups, backup => backup.Name == "GameDVR_Enabled").DwordValue);
            Assert.DoesNotContain(applied.RegistryBackups, backup => backup.Name == "AppCaptureEnabled");
            // The NVIDIA step ran during the same apply and left its profile journal.
            Assert.NotNull(applied.NvidiaPubgProfileBackup);
            Assert.True(applied.LastVerificationCheckedCount > 0);
            // The receipt is written to the report folder and names the Game DVR item under its
            // user-facing label.
            var receipt = File.ReadAllText(Path.Combine(AppSettings.ReportDirectoryPath, "optimization_receipt.html"));
            Assert.Contains("Game DVR 사용자 설정", receipt);

            Switch(toggle, false);
            var restored = AppSettings.Load();
            Assert.Equal(0, restored.CountRestoreRecords());
            Assert.Equal(1, UserValue(GameDvrKey, "GameDVR_Enabled"));
            Assert.Equal(0, UserValue(CaptureKey, "AppCaptureEnabled"));
            // AllowAutoGameMode did not exist before, so turning off removes it again.
            Assert.Null(UserValue(@"Software\Microsoft\GameBar", "AllowAutoGameMode"));
        });
    }

    [Fact]
    public void StartWithOnSavedKeepsTheSettingsUntilATargetValueIsChangedByHand()
    {
        Start();
        RunForm(toggle => Switch(toggle, true));
        // The timestamp of the full apply, compared against below to tell a full apply from the
        // light path.
        var firstApply = AppSettings.Load().LastFullApplyUtc;

        // Nothing changed: the start re-checks the saved settings and takes the light path.
        RunForm(WaitUntilIdle);
        Assert.Equal(firstApply, AppSettings.Load().LastFullApplyUtc);

        // A target value changed by hand makes the next start find drift and run a full apply
        // again, which moves the timestamp forward and writes 0 back.
        SetUserValue(GameDvrKey, "GameDVR_Enabled", 1);
        RunForm(WaitUntilIdle);
        Assert.True(AppSettings.Load().LastFullApplyUtc > firstApply);
        Assert.Equal(0, UserValue(GameDvrKey, "GameDVR_Enabled"));

        // Turning off at the end leaves no records for later tests.
        RunForm(toggle => Switch(toggle, false));
        Assert.Equal(0, AppSettings.Load().CountRestoreRecords());
    }

    [Fact]
    public void FirstOnAsksWithTheCardUnchangedAndOnlyYesApplies()
    {
        Start();
        // Start saved settings with the notice accepted; resetting the data folder again drops
        // them, so this start treats the notice as unanswered.
        TestEnvironment.ResetDataFolder();
        RunForm(toggle =>
        {
            var status = toggle.FindForm()!.Controls.OfType<ModernDashboardView>().Single().StatusLabel;
            // No first, then Yes, on the same form, so the second toggle still opens the notice.
            foreach (var answer in new[] { DialogResult.No, DialogResult.Yes })
            {
                // Answered after a status poll (every 2 s) has run behind the notice.
                string? behindNotice = null;
                // A 3-second interval is longer than the 2-second status poll, so at least one
                // poll has updated the label before it is read.
                using var answering = new System.Windows.Forms.Timer { Interval = 3000 };
                answering.Tick += (_, _) =>
                {
                    // The timer also ticks before the notice is open; it waits until a form with
                    // the notice's title exists.
                    var notice = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Text == "공용판 적용 안내");
                    if (notice is null)
                        return;
                    answering.Stop();
                    behindNotice = status.Text;
                    // Setting DialogResult on a modal form closes it and returns that answer to
                    // the code that showed it.
                    notice.DialogResult = answer;
                };
                answering.Start();
                Switch(toggle, true);
                // Even after a poll, the status card still shows the not-applied text while the
                // notice is open.
                Assert.Equal("○ 아직 최적화를 적용하지 않았습니다", behindNotice);
                Assert.Equal(answer == DialogResult.Yes, toggle.Checked);
                // With Yes the DVR value is 0; with No nothing is written, and the key deleted in
                // Start reads as null.
                Assert.Equal(answer == DialogResult.Yes ? 0 : null, UserValue(GameDvrKey, "GameDVR_Enabled"));
            }
            // The acceptance is saved after Yes.
            Assert.True(AppSettings.Load().PublicSafetyNoticeAccepted);
            Switch(toggle, false);
        });
    }

    [Fact]
    public void RecoveryModeRestoresEveryOriginalDeletesTheReceiptAndTurnsTheToggleOff()
    {
        Start();
        SetUserValue(GameDvrKey, "GameDVR_Enabled", 1);
        RunForm(toggle =>
        {
            Switch(toggle, true);
            Assert.True(File.Exists(Path.Combine(AppSettings.ReportDirectoryPath, "optimization_receipt.html")));

            // The dialog is modal: a timer presses "복구 실행", then "닫기" once the result is shown.
            var restoreClicked = false;
            // Polls every 100 ms from inside the recovery dialog's modal loop.
            using var driver = new System.Windows.Forms.Timer { Interval = 100 };
            driver.Tick += (_, _) =>
            {
                var dialog = Application.OpenForms.OfType<RecoveryModeForm>().SingleOrDefault();
                var buttons = dialog is null ? [] : Descendants(dialog).OfType<Button>().ToDictionary(button => button.Text);
                // A closed dialog, or one whose close button is disabled, is skipped until a later
                // tick.
                if (dialog is null || !buttons["닫기"].Enabled)
                    return;
                // The close button is enabled again after the restore click, so the result is on
                // screen and the dialog can be closed.
                if (restoreClicked)
                {
                    driver.Stop();
                    buttons["닫기"].PerformClick();
                    return;
                }
                restoreClicked = true;
                buttons["복구 실행"].PerformClick();
            };
            driver.Start();
            var link = Descendants(toggle.FindForm()!).OfType<LinkLabel>().Single(label => label.Text == "복구 모드");
            // OnLinkClicked is protected, so it is invoked through reflection with the label's
            // first link, as a click would; it opens the modal dialog that the timer drives.
            typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]);
            WaitUntilIdle(toggle);

            Assert.True(restoreClicked);
            Assert.False(toggle.Checked);
            Assert.Equal(1, UserValue(GameDvrKey, "GameDVR_Enabled"));
            Assert.Equal(0, AppSettings.Load().CountRestoreRecords());
            // Recovery also deletes the receipt that the earlier apply wrote.
            Assert.False(File.Exists(Path.Combine(AppSettings.ReportDirectoryPath, "optimization_receipt.html")));
        });
    }

    /// <summary>
    /// Walks every nested control; each child comes before its own descendants, because the buttons
    /// sit inside panels and not directly on the form.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root)
        => root.Controls.Cast<Control>().SelectMany(control => Descendants(control).Prepend(control));

    private static void Start()
    {
        TestEnvironment.ResetDataFolder();
        var state = Path.Combine(TestEnvironment.Root, "main-toggle-state.json");
        File.Delete(state);
        TestEnvironment.UsePowerShellStandIn(state);
        foreach (var key in new[] { GameDvrKey, CaptureKey, @"Software\Microsoft\GameBar" })
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
        // Saving with the notice accepted keeps the notice from opening when the toggle is
        // switched on; Save reports success.
        Assert.True(new AppSettings { PublicSafetyNoticeAccepted = true }.Save());
    }

    private static void Switch(CheckBox toggle, bool on)
    {
        // Waiting first makes the change land on an enabled toggle with no apply still running.
        WaitUntilIdle(toggle);
        toggle.Checked = on;
        WaitUntilIdle(toggle);
    }

    /// <summary>
    /// Pumps the window's messages until the toggle is enabled again: it is disabled while an
    /// apply, a restore or a check runs.
    /// </summary>
    private static void WaitUntilIdle(CheckBox toggle)
    {
        // Pumps messages for at least 1.5 s even when already idle, so work started by the change
        // has time to disable the toggle.
        var settled = DateTime.UtcNow.AddSeconds(1.5);
        // After three minutes the test fails instead of hanging.
        var deadline = DateTime.UtcNow.AddMinutes(3);
        // The settings file is re-read on each pass, because the flag is written by the form's own
        // work.
        while (DateTime.UtcNow < settled || !toggle.Enabled || AppSettings.Load().ApplyInProgress)
        {
            Assert.True(DateTime.UtcNow < deadline, "the apply did not finish");
            Application.DoEvents();
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Shows the program's window, runs the script on it, then disposes it as the program's exit
    /// cleanup does.
    /// </summary>
    private static void RunForm(Action<CheckBox> script) => TestEnvironment.OnUiThread(() =>
    {
        // Disposing the form at the end of the script runs the same cleanup as the program's exit.
        using var form = new MainForm();
        form.Show();
        script(form.Controls.OfType<ModernDashboardView>().Single().MainToggle);
    });

    private static void SetUserValue(string key, string name, int value)
    {
        using var created = Registry.CurrentUser.CreateSubKey(key);
        created.SetValue(name, value, RegistryValueKind.DWord);
    }

    private static object? UserValue(string key, string name)
    {
        using var opened = Registry.CurrentUser.OpenSubKey(key);
        return opened?.GetValue(name);
    }
}
