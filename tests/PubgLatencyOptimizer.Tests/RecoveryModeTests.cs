using System.Diagnostics;
using System.Reflection;

namespace PubgLatencyOptimizer.Tests;

public sealed class RecoveryModeTests
{
    [Fact]
    public void RestoreInTheDialogShowsTheResultAndThatNothingIsLeft()
    {
        // A managed state as the main toggle leaves it; the action clears it the way a successful
        // RestoreFromRecoveryModeAsync does and returns its Complete result.
        var settings = new AppSettings
        {
            PingOptimizeEnabled = true,
            InputLagOptimizeEnabled = true,
            RuntimeBoosterEnabled = true,
            HasManagedSystemSettings = true,
            RegistryBackups = [new RegistryValueBackupSetting()]
        };
        using var dialog = new RecoveryModeForm(
            () => RecoveryModeSnapshot.Capture(settings, gameRunning: false),
            () =>
            {
                settings = new AppSettings();
                return Task.FromResult(new RecoveryOperationResult(RecoveryOutcomeKind.Complete,
                    "전체 최적화를 OFF로 저장했습니다. 종료할 앱 목록과 오류 로그는 그대로 유지했습니다."));
            });
        dialog.Show();
        Application.DoEvents();

        Assert.Contains("복구 대상: Windows 설정 · 게임 중 앱 정리 상태", Texts(dialog));
        Assert.Contains("원본 보관 기록: 1개", Texts(dialog));
        Click(dialog, "복구 실행");

        var texts = Texts(dialog);
        Assert.Contains(texts, text => text.StartsWith("✓ 복구 완료\r\n전체 최적화를 OFF로 저장했습니다.", StringComparison.Ordinal));
        Assert.Contains("현재 복구할 시스템 변경이 없습니다.", texts);
        Assert.Contains("원본 보관 기록: 0개", texts);
        Assert.False(FindButton(dialog, "복구 실행").Enabled);

        Click(dialog, "프로그램 종료");
        Assert.True(dialog.ExitRequested);
        Assert.False(dialog.Visible);
    }

    [Theory]
    [InlineData((int)RecoveryOutcomeKind.NothingToDo, "● 복구할 항목 없음")]
    [InlineData((int)RecoveryOutcomeKind.WaitingForGameExit, "⚠ 게임 종료 대기")]
    [InlineData((int)RecoveryOutcomeKind.WaitingForReboot, "⚠ 재부팅 필요")]
    [InlineData((int)RecoveryOutcomeKind.Failed, "✕ 복구 실패")]
    public void EveryOutcomeIsShownWithItsMessageAndTheDialogStaysOpen(int outcome, string heading)
    {
        var kind = (RecoveryOutcomeKind)outcome;
        var settings = new AppSettings { RuntimeBoosterEnabled = true };
        using var dialog = new RecoveryModeForm(
            () => RecoveryModeSnapshot.Capture(settings, gameRunning: kind == RecoveryOutcomeKind.WaitingForGameExit),
            () => Task.FromResult(new RecoveryOperationResult(kind, "결과 문구")));
        dialog.Show();
        Application.DoEvents();

        Click(dialog, "복구 실행");

        Assert.Contains(heading + "\r\n결과 문구", Texts(dialog));
        Assert.True(dialog.Visible);
        Assert.False(dialog.ExitRequested);
        // Work is still recorded, so the restore can be tried again.
        Assert.True(FindButton(dialog, "복구 실행").Enabled);
    }

    [Fact]
    public void GameRunningIsShownBeforeTheRestore()
    {
        using var dialog = new RecoveryModeForm(
            () => RecoveryModeSnapshot.Capture(new AppSettings { NetworkAdapterRestartPending = true }, gameRunning: true),
            () => throw new InvalidOperationException());
        dialog.Show();
        Application.DoEvents();

        var state = Texts(dialog).Single(text => text.StartsWith("⚠ PUBG 실행 중", StringComparison.Ordinal));
        Assert.Contains("Windows 재부팅이 필요합니다", state);
        // An action that throws ends as a failure the dialog shows, not as a crash.
        Click(dialog, "복구 실행");
        Assert.Contains(Texts(dialog), text => text.StartsWith("✕ 복구 실패", StringComparison.Ordinal));
    }

    [Fact]
    public void ClosingHidesToTheTrayWhoseMenuReopensAndExitsSavingTheSettings()
    {
        TestEnvironment.ResetDataFolder();
        Assert.True(new AppSettings { PublicSafetyNoticeAccepted = true }.Save());
        ApplicationConfiguration.Initialize();
        var form = new MainForm();
        try
        {
            form.Show();
            Application.DoEvents();
            form.Location = new Point(123, 77);
            Application.DoEvents();

            // The close button asks "창 닫기"; 예 hides the window to the tray.
            using (var answer = new System.Windows.Forms.Timer { Interval = 50 })
            {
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

            var tray = (NotifyIcon)typeof(MainForm)
                .GetField("_trayIcon", BindingFlags.Instance | BindingFlags.NonPublic)!
                .GetValue(form)!;
            Assert.True(tray.Visible);
            var menu = tray.ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().ToDictionary(item => item.Text);
            menu["열기"].PerformClick();
            Application.DoEvents();
            Assert.True(form.Visible);
            Assert.Equal(new Point(123, 77), form.Location);

            // Exit writes the settings again, so a file removed meanwhile comes back.
            File.Delete(AppSettings.FilePath);
            menu["종료"].PerformClick();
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
            form.Dispose();
        }
    }

    [Fact]
    public void HelpLinkAndF1ShowOneHelpWindowThatReopensAfterClosing()
    {
        TestEnvironment.ResetDataFolder();
        using var form = new MainForm();
        form.Show();
        Application.DoEvents();
        var helpLink = form.Controls.OfType<ModernDashboardView>().Single().HelpLink;
        var pressF1 = () => typeof(MainForm).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(form, [new KeyEventArgs(Keys.F1)]);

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
        Assert.NotSame(help, reopened);
        Assert.True(reopened.Visible);
        reopened.Close();
    }

    [Fact]
    public void RecoveryUiSelfTestPasses()
    {
        var failures = new List<string>();
        Assert.True(PublicRecoveryMode.RunUiSelfTest(failures.Add), string.Join("\n", failures));
    }

    private static List<string> Texts(Control root)
        => root.Controls.Cast<Control>().SelectMany(control => Texts(control).Prepend(control.Text)).ToList();

    private static Button FindButton(Control root, string text)
        => Descendants(root).OfType<Button>().Single(button => button.Text == text);

    private static IEnumerable<Control> Descendants(Control root)
        => root.Controls.Cast<Control>().SelectMany(control => Descendants(control).Prepend(control));

    /// <summary>
    /// Clicks and pumps messages until the dialog's async handler has finished.
    /// </summary>
    private static void Click(Form dialog, string text)
    {
        FindButton(dialog, text).PerformClick();
        for (var i = 0; i < 10; i++)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
