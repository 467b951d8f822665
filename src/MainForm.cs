/*
 * Main window of a latency tuning tool. The constructor loads settings, builds one optimizer per
 * area on that shared settings object, and wires the UI. When the form is shown, it either waits
 * for the user's first opt-in (public build) or re-applies the saved settings. The driver latency
 * diagnostic and the system check run in the background. Both first check the same busy state: the
 * apply lock, deferred work, benchmark, DPC and system-check flags. If anything is busy they only
 * set a pending flag. Results become UTF-8 HTML reports, and verification results are written back
 * into the settings as summary metadata.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;

namespace PubgLatencyOptimizer;

internal sealed partial class MainForm : Form
{
    private readonly AppSettings _settings;
    private readonly PingOptimizer _pingOptimizer;
    private readonly InputLagOptimizer _inputLagOptimizer;
    private readonly NvidiaProfileIntegration _nvidiaProfileIntegration;
    private readonly AdvancedOptimizer _advancedOptimizer;
    private readonly DefenderOptimizer _defenderOptimizer;
    private readonly VbsOptimizer _vbsOptimizer;
    private readonly RuntimeBooster _runtimeBooster;
    private readonly ModernDashboardView? _publicDashboard;
    private readonly Label _statusLabel;
    private readonly Label _detailLabel;
    private readonly CheckBox _mainCheck;
    private readonly CheckBox _vbsCheck;
    private readonly CheckBox _alwaysOnTopCheck;
    private readonly bool _autoStart;
    private readonly bool _forceInitialApply;
    private readonly NoticePopup _noticePopup = new();
    private readonly System.Windows.Forms.Timer _statusTimer = new();
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Single-slot gate for applying settings; the diagnostics read `CurrentCount == 0` as "an
    /// apply is in progress" and back off instead of waiting on it.
    /// </summary>
    private readonly SemaphoreSlim _applyLock = new(1, 1);
    private readonly object _exitCleanupSync = new();
    private readonly NotifyIcon _trayIcon = new();
    private readonly ToolTip _detailToolTip = new()
    {
        AutoPopDelay = 30_000,
        InitialDelay = 250,
        ReshowDelay = 100,
        ShowAlways = true
    };
    /// <summary>
    /// Volatile because background tasks (the auto-delay loop, DPC progress callbacks) poll it off
    /// the UI thread.
    /// </summary>
    private volatile bool _closing;
    private bool _reallyExit;
    private bool _exitSequenceRunning;
    private volatile bool _exitCleanupCompleted;
    private volatile bool _shutdownFastPath;
    private Task<Exception?>? _exitCleanupTask;
    /// <summary>
    /// True until the Shown handler runs, and set again around programmatic toggle changes; the DPC
    /// diagnostic refuses to start while it is set.
    /// </summary>
    private bool _loading = true;
    private bool _trayTipShown;
    private volatile bool _boosterRefreshRunning;
    private volatile bool _runtimeHealthWarningActive;
    private int _boosterForceRefreshPending;
    private long _nextBoosterDispatchTick;
    private int _lastPresentMonProgressSecond = -1;
    private int[] _lastGameProcessIds = Array.Empty<int>();
    private Task _statusRefreshTask = Task.CompletedTask;
    private Task _dpcTask = Task.CompletedTask;
    private Task _benchmarkTask = Task.CompletedTask;
    private bool _revertingVbs;
    private bool _benchmarkRunning;
    private bool _automaticEffectValidationRunning;
    private bool _automaticEffectValidationResultCompleted;
    private bool _effectRestoreRequested;
    private bool _effectRestoreOptimizeEnabled;
    private PresentMonComparisonSession? _presentMonComparison;
    private Button? _presentMonBenchmarkButton;
    private bool _dpcRunning;
    private bool _dpcDiagnosticPending;
    private string _lastDpcReportPath = string.Empty;
    private IntPtr _gameWindowHandle = IntPtr.Zero;
    private DateTime _sessionStartUtc = DateTime.MinValue;
    private bool _systemCheckRunning;
    private bool _systemCheckIncludesOptimizationVerification;
    private bool _systemCheckManualResultRequested;
    private bool _optimizationReceiptRequested;
    private DateTime _optimizationReceiptRequestedAt;
    /// <summary>
    /// Set on the UI thread when a manual request joins a running check; the background delay loop
    /// reads it to cut its wait short, hence volatile.
    /// </summary>
    private volatile bool _systemCheckSkipAutoDelay;
    private bool _gameRunningForStatus;
    private bool _launcherRunningForStatus;
    private bool _fullDiagnosticsPending;
    private bool _deferredApplyPending;
    private bool _deferredWorkRunning;
    private bool _rebootNoticePending;
    private bool _instanceReadyForRestore;
    private int _statusRefreshRunning;
    private long _nextDeferredWorkRetryTick;
    private int _sessionEndGeneration;
    private string _verificationSummary = string.Empty;
    private HelpForm? _helpForm;

    /// <summary>
    /// Both paths are computed on each read, so they follow whatever directories AppSettings
    /// reports at that moment.
    /// </summary>
    private static string SessionLogPath => Path.Combine(AppSettings.DirectoryPath, "session_history.log");
    private static string OptimizationReceiptPath => Path.Combine(AppSettings.ReportDirectoryPath, "optimization_receipt.html");

    public MainForm(bool autoStart = false, bool forceInitialApply = false)
    {
        // Auto-start is honoured only when the build profile allows automatic startup; otherwise
        // the flag is false whatever the caller passed.
        _autoStart = autoStart && BuildProfile.EnableAutomaticStartup;
        _forceInitialApply = forceInitialApply;
        _settings = AppSettings.Load();
        // In a public build, a repaired stale apply state must be saved before anything else runs.
        // If saving fails, construction throws rather than continuing with state that could not be
        // persisted.
        if (BuildProfile.IsPublicDistribution && _settings.TryRepairInactiveMetadata())
        {
            if (!_settings.Save())
                throw new IOException("중단된 구버전 적용 상태를 안전하게 정리하지 못했습니다.");
            // Clears the in-memory verification summary and deletes any old receipt file; this
            // change is not saved here.
            InvalidateVerificationMetadata();
        }
        // The public build reuses the dashboard's own status labels and toggles. Other builds
        // create standalone controls so the shared fields are never null.
        if (BuildProfile.IsPublicDistribution)
        {
            _publicDashboard = new ModernDashboardView(DisplayVersion);
            _statusLabel = _publicDashboard.StatusLabel;
            _detailLabel = _publicDashboard.DetailLabel;
            _mainCheck = _publicDashboard.MainToggle;
            _vbsCheck = _publicDashboard.VbsToggle;
            _alwaysOnTopCheck = _publicDashboard.AlwaysOnTopCheck;
        }
        else
        {
            _statusLabel = new Label();
            _detailLabel = new Label();
            _mainCheck = new CheckBox();
            _vbsCheck = new CheckBox();
            _alwaysOnTopCheck = new CheckBox();
        }
        // Every optimizer receives the same settings instance, so a change made by one is seen by
        // the others and by this form.
        _pingOptimizer = new PingOptimizer(_settings);
        _inputLagOptimizer = new InputLagOptimizer(_settings);
        _nvidiaProfileIntegration = new NvidiaProfileIntegration(_settings);
        _advancedOptimizer = new AdvancedOptimizer(_settings);
        _defenderOptimizer = new DefenderOptimizer(_settings);
        _vbsOptimizer = new VbsOptimizer(_settings);
        _runtimeBooster = new RuntimeBooster(_settings);
        // The controls must exist before saved values can be loaded into them.
        BuildUi();
        LoadSettingsToUi();
        // Status refresh every 2 seconds; the timer is started only in the Shown handler, after
        // the closing check.
        _statusTimer.Interval = 2000;
        _statusTimer.Tick += (_, _) => RefreshStatus();
        Shown += async (_, _) =>
        {
            // Cleared before anything else so the later toggle and apply paths are no longer
            // blocked by the loading guard.
            _loading = false;
            EnsureWindowOnVisibleScreen();
            if (_autoStart)
            {
                _statusLabel.Text = "자동 시작 - 저장된 최적화 확인 중...";
                HideToTray();
                Opacity = 1;
                ShowInTaskbar = true;
            }
            // Restore requests are allowed from here on; the instance-ready signal is sent
            // immediately after.
            _instanceReadyForRestore = true;
            Program.SignalInstanceReady();
            // Yielding lets the Shown event return before the slower work, so the close checks
            // below see any close that began meanwhile.
            await Task.Yield();
            if (_closing || IsDisposed || Disposing)
                return;
            _statusTimer.Start();
            // Public build: nothing is applied until the safety notice has been accepted. Nothing
            // is applied either when no managed settings exist and the main toggle is off. In both
            // cases the toggle is forced off inside a `_loading` window, and the UI says no system
            // change was made.
            if (BuildProfile.IsPublicDistribution
                && (!_settings.PublicSafetyNoticeAccepted || (!_settings.HasManagedSystemSettings && !_mainCheck.Checked)))
            {
                _loading = true;
                _mainCheck.Checked = false;
                _loading = false;
                UpdateToggleStyles();
                _statusLabel.Text = "공용판 준비됨 - 적용 전 시스템은 변경하지 않았습니다.";
                SetReadinessCard("○ 최적화 OFF · 아직 적용하지 않았습니다", "오른쪽의 전체 최적화 상태 버튼을 누르면 안전한 공용 설정을 적용합니다.", ReadinessTone.Off);
                return;
            }
            // A forced initial apply disables both the light start and the deferral of non-runtime
            // work while the game runs.
            await ApplyCurrentSettingsAsync(
                "저장된 설정 확인 중...",
                allowLightStart: !_forceInitialApply,
                deferNonRuntimeIfGameRunning: !_forceInitialApply);
        };
    }

    /// <summary>
    /// Runs a 60-second driver latency capture during real play and saves it as an HTML report. It
    /// returns at once if a capture is already running, the form is loading or the form is closing.
    /// </summary>
    private async Task RunDpcDiagnosticAsync()
    {
        if (_dpcRunning || _loading || _closing)
            return;
        // If another job holds the UI, it only marks the diagnostic as pending and tells the user,
        // rather than overlapping with that job.
        if (_systemCheckRunning || _benchmarkRunning || _deferredWorkRunning || _applyLock.CurrentCount == 0)
        {
            _dpcDiagnosticPending = true;
            _noticePopup.ShowNotice("지연 드라이버 검사 대기", "진행 중인 적용·점검이 끝나면 지연 드라이버 검사를 자동으로 시작합니다.", GetTargetScreen(), 6000);
            return;
        }
        IReadOnlyList<Process> processes;
        bool pubgRunning;
        try
        {
            processes = PubgTargets.GetRunningPubgProcesses();
        }
        catch (Exception ex)
        {
            SystemTweakHelpers.LogApplicationFailure("지연 드라이버 검사 프로세스 확인 실패", ex);
            _noticePopup.ShowNotice("지연 드라이버 검사 실패", "PUBG 실행 상태를 확인하지 못했습니다. 잠시 뒤 다시 시도해 주세요.", GetTargetScreen(), 8000);
            return;
        }
        // Only the count matters, so every returned Process handle is disposed right away.
        pubgRunning = processes.Count > 0;
        foreach (var process in processes)
            process.Dispose();
        if (!pubgRunning)
        {
            _noticePopup.ShowNotice("지연 드라이버 검사", "지연 드라이버 검사는 실제 배그 플레이 중에만 의미가 있습니다.\r\n배그를 실행한 뒤 다시 시작해 주세요.", GetTargetScreen(), 8000);
            return;
        }
        _dpcDiagnosticPending = false;
        _dpcRunning = true;
        SetTogglesEnabled(false);
        try
        {
            _noticePopup.ShowNotice("지연 드라이버 검사 준비", "3초 뒤 검사를 시작합니다. 안내가 사라지면 60초 동안 평소처럼 게임을 플레이하세요.", GetTargetScreen(), 3000);
            // The 3-second lead-in matches the notice duration above. Cancelling the lifetime
            // token during it ends up in the closing-filtered catch below.
            await Task.Delay(TimeSpan.FromSeconds(3), _lifetimeCancellation.Token);
            string result;
            // Notices are suppressed for the whole capture so popups do not disturb the game while
            // it is being measured. Progress text is posted to the UI thread with BeginInvoke
            // because the callback may arrive on another thread.
            using (_noticePopup.BeginSuppression())
            {
                result = await DpcDiagnostic.RunAsync(
                    TimeSpan.FromSeconds(60),
                    text => BeginInvoke(new Action(() => _statusLabel.Text = text)),
                    _lifetimeCancellation.Token);
            }

            if (_closing) return;
            AppSettings.EnsureReportStorageReady();
            // The file name has minute resolution, so a second run within the same minute
            // overwrites the first report.
            var path = Path.Combine(AppSettings.ReportDirectoryPath, $"driver_latency_{DateTime.Now:yyyyMMdd_HHmm}.html");
            var html = DriverLatencyHistory.BuildHtml(AppSettings.ReportDirectoryPath, result);
            File.WriteAllText(path, DiagnosticHtmlReport.BuildDriverLatency(DateTime.Now, result, html), new UTF8Encoding(true));
            // The completion notice appears only if the report actually opened; the path is kept
            // either way.
            _lastDpcReportPath = path; if (OpenReportFile(path)) _noticePopup.ShowNotice("지연 드라이버 검사 완료", "HTML 결과를 열었습니다.", GetTargetScreen(), 6000);
        }
        catch (OperationCanceledException) when (_closing) { return; }
        catch (Exception ex)
        {
            SystemTweakHelpers.LogApplicationFailure("지연 드라이버 검사 예외", ex);
            if (!_closing)
                _noticePopup.ShowNotice("지연 드라이버 검사 실패", "검사를 완료하지 못했습니다. 오류 기록(errors.log)을 확인한 뒤 다시 실행해 주세요.", GetTargetScreen(), 9000);
        }
        finally
        {
            _dpcRunning = false;
            // Toggles come back only if no other job is running and the apply lock is free;
            // otherwise that job re-enables them when it finishes.
            if (!_closing && !_deferredWorkRunning && !_benchmarkRunning && !_systemCheckRunning && _applyLock.CurrentCount > 0)
                SetTogglesEnabled(true);
            RefreshStatus();
        }
    }

    /// <summary>
    /// Coalesces requests: while a run is unfinished, callers get the same task instead of starting
    /// a second run.
    /// </summary>
    private Task StartDpcDiagnosticTracked()
    {
        if (!_dpcTask.IsCompleted) return _dpcTask;
        _dpcTask = RunDpcDiagnosticAsync();
        return _dpcTask;
    }

    /// <summary>
    /// True while the game is starting or running, or while the runtime booster reports an active
    /// session; checks and verification avoid running during either.
    /// </summary>
    private bool IsProtectedGameSession()
        => PubgTargets.IsSessionStartingOrRunning() || _runtimeBooster.IsGameSessionActive;

    /// <summary>
    /// Starts the environment check and optional optimization verification in the background. The
    /// gates are checked in a fixed order: game session, other busy work, then an already running
    /// check. Any of them turns the request into `_fullDiagnosticsPending`, and only manual
    /// requests get a notice.
    /// </summary>
    private void RunSystemCheck(bool auto, bool includeOptimizationVerification = true, bool invokedByDeferredWork = false)
    {
        if (IsProtectedGameSession())
        {
            _fullDiagnosticsPending = true;
            if (!auto && !_closing)
            {
                _systemCheckManualResultRequested = true;
                _noticePopup.ShowNotice("게임 환경 점검 보류", "게임 로딩·플레이와 WMI/이벤트 로그 조회가 겹치지 않도록 종료 후 자동 실행합니다.", GetTargetScreen(), 6000);
            }
            return;
        }
        // `invokedByDeferredWork` lets the deferred worker start a check without being blocked by
        // its own `_deferredWorkRunning` flag.
        if (_dpcRunning || _benchmarkRunning || ((_deferredWorkRunning && !invokedByDeferredWork) || _applyLock.CurrentCount == 0))
        {
            _fullDiagnosticsPending = true;
            if (!auto && !_closing)
            {
                _systemCheckManualResultRequested = true;
                _noticePopup.ShowNotice("게임 환경 점검 대기", "진행 중인 적용·검사가 끝나면 게임 환경 점검을 자동으로 시작합니다.", GetTargetScreen(), 6000);
            }
            return;
        }

        // A second manual request does not start a new run. It marks the running check as needing
        // a manual result, may widen it to include verification, and ends its auto delay early.
        if (_systemCheckRunning)
        {
            if (auto)
            {
                _fullDiagnosticsPending = true;
                return;
            }
            if (!_closing)
            {
                _systemCheckManualResultRequested = true;
                SetTogglesEnabled(false);
                // Verification is switched on when nothing is enabled but leftover state remains:
                // restore records, an interrupted apply, or managed settings. That leftover state
                // still needs checking.
                if (!_systemCheckIncludesOptimizationVerification && includeOptimizationVerification
                    && !HasEnabledOptimizationForVerification()
                    && (_settings.CountRestoreRecords() > 0 || _settings.ApplyInProgress || _settings.HasManagedSystemSettings))
                    _systemCheckIncludesOptimizationVerification = true;
                // Verification is also switched on when any optimization is enabled, regardless of
                // the `includeOptimizationVerification` argument.
                if (!_systemCheckIncludesOptimizationVerification && HasEnabledOptimizationForVerification())
                    _systemCheckIncludesOptimizationVerification = true;
                _systemCheckSkipAutoDelay = true;
                _noticePopup.ShowNotice("게임 환경 점검 중", "이미 시스템 상태를 확인하고 있습니다.\n결과가 나올 때까지 조금만 기다려 주세요.", GetTargetScreen(), 0);
            }
            return;
        }

        if (!auto)
            _systemCheckManualResultRequested = true;
        _systemCheckRunning = true;
        _systemCheckIncludesOptimizationVerification = includeOptimizationVerification;
        // Manual runs skip the startup delay; automatic runs wait for it.
        _systemCheckSkipAutoDelay = !auto;
        if (!_closing)
            SetTogglesEnabled(false);
        if (_systemCheckManualResultRequested && !_closing)
            _noticePopup.ShowNotice("게임 환경 점검 중", "시스템 상태를 확인하고 있습니다.\n결과가 나올 때까지 조금만 기다려 주세요.", GetTargetScreen(), 0);

        Task.Run(async () =>
        {
            var aborted = false;
            var issues = new List<string>();
            SystemCheckResult? systemCheckResult = null;
            OptimizationVerificationResult? verificationResult = null;
            try
            {
                if (auto)
                {
                    // Automatic runs wait up to 40 × 500 ms = 20 s. They abort if the form closes
                    // or a game session begins, and stop waiting early once the skip flag is set.
                    for (var i = 0; i < 40; i++)
                    {
                        if (_closing || IsProtectedGameSession()) { aborted = true; break; }
                        if (_systemCheckSkipAutoDelay) break;
                        await Task.Delay(500).ConfigureAwait(false);
                    }
                }
                if (!aborted)
                {
                    List<string>? baseIssues;
                    // Automatic and receipt runs pass a cancel predicate that fires when a game
                    // session starts; a null result means the run was cancelled and is treated as
                    // aborted.
                    if (auto || _optimizationReceiptRequested)
                    {
                        baseIssues = SystemCheck.Run(() => IsProtectedGameSession());
                    }
                    else
                    {
                        baseIssues = SystemCheck.Run(null);
                    }
                    if (baseIssues is null)
                        aborted = true;
                    else
                    {
                        issues.AddRange(baseIssues);
                        systemCheckResult = SystemCheck.LastDetailedResult;
                    }
                }
                // This branch and the next are mutually exclusive. This one verifies leftover
                // restore state when no optimization is enabled; the next verifies the enabled
                // optimizations. Both prefix each verification issue the same way.
                if (!aborted && _systemCheckIncludesOptimizationVerification
                    && !HasEnabledOptimizationForVerification()
                    && (_settings.CountRestoreRecords() > 0 || _settings.ApplyInProgress || _settings.HasManagedSystemSettings))
                {
                    if (auto && IsProtectedGameSession())
                        aborted = true;
                    else
                    {
                        var verification = (auto || _optimizationReceiptRequested)
                            ? OptimizationVerifier.RunCancelable(_settings, () => IsProtectedGameSession())
                            : OptimizationVerifier.Run(_settings);
                        if (verification is null)
                            aborted = true;
                        else
                        {
                            verificationResult = verification;
                            issues.AddRange(verification.Issues.Select(issue => "적용 검증: " + issue));
                        }
                    }
                }
                if (!aborted && _systemCheckIncludesOptimizationVerification && HasEnabledOptimizationForVerification())
                {
                    if (auto && IsProtectedGameSession())
                    {
                        aborted = true;
                    }
                    else
                    {
                        var verification = (auto || _optimizationReceiptRequested)
                            ? OptimizationVerifier.RunCancelable(_settings, () => IsProtectedGameSession())
                            : OptimizationVerifier.Run(_settings);
                        if (verification is null)
                        {
                            aborted = true;
                        }
                        else
                        {
                            verificationResult = verification;
                            issues.AddRange(verification.Issues.Select(issue => "적용 검증: " + issue));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SystemTweakHelpers.LogApplicationFailure("게임 환경 점검 예외", ex);
                issues.Add("게임 환경 점검을 완료하지 못했습니다. 오류 기록(errors.log)을 확인한 뒤 다시 실행해 주세요.");
            }
            try
            {
                // Everything below touches controls and settings, so it is posted to the UI
                // thread. If posting throws, the catch at the end clears the running flags from
                // this background thread so later checks are not blocked.
                BeginInvoke(new Action(() =>
                {
                    // The running flags are cleared before the closing check, so they are reset
                    // even when the form is closing.
                    _systemCheckRunning = false;
                    _systemCheckSkipAutoDelay = false;
                    if (_closing)
                        return;
                    // Aborted runs, or automatic runs that now overlap a game session, save and
                    // show nothing; they only re-mark the check as pending.
                    if (aborted)
                    {
                        _noticePopup.HideNotice("게임 환경 점검 중");
                        _fullDiagnosticsPending = true;
                        RestoreTogglesAfterSystemCheckIfIdle();
                        return;
                    }
                    if (auto && IsProtectedGameSession())
                    {
                        _noticePopup.HideNotice("게임 환경 점검 중");
                        _fullDiagnosticsPending = true;
                        RestoreTogglesAfterSystemCheckIfIdle();
                        return;
                    }
                    // The result counts as manual when the run was started manually, or when a
                    // manual request joined an automatic run in progress.
                    var manualResult = !auto || _systemCheckManualResultRequested;
                    _systemCheckManualResultRequested = false;
                    var receiptResult = _optimizationReceiptRequested;
                    _optimizationReceiptRequested = false;
                    // A receipt without a recorded request time uses the current time.
                    var receiptAt = _optimizationReceiptRequestedAt == default ? DateTime.Now : _optimizationReceiptRequestedAt;
                    _optimizationReceiptRequestedAt = default;
                    // Non-public builds record verification metadata before any file is written.
                    // The public build records it only after the receipt file has been written,
                    // further down.
                    if (!BuildProfile.IsPublicDistribution && verificationResult is not null)
                        RecordVerificationMetadata(verificationResult);
                    if (manualResult)
                        _noticePopup.HideNotice("게임 환경 점검 중");
                    RestoreTogglesAfterSystemCheckIfIdle();
                    var reportPath = "";
                    var receiptReportPath = "";
                    try
                    {
                        AppSettings.EnsureReportStorageReady();
                        var now = DateTime.Now;
                        reportPath = Path.Combine(AppSettings.ReportDirectoryPath, $"system_check_{now:yyyyMMdd_HHmm}.html");
                        var html = DiagnosticHtmlReport.BuildSystemCheck(now, issues, verificationResult);
                        // The public build replaces the issue-list report with the staged one. An
                        // empty stage list stands in when no detailed result exists, for example
                        // after an exception.
                        if (BuildProfile.IsPublicDistribution)
                            html = DiagnosticHtmlReport.BuildSystemCheck(
                                now,
                                systemCheckResult ?? new SystemCheckResult(Array.Empty<SystemCheckStageResult>()),
                                verificationResult);
                        var utf8 = new UTF8Encoding(true);
                        File.WriteAllText(reportPath, html, utf8);
                        if (verificationResult is not null)
                        {
                            var receiptHtml = DiagnosticHtmlReport.BuildOptimizationReceipt(receiptResult ? receiptAt : now, verificationResult);
                            // In the public build the receipt is always dated now, not at the
                            // request time.
                            if (BuildProfile.IsPublicDistribution)
                                receiptHtml = DiagnosticHtmlReport.BuildOptimizationReceipt(now, verificationResult);
                            File.WriteAllText(OptimizationReceiptPath, receiptHtml, utf8);
                            receiptReportPath = OptimizationReceiptPath;
                            if (BuildProfile.IsPublicDistribution)
                            {
                                RecordVerificationMetadata(verificationResult);
                                // The receipt path is kept only if the file actually exists after
                                // recording, since recording can delete it on a save failure.
                                receiptReportPath = File.Exists(OptimizationReceiptPath) ? OptimizationReceiptPath : "";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        SystemTweakHelpers.LogApplicationFailure("시스템 점검 HTML 결과 저장 실패", ex);
                        // If writing fails after a verification, the public build clears the
                        // summary and receipt so no outdated receipt stays behind, then saves that
                        // cleared state.
                        if (BuildProfile.IsPublicDistribution && verificationResult is not null)
                        {
                            InvalidateVerificationMetadata();
                            if (!_settings.Save())
                                SystemTweakHelpers.LogApplicationFailure("최적화 내역 무효화 상태 저장 실패", new IOException("오래된 최적화 내역 메타데이터를 지우지 못했습니다."));
                        }
                    }
                    // With no issues, a manual run opens the receipt (for a receipt request) or
                    // the report. A receipt request whose file is missing instead gets the
                    // unavailable notice, because the empty preferred path fails the first test.
                    if (issues.Count == 0)
                    {
                        var preferredPath = receiptResult
                            ? receiptReportPath
                            : reportPath;
                        if (manualResult && !string.IsNullOrWhiteSpace(preferredPath))
                        {
                            if (receiptResult)
                                OpenOptimizationReceiptFile(preferredPath, receiptAt);
                            else
                                OpenReportFile(preferredPath);
                        }
                        else if (receiptResult)
                            ShowReceiptUnavailableNotice();
                    }
                    else if (!manualResult)
                    {
                        // With issues on an automatic run, the count goes to the detail label
                        // while a game session is active, and the run is re-marked pending.
                        // Otherwise a 15-second popup lists each issue shortened.
                        if (IsProtectedGameSession())
                        {
                            _fullDiagnosticsPending = true;
                            _verificationSummary = $"게임 환경 점검: 확인할 항목 {issues.Count}건";
                            _detailLabel.Text = _verificationSummary;
                        }
                        else
                        {
                            var issueText = string.Join("\n", issues.Select(issue => "· " + ShortenDiagnosticSummary(issue)));
                            _noticePopup.ShowNotice($"게임 환경 점검: 확인할 항목 {issues.Count}건", issueText, GetTargetScreen(), 15000);
                        }
                    }
                    else if (receiptResult && !string.IsNullOrWhiteSpace(receiptReportPath))
                        OpenOptimizationReceiptFile(receiptReportPath, receiptAt);
                    else if (!string.IsNullOrWhiteSpace(reportPath))
                        OpenReportFile(reportPath);
                    else if (receiptResult)
                        ShowReceiptUnavailableNotice();
                }));
            }
            catch
            {
                _systemCheckRunning = false;
                _systemCheckSkipAutoDelay = false;
            }
        });
    }

    /// <summary>
    /// Flattens one issue into a single line of at most 120 characters. Line breaks become spaces
    /// and runs of spaces collapse to one. A 200-character issue keeps its first 119 characters,
    /// trailing spaces trimmed, plus "…", which is at most 120.
    /// </summary>
    private static string ShortenDiagnosticSummary(string issue)
    {
        var compact = issue.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal).Trim();
        while (compact.Contains("  ", StringComparison.Ordinal)) compact = compact.Replace("  ", " ", StringComparison.Ordinal);
        const int maximum = 120;
        return compact.Length <= maximum ? compact : compact[..(maximum - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Saves a verification's counts, the UTC time and the build fingerprint as the last
    /// verification summary, then refreshes the readiness display.
    /// </summary>
    private void RecordVerificationMetadata(OptimizationVerificationResult verification)
    {
        // A verification that checked nothing clears the summary instead of recording zero counts;
        // nothing is saved in this case.
        if (verification.CheckedCount <= 0)
        {
            _settings.ClearVerificationSummary();
            return;
        }

        var issueCount = verification.Issues.Count;
        try
        {
            _settings.SetVerificationSummary(
                verification.CheckedCount,
                issueCount,
                DateTime.UtcNow,
                BuildFingerprint);
        }
        catch (Exception ex)
        {
            SystemTweakHelpers.LogApplicationFailure("최근 자동 검증 정보 구성 실패", ex);
            _settings.ClearVerificationSummary();
            return;
        }

        // If saving fails, the public build also clears the summary and deletes the receipt, then
        // tries one more save, so memory and disk do not show a summary that was never stored.
        if (!_settings.Save())
        {
            SystemTweakHelpers.LogApplicationFailure(
                "최근 자동 검증 정보 저장 실패",
                new IOException("최적화 내역 메타데이터를 저장하지 못했습니다."));
            if (BuildProfile.IsPublicDistribution)
            {
                InvalidateVerificationMetadata();
                if (!_settings.Save())
                    SystemTweakHelpers.LogApplicationFailure("검증 메타데이터 정리 저장 실패", new IOException("최적화 내역 무효화 상태를 저장하지 못했습니다."));
            }
        }

        // An earlier apply error shown in the detail label is cleared only when this verification
        // passed and no runtime health warning is active.
        if (verification.Passed && !_runtimeHealthWarningActive && _detailLabel.Text.StartsWith("적용 오류:", StringComparison.Ordinal))
            _detailLabel.Text = "";
        RenderReadinessState();
    }

    /// <summary>
    /// Clears the summary in memory and deletes the receipt file. A failed delete is only logged,
    /// and callers must save the settings themselves.
    /// </summary>
    private void InvalidateVerificationMetadata()
    {
        _settings.ClearVerificationSummary();
        try
        {
            if (File.Exists(OptimizationReceiptPath))
                File.Delete(OptimizationReceiptPath);
        }
        catch (Exception ex)
        {
            SystemTweakHelpers.LogApplicationFailure("이전 최적화 내역 정리 실패", ex);
        }
    }

    private void ShowReceiptUnavailableNotice()
    {
        // When restore records, an interrupted apply or managed settings remain, the public build
        // says the receipt could not be made despite that state. Otherwise the message depends on
        // whether the main toggle is on.
        if (BuildProfile.IsPublicDistribution
            && (_settings.CountRestoreRecords() > 0 || _settings.ApplyInProgress || _settings.HasManagedSystemSettings))
        {
            _noticePopup.ShowNotice(
                "최적화 내역",
                "복구 대기 원본 또는 중단 상태가 남아 있지만 내역 파일을 만들지 못했습니다. 시스템 점검을 다시 실행하거나 복구 모드에서 상태를 확인해 주세요.",
                GetTargetScreen(),
                8000);
            return;
        }

        _noticePopup.ShowNotice(
            "최적화 내역",
            _mainCheck.Checked
                ? "자동 검증 결과를 만들지 못했습니다. 시스템 점검을 다시 실행해 주세요."
                : "전체 최적화 또는 VBS 해제를 켠 뒤 시스템 점검을 실행하면 최적화 내역이 만들어집니다.",
            GetTargetScreen(),
            8000);
    }

    /// <summary>
    /// True if any of the five optimization switches is on; this decides which verification branch
    /// the system check takes.
    /// </summary>
    private bool HasEnabledOptimizationForVerification()
        => _settings.PingOptimizeEnabled
            || _settings.InputLagOptimizeEnabled
            || _settings.AdvancedOptimizeEnabled
            || _settings.VbsDisableEnabled
            || _settings.RuntimeBoosterEnabled;

    /// <summary>
    /// Writes the receipt to its fixed path and returns false after logging any failure, so callers
    /// can branch without handling exceptions.
    /// </summary>
    private static bool SaveOptimizationReceipt(OptimizationVerificationResult verification, DateTime measuredAt)
    {
        try
        {
            AppSettings.EnsureReportStorageReady();
            var html = DiagnosticHtmlReport.BuildOptimizationReceipt(measuredAt, verification);
            File.WriteAllText(OptimizationReceiptPath, html, new UTF8Encoding(true));
            return true;
        }
        catch (Exception ex)
        {
            SystemTweakHelpers.LogApplicationFailure("최적화 내역 저장 실패", ex);
            return false;
        }
    }

    /// <summary>
    /// The full assembly version string is recorded with each verification summary, or "unknown"
    /// when the version is absent.
    /// </summary>
    private static string BuildFingerprint => typeof(MainForm).Assembly.GetName().Version?.ToString() ?? "unknown";
    private static string DisplayVersion
    {
        get
        {
            var version = typeof(MainForm).Assembly.GetName().Version;
            if (BuildProfile.IsPublicDistribution && version is not null && Math.Max(0, version.Build) == 0)
                return $"{version.Major}.{version.Minor}";
            return version is null ? "unknown" : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
        }
    }
    private static string TrayTitle => "nortalio 배그 최적화 v" + DisplayVersion;
    /// <summary>
    /// Performance comparison needs all three build switches: comparison, runtime booster and
    /// background process management.
    /// </summary>
    private static bool SupportsPresentMonComparison
        => BuildProfile.EnablePerformanceComparison
            && BuildProfile.EnableRuntimeBooster
            && BuildProfile.ManageBackgroundProcesses;

    /// <summary>
    /// When auto-started, the window appears without taking focus from whatever the user is doing.
    /// </summary>
    protected override bool ShowWithoutActivation => _autoStart || base.ShowWithoutActivation;
}
