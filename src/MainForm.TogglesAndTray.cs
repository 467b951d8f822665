using System.Runtime.InteropServices;
using System.Threading;

namespace PubgLatencyOptimizer;

internal sealed partial class MainForm : Form
{
    private const long ExitTimeoutMs = 8000;

    /// <summary>
    /// Caller values of one apply run, shared with the apply body in ApplyOperation.
    /// </summary>
    private sealed class ApplyScope
    {
        public MainForm owner = null!;
        public bool deferNonRuntimeIfGameRunning;
        public bool allowNetworkAdapterRestart;
    }

    private sealed partial class ApplyOperation
    {
        public ApplyScope scope = null!;
        public bool optimizeEnabled;
        public bool vbsEnabled;
        public bool lightStart;
        public bool deferNonRuntime;
        public bool rebootNeeded;
        public bool legacyMemoryDpeRebootNeeded;
        public bool interruptedBySessionStart;
        public bool startupRegistrationPrepared;
        public bool staticApplyCompleted;
    }

    private static class NativeMethods
    {
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindow(nint hWnd);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
    }

    /// <summary>
    /// One status poll at a time: a tick that arrives while the previous poll still runs is
    /// dropped.
    /// </summary>
    private void RefreshStatus()
    {
        if (_closing || IsDisposed || Disposing)
            return;
        if (Interlocked.CompareExchange(ref _statusRefreshRunning, 1, 0) != 0)
            return;
        _statusRefreshTask = RefreshStatusCoreAsync();
    }

    private async Task ToggleChangedAsync()
    {
        if (_loading)
            return;
        // The public build asks once before the first change to the system; declining leaves the
        // toggle OFF and the system untouched.
        if (BuildProfile.IsPublicDistribution && _mainCheck.Checked && !_settings.PublicSafetyNoticeAccepted)
        {
            // The toggle turns ON only after "예", so the status card keeps its state while asked.
            _loading = true;
            _mainCheck.Checked = false;
            _loading = false;
            var answer = MessageBox.Show(
                this,
                "전체 최적화를 켜면 다음 항목을 변경합니다.\r\n\r\n" +
                string.Join("\r\n", OptimizationVerifier.DescribeCheckedScope(new AppSettings
                {
                    PingOptimizeEnabled = true,
                    InputLagOptimizeEnabled = true,
                    RuntimeBoosterEnabled = BuildProfile.EnableRuntimeBooster
                }).Select(item => "· " + item)) +
                "\r\n\r\n변경 전 원본은 저장되며, 전체 최적화를 OFF로 하거나 복구 모드에서 그대로 되돌릴 수 있습니다.\r\n적용할까요?",
                "공용판 적용 안내",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes)
            {
                UpdateToggleStyles();
                return;
            }
            _settings.PublicSafetyNoticeAccepted = true;
            if (!_settings.Save())
            {
                _settings.PublicSafetyNoticeAccepted = false;
                UpdateToggleStyles();
                _detailLabel.Text = "적용 오류: 설정을 저장하지 못해 적용하지 않았습니다.";
                return;
            }
            _loading = true;
            _mainCheck.Checked = true;
            _loading = false;
        }
        await ApplyCurrentSettingsAsync(_mainCheck.Checked ? "최적화 적용 중..." : "원래 설정으로 복원 중...",
            deferNonRuntimeIfGameRunning: true);
    }

    private async Task VbsToggleChangedAsync()
    {
        if (_loading || _revertingVbs)
            return;
        await ApplyCurrentSettingsAsync(_vbsCheck.Checked ? "VBS 해제 적용 중..." : "VBS 복원 중...",
            deferNonRuntimeIfGameRunning: true);
    }

    private void LoadSettingsToUi()
    {
        var wasLoading = _loading;
        _loading = true;
        _mainCheck.Checked = _settings.PingOptimizeEnabled || _settings.InputLagOptimizeEnabled;
        _vbsCheck.Checked = _settings.VbsDisableEnabled && BuildProfile.EnableVbsTweaks;
        _alwaysOnTopCheck.Checked = _settings.AlwaysOnTop;
        TopMost = _settings.AlwaysOnTop;
        _loading = wasLoading;
        UpdateToggleStyles();
    }

    private void UpdateToggle(CheckBox toggle, string label)
    {
        toggle.Text = label + (toggle.Checked ? " ON" : " OFF");
        toggle.AccessibleDescription = toggle.Checked ? "켜짐" : "꺼짐";
    }

    private void ConfigureToggle(CheckBox toggle, Point location, string text)
    {
        toggle.Appearance = Appearance.Button;
        toggle.Location = location;
        toggle.Size = new Size(321, 38);
        toggle.Text = text;
        toggle.TextAlign = ContentAlignment.MiddleCenter;
        toggle.FlatStyle = FlatStyle.Flat;
        toggle.Cursor = Cursors.Hand;
        Controls.Add(toggle);
    }

    private Button MakeSmallButton(Point location, Size size, string text)
    {
        var button = new Button
        {
            Location = location,
            Size = size,
            Text = text,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand
        };
        Controls.Add(button);
        return button;
    }

    /// <summary>
    /// "running" while a game process is up, "launcher" while only a launcher runs (or, for a
    /// deferral, while the booster still holds a session), otherwise "stopped".
    /// </summary>
    private string BuildPreparationState(bool forDeferral)
    {
        var snapshot = PubgTargets.GetRuntimeProcessSnapshot();
        if (snapshot.GameProcessIds.Count > 0)
            return "running";
        if (snapshot.LauncherRunning || (forDeferral && _runtimeBooster.IsGameSessionActive))
            return "launcher";
        return "stopped";
    }

    private Screen GetTargetScreen()
    {
        if (IsHandleCreated && Visible && WindowState != FormWindowState.Minimized)
            return Screen.FromControl(this);
        return Screen.FromPoint(Cursor.Position);
    }

    /// <summary>
    /// A window left on a monitor that is gone comes back centred on the primary screen.
    /// </summary>
    private void EnsureWindowOnVisibleScreen()
    {
        var visible = Screen.AllScreens.Any(screen =>
        {
            var intersection = Rectangle.Intersect(screen.WorkingArea, Bounds);
            return intersection.Width >= 96 && intersection.Height >= 64;
        });
        if (visible || Screen.PrimaryScreen is not { } primary)
            return;
        var work = primary.WorkingArea;
        Location = new Point(
            work.Left + Math.Max(0, (work.Width - Width) / 2),
            work.Top + Math.Max(0, (work.Height - Height) / 2));
    }

    private void BuildTrayIcon()
    {
        _trayIcon.Icon = Icon ?? SystemIcons.Application;
        _trayIcon.Text = TrayTitle;
        var menu = new ContextMenuStrip();
        menu.Items.Add("열기", null, (_, _) => RestoreFromTray());
        menu.Items.Add("게임 세션 기록", null, (_, _) => OpenSessionLog());
        menu.Items.Add("최근 지연 드라이버 검사 결과", null, (_, _) => OpenLastDpcReport());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("종료", null, async (_, _) => await HandleExitClickAsync());
        _trayIcon.ContextMenuStrip = menu;
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
        _trayIcon.Visible = true;
    }

    private void HideToTray()
    {
        if (_closing)
            return;
        Hide();
        _trayIcon.Visible = true;
        if (!_trayTipShown)
        {
            _trayTipShown = true;
            _trayIcon.ShowBalloonTip(3000, TrayTitle, "트레이에서 계속 작동합니다. 아이콘을 두 번 누르면 창을 다시 엽니다.", ToolTipIcon.Info);
        }
    }

    private void RestoreFromTray()
    {
        if (_closing || IsDisposed)
            return;
        Opacity = 1;
        ShowInTaskbar = true;
        Show();
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        EnsureWindowOnVisibleScreen();
        Activate();
    }

    /// <summary>
    /// A second start of the program asks this window to come back; only once startup finished.
    /// </summary>
    internal void ShowFromOtherInstance()
    {
        if (_instanceReadyForRestore)
            RestoreFromTray();
    }

    /// <summary>
    /// This build registers no global hotkeys, so there is nothing to release.
    /// </summary>
    private void UnregisterGlobalHotkeys()
    {
    }

    private void ShowHelpPage()
    {
        if (_closing)
            return;
        if (_helpForm is null || _helpForm.IsDisposed)
            _helpForm = new HelpForm();
        _helpForm.TopMost = TopMost;
        if (!_helpForm.Visible)
            _helpForm.Show(this);
        _helpForm.Activate();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F1)
        {
            e.Handled = true;
            ShowHelpPage();
        }
        base.OnKeyDown(e);
    }

    private void OpenKillList()
    {
        if (_closing || !BuildProfile.ManageBackgroundProcesses)
            return;
        using var dialog = new KillListForm(_settings);
        dialog.TopMost = TopMost;
        dialog.ShowDialog(this);
    }

    private void SetPresentMonBusyState(string status, string detail)
    {
        _statusLabel.Text = status;
        _detailLabel.Text = detail;
        SetReadinessTone(ReadinessTone.Busy);
    }

    /// <summary>
    /// The before/after comparison is not part of this build; the button stays hidden.
    /// </summary>
    private Task StartPresentMonComparisonTrackedAsync()
    {
        if (!SupportsPresentMonComparison)
            _noticePopup.ShowNotice("성능 비교", "이 배포판에서는 성능 비교 측정을 제공하지 않습니다.", GetTargetScreen(), 6000);
        return _benchmarkTask;
    }

    private OptimizationVerificationResult VerifyPubgLatency(bool runtimeOnly)
    {
        if (!runtimeOnly)
            return OptimizationVerifier.Run(_settings);
        return OptimizationVerifier.AddRuntimeAdvisories(OptimizationVerifier.RunRuntimeOnly(
            _runtimeBooster.IsGameTimerResolutionActive,
            _runtimeBooster.LastPriorityVerifiedProcessCount,
            _runtimeBooster.LastTrustedRenderProcessCount));
    }

    /// <summary>
    /// Null when a game session starts during the check; the caller retries after the game.
    /// </summary>
    private OptimizationVerificationResult? VerifyPubgOptimization()
        => OptimizationVerifier.RunCancelable(_settings, IsProtectedGameSession);

    private OptimizationVerificationResult? VerifyPubgStartupConsistent()
        => OptimizationVerifier.Run(_settings);
}
