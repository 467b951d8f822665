/*
 * Polls the game and launcher processes, tracks when a game session starts and ends, writes a
 * short summary of each finished session, opens saved reports, refreshes the runtime booster in
 * the background, and handles window closing and disposal. RefreshStatusCoreAsync takes a process
 * snapshot on the thread pool and updates the cached game-running and launcher-running states. It
 * uses those states to retune the status timer, start deferred work or a pending DPC diagnostic,
 * and call RefreshRuntimeBooster. That method runs the booster on the thread pool and posts its
 * outcome back with BeginInvoke. OnFormClosing and Dispose both run exit cleanup through
 * StartExitCleanup, which creates at most one cleanup task, so the booster is disposed and
 * settings are saved only once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PubgLatencyOptimizer
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// The finally block resets _statusRefreshRunning to 0 on every path out of this method,
        /// including the early returns and the catch, so a later timer tick can refresh again.
        /// </summary>
        private async Task RefreshStatusCoreAsync()
        {
            try
            {
                // While a benchmark is running, no process enumeration happens at all.
                if (_benchmarkRunning)
                {
                    return;
                }

                // During a DPC diagnostic only the booster is refreshed, with no arguments, and
                // the snapshot and session bookkeeping are skipped.
                if (_dpcRunning)
                {
                    RefreshRuntimeBooster();
                    return;
                }

                // The snapshot is taken on the thread pool so that enumerating processes does not
                // block the UI thread.
                Task<PubgTargets.RuntimeProcessSnapshot> snapshotTask = Task.Run(
                    PubgTargets.GetRuntimeProcessSnapshot);
                using var snapshotWaitCancellation =
                    CancellationTokenSource.CreateLinkedTokenSource(
                        _lifetimeCancellation.Token);
                // This infinite delay completes only when the linked token is cancelled. That
                // happens either through the form's lifetime cancellation or through the explicit
                // Cancel below, so in practice it acts as a "closing started" signal rather than a
                // timeout.
                Task timeoutTask = Task.Delay(
                    Timeout.InfiniteTimeSpan,
                    snapshotWaitCancellation.Token);
                // If closing wins the race, the snapshot is abandoned and its result is never
                // read.
                if (await Task.WhenAny(snapshotTask, timeoutTask) != snapshotTask)
                {
                    // This continuation runs only if the abandoned snapshot faults. It reads
                    // task.Exception so the fault counts as observed.
                    snapshotTask.ContinueWith(
                        static task => _ = task.Exception,
                        CancellationToken.None,
                        TaskContinuationOptions.NotOnRanToCompletion |
                            TaskContinuationOptions.NotOnCanceled |
                            TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                    return;
                }
                // Cancels the linked source so that the pending infinite delay completes as
                // cancelled and does not outlive this call.
                snapshotWaitCancellation.Cancel();
                PubgTargets.RuntimeProcessSnapshot runtimeSnapshot =
                    await snapshotTask;
                // The await may resume after closing has begun, so the form is checked again
                // before any field or control is touched.
                if (_closing || IsDisposed || Disposing)
                {
                    return;
                }
                IReadOnlyList<int> gameProcessIds =
                    runtimeSnapshot.GameProcessIds;
                // The IDs are sorted so the comparison ignores order. For example, [812, 404]
                // followed later by [404, 812] sorts to [404, 812] both times, so
                // gameProcessSetChanged is false.
                int[] observedGameProcessIds = gameProcessIds.Order().ToArray();
                bool gameProcessSetChanged = !_lastGameProcessIds.AsSpan()
                    .SequenceEqual(observedGameProcessIds);
                _lastGameProcessIds = observedGameProcessIds;
                bool previousGameRunning = _gameRunningForStatus;
                bool previousLauncherRunning = _launcherRunningForStatus;
                _gameRunningForStatus = gameProcessIds.Count > 0;
                bool launcherRunning = runtimeSnapshot.LauncherRunning;
                _launcherRunningForStatus = launcherRunning;
                // Polls every 10 s while the game runs and every 2 s otherwise.
                int desiredStatusInterval = _gameRunningForStatus ? 10000 : 2000;
                if (_statusTimer.Interval != desiredStatusInterval)
                {
                    _statusTimer.Interval = desiredStatusInterval;
                }
                // The booster's own session flag counts as presence, so deferred work still waits
                // when neither the game nor the launcher is currently seen.
                bool sessionProcessPresent = _gameRunningForStatus || launcherRunning ||
                    _runtimeBooster.IsGameSessionActive;
                RefreshGameWindow(gameProcessIds);
                // On the stopped-to-running edge, the generation is bumped so that any session
                // report still inside its 20 s grace period sees a mismatch and skips. An existing
                // start time is kept, which makes a quick restart continue the earlier session.
                if (!previousGameRunning && _gameRunningForStatus)
                {
                    _sessionEndGeneration++;
                    if (_sessionStartUtc == DateTime.MinValue) _sessionStartUtc = DateTime.UtcNow;
                }
                else if (previousGameRunning && !_gameRunningForStatus)
                {
                    // On the running-to-stopped edge, a report is queued only when a start time is
                    // still held. The incremented generation is passed along so the report can
                    // tell whether anything changed during its wait.
                    if (_sessionStartUtc != DateTime.MinValue)
                    {
                        int generation = ++_sessionEndGeneration;
                        _ = WriteSessionReportAsync(_sessionStartUtc, DateTime.UtcNow, generation);
                    }
                    // Deferred work is held back for 15 s after the game disappears.
                    _nextDeferredWorkRetryTick = Environment.TickCount64 + 15000;
                }
                bool hasDeferredWork = _deferredApplyPending || _fullDiagnosticsPending || _rebootNoticePending;
                // Deferred work runs only when all of these hold: no session process is present,
                // the apply lock is free (CurrentCount > 0), work is pending, neither deferred
                // work nor a system check is running, and the 15 s hold has passed. The call is
                // not awaited.
                if (!sessionProcessPresent && _applyLock.CurrentCount > 0 && hasDeferredWork && !_deferredWorkRunning && !_systemCheckRunning && Environment.TickCount64 >= _nextDeferredWorkRetryTick)
                    RunDeferredWorkAfterGameAsync();
                // A queued DPC diagnostic starts only when every other long operation is idle. The
                // pending flag is cleared first so a later tick cannot start a second one.
                if (_dpcDiagnosticPending && !_dpcRunning && !_systemCheckRunning && !_benchmarkRunning && !_deferredWorkRunning && !_loading && !_closing && _applyLock.CurrentCount > 0)
                {
                    _dpcDiagnosticPending = false;
                    _ = StartDpcDiagnosticTracked();
                }
                // A forced booster refresh is requested when the set of game PIDs or the launcher
                // state changed. The freshly observed states are passed on as known values.
                if (!_deferredWorkRunning)
                    RefreshRuntimeBooster(gameProcessSetChanged ||
                        previousLauncherRunning != launcherRunning,
                        _gameRunningForStatus, launcherRunning);
                if (gameProcessIds.Count == 0)
                {
                    RenderReadinessState(false, launcherRunning);
                    return;
                }
                RenderReadinessState(true, launcherRunning);
            }
            catch
            {
                // Any failure shows a warning card unless the form is closing. The next timer tick
                // tries again.
                if (!_closing && !IsDisposed && !Disposing)
                {
                    SetReadinessCard("● 상태를 확인하지 못했습니다",
                        "잠시 후 자동으로 다시 확인합니다.",
                        ReadinessTone.Warning);
                }
            }
            finally
            {
                Volatile.Write(ref _statusRefreshRunning, 0);
            }
        }

        /// <summary>
        /// Keeps _gameWindowHandle pointing at a live top-level window owned by one of the given
        /// PIDs. An empty list clears it. If no candidate qualifies, the handle stays IntPtr.Zero.
        /// </summary>
        private void RefreshGameWindow(IReadOnlyList<int> processIds)
        {
            if (processIds.Count == 0)
            {
                _gameWindowHandle = IntPtr.Zero;
                return;
            }

            // The remembered handle is reused while it is still a window whose owning PID is in
            // the list. The int.MaxValue check guards the cast so a large uint cannot wrap to a
            // negative PID.
            if (_gameWindowHandle != IntPtr.Zero &&
                NativeMethods.IsWindow(_gameWindowHandle) &&
                NativeMethods.GetWindowThreadProcessId(
                    _gameWindowHandle, out uint rememberedProcessId) != 0 &&
                rememberedProcessId <= int.MaxValue &&
                processIds.Contains((int)rememberedProcessId))
            {
                return;
            }

            // Cleared before the scan so that a failed scan leaves no stale handle.
            _gameWindowHandle = IntPtr.Zero;
            foreach (int processId in processIds)
            {
                try
                {
                    using Process process = Process.GetProcessById(processId);
                    IntPtr candidateHandle = process.MainWindowHandle;
                    // The owning PID is confirmed again, so a main-window handle that no longer
                    // belongs to this process is skipped. The first PID that passes wins.
                    if (candidateHandle == IntPtr.Zero ||
                        !NativeMethods.IsWindow(candidateHandle) ||
                        NativeMethods.GetWindowThreadProcessId(
                            candidateHandle, out uint candidateProcessId) == 0 ||
                        candidateProcessId != processId)
                    {
                        continue;
                    }
                    _gameWindowHandle = candidateHandle;
                    return;
                }
                catch
                {
                    // A process can disappear between enumeration and refresh.
                }
            }
        }

        /// <summary>
        /// Waits out a grace period and then writes the summary only if the session really ended.
        /// It is fire-and-forget, so any failure after the wait is swallowed here.
        /// </summary>
        private async Task WriteSessionReportAsync(DateTime startUtc, DateTime endUtc, int generation)
        {
            // 일시 게임 중단 후 재개·재시작이면 몇 초 안에 다시 게임 PID가 보인다.
            // 그때는 세션을 리포트 없이 이어 붙인다.
            try
            {
                // If the lifetime token is cancelled during the 20 s wait, the method returns
                // without writing anything.
                await Task.Delay(20000, _lifetimeCancellation.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (_closing)
            {
                return;
            }
            try
            {
                // A different generation means the game started or stopped again after this report
                // was queued. PUBG PIDs being visible again means play resumed.
                if (generation != _sessionEndGeneration ||
                    PubgTargets.GetRunningPubgProcessIds().Count > 0)
                    return;
                if (_sessionStartUtc != startUtc)
                    return; // 유예 동안 새 세션이 시작되어 그 리포트가 이미 나갔음

                // 리포트를 낸 세션의 시작 시각은 소진한다 — 게임만 실행한 채 PID
                // 목록이 비는 순간을 매번 해당 세션 길이로 다시 재던 중복 집계 방지.
                _sessionStartUtc = DateTime.MinValue;
                // A session shorter than 60 s is not logged or announced, but its start time has
                // already been cleared above.
                TimeSpan length = endUtc - startUtc;
                if (length.TotalSeconds < 60) return;

                // The duration uses whole hours plus the remaining minutes. For 1 h 25 m 40 s the
                // result is "1시간 25분". For 45 m 10 s it is "45분". For 90 s it is "1분".
                string duration = length.TotalHours >= 1
                    ? $"{(int)length.TotalHours}시간 {length.Minutes}분"
                    : $"{length.Minutes}분";
                string endedLine = BuildProfile.EnableRuntimeBooster
                    ? "게임 중 경량 최적화 해제·원상 복구"
                    : "게임 세션 종료";
                // The start shows date and time, while the end shows only the time. A session that
                // crosses midnight therefore shows just the end hour.
                string line = $"{startUtc.ToLocalTime():yyyy-MM-dd HH:mm} ~ {endUtc.ToLocalTime():HH:mm}" +
                    $" ({duration}) | {endedLine}";

                AppSettings.EnsureStorageReady();
                var info = new FileInfo(SessionLogPath);
                // Once the log exceeds 512 KiB (524,288 bytes), it is deleted before appending, so
                // it restarts with this line.
                if (info.Exists && info.Length > 512 * 1024) info.Delete();
                File.AppendAllText(SessionLogPath, line + Environment.NewLine);

                string text = BuildProfile.EnableRuntimeBooster
                    ? "게임 중 적용한 경량 설정을 해제하고 원래 상태로 복구했습니다."
                    : "게임 세션이 종료됐습니다.";
                // The popup stays up for 12,000 ms.
                if (!_closing)
                {
                    _noticePopup.ShowNotice("게임 세션 요약 · " + duration + " 플레이",
                        text, GetTargetScreen(), 12000);
                }
            }
            catch
            {
                // 요약 기록 실패는 동작에 영향 없음
            }
        }

        private void OpenSessionLog()
        {
            // If no log exists yet, the user sees an explanation instead of an empty editor.
            if (!File.Exists(SessionLogPath))
            {
                MessageBox.Show(this, "아직 기록된 게임 세션이 없습니다.\r\n" +
                    "(1분 이상 플레이한 세션이 종료되면 기록됩니다.)",
                    "세션 기록", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // OpenTextFile already logs its own failures, so nothing more is done here.
                OpenTextFile(SessionLogPath);
            }
            catch
            {
            }
        }

        private void OpenLastDpcReport()
        {
            string reportPath;
            try
            {
                // Prefers the report path remembered from this run. Otherwise it takes the newest
                // driver_latency_*.html in the report folder by last write time. The result is
                // null when the folder is missing or holds no match.
                reportPath = File.Exists(_lastDpcReportPath)
                    ? _lastDpcReportPath
                    : Directory.Exists(AppSettings.ReportDirectoryPath)
                        ? Directory.GetFiles(
                            AppSettings.ReportDirectoryPath,
                            "driver_latency_*.html")
                            .OrderByDescending(File.GetLastWriteTimeUtc)
                            .FirstOrDefault()
                        : null;
            }
            catch (Exception exception)
            {
                // A directory read failure is logged and shown as a notice rather than thrown.
                SystemTweakHelpers.LogApplicationFailure(
                    "최근 지연 드라이버 검사 결과 조회 실패", exception);
                _noticePopup.ShowNotice("지연 드라이버 검사",
                    "저장된 결과 폴더를 읽지 못했습니다. 잠시 뒤 다시 시도해 주세요.",
                    GetTargetScreen(), 8000);
                return;
            }
            // The existence check is repeated because the remembered or found file may have been
            // removed in the meantime.
            if (string.IsNullOrWhiteSpace(reportPath) || !File.Exists(reportPath))
            {
                MessageBox.Show(this, "저장된 지연 드라이버 검사 결과가 없습니다.",
                    "지연 드라이버 검사", MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            OpenReportFile(reportPath);
        }

        private void OpenOptimizationReceipt()
        {
            // Outside a protected game session, the receipt is never opened directly. The request
            // flag and view time are recorded, and a system check is started instead.
            if (_closing || IsDisposed || Disposing) return;
            DateTime viewedAt = DateTime.Now;
            if (IsProtectedGameSession())
            {
                // A receipt is expected when an optimization is enabled, restore records exist, an
                // apply is in progress, or managed system settings are held.
                bool hasExpectedReceipt = HasEnabledOptimizationForVerification() ||
                    _settings.CountRestoreRecords() > 0 || _settings.ApplyInProgress ||
                    _settings.HasManagedSystemSettings;
                // A default LastVerificationUtc means no verification was ever recorded. The build
                // fingerprint must match exactly, using an ordinal comparison.
                bool receiptMatchesCurrentApp = _settings.LastVerificationUtc !=
                        default && _settings.LastVerificationBuildFingerprint
                    .Equals(BuildFingerprint, StringComparison.Ordinal);
                // Only public builds refuse to open a receipt that is missing its expected state
                // or comes from another build fingerprint. Other builds skip this check.
                if (BuildProfile.IsPublicDistribution &&
                    (!hasExpectedReceipt || !receiptMatchesCurrentApp))
                {
                    _noticePopup.ShowNotice("최적화 내역",
                        "저장된 내역이 현재 최적화 상태와 맞지 않아 열지 않았습니다. " +
                        "게임을 종료한 뒤 시스템 점검을 한 번 실행해 주세요.",
                        GetTargetScreen(), 8000);
                    return;
                }
                if (File.Exists(OptimizationReceiptPath))
                {
                    OpenOptimizationReceiptFile(OptimizationReceiptPath, viewedAt);
                    return;
                }
                _noticePopup.ShowNotice("최적화 내역",
                    "저장된 최적화 내역이 없습니다. 게임을 종료한 뒤 시스템 점검을 " +
                    "한 번 실행하면 다음부터 게임 중에도 바로 볼 수 있습니다.",
                    GetTargetScreen(), 8000);
                return;
            }
            _optimizationReceiptRequestedAt = viewedAt;
            _optimizationReceiptRequested = true;
            RunSystemCheck(false, true, false);
        }

        /// <summary>
        /// Stamps the viewing time into the saved HTML before opening it. If the read or the
        /// rewrite fails, the receipt is not opened at all.
        /// </summary>
        private void OpenOptimizationReceiptFile(string path, DateTime viewedAt)
        {
            try
            {
                string original = File.ReadAllText(path, Encoding.UTF8);
                string refreshed = DiagnosticHtmlReport.RefreshOptimizationViewedAt(
                    original, viewedAt);
                // The file is rewritten as UTF-8 with a byte-order mark.
                File.WriteAllText(path, refreshed, new UTF8Encoding(true));
                OpenReportFile(path);
            }
            catch (Exception exception)
            {
                SystemTweakHelpers.LogApplicationFailure(
                    "최적화 내역 확인 시각 갱신 실패", exception);
                _noticePopup.ShowNotice("최적화 내역",
                    "확인 시각을 갱신하지 못해 내역을 열지 않았습니다. " +
                    "잠시 뒤 다시 시도해 주세요.",
                    GetTargetScreen(), 8000);
            }
        }

        private static void OpenTextFile(string path)
        {
            // 메모장을 PATH 검색으로 실행하면 사용자 환경에 따라 공개 배포본에
            // 설치되지 않은 코드가 실행될 수 있으므로 항상 시스템 경로를 강제한다.
            try
            {
                // The path is quoted so that paths containing spaces reach Notepad as one
                // argument. Failures are only logged.
                Process.Start(new ProcessStartInfo
                {
                    FileName = SystemTweakHelpers.GetSystemExecutablePath("notepad.exe"),
                    Arguments = "\"" + path + "\"",
                    UseShellExecute = false,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System),
                });
            }
            catch (Exception exception)
            {
                SystemTweakHelpers.LogApplicationFailure("텍스트 결과 열기 실패", exception);
            }
        }

        /// <summary>
        /// Opens the file with its associated shell handler, normally the default browser for HTML.
        /// It returns false on failure and shows a notice unless the form is closing; the callers
        /// here ignore the result.
        /// </summary>
        private bool OpenReportFile(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true,
                });
                return true;
            }
            catch (Exception exception)
            {
                SystemTweakHelpers.LogApplicationFailure(
                    "HTML 결과 열기 실패", exception);
                if (!_closing)
                {
                    _noticePopup.ShowNotice("HTML 결과 열기 실패",
                        "기본 브라우저에서 결과를 열지 못했습니다. Windows 기본 앱 설정을 확인해 주세요.",
                        GetTargetScreen(), 9000);
                }
                return false;
            }
        }
        /// <summary>
        /// Dispatches one booster refresh at a time to the thread pool and applies the outcome on
        /// the UI thread.
        /// </summary>
        private void RefreshRuntimeBooster(bool forceRefresh = false,
            bool? knownGameRunning = null, bool? knownLauncherRunning = null)
        {
            if (forceRefresh)
            {
                // A force request is recorded before the guards are checked, so it survives a
                // blocked call. The completion callback replays it once the running refresh
                // finishes.
                Interlocked.Exchange(ref _boosterForceRefreshPending, 1);
            }
            if (_loading || _closing || _boosterRefreshRunning ||
                _deferredWorkRunning || _applyLock.CurrentCount == 0)
            {
                return;
            }

            bool runtimeActive = _mainCheck.Checked && BuildProfile.EnableRuntimeBooster;
            bool sessionObservationActive = _runtimeBooster.NeedsSessionObservation;
            bool automaticUnicornCheck = _mainCheck.Checked &&
                BuildProfile.ManageUnicornAutomatically &&
                (forceRefresh || knownGameRunning == true ||
                    knownLauncherRunning == true ||
                    _runtimeBooster.IsGameSessionActive ||
                    _runtimeBooster.NeedsCleanup);
            // When nothing needs the booster, any pending force is discarded so it cannot fire
            // later.
            if (!runtimeActive && !automaticUnicornCheck &&
                !_runtimeBooster.NeedsCleanup && !sessionObservationActive)
            {
                Interlocked.Exchange(ref _boosterForceRefreshPending, 0);
                return;
            }
            // Reads and clears the force flag in one atomic step.
            bool forceNow = Interlocked.Exchange(
                ref _boosterForceRefreshPending, 0) != 0;

            long now = Environment.TickCount64;
            // Unforced dispatches are throttled to one per 5 s. For example, a dispatch at tick
            // 100,000 sets the next allowed tick to 105,000, so an unforced call at 103,000
            // returns.
            if (!forceNow && now < Interlocked.Read(ref _nextBoosterDispatchTick))
            {
                return;
            }
            Interlocked.Exchange(ref _nextBoosterDispatchTick, now + 5000);
            // Blocks overlapping dispatches until the completion path clears this flag.
            _boosterRefreshRunning = true;
            CancellationToken lifetimeToken = _lifetimeCancellation.Token;

            _ = Task.Run(() =>
            {
                // These locals carry the worker's result to the UI callback.
                Exception runtimeRefreshError = null;
                string runtimeHealthWarning = null;
                bool runtimeHealthRecovered = false;
                try
                {
                    // 트레이·조절 서비스가 이미 읽은 세션 판정을 재사용해 게임 시작과
                    // PUBG 종료 시의 불필요한 프로세스 열거를 제거한다.
                    if (knownGameRunning.HasValue && knownLauncherRunning.HasValue)
                        _runtimeBooster.Refresh(knownGameRunning.Value,
                            knownLauncherRunning.Value, forceNow);
                    else _runtimeBooster.Refresh(forceNow);
                    // 핸들 획득·우선순위 설정 등 부분 성공도 활성으로 간주하지 않는다.
                    bool gameActive = knownGameRunning.GetValueOrDefault();
                    // The health check runs only when a game state was passed in and true, at
                    // least one trusted render process exists, and either the refresh is forced or
                    // a warning is already active. An active warning is therefore rechecked until
                    // it clears.
                    if (BuildProfile.EnableRuntimeBooster && gameActive &&
                        _runtimeBooster.LastTrustedRenderProcessCount > 0 &&
                        (forceNow || _runtimeHealthWarningActive))
                    {
                        // The timer check takes precedence, so at most one warning is reported per
                        // pass.
                        if (BuildProfile.EnableGameTimerResolution &&
                            !_runtimeBooster.IsGameTimerResolutionActive)
                        {
                            runtimeHealthWarning =
                                "게임 중 0.5ms 타이머 요청을 활성화하지 못했습니다.";
                        }
                        else if (BuildProfile.EnableGameProcessQoSCorrection &&
                            _runtimeBooster.LastPriorityVerifiedProcessCount == 0)
                        {
                            runtimeHealthWarning =
                                "PUBG 렌더 프로세스의 기본 우선순위·메모리·HighQoS 상태를 확인하지 못했습니다.";
                        }
                        if (runtimeHealthWarning != null)
                        {
                            SystemTweakHelpers.LogApplicationFailure(
                                "게임 런타임 경량 자체 검증 실패",
                                new InvalidOperationException(runtimeHealthWarning));
                        }
                        else if (_runtimeHealthWarningActive)
                        {
                            runtimeHealthRecovered = true;
                        }
                    }
                }
                catch (Exception exception)
                {
                    runtimeRefreshError = exception;
                    SystemTweakHelpers.LogApplicationFailure(
                        "게임 런타임 갱신 예외", exception);
                }
                finally
                {
                    // While closing, the flag is cleared directly and no UI work is posted.
                    if (_closing || lifetimeToken.IsCancellationRequested)
                    {
                        _boosterRefreshRunning = false;
                    }
                    else
                    {
                        try
                        {
                            // Outcomes are applied in priority order: exception first, then health
                            // warning, then recovery.
                            BeginInvoke(new Action(() =>
                            {
                                _boosterRefreshRunning = false;
                                if (runtimeRefreshError != null)
                                {
                                    _runtimeHealthWarningActive = true;
                                    _verificationSummary = "게임 런타임 최적화를 갱신하지 못했습니다 (errors.log)";
                                    _detailLabel.Text = _verificationSummary;
                                }
                                else if (runtimeHealthWarning != null)
                                {
                                    _runtimeHealthWarningActive = true;
                                    _verificationSummary =
                                        "게임 런타임 적용 경고: " + runtimeHealthWarning;
                                    _detailLabel.Text = _verificationSummary;
                                }
                                else if (runtimeHealthRecovered)
                                {
                                    _runtimeHealthWarningActive = false;
                                    _verificationSummary = string.Empty;
                                    UpdateToggleStyles();
                                }
                                // A force request that arrived while the worker was running is
                                // replayed with the cached status states.
                                if (Volatile.Read(ref _boosterForceRefreshPending) != 0 &&
                                    !_closing)
                                {
                                    RefreshRuntimeBooster(false,
                                        _gameRunningForStatus, _launcherRunningForStatus);
                                }
                            }));
                        }
                        catch
                        {
                            // BeginInvoke can throw when the window handle is gone, so the flag is
                            // cleared here to avoid a permanent block.
                            _boosterRefreshRunning = false;
                        }
                    }
                }
            });
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close without a confirmed exit is cancelled and replaced by a choice: Yes
            // hides to the tray, No exits, Cancel keeps the window open.
            if (!_reallyExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                var result = MessageBox.Show(
                    this,
                "창을 닫아도 최적화는 계속 작동합니다.\r\n\r\n" +
                "예: 트레이로 숨기기\r\n" +
                    "아니오: 프로그램 종료\r\n" +
                    "취소: 현재 창 유지",
                    "창 닫기",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1);

                if (result == DialogResult.Yes)
                {
                    HideToTray();
                }
                else if (result == DialogResult.No)
                {
                    // No(아니오) = 프로그램 종료. 비동기 종료 경로로 보낸다.
                    BeginInvoke(new Action(() => HandleExitClickAsync()));
                }
                return;
            }

            // Windows shutdown and Task Manager closes are treated as forced.
            bool forcedClose = e.CloseReason == CloseReason.WindowsShutDown ||
                e.CloseReason == CloseReason.TaskManagerClosing;
            // Any other close that is neither confirmed nor forced is cancelled and routed through
            // the async exit path.
            if (!_reallyExit && !forcedClose)
            {
                e.Cancel = true;
                BeginInvoke(new Action(() => RequestExitAfterForcedCloseAsync()));
                return;
            }

            if (forcedClose)
            {
                // The fast path skips saving the window location and settings, and skips the
                // synchronous cleanup below.
                _shutdownFastPath = true;
            }
            // _closing is set and the lifetime token is cancelled first, so background callbacks
            // and waits stop before the timer, hotkeys and tray icon are torn down.
            _closing = true;
            _instanceReadyForRestore = false;
            Program.SignalInstanceNotReady();
            try { _lifetimeCancellation.Cancel(); } catch { }
            _statusTimer.Stop();
            UnregisterGlobalHotkeys();
            _trayIcon.Visible = false;
            if (!_shutdownFastPath && !_exitCleanupCompleted)
            {
                CaptureWindowLocation();
                // Non-public builds copy the current toggle states into settings before they are
                // saved.
                if (!BuildProfile.IsPublicDistribution)
                {
                    _settings.PingOptimizeEnabled = _mainCheck.Checked;
                    _settings.InputLagOptimizeEnabled = _mainCheck.Checked;
                    _settings.RuntimeBoosterEnabled =
                        _mainCheck.Checked && BuildProfile.EnableRuntimeBooster;
                    _settings.AdvancedOptimizeEnabled =
                        _mainCheck.Checked && BuildProfile.ApplyAdvancedHardwareTweaks;
                    _settings.VbsDisableEnabled =
                        _vbsCheck.Checked && BuildProfile.EnableVbsTweaks;
                }
                // Blocks until the shared cleanup task finishes. If the async exit path already
                // started it, the same task is awaited and cleanup does not run twice.
                Exception cleanupError = StartExitCleanup(
                        ShouldPersistSettingsOnExit())
                    .GetAwaiter().GetResult();
                if (cleanupError != null)
                {
                    SystemTweakHelpers.LogApplicationFailure(
                        "동기 종료 정리 예외", cleanupError);
                }
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Wraps the exit handler so its exceptions are logged, because its task is discarded where
        /// it is posted.
        /// </summary>
        private async Task RequestExitAfterForcedCloseAsync()
        {
            try
            {
                await HandleExitClickAsync();
            }
            catch (Exception exception)
            {
                SystemTweakHelpers.LogApplicationFailure(
                    "강제 닫힘 종료 전환 예외", exception);
            }
        }

        /// <summary>
        /// Each step has its own try block, so a failing booster disposal does not skip the
        /// settings save. A false result from Save becomes an IOException.
        /// </summary>
        private Exception CompleteExitCleanup(bool persistSettings)
        {
            List<Exception> errors = new List<Exception>();
            try { _runtimeBooster.Dispose(); }
            catch (Exception exception) { errors.Add(exception); }
            try
            {
                if (persistSettings && !_settings.Save())
                    errors.Add(new IOException("종료 설정을 저장하지 못했습니다."));
            }
            catch (Exception exception) { errors.Add(exception); }
            // The completion flag is set even when errors occurred. The result is null for no
            // errors, the single exception for one, or an AggregateException for several.
            _exitCleanupCompleted = true;
            return errors.Count == 0 ? null
                : errors.Count == 1 ? errors[0] : new AggregateException(errors);
        }

        private Task<Exception> StartExitCleanup(bool persistSettings)
        {
            lock (_exitCleanupSync)
            {
                // Under the lock, only the first call creates the task, and its persistSettings
                // value wins. For example, OnFormClosing passing true followed by Dispose passing
                // false both use the saving task.
                return _exitCleanupTask ??= Task.Run(() =>
                    CompleteExitCleanup(persistSettings));
            }
        }

        private bool ShouldPersistSettingsOnExit()
        {
            // Non-public builds always save. Public builds save only if the notice was accepted,
            // managed settings exist, or a settings file is already present.
            return !BuildProfile.IsPublicDistribution ||
                _settings.PublicSafetyNoticeAccepted ||
                _settings.HasManagedSystemSettings ||
                File.Exists(AppSettings.FilePath);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancellation comes before the timer is disposed so that any pending waits end.
                try { _lifetimeCancellation.Cancel(); }
                catch { }
                _statusTimer.Dispose();
                // This is a fallback cleanup without saving settings, used when the closing path
                // did not run it.
                if (!_shutdownFastPath && !_exitCleanupCompleted)
                {
                    Exception cleanupError = StartExitCleanup(false)
                        .GetAwaiter().GetResult();
                    if (cleanupError != null)
                    {
                        SystemTweakHelpers.LogApplicationFailure(
                            "폼 폐기 정리 예외", cleanupError);
                    }
                }
                _noticePopup.Dispose();
                try { _helpForm?.Dispose(); } catch { }
                _helpForm = null;
                _trayIcon.Dispose();
                _detailToolTip.Dispose();
                // The cancellation source is disposed last because the cleanup above may still
                // reach its token.
                _lifetimeCancellation.Dispose();
            }

            base.Dispose(disposing);
        }

        private void ReportButton_ClientSizeChanged(object sender, EventArgs e)
        {
            // Refreshes the tooltip with the label's full text.
            _detailToolTip.SetToolTip(_detailLabel, _detailLabel.Text);
        }

        private void ReportButton_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_detailLabel.Text))
            {
                // Text that begins with the "적용 오류:" prefix is shown with a warning icon. Other
                // text gets an information icon. Empty text shows nothing.
                MessageBox.Show(this, _detailLabel.Text, "상태 상세",
                    MessageBoxButtons.OK,
                    _detailLabel.Text.StartsWith("적용 오류:", StringComparison.Ordinal)
                        ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
        }

        private async void MainCheck_CheckedChanged(object sender, EventArgs e)
        {
            await ToggleChangedAsync();
        }

        private async void VbsCheck_CheckedChanged(object sender, EventArgs e)
        {
            await VbsToggleChangedAsync();
        }

        private void AlwaysOnTopCheck_CheckedChanged(object sender, EventArgs e)
        {
            // The change is saved at once, except during loading.
            TopMost = _alwaysOnTopCheck.Checked;
            _settings.AlwaysOnTop = _alwaysOnTopCheck.Checked;
            if (!_loading)
            {
                _settings.Save();
            }
        }

        private void ResetButton_Click(object sender, EventArgs e)
        {
            // Runs the same system check as the receipt path, but without setting the receipt
            // request flag.
            RunSystemCheck(false, true, false);
        }

        private void OpenReceiptButton_Click(object sender, EventArgs e)
        {
            OpenOptimizationReceipt();
        }

        private async void DpcButton_Click(object sender, EventArgs e)
        {
            await StartDpcDiagnosticTracked();
        }

        private void KillListButton_Click(object sender, EventArgs e)
        {
            OpenKillList();
        }

        private void HelpButton_Click(object sender, EventArgs e)
        {
            ShowHelpPage();
        }

        private async void CompareButton_Click(object sender, EventArgs e)
        {
            await StartPresentMonComparisonTrackedAsync();
        }

        private void MakerLink_LinkClicked(object sender,
            LinkLabelLinkClickedEventArgs e)
        {
            ShowHelpPage();
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            // Minimizing hides the window to the tray instead.
            if (WindowState == FormWindowState.Minimized)
            {
                HideToTray();
            }
        }

        private void MainForm_Move(object sender, EventArgs e)
        {
            // The location is captured only for a visible window in the normal state outside
            // loading, so minimized or maximized positions are never stored.
            if (!_loading && Visible && WindowState == FormWindowState.Normal)
            {
                CaptureWindowLocation();
            }
        }
    }
}
