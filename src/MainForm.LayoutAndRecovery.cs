/*
 * Builds the main window in one of two layouts, runs the recovery-mode flow, and saves and
 * restores where the window sits on screen. When BuildProfile.IsPublicDistribution is set, BuildUi
 * hands off to BuildPublicDashboardUi, which wires a prebuilt dashboard; otherwise it places each
 * control by absolute coordinates. Both layouts share the same fields (_detailLabel, _mainCheck,
 * _alwaysOnTopCheck, _settings), the tray icon and the minimize-to-tray and location-capture
 * handlers. Recovery mode opens a dialog that takes two callbacks: one reads a fresh
 * RecoveryModeSnapshot, and one runs RestoreFromRecoveryModeAsync. The restore turns every toggle
 * off, reapplies settings, then checks the result again before it reports an outcome.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Security.Cryptography;
using System.Management;
using System.Drawing;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using TcpConnectionState = System.Net.NetworkInformation.TcpState;

namespace PubgLatencyOptimizer;

internal sealed partial class MainForm : Form
{
    private void BuildUi()
    {
        if (BuildProfile.IsPublicDistribution)
        {
            BuildPublicDashboardUi();
            return;
        }

        // The compact layout follows EnableVbsTweaks, not IsPublicDistribution. When the VBS
        // toggle is hidden, the rows below it move up about 47 px to close the gap, for example
        // the system-check row moves from 216 to 169. The client height shrinks from 358 to 320 to
        // match.
        var publicVersion = !BuildProfile.EnableVbsTweaks;
        var systemCheckY = publicVersion ? 169 : 216;
        var driverCheckY = publicVersion ? 205 : 252;
        var benchmarkY = publicVersion ? 241 : 288;
        var footerY = publicVersion ? 282 : 326;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "nortalio 배그 최적화 · 공용 배포판 v" + DisplayVersion;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = true;
        ClientSize = new Size(356, publicVersion ? 320 : 358);
        BackColor = Color.FromArgb(246, 247, 249);
        Font = new Font("Malgun Gothic", 9F, FontStyle.Regular, GraphicsUnit.Point);
        Padding = new Padding(14);
        // This runs after ClientSize is set, because the restore uses the form's current Width and
        // Height to clamp the saved position onto a monitor.
        RestoreSavedWindowLocation();
        // An auto-started instance begins invisible and off the taskbar, and marks the tray tip as
        // already shown. CaptureWindowLocation also checks this zero-opacity state so it does not
        // save a position from a hidden window.
        if (_autoStart)
        {
            Opacity = 0;
            ShowInTaskbar = false;
            _trayTipShown = true;
        }
        var titleLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Malgun Gothic", 12F, FontStyle.Bold, GraphicsUnit.Point),
            Location = new Point(16, 13),
            Text = BuildProfile.IsPublicDistribution ? "배틀그라운드 최적화 · 공용판" : "배틀그라운드 최적화"
        };

        _statusLabel.AutoSize = false;
        _statusLabel.Location = new Point(17, 46);
        _statusLabel.Size = new Size(322, 22);
        _statusLabel.Font = new Font("Malgun Gothic", 9F, FontStyle.Regular, GraphicsUnit.Point);
        _statusLabel.ForeColor = Color.FromArgb(56, 88, 233);
        _statusLabel.Text = "● 상태 확인 중";

        _detailLabel.AutoSize = false;
        _detailLabel.Location = new Point(17, 68);
        _detailLabel.Size = new Size(322, 40);
        _detailLabel.ForeColor = Color.FromArgb(80, 86, 96);
        _detailLabel.AutoEllipsis = true;
        _detailLabel.Cursor = Cursors.Hand;
        _detailLabel.Text = "저장된 최적화 상태를 확인하고 있습니다.";
        _detailToolTip.SetToolTip(_detailLabel, _detailLabel.Text);
        // The tooltip repeats the full detail text because the label cuts long text with an
        // ellipsis. Clicking the label shows the whole text in a message box.
        _detailLabel.TextChanged += (_, _) => _detailToolTip.SetToolTip(_detailLabel, _detailLabel.Text);
        _detailLabel.Click += (_, _) =>
        {
            // Text that starts with the apply-error prefix gets a warning icon. Any other
            // non-blank text gets an information icon, and blank text opens nothing.
            if (!string.IsNullOrWhiteSpace(_detailLabel.Text))
                MessageBox.Show(this, _detailLabel.Text, "상태 상세", MessageBoxButtons.OK,
                    _detailLabel.Text.StartsWith("적용 오류:", StringComparison.Ordinal)
                        ? MessageBoxIcon.Warning
                        : MessageBoxIcon.Information);
        };

        ConfigureToggle(_mainCheck, new Point(17, 118), "전체 최적화 OFF");
        _mainCheck.Size = new Size(321, 42);
        _mainCheck.Font = new Font("Malgun Gothic", 11F, FontStyle.Bold, GraphicsUnit.Point);
        ConfigureToggle(_vbsCheck, new Point(17, 166), "VBS 해제 (선택) OFF");
        _vbsCheck.Size = new Size(321, 42);
        _vbsCheck.Font = new Font("Malgun Gothic", 11F, FontStyle.Bold, GraphicsUnit.Point);
        _detailToolTip.SetToolTip(_mainCheck, BuildProfile.EnableRuntimeBooster
            ? "네트워크·입력·NVIDIA 설정을 적용하고 게임 중 허용된 백그라운드 간섭을 줄입니다."
            : "호환되는 네트워크·입력·NVIDIA 정적 설정만 적용하며 게임 중 앱이나 서비스를 종료하지 않습니다.");
        _detailToolTip.SetToolTip(_vbsCheck, BuildProfile.EnableVbsTweaks
            ? "VBS/HVCI와 하이퍼바이저를 해제합니다. 완전 반영에는 재부팅이 필요하며 Hyper-V·WSL2·가상 머신이 꺼질 수 있습니다."
            : "공용판은 보안과 호환성을 위해 VBS/HVCI 및 하이퍼바이저 설정을 변경하지 않습니다.");
        // The VBS toggle is still created and added to Controls, but it is hidden and disabled
        // when the build profile does not allow VBS changes.
        if (!BuildProfile.EnableVbsTweaks)
        {
            _vbsCheck.Visible = false;
            _vbsCheck.Enabled = false;
        }

        _mainCheck.CheckedChanged += async (_, _) => await ToggleChangedAsync();
        _vbsCheck.CheckedChanged += async (_, _) => await VbsToggleChangedAsync();

        var credit = new LinkLabel
        {
            AutoSize = false,
            LinkColor = Color.FromArgb(30, 86, 160),
            ActiveLinkColor = Color.FromArgb(20, 64, 120),
            VisitedLinkColor = Color.FromArgb(30, 86, 160),
            Location = publicVersion ? new Point(17, footerY) : new Point(86, footerY),
            Size = publicVersion ? new Size(225, 25) : new Size(160, 25),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
            Text = publicVersion
                ? "만든이 nortalio | lanrodor.co.kr"
                : "nortalio | lanrodor.co.kr",
            LinkArea = new LinkArea(publicVersion ? 15 : 11, "lanrodor.co.kr".Length)
        };
        credit.LinkClicked += (_, _) => OpenLanrodorWebsite();

        _alwaysOnTopCheck.AutoSize = false;
        _alwaysOnTopCheck.Location = new Point(263, publicVersion ? 246 : 328);
        _alwaysOnTopCheck.Size = new Size(77, 23);
        _alwaysOnTopCheck.Text = "항상 위";
        // Checked is set before the handler is attached, so this initial value does not run the
        // handler. That is why TopMost is applied separately right after.
        _alwaysOnTopCheck.Checked = _settings.AlwaysOnTop;
        _alwaysOnTopCheck.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _alwaysOnTopCheck.CheckedChanged += (_, _) =>
        {
            TopMost = _alwaysOnTopCheck.Checked;
            _settings.AlwaysOnTop = _alwaysOnTopCheck.Checked;
            // Saving is skipped while _loading is set, so pushing stored settings into the UI does
            // not write them straight back.
            if (!_loading) _settings.Save();
        };
        TopMost = _alwaysOnTopCheck.Checked;

        var systemCheckButton = MakeSmallButton(new Point(17, systemCheckY), new Size(155, 30), "시스템 점검");
        systemCheckButton.Click += (_, _) => RunSystemCheck(false, true, false);
        _detailToolTip.SetToolTip(systemCheckButton, "게임에 영향을 줄 수 있는 시스템 설정과 충돌 항목을 확인합니다.");

        var receiptButton = MakeSmallButton(new Point(183, systemCheckY), new Size(155, 30), "최적화 내역 보기");
        receiptButton.Click += (_, _) => OpenOptimizationReceipt();
        _detailToolTip.SetToolTip(receiptButton, "변경·유지·복원 상태와 적용 전·현재 값을 간단한 HTML 표로 보여줍니다.");

        var diagnosticButton = MakeSmallButton(new Point(17, driverCheckY), new Size(155, 30), "지연 드라이버 검사");
        diagnosticButton.Click += async (_, _) => await StartDpcDiagnosticTracked();
        _detailToolTip.SetToolTip(diagnosticButton, "60초 동안 DPC/ISR 지연을 관찰해 다시 확인할 드라이버 후보를 찾습니다.");

        var killListButton = MakeSmallButton(new Point(183, driverCheckY), new Size(155, 30), "게임 중 종료할 앱");
        // The kill-list button and the help button share one position. Exactly one of them is
        // visible and enabled, chosen by ManageBackgroundProcesses.
        killListButton.Visible = BuildProfile.ManageBackgroundProcesses;
        killListButton.Enabled = BuildProfile.ManageBackgroundProcesses;
        _detailToolTip.SetToolTip(killListButton, "게임을 시작할 때 종료할 앱을 사용자가 직접 선택합니다.");
        killListButton.Click += (_, _) => OpenKillList();

        var helpButton = MakeSmallButton(new Point(183, driverCheckY), new Size(155, 30), "도움말");
        helpButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        helpButton.Visible = !BuildProfile.ManageBackgroundProcesses;
        helpButton.Enabled = !BuildProfile.ManageBackgroundProcesses;
        helpButton.Click += (_, _) => ShowHelpPage();

        _presentMonBenchmarkButton = MakeSmallButton(new Point(17, benchmarkY), new Size(321, 30), "최적화 전/후 성능 비교");
        _presentMonBenchmarkButton.Font = new Font("Malgun Gothic", 9F, FontStyle.Bold, GraphicsUnit.Point);
        _presentMonBenchmarkButton.BackColor = Color.FromArgb(228, 234, 252);
        _presentMonBenchmarkButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(211, 222, 250);
        // The frame-time comparison button appears only when SupportsPresentMonComparison is true.
        // The row keeps its space either way.
        _presentMonBenchmarkButton.Visible = SupportsPresentMonComparison;
        _presentMonBenchmarkButton.Enabled = SupportsPresentMonComparison;
        _presentMonBenchmarkButton.Click += async (_, _) => await StartPresentMonComparisonTrackedAsync();
        _detailToolTip.SetToolTip(_presentMonBenchmarkButton, "Intel PresentMon으로 같은 PUBG 장면의 최적화 전·후 FPS와 1% Low를 측정해 HTML 보고서로 비교합니다.");

        var helpLink = new LinkLabel
        {
            AutoSize = false,
            Location = publicVersion ? new Point(183, 246) : new Point(17, 328),
            Size = publicVersion ? new Size(74, 23) : new Size(63, 23),
            Text = publicVersion ? "도움말 (F1)" : "도움말",
            TextAlign = ContentAlignment.MiddleLeft,
            LinkColor = Color.FromArgb(30, 86, 160),
            ActiveLinkColor = Color.FromArgb(20, 64, 120),
            Visible = !publicVersion || BuildProfile.ManageBackgroundProcesses,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        helpLink.LinkClicked += (_, _) => ShowHelpPage();

        Controls.AddRange([
            titleLabel, _statusLabel, _detailLabel, _mainCheck, _vbsCheck,
            systemCheckButton, receiptButton, diagnosticButton, killListButton, helpButton, _presentMonBenchmarkButton,
            helpLink, credit, _alwaysOnTopCheck
        ]);

        BuildTrayIcon();

        Resize += (_, _) =>
        {
            // Minimizing sends the window to the tray instead of leaving it on the taskbar.
            if (WindowState == FormWindowState.Minimized)
                HideToTray();
        };
        LocationChanged += (_, _) =>
        {
            // A position is recorded only for a visible window in the normal state, and not while
            // settings are loading. This keeps maximized, minimized or mid-load coordinates out of
            // the settings.
            if (!_loading && Visible && WindowState == FormWindowState.Normal)
                CaptureWindowLocation();
        };
    }

    private void BuildPublicDashboardUi()
    {
        // The dashboard control must exist before this runs, and nothing here creates it. Without
        // it the form has no controls, so startup stops with an exception.
        if (_publicDashboard is null)
            throw new InvalidOperationException("공용 대시보드 보기를 만들지 못했습니다.");

        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "nortalio 배그 최적화 · 공용 배포판 v" + DisplayVersion;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = true;
        ClientSize = new Size(700, 480);
        MinimumSize = new Size(660, 450);
        BackColor = ModernUiTheme.Window;
        ForeColor = ModernUiTheme.Foreground;
        Font = new Font("Malgun Gothic", 9F, FontStyle.Regular, GraphicsUnit.Point);
        Padding = Padding.Empty;
        DoubleBuffered = true;
        KeyPreview = true;
        RestoreSavedWindowLocation();
        if (_autoStart)
        {
            Opacity = 0;
            ShowInTaskbar = false;
            _trayTipShown = true;
        }

        _detailToolTip.SetToolTip(_detailLabel, _detailLabel.Text);
        _detailLabel.TextChanged += (_, _) => _detailToolTip.SetToolTip(_detailLabel, _detailLabel.Text);
        _detailLabel.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(_detailLabel.Text))
                return;
            MessageBox.Show(this, _detailLabel.Text, "상태 상세", MessageBoxButtons.OK,
                _detailLabel.Text.StartsWith("적용 오류:", StringComparison.Ordinal)
                    ? MessageBoxIcon.Warning
                    : MessageBoxIcon.Information);
        };

        _mainCheck.CheckedChanged += async (_, _) => await ToggleChangedAsync();
        _vbsCheck.Visible = false;
        _vbsCheck.Enabled = false;
        _alwaysOnTopCheck.Checked = _settings.AlwaysOnTop;
        // This matches the full layout: toggling always-on-top updates TopMost and the setting at
        // once. It saves only when no load is in progress.
        _alwaysOnTopCheck.CheckedChanged += (_, _) =>
        {
            TopMost = _alwaysOnTopCheck.Checked;
            _settings.AlwaysOnTop = _alwaysOnTopCheck.Checked;
            if (!_loading) _settings.Save();
        };
        TopMost = _alwaysOnTopCheck.Checked;

        _publicDashboard.SystemCheckButton.Click += (_, _) =>
            RunSystemCheck(false, true, false);
        _publicDashboard.ReceiptButton.Click += (_, _) => OpenOptimizationReceipt();
        _publicDashboard.DriverButton.Click += async (_, _) => await StartDpcDiagnosticTracked();
        _publicDashboard.KillListButton.Click += (_, _) => OpenKillList();
        _publicDashboard.HelpLink.LinkClicked += (_, _) => ShowHelpPage();
        _publicDashboard.CreditLink.LinkClicked += (_, _) => OpenLanrodorWebsite();

        // The recovery-mode link is added to the dashboard here. ShowRecoveryModeAsync is passed
        // in as its handler, and the returned link is used only to attach a tooltip.
        var recoveryModeLink = PublicRecoveryMode.AttachToDashboard(
            _publicDashboard,
            ShowRecoveryModeAsync);

        _detailToolTip.SetToolTip(_mainCheck, "호환되는 Windows·유선 네트워크·NVIDIA PUBG 설정을 적용합니다. 사용자가 직접 고른 앱만 게임 시작 시 한 번 종료합니다.");
        _detailToolTip.SetToolTip(_publicDashboard.SystemCheckButton, "화면·네트워크·저장장치와 최적화 적용 상태를 읽기 전용으로 확인합니다.");
        _detailToolTip.SetToolTip(_publicDashboard.ReceiptButton, "변경·유지·복원 상태와 적용 전·현재 값을 HTML 표로 보여줍니다.");
        _detailToolTip.SetToolTip(_publicDashboard.DriverButton, "게임 중 60초 동안 드라이버 처리 지연을 관찰합니다.");
        _detailToolTip.SetToolTip(_publicDashboard.KillListButton, "게임 시작 시 종료할 앱을 사용자가 직접 선택합니다.");
        _detailToolTip.SetToolTip(_publicDashboard.HelpLink, "사용 방법과 실제 적용 범위를 확인합니다.");
        _detailToolTip.SetToolTip(recoveryModeLink, "저장된 원본으로 이 프로그램이 변경한 시스템 설정만 되돌립니다.");

        Controls.Add(_publicDashboard);
        BuildTrayIcon();

        Resize += (_, _) =>
        {
            if (WindowState == FormWindowState.Minimized)
                HideToTray();
        };
        LocationChanged += (_, _) =>
        {
            // This check adds _closing, unlike the full layout, so moves that happen during
            // shutdown are not saved.
            if (!_loading && !_closing && Visible && WindowState == FormWindowState.Normal)
                CaptureWindowLocation();
        };
    }

    private async Task ShowRecoveryModeAsync()
    {
        if (_closing || IsDisposed || Disposing)
            return;

        // The window is brought back from the tray first, so the busy notice or the modal dialog
        // has a visible owner.
        RestoreFromTray();
        // Recovery is refused while a load, benchmark, system check, DPC trace or deferred work is
        // running, or while the apply lock has no free slot. A restore must not overlap a settings
        // apply that is still in progress.
        if (_loading || _benchmarkRunning || _systemCheckRunning || _dpcRunning ||
            _deferredWorkRunning || _applyLock.CurrentCount == 0)
        {
            _noticePopup.ShowNotice("복구 모드 대기",
                "현재 설정 적용이나 검사가 끝난 뒤 복구 모드를 다시 열어 주세요.",
                GetTargetScreen(), durationMs: 6000);
            return;
        }

        var initialSnapshot = CaptureRecoveryModeSnapshot();
        // The legacy startup lookup runs on a worker thread, and only when the snapshot has no
        // other recovery work and no game is running. Otherwise the && skips it and the flag stays
        // false.
        var legacyStartupCleanupPending = !initialSnapshot.HasRecoveryWork && !initialSnapshot.GameRunning &&
                                          await Task.Run(HasLegacyStartupCleanupPending);
        // Shutdown may have started during the await, so the state is checked again before the
        // dialog is created.
        if (_closing || IsDisposed || Disposing)
            return;

        // Both callbacks capture the flag computed above, so each refresh of the dialog and the
        // restore itself judge legacy startup work the same way.
        using var dialog = new RecoveryModeForm(
            () => CaptureRecoveryModeSnapshot(legacyStartupCleanupPending),
            () => RestoreFromRecoveryModeAsync(legacyStartupCleanupPending));
        dialog.TopMost = TopMost;
        dialog.ShowDialog(this);
        // The dialog can ask to exit the whole program. The request is ignored if shutdown has
        // already begun.
        if (dialog.ExitRequested && !_closing)
            await HandleExitClickAsync();
    }

    private RecoveryModeSnapshot CaptureRecoveryModeSnapshot(bool legacyStartupCleanupPending = false)
    {
        // The status flags for the game or launcher are the starting value. The protected-session
        // probe can only add to them, and if it throws, the status flags alone decide.
        var gameRunning = _gameRunningForStatus || _launcherRunningForStatus;
        try
        {
            gameRunning |= IsProtectedGameSession();
        }
        catch
        {
        }

        return RecoveryModeSnapshot.Capture(_settings, gameRunning, legacyStartupCleanupPending);
    }

    private static bool HasLegacyStartupCleanupPending()
    {
        var hasOwnedLegacyRegistration = StartupRegistration.TryHasOwnedLegacyRegistration(out var ownedLegacyArgument);
        // This is pending unless the lookup succeeds and reports no owned legacy argument. A
        // failed lookup counts as pending. A successful lookup with the argument also counts as
        // pending. Only a successful lookup without the argument gives false.
        return !hasOwnedLegacyRegistration || ownedLegacyArgument;
    }

    /// <summary>
    /// The checks run in order: shutdown, busy, game running, nothing to do. The first one that
    /// matches returns its outcome before any setting changes, so each early return leaves the
    /// restore records untouched.
    /// </summary>
    private async Task<RecoveryOperationResult> RestoreFromRecoveryModeAsync(bool legacyStartupCleanupPending)
    {
        if (_closing || IsDisposed || Disposing)
            return new RecoveryOperationResult(RecoveryOutcomeKind.Failed,
                "프로그램 종료가 진행 중이어서 복구를 시작하지 않았습니다.");
        if (_loading || _benchmarkRunning || _systemCheckRunning || _dpcRunning ||
            _deferredWorkRunning || _applyLock.CurrentCount == 0)
        {
            return new RecoveryOperationResult(RecoveryOutcomeKind.Failed,
                "진행 중인 설정 적용이나 검사가 끝난 뒤 다시 시도해 주세요. 복원 기록은 그대로 보존했습니다.");
        }

        var before = CaptureRecoveryModeSnapshot(legacyStartupCleanupPending);
        if (before.GameRunning)
            return new RecoveryOperationResult(RecoveryOutcomeKind.WaitingForGameExit,
                "PUBG와 런처를 완전히 종료한 뒤 복구 모드를 다시 실행해 주세요.");
        if (!before.HasRecoveryWork)
            return new RecoveryOperationResult(RecoveryOutcomeKind.NothingToDo,
                "이 프로그램이 복원해야 할 시스템 변경이 남아 있지 않습니다.");

        // _loading is raised while both toggles are cleared, the same flag that blocks saving in
        // the always-on-top handler. It is lowered in finally so an exception cannot leave it set.
        _loading = true;
        try
        {
            _mainCheck.Checked = false;
            _vbsCheck.Checked = false;
        }
        finally
        {
            _loading = false;
        }
        InvalidateVerificationMetadata();
        UpdateToggleStyles();
        // The deferred flag is cleared before applying. If it is set again after the apply, the
        // game was detected mid-restore, and the check after the apply reads it that way.
        _deferredApplyPending = false;

        var applied = await ApplyCurrentSettingsAsync("복구 모드 - 저장된 원본 복원 중...",
            false, true, false);
        // The detail text is kept before LoadSettingsToUi can overwrite it. The apply error is put
        // back on the label and also used in the failure message.
        var applyDetail = _detailLabel.Text;
        if (!_closing)
        {
            // 적용 실패 뒤에도 UI에는 실제 저장된 설정을 다시 불러온다.
            _loading = true;
            try { LoadSettingsToUi(); }
            finally { _loading = false; }
            if (!applied && applyDetail.StartsWith("적용 오류:", StringComparison.Ordinal))
                _detailLabel.Text = applyDetail;
        }

        if (_closing)
            return new RecoveryOperationResult(RecoveryOutcomeKind.Failed,
                "프로그램 종료가 시작되어 결과 확인을 마치지 못했습니다. 복원 기록은 보존했습니다.");

        // The legacy startup state is read again after the apply, because the restore may have
        // cleared it.
        var legacyCleanupStillPending = await Task.Run(HasLegacyStartupCleanupPending);
        var after = CaptureRecoveryModeSnapshot(legacyCleanupStillPending);
        // A game detected during the restore takes priority over every other result, including a
        // failed apply. The message says that work resumes after the game exits.
        if (_deferredApplyPending || after.GameRunning)
            return new RecoveryOperationResult(RecoveryOutcomeKind.WaitingForGameExit,
                "복구 도중 PUBG 실행이 감지되어 시스템 변경을 멈췄습니다. 프로그램을 종료하지 않으면 게임 종료 후 자동으로 계속합니다.");
        if (!applied)
        {
            // The error prefix is six characters long, including the colon. So "적용 오류: X" slices
            // to " X" and trims to "X", and the fixed sentence about kept records is appended
            // after it.
            var detailText = applyDetail.StartsWith("적용 오류:", StringComparison.Ordinal)
                ? applyDetail[6..].Trim()
                : "복원 명령을 완료하지 못했습니다.";
            return new RecoveryOperationResult(RecoveryOutcomeKind.Failed,
                detailText + " 복원 기록은 삭제하지 않았으므로 다시 시도할 수 있습니다.");
        }
        // A successful apply is not enough to report success. An apply still marked in progress,
        // remaining restore records, pending legacy startup work or a pending restore all report
        // failure, and the records are kept.
        if (_settings.ApplyInProgress || after.RestoreRecordCount > 0 ||
            legacyCleanupStillPending || HasPendingRestore(false, false))
        {
            return new RecoveryOperationResult(RecoveryOutcomeKind.Failed,
                "일부 복원 기록이 아직 남아 있습니다. 기록은 보존했으므로 복구 모드에서 다시 시도해 주세요.");
        }
        // The adapter is not restarted on the spot. If the snapshot shows a restart still pending,
        // the outcome asks for a Windows reboot instead of claiming the restore is complete.
        if (after.RestartPending)
            return new RecoveryOperationResult(RecoveryOutcomeKind.WaitingForReboot,
                "랜카드를 즉시 재시작해 인터넷을 끊지 않았습니다. Windows를 한 번 재시작하면 복원이 완전히 반영됩니다.");
        // This final check of the snapshot catches any recovery work that the more specific checks
        // above did not find.
        if (after.HasRecoveryWork)
            return new RecoveryOperationResult(RecoveryOutcomeKind.Failed,
                "일부 복원 기록이 아직 남아 있습니다. 기록은 보존했으므로 복구 모드에서 다시 시도해 주세요.");

        return new RecoveryOperationResult(RecoveryOutcomeKind.Complete,
            "전체 최적화를 OFF로 저장했습니다. 종료할 앱 목록과 오류 로그는 그대로 유지했습니다.");
    }

    private static void OpenLanrodorWebsite()
    {
        try
        {
            // With UseShellExecute the address is opened by the shell's default handler. Any
            // failure, such as no registered browser, is ignored.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://lanrodor.co.kr",
                UseShellExecute = true
            });
        }
        catch
        {
            // 기본 브라우저 연결이 없을 수 있지만 최적화 상태는 이미 유지된다.
        }
    }

    private void RestoreSavedWindowLocation()
    {
        if (!_settings.MainWindowX.HasValue || !_settings.MainWindowY.HasValue)
            return;

        // The saved top-left corner is combined with the form's current size. A monitor is
        // accepted only if at least 96×64 px of that rectangle falls inside its working area, so a
        // position from a monitor that is now gone is dropped.
        var requested = new Rectangle(_settings.MainWindowX.Value, _settings.MainWindowY.Value, Width, Height);
        var target = Screen.AllScreens.FirstOrDefault(candidate =>
        {
            var intersection = Rectangle.Intersect(candidate.WorkingArea, requested);
            return intersection.Width >= 96 && intersection.Height >= 64;
        });
        if (target is null)
            return;

        var work = target.WorkingArea;
        // The window is clamped fully inside the chosen working area. For a 1920-px-wide area at x
        // 0 and a 370-px-wide form, a saved X of 1800 becomes 1550. A form as wide as the area or
        // wider is pinned to the left edge.
        var x = requested.Width >= work.Width
            ? work.Left
            : Math.Clamp(requested.X, work.Left, work.Right - requested.Width);
        var y = requested.Height >= work.Height
            ? work.Top
            : Math.Clamp(requested.Y, work.Top, work.Bottom - requested.Height);

        // Manual start position is required here, or CenterScreen would override the location just
        // set.
        StartPosition = FormStartPosition.Manual;
        Location = new Point(x, y);
    }

    private void CaptureWindowLocation()
    {
        if (_autoStart && Opacity == 0)
            return;
        // RestoreBounds gives the normal-state rectangle when the window is minimized or
        // maximized. An empty size means there is nothing usable to save.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;
        // This uses the same 96×64 overlap rule as the restore, so any position saved here will
        // also pass that check on the next launch.
        var visibleOnAnyMonitor = Screen.AllScreens.Any(screen =>
        {
            var intersection = Rectangle.Intersect(screen.WorkingArea, bounds);
            return intersection.Width >= 96 && intersection.Height >= 64;
        });
        if (!visibleOnAnyMonitor)
            return;
        _settings.SetMainWindowLocation(bounds.X, bounds.Y);
    }
}
