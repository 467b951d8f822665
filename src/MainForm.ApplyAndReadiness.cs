/*
 * Applies the optimization toggles to the system and keeps the readiness card in step with what
 * happened. ApplyCurrentSettingsAsync takes _applyLock, decides between a full apply, a light
 * start or a deferred apply, runs ApplyOperation on the thread pool, verifies the result and
 * chooses a reboot notice. When a game session blocks work, it sets _deferredApplyPending,
 * _fullDiagnosticsPending and _rebootNoticePending, and RunDeferredWorkAfterGameAsync uses those
 * flags after the game to finish the apply, diagnostics and notice. RenderReadinessState turns the
 * shared flags and the stored verification result into one status card, which SetReadinessCard and
 * SetReadinessTone draw either on the dashboard or on the two labels.
 */
using System.Collections.Concurrent;
using System.Configuration.Assemblies;
using System.Drawing;
using System.Diagnostics.Tracing;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using PubgLatencyOptimizer.Hardware;
using Microsoft.Win32;
using System.Windows.Forms;

namespace PubgLatencyOptimizer;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns false when it applies nothing: while closing, for a rejected call, for a blocked
    /// public first run, on an apply or verification-lock timeout, or on an apply error. Returns
    /// true once the apply body succeeds, even when verification then reports warnings.
    /// allowLightStart allows skipping the full apply when nothing changed.
    /// deferNonRuntimeIfGameRunning pushes non-runtime work to after the game.
    /// </summary>
    private async Task<bool> ApplyCurrentSettingsAsync(string workingStatus, bool allowLightStart = false, bool deferNonRuntimeIfGameRunning = false, bool invokedByDeferredWork = false, bool allowNetworkAdapterRestart = false)
    {
        if (_closing)
            return false;
        // While deferred work runs, only its own nested call may apply, so a second apply cannot
        // queue behind it on the lock.
        if (_deferredWorkRunning && !invokedByDeferredWork)
            return false;
        // A public build with the main toggle on but the safety notice not yet accepted changes
        // nothing. The toggle is unchecked with _loading raised, and the status explains why.
        if (BuildProfile.IsPublicDistribution && _mainCheck.Checked && !_settings.PublicSafetyNoticeAccepted)
        {
            _loading = true;
            _mainCheck.Checked = false;
            _loading = false;
            UpdateToggleStyles();
            _statusLabel.Text = "공용판 최초 적용 확인 전에는 시스템 설정을 변경하지 않습니다.";
            return false;
        }

        string? applyError = null;
        // Every path below this point leaves through the finally block, which re-enables the
        // toggles and releases this lock.
        await _applyLock.WaitAsync();
        try
        {
            if (_closing)
                return false;
            // 300 waits of 50 ms each gives 15000 ms, so the error message below reports 15
            // seconds.
            const int maxBoosterWaitMs = 300 * 50;
            var boosterWaitCount = 0;
            while (!_closing && _boosterRefreshRunning && boosterWaitCount++ < maxBoosterWaitMs / 50)
                await Task.Delay(50);
            if (_closing)
                return false;
            // If the runtime refresh is still running after the wait, the apply is held back
            // instead of running alongside it.
            if (_boosterRefreshRunning)
            {
                applyError = $"직전 런타임 갱신이 {maxBoosterWaitMs / 1000}초 안에 끝나지 않아 적용을 보류했습니다.";
                _detailLabel.Text = "적용 오류: " + applyError;
                return false;
            }

            SetReadinessCard("● " + workingStatus, "최적화 설정을 안전하게 적용하고 있습니다.", ReadinessTone.Busy);
            Cursor = Cursors.WaitCursor;
            SetTogglesEnabled(false);
            var optimizeEnabled = _mainCheck.Checked;
            var vbsEnabled = _vbsCheck.Checked && BuildProfile.EnableVbsTweaks;
            var apply = new ApplyOperation
            {
                scope = new ApplyScope { owner = this, deferNonRuntimeIfGameRunning = deferNonRuntimeIfGameRunning, allowNetworkAdapterRestart = allowNetworkAdapterRestart },
                optimizeEnabled = optimizeEnabled,
                vbsEnabled = vbsEnabled
            };
            // Cleared first, so that a run that verifies nothing does not show an older
            // verification summary.
            _verificationSummary = "";
            // All the probing below runs off the UI thread and returns its results as one tuple,
            // read only after the await.
            var (deferNonRuntime, networkPending, inputPending, powerPending, capabilityChanged, registryRemovalPending) = await Task.Run(() =>
            {
                var refreshRuntimeControlled = false;
                _runtimeBooster.ObserveGame(ref refreshRuntimeControlled);
                string preparationState;
                // Non-runtime work is deferred only when the caller asked for it and the
                // preparation state is a game-side state. The states "stopped", "external",
                // "generic" and the legacy runtime process name do not defer.
                var deferNonRuntimeValue = deferNonRuntimeIfGameRunning && (preparationState = BuildPreparationState(true)) is not "stopped" and not "external" and not "generic" && preparationState != RuntimeBooster.GetLegacyRuntimeProcessName();
                // Network work is pending when any adapter whose name starts with the optimizer
                // prefix is present in any state other than NotPresent.
                var network = NetworkInterface
                    .GetAllNetworkInterfaces()
                    .Any(nic =>
                        nic.Name.StartsWith(PingOptimizer.AdapterPrefix, StringComparison.Ordinal) &&
                        nic.OperationalStatus != OperationalStatus.NotPresent);
                var input = InputLagOptimizer.ShouldPrepareBeforeGame() ||
                    InputLagOptimizer.HasLegacyRuntimeVendorAffinityPending(_settings);
                var power = false;
                // Each enabled hardware capability group forces one of the three pending flags on,
                // as the switch maps them. Groups not listed leave the flags unchanged.
                foreach (var group in PubgCapabilityService.EnabledHardwareGroups())
                {
                    switch (group)
                    {
                        case PubgCapabilityGroup.Network:
                            network = true;
                            break;
                        case PubgCapabilityGroup.AdvancedPower:
                            input = true;
                            break;
                        case PubgCapabilityGroup.Nvidia:
                            power = true;
                            break;
                    }
                }
                // A changed capability fingerprint counts as outstanding work and rules out a
                // light start.
                var capabilityFingerprintChanged = _settings.InputLagCapabilityFingerprint != PubgCapabilityService.Fingerprint;
                var requiredCapabilities = PubgCapabilityService.Current(requireFresh: false);
                // Registry removal is pending only when optimization is on, the capabilities ask
                // to delay non-runtime changes, and some legacy DPE migration, DPE journal restore
                // or stored DPC watchdog override is left.
                var registryRemoval = optimizeEnabled &&
                    requiredCapabilities.ShouldDelayNonRuntimeMutations(out _) &&
                        (InputLagOptimizer.HasLegacyMemoryDpeMigrationPending(_settings) ||
                         InputLagOptimizer.HasLegacyDpeJournalRestorePending(_settings) ||
                         _settings.OriginalDpcWatchdogTimeoutOverrideMicroseconds.HasValue);
                return (deferNonRuntimeValue, network, input, power, capabilityFingerprintChanged, registryRemoval);
            });
            if (_closing)
                return false;

            // A reboot is needed when the advanced setting flips (only in builds that apply
            // advanced tweaks), when the VBS choice flips, or when optimization is on and
            // RequiresRebootMigration holds for the last applied version.
            var rebootNeeded =
                (BuildProfile.ApplyAdvancedHardwareTweaks && _settings.AdvancedOptimizeEnabled != optimizeEnabled) ||
                _settings.VbsDisableEnabled != vbsEnabled ||
                (optimizeEnabled && RequiresRebootMigration(_settings.AppliedVersion));
            var legacyMemoryDpeRebootNeeded = false;

            // True only when every saved per-area flag already equals what the current toggles
            // would set. For example, with optimization on in a build without the runtime booster,
            // RuntimeBoosterEnabled must be false.
            var nonRuntimeSettingsCurrent =
                _settings.PingOptimizeEnabled == optimizeEnabled &&
                _settings.InputLagOptimizeEnabled == optimizeEnabled &&
                _settings.RuntimeBoosterEnabled == (optimizeEnabled && BuildProfile.EnableRuntimeBooster) &&
                _settings.AdvancedOptimizeEnabled == (optimizeEnabled && BuildProfile.ApplyAdvancedHardwareTweaks) &&
                _settings.VbsDisableEnabled == vbsEnabled;
            // Light start skips the full apply and is taken only when nothing has changed since
            // the last full run. Settings must match the toggles, and no reboot migration,
            // interrupted apply, pending restore, registry removal, adapter, input or power work,
            // or capability change may be outstanding. The build must match, and the last full
            // apply must be under 7 days old. A negative age, from a clock set back, forces a full
            // apply.
            // A driver, TCP interface, power scheme or NVIDIA drift, or an adapter restart still
            // owed from before, needs the full apply.
            var repairNeeded = allowLightStart && await Task.Run(() => apply.EvaluateRepairNeeds() is var repair &&
                (repair.DriverRepairRequired || repair.TcpInterfaceRepairRequired || repair.PowerSchemeRepairRequired ||
                 repair.VisualQualityRepairRequired || repair.DeferredNetworkRestartAfterGame));
            var lightStart = allowLightStart &&
                !repairNeeded &&
                nonRuntimeSettingsCurrent &&
                !rebootNeeded &&
                !_settings.ApplyInProgress &&
                !registryRemovalPending &&
                !HasPendingRestore(optimizeEnabled, vbsEnabled) &&
                !networkPending &&
                !inputPending &&
                !powerPending &&
                !capabilityChanged && _settings.AppliedVersion == BuildFingerprint &&
                DateTime.UtcNow - _settings.LastFullApplyUtc is var applyAge &&
                applyAge >= TimeSpan.Zero && applyAge < TimeSpan.FromDays(7);

            var interruptedBySessionStart = false;
            // staticApplyCompleted keeps the light-start result from before the deferral below can
            // force lightStart on.
            var staticApplyCompleted = lightStart;
            // During a protected game session, the apply body runs in light mode so that only
            // runtime items are touched. The full apply and diagnostics are marked for
            // RunDeferredWorkAfterGameAsync.
            var staticApplyDeferred = deferNonRuntime && !lightStart;
            if (staticApplyDeferred)
            {
                _deferredApplyPending = true;
                _fullDiagnosticsPending = true;
                lightStart = true;
            }
            // The apply body runs with this call's values, and the flags it raises come back here.
            apply.lightStart = lightStart;
            apply.deferNonRuntime = deferNonRuntime;
            apply.rebootNeeded = rebootNeeded;
            apply.staticApplyCompleted = staticApplyCompleted;
            // The apply body returns an exception instead of throwing. Its output flags are copied
            // back right after, before anything reads them.
            var error = await Task.Run(apply.ApplySystemSettings);
            interruptedBySessionStart = apply.interruptedBySessionStart;
            rebootNeeded = apply.rebootNeeded;
            legacyMemoryDpeRebootNeeded = apply.legacyMemoryDpeRebootNeeded;
            // While closing, no UI is updated. The result only reports whether the apply body
            // succeeded.
            if (_closing)
            {
                return error == null;
            }
            var workDeferred = staticApplyDeferred || interruptedBySessionStart;
            // A full apply that finished while a protected game session had started in the
            // meantime is treated like one interrupted by the session. Its remaining work moves to
            // after the game.
            if (!lightStart && !workDeferred && deferNonRuntimeIfGameRunning &&
                await Task.Run(IsProtectedGameSession))
            {
                workDeferred = interruptedBySessionStart = true;
            }
            if (_closing)
            {
                return error == null;
            }
            if (interruptedBySessionStart)
            {
                _deferredApplyPending = true;
                _fullDiagnosticsPending = true;
            }
            // Light and deferred runs get their own status text here. The error check below can
            // still overwrite the detail text.
            if (lightStart || workDeferred)
            {
                _statusLabel.Text = workDeferred
                    ? "게임 중 - 필수 런타임만 적용, 나머지는 종료 후 처리"
                    : "저장된 설정 유지 - 빠른 시작";
                SetReadinessCard(
                    workDeferred ? "● 게임 환경 적용 중" : "● 저장된 설정 확인 완료",
                    workDeferred
                        ? "게임 중 필요한 항목만 적용합니다. 나머지는 게임 종료 후 자동 처리합니다."
                        : "변경이 필요 없는 최적화 항목은 그대로 유지했습니다.",
                    workDeferred ? ReadinessTone.Busy : ReadinessTone.Neutral);
            }
            if (error != null)
            {
                applyError = error.Message;
                // The DPE reboot hint is added to the error text because the reboot notice further
                // down is never reached on an error.
                if (legacyMemoryDpeRebootNeeded)
                    applyError += " DPE 변경 반영을 위해 Windows 재부팅이 필요합니다.";
                _detailLabel.Text = "적용 오류: " + applyError;
                return false;
            }
            var runtimeSnapshot = await Task.Run(PubgTargets.GetRuntimeProcessSnapshot);
            if (_closing)
            {
                return true;
            }
            // Only game process IDs count as a running game. The launcher alone makes the session
            // active but not a running game.
            var gameRunning = runtimeSnapshot.GameProcessIds.Count > 0;
            var sessionActive = gameRunning || runtimeSnapshot.LauncherRunning;

            // A forced first apply that does not defer verifies startup consistency even while a
            // game runs.
            var explicitRuntimeCheck = _forceInitialApply && !deferNonRuntimeIfGameRunning;
            // Verification runs only after a full, non-benchmark apply that touched something:
            // optimization, VBS, or a legacy DPE migration in this run.
            if ((optimizeEnabled || vbsEnabled || _settings.LegacyMemoryDpeMigrationChangedThisRun) &&
                !_benchmarkRunning && !lightStart)
            {
                // With the game already running, only the latency subset is verified now. The full
                // diagnostics stay pending for after the game.
                if (gameRunning && !explicitRuntimeCheck)
                {
                    _fullDiagnosticsPending = true;
                    var verification = await Task.Run(() => VerifyPubgLatency(true));
                    if (_closing)
                    {
                        return true;
                    }
                    _verificationSummary =
                        verification.Passed
                            ? $"자동 검증 {verification.CheckedCount}개 정상 | VBS {OnOff(_vbsCheck)}"
                            : $"자동 검증 경고 {verification.Issues.Count}건 | VBS {OnOff(_vbsCheck)}";
                }
                else if (!workDeferred && (explicitRuntimeCheck || !sessionActive))
                {
                    var verification = await Task.Run(() =>
                        explicitRuntimeCheck ? VerifyPubgStartupConsistent() : VerifyPubgOptimization());
                    if (_closing)
                    {
                        return true;
                    }
                    if (verification is null)
                    {
                        workDeferred = true;
                        _deferredApplyPending = true;
                        _fullDiagnosticsPending = true;
                    }
                    else
                    {
                        _verificationSummary =
                            verification.Passed
                                ? $"자동 검증 {verification.CheckedCount}개 정상 | VBS {OnOff(_vbsCheck)}"
                                : $"자동 검증 경고 {verification.Issues.Count}건 | VBS {OnOff(_vbsCheck)}";
                        // In public builds, verification metadata is recorded only after its
                        // receipt is saved. A failed receipt clears the metadata and saves the
                        // settings, and a failed save is logged. Other builds record the metadata
                        // first and ignore the receipt result.
                        if (BuildProfile.IsPublicDistribution)
                        {
                            if (SaveOptimizationReceipt(verification, DateTime.Now))
                            {
                                RecordVerificationMetadata(verification);
                            }
                            else
                            {
                                InvalidateVerificationMetadata();
                                if (!_settings.Save())
                                {
                                    SystemTweakHelpers.LogApplicationFailure(
                                        "최적화 내역 저장 실패 상태 정리 실패",
                                        new IOException("오래된 내역 메타데이터를 지우지 못했습니다."));
                                }
                            }
                        }
                        else
                        {
                            RecordVerificationMetadata(verification);
                            SaveOptimizationReceipt(verification, DateTime.Now);
                        }
                        // Only the first five issues are listed. For example, 8 issues give five
                        // bullet lines and a line naming the other 3.
                        if (!verification.Passed && !_autoStart && !_closing)
                        {
                            var issues = string.Join("\n", verification.Issues.Take(5).Select(issue => "· " + issue));
                            if (verification.Issues.Count > 5)
                                issues += $"\n· 그 외 {verification.Issues.Count - 5}건 (verification.log 확인)";
                            _noticePopup.ShowNotice($"적용 자동 검증: {verification.Issues.Count}건 불일치", issues, GetTargetScreen(), 15000);
                        }
                    }
                }
                else if (!workDeferred)
                {
                    workDeferred = true;
                    _deferredApplyPending = true;
                    _fullDiagnosticsPending = true;
                }
            }

            var adapterRestartPending = _settings.NetworkAdapterRestartPending;
            if (rebootNeeded || adapterRestartPending || legacyMemoryDpeRebootNeeded)
            {
                // Picks one message from three flags. For example, an adapter restart pending with
                // neither reboot flag set gives the message that the adapter change kept the
                // connection and applies at the next restart.
                var rebootMessage = adapterRestartPending
                    ? rebootNeeded || legacyMemoryDpeRebootNeeded
                        ? legacyMemoryDpeRebootNeeded
                            ? "구버전 DPE 복구와 고급/VBS/랜카드 변경은 다음 Windows 재시작 후 반영됩니다."
                            : "고급/VBS 및 랜카드 변경은 다음 Windows 재시작 후 반영됩니다."
                        : "랜카드 변경은 인터넷을 끊지 않았으며 다음 Windows 재시작 후 반영됩니다."
                    : legacyMemoryDpeRebootNeeded
                        ? "구버전 DPE 복구는 Windows 재부팅 후 완전히 반영됩니다."
                        : "고급/VBS 항목은 재부팅 후 반영됩니다.";
                // During a session, a deferred run or an auto start, the popup is held.
                // _rebootNoticePending lets RunDeferredWorkAfterGameAsync show it later, while the
                // detail label shows the message at once.
                if (sessionActive || workDeferred || _autoStart ||
                    (lightStart && legacyMemoryDpeRebootNeeded))
                {
                    _rebootNoticePending = true;
                    _detailLabel.Text = rebootMessage;
                }
                else if (!_closing)
                {
                    _detailLabel.Text = rebootMessage;
                    _noticePopup.ShowNotice("재부팅 필요", rebootMessage, GetTargetScreen(), 12000);
                }
            }
        }
        finally
        {
            // The toggles come back only if no other long-running work is active. Otherwise that
            // work re-enables them when it finishes.
            SetTogglesEnabled(!_deferredWorkRunning && !_benchmarkRunning && !_systemCheckRunning && !_dpcRunning && !_closing);
            Cursor = Cursors.Default;
            UpdateToggleStyles();
            // The error text is written again after the style update so that the detail label
            // keeps the "적용 오류:" prefix. RenderReadinessState checks that prefix to show the
            // failure card.
            if (applyError != null)
                _detailLabel.Text = "적용 오류: " + applyError;
            RefreshStatus();
            // The lock is released last, so the status refresh above still sees the apply as
            // running.
            _applyLock.Release();
        }

        return true;
    }

    /// <summary>
    /// Runs the work held back during a game: a runtime refresh, then a pending apply, full
    /// diagnostics and the reboot notice. It does nothing if it is already running, a system check
    /// is running, the app is closing, a protected game session is active, or the apply lock is
    /// taken.
    /// </summary>
    private async Task RunDeferredWorkAfterGameAsync()
    {
        if (_deferredWorkRunning || _systemCheckRunning || _closing || IsProtectedGameSession() ||
            _applyLock.CurrentCount == 0)
        {
            return;
        }
        _deferredWorkRunning = true;
        SetTogglesEnabled(false);
        // The retry tick is set 30000 ms ahead and cleared to 0 only when the whole pass finishes.
        // An aborted or failed pass leaves the retry time in place.
        _nextDeferredWorkRetryTick = Environment.TickCount64 + 30_000;
        // The pending flag is captured before any work, so the catch blocks can restore it if the
        // apply did not complete.
        var applyWasPending = _deferredApplyPending;
        var applyCompleted = false;
        try
        {
            await _applyLock.WaitAsync(_lifetimeCancellation.Token);
            try
            {
                if (_closing)
                    return;
                // 200 waits of 50 ms each gives 10000 ms, matching the 10 seconds named in the
                // timeout message.
                const int maxBoosterWaitMs = 200 * 50;
                var waitCount = 0;
                while (!_closing && _boosterRefreshRunning && waitCount++ < maxBoosterWaitMs / 50)
                    await Task.Delay(50, _lifetimeCancellation.Token);
                if (_closing)
                    return;
                if (_boosterRefreshRunning)
                    throw new TimeoutException("구버전 런타임 상태 정리가 10초 안에 완료되지 않았습니다.");
                await Task.Run(() => _runtimeBooster.Refresh(true), _lifetimeCancellation.Token);
                if (_closing || IsProtectedGameSession())
                    return;
            }
            finally
            {
                // The lock is released before the nested apply below, because that call waits on
                // the same lock.
                _applyLock.Release();
            }
            if (applyWasPending)
            {
                if (_closing)
                    return;
                // Cleared before the apply and set again if the apply fails, so a failed apply is
                // retried on a later pass.
                _deferredApplyPending = false;
                applyCompleted = await ApplyCurrentSettingsAsync(
                    "게임 종료 후 보류된 최적화 적용 중...",
                    allowLightStart: true,
                    deferNonRuntimeIfGameRunning: true,
                    invokedByDeferredWork: true);
                if (!applyCompleted)
                {
                    _deferredApplyPending = true;
                    return;
                }
            }
            if (_closing || IsProtectedGameSession())
                return;
            if (_fullDiagnosticsPending)
            {
                _fullDiagnosticsPending = false;
                var manualResultRequested = _systemCheckManualResultRequested;
                // The second argument is true when no apply was pending or the apply did not
                // complete.
                RunSystemCheck(!manualResultRequested, !applyWasPending || !applyCompleted, true);
            }
            // The reboot popup is shown only when no system check is left running. Otherwise the
            // flag stays set for a later pass.
            if (_rebootNoticePending && !_systemCheckRunning)
            {
                _rebootNoticePending = false;
                _noticePopup.ShowNotice("재부팅 필요", "일부 DPE/고급/VBS/랜카드 설정은 다음 Windows 재시작 후 반영됩니다.", GetTargetScreen(), 8000);
            }
            _nextDeferredWorkRetryTick = 0;
        }
        catch (OperationCanceledException) when (_closing)
        {
            if (applyWasPending && !applyCompleted)
                _deferredApplyPending = true;
        }
        catch (Exception error)
        {
            if (applyWasPending && !applyCompleted)
                _deferredApplyPending = true;
            SystemTweakHelpers.LogApplicationFailure("게임 종료 후 보류 작업 예외", error);
        }
        finally
        {
            _deferredWorkRunning = false;
            RestoreTogglesAfterSystemCheckIfIdle();
        }
    }

    private static bool RequiresRebootMigration(string appliedVersion)
    {
        return !BuildProfile.IsPublicDistribution &&
               (!Version.TryParse(appliedVersion, out var appliedBuild) || appliedBuild < new Version(3, 3, 5, 0));
    }

    /// <summary>
    /// Reports whether saved state still has work to restore, which rules out a light start. Legacy
    /// DPE work always counts. VBS backups count while VBS is off. With optimization on, only the
    /// memory-compression marker and the retired power restore count. With it off, any leftover
    /// backup of the listed kinds counts, such as a single adapter backup.
    /// </summary>
    private bool HasPendingRestore(bool optimizeEnabled, bool vbsEnabled)
    {
        if (InputLagOptimizer.HasLegacyMemoryDpeMigrationPending(_settings)) return true;
        if (InputLagOptimizer.HasLegacyDpeJournalRestorePending(_settings)) return true;
        if (!vbsEnabled)
        {
            // Backup categories are compared without regard to case, so "vbs" and "Vbs" both
            // match.
            if (_settings.RegistryBackups.Any(b => b.Category.Equals("Vbs", StringComparison.OrdinalIgnoreCase)) ||
                _settings.BcdBackups.Any(b => b.Category.Equals("Vbs", StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        if (optimizeEnabled)
        {
            return _settings.MemoryCompressionWasOn.HasValue || InputLagOptimizer.HasRetiredPowerRestorePending(_settings);
        }
        return _settings.RegistryBackups.Any(
                   b => b.Category.Equals("Ping", StringComparison.OrdinalIgnoreCase) ||
                        b.Category.Equals("Input", StringComparison.OrdinalIgnoreCase) ||
                        b.Category.Equals("Advanced", StringComparison.OrdinalIgnoreCase) ||
                        b.Category.Equals("Booster", StringComparison.OrdinalIgnoreCase)) ||
               _settings.BcdBackups.Any(
                   b => b.Category.Equals("Advanced", StringComparison.OrdinalIgnoreCase) ||
                        b.Category.Equals("AdvancedPerformance", StringComparison.OrdinalIgnoreCase)) ||
               _settings.AdapterBackups.Count > 0 ||
               _settings.AdapterPowerBackups.Count > 0 ||
               _settings.OffloadBackups.Count > 0 ||
               _settings.PowerBackups.Count > 0 ||
               _settings.NvidiaPreferredPStateBackup != null ||
               _settings.DefenderExclusions.Count > 0 ||
               _settings.MemoryCompressionWasOn.HasValue;
    }

    private void SetTogglesEnabled(bool enabled)
    {
        _mainCheck.Enabled = enabled;
        // The VBS toggle stays disabled in builds without VBS tweaks, whatever is passed.
        _vbsCheck.Enabled = enabled && BuildProfile.EnableVbsTweaks;
    }

    private void RestoreTogglesAfterSystemCheckIfIdle()
    {
        // Re-enables the toggles only when the app is not closing, no check, DPC, benchmark or
        // deferred run is active, and the apply lock is free.
        if (!_closing && !_systemCheckRunning && !_dpcRunning && !_benchmarkRunning &&
            !_deferredWorkRunning && _applyLock.CurrentCount > 0)
        {
            SetTogglesEnabled(true);
        }
    }

    private void UpdateToggleStyles()
    {
        UpdateToggle(_mainCheck, "전체 최적화");
        if (_mainCheck is OptimizationToggleButton mainStateButton)
        {
            mainStateButton.LabelText = "전체 최적화 상태";
            mainStateButton.Invalidate();
            _detailToolTip.SetToolTip(mainStateButton, mainStateButton.Checked
                ? "현재 ON이며 최적화가 적용되어 있습니다. 누르면 원래 상태로 복원합니다."
                : "현재 OFF이며 최적화가 적용되지 않았습니다. 누르면 최적화를 적용합니다.");
        }
        if (BuildProfile.EnableVbsTweaks)
        {
            UpdateToggle(_vbsCheck, "VBS 해제 (선택)");
        }
        else
        {
            // When VBS tweaks are disabled in this build, the toggle gets a fixed grey look and an
            // explanation instead of the normal on/off style.
            _vbsCheck.Text = "VBS 해제 - 공용판 안전 정책으로 제외";
            _vbsCheck.BackColor = Color.FromArgb(226, 229, 234);
            _vbsCheck.ForeColor = Color.FromArgb(100, 105, 112);
        }
        RenderReadinessState();
    }

    /// <summary>
    /// Chooses one card by fixed priority: loading, busy, apply error, runtime warning, running
    /// game, pending reboot, optimization off, then the stored verification result. Null arguments
    /// fall back to the last cached game and launcher state.
    /// </summary>
    private void RenderReadinessState(bool? gameRunning = null, bool? launcherRunning = null)
    {
        if (_closing || IsDisposed || Disposing)
            return;
        var hasRunningGame = gameRunning ?? _gameRunningForStatus;
        var hasRunningLauncher = launcherRunning ?? _launcherRunningForStatus;

        if (_loading)
        {
            SetReadinessCard("● 상태 확인 중", "저장된 최적화 상태를 확인하고 있습니다.", ReadinessTone.Neutral);
            return;
        }
        // While busy, only the tone changes. The text written by the running operation stays.
        if (_applyLock.CurrentCount == 0 || _systemCheckRunning || _dpcRunning || _deferredWorkRunning)
        {
            SetReadinessTone(ReadinessTone.Busy);
            return;
        }
        if (_detailLabel.Text.StartsWith("적용 오류:", StringComparison.Ordinal))
        {
            SetReadinessCard(
                "최적화를 적용하지 못했습니다",
                _detailLabel.Text,
                ReadinessTone.Warning);
            _publicDashboard?.SetStatusTone(DashboardTone.Error);
            _statusLabel.Text = "✕ 최적화를 적용하지 못했습니다";
            return;
        }
        if (_runtimeHealthWarningActive || _detailLabel.Text.StartsWith("적용 오류:", StringComparison.Ordinal))
        {
            var detail = string.IsNullOrWhiteSpace(_detailLabel.Text)
                ? "최적화 적용 상태를 확인해 주세요."
                : _detailLabel.Text;
            SetReadinessCard("● 최적화 상태 확인 필요", detail, ReadinessTone.Warning);
            return;
        }
        if (hasRunningGame)
        {
            SetReadinessCard(
                "● 배그 실행 중",
                _mainCheck.Checked
                    ? BuildProfile.EnableRuntimeBooster
                        ? "최적화 적용됨 · 게임 종료 후 일시정지 항목을 자동 복원합니다."
                        : "최적화가 적용된 상태로 게임을 실행하고 있습니다."
                    : _vbsCheck.Checked
                        ? "전체 최적화는 꺼져 있고 VBS 해제 선택만 유지 중입니다."
                        : "전체 최적화가 꺼진 상태로 게임을 실행하고 있습니다.",
                _mainCheck.Checked ? ReadinessTone.Game : ReadinessTone.Warning);
            return;
        }
        if (_rebootNoticePending || _settings.NetworkAdapterRestartPending)
        {
            SetReadinessCard(
                "● 재부팅 후 준비 완료",
                "적용한 VBS·랜카드 또는 시스템 설정을 완전히 반영하려면 Windows를 재부팅하세요.",
                ReadinessTone.Warning);
            return;
        }
        if (!_mainCheck.Checked)
        {
            if (BuildProfile.IsPublicDistribution &&
                !_settings.PublicSafetyNoticeAccepted &&
                !_settings.HasManagedSystemSettings)
            {
                SetReadinessCard(
                    "● 아직 최적화를 적용하지 않았습니다",
                    "전체 최적화를 켜면 적용 범위를 확인한 뒤 안전한 공용 설정만 적용합니다.",
                    ReadinessTone.Neutral);
                return;
            }

            SetReadinessCard(
                "● 최적화가 꺼져 있습니다",
                _vbsCheck.Checked
                    ? "VBS 해제 선택은 ON입니다 · 전체 최적화는 별도로 켤 수 있습니다."
                    : "전체 최적화를 켜면 게임에 맞는 설정을 적용하고 다시 확인합니다.",
                ReadinessTone.Off);
            return;
        }

        // A stored verification counts only if it was made by this build and has a timestamp.
        var verificationCurrent =
            string.Equals(_settings.LastVerificationBuildFingerprint, BuildFingerprint, StringComparison.Ordinal) &&
            _settings.LastVerificationUtc > DateTime.MinValue;
        if (verificationCurrent && _settings.LastVerificationIssueCount > 0)
        {
            SetReadinessCard(
                "● 점검이 필요한 항목이 있습니다",
                $"자동 검증 경고 {_settings.LastVerificationIssueCount}건 · 시스템 점검 결과를 확인하세요.",
                ReadinessTone.Warning);
            return;
        }
        // This card states "checked/checked", for example "12/12". Any issue was already handled
        // by the warning branch above.
        if (verificationCurrent && _settings.LastVerificationCheckedCount > 0)
        {
            var title = hasRunningLauncher ? "● PUBG 실행 준비 중" : "● 게임할 준비가 끝났습니다";
            var checkedCount = _settings.LastVerificationCheckedCount;
            SetReadinessCard(
                title,
                $"최적화 {checkedCount}/{checkedCount} 확인 · 재부팅 필요 없음 · {FormatVerificationTime(_settings.LastVerificationUtc)}",
                hasRunningLauncher ? ReadinessTone.Game : ReadinessTone.Ready);
            return;
        }

        SetReadinessCard(
            hasRunningLauncher ? "● PUBG 실행 준비 중" : "● 최적화 적용됨",
            "최신 자동 검증 기록이 없습니다. 시스템 점검을 실행해 상태를 확인하세요.",
            ReadinessTone.Neutral);
    }

    private void SetReadinessCard(string headline, string detail, ReadinessTone tone)
    {
        _statusLabel.Text = FormatPublicStatusHeadline(headline, tone);
        _detailLabel.Text = detail;
        SetReadinessTone(tone);
    }

    /// <summary>
    /// Strips one leading status mark, renames the reboot headline, and adds an ON/OFF suffix to
    /// game headlines. It then prefixes the tone's own mark. For example, "● 배그 실행 중" with Game
    /// tone and optimization on becomes "● 배그 실행 중 · 최적화 ON".
    /// </summary>
    private string FormatPublicStatusHeadline(string headline, ReadinessTone tone)
    {
        var text = headline.Trim();
        // Only the first character is checked, so a headline with two leading marks keeps the
        // second one.
        if (text.Length > 0 && text[0] is '●' or '○' or '✓' or '⚠' or '✕')
            text = text[1..].TrimStart();
        if (text.Equals("재부팅 후 준비 완료", StringComparison.Ordinal))
            text = "Windows 재부팅이 필요합니다";
        if (tone == ReadinessTone.Game && text.StartsWith("배그 실행 중", StringComparison.Ordinal) &&
            !text.Contains("최적화 ON", StringComparison.Ordinal) &&
            !text.Contains("최적화 OFF", StringComparison.Ordinal))
        {
            text += _mainCheck.Checked ? " · 최적화 ON" : " · 최적화 OFF";
        }
        var symbol = tone switch
        {
            ReadinessTone.Ready => "✓",
            ReadinessTone.Game => "●",
            ReadinessTone.Warning => "⚠",
            ReadinessTone.Off => "○",
            ReadinessTone.Busy => "●",
            _ => text.StartsWith("아직 최적화를", StringComparison.Ordinal) ? "○" : "●"
        };
        return symbol + " " + text;
    }

    private void SetReadinessTone(ReadinessTone tone)
    {
        // With the dashboard present, only its tone is set and the label colors are left
        // unchanged.
        if (_publicDashboard is not null)
        {
            _publicDashboard.SetStatusTone(tone switch
            {
                ReadinessTone.Ready => DashboardTone.Ready,
                ReadinessTone.Game => DashboardTone.Game,
                ReadinessTone.Warning => DashboardTone.Warning,
                ReadinessTone.Off => DashboardTone.Off,
                ReadinessTone.Busy => DashboardTone.Busy,
                _ => DashboardTone.Neutral
            });
            return;
        }

        (Color statusColor, Color detailColor) = tone switch
        {
            ReadinessTone.Ready => (Color.FromArgb(56, 88, 233), Color.FromArgb(80, 86, 96)),
            ReadinessTone.Game => (Color.FromArgb(56, 88, 233), Color.FromArgb(64, 82, 136)),
            ReadinessTone.Warning => (Color.FromArgb(150, 88, 20), Color.FromArgb(112, 78, 39)),
            ReadinessTone.Off => (Color.FromArgb(80, 86, 96), Color.FromArgb(96, 102, 112)),
            ReadinessTone.Busy => (Color.FromArgb(44, 64, 105), Color.FromArgb(76, 88, 108)),
            _ => (Color.FromArgb(60, 70, 88), Color.FromArgb(82, 91, 108))
        };
        _statusLabel.ForeColor = statusColor;
        _detailLabel.ForeColor = detailColor;
    }

    /// <summary>
    /// Only UTC values are converted to local time. Other kinds are shown as stored. Times from
    /// today show as "오늘 HH:mm", other times this year show month and day, and older times show the
    /// full date.
    /// </summary>
    private static string FormatVerificationTime(DateTime utc)
    {
        var local = utc.Kind == DateTimeKind.Utc ? utc.ToLocalTime() : utc;
        return local.Date == DateTime.Today
            ? $"오늘 {local:HH:mm}"
            : local.Year == DateTime.Today.Year
                ? $"{local:M월 d일 HH:mm}"
                : $"{local:yyyy-MM-dd HH:mm}";
    }

    /// <summary>
    /// Used in the verification summary text to show the VBS toggle state.
    /// </summary>
    private static string OnOff(CheckBox checkBox)
    {
        return checkBox.Checked ? "ON" : "OFF";
    }
}
