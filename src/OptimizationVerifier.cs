/*
 * Reads the current system state, without changing it, and checks it against the optimizations
 * switched on in AppSettings, producing a list of issue strings and a receipt of before, current
 * and expected values. RunCore runs the enabled sections in a fixed order and polls the abort
 * callback between them. Each Check method writes into one shared VerificationContext: it adds to
 * CheckedCount, appends issues and adds receipt items. Backups stored in the settings decide the
 * "before" text and whether a correct value is reported as Applied (changed by the app) or Optimal
 * (already right). Every finished run appends one line to verification.log.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PubgLatencyOptimizer;

internal static class OptimizationVerifier
{
    /// <summary>
    /// Registry paths checked by the DWORD, string and absence helpers. The hive is not part of the
    /// path: each call passes "CurrentUser" or "LocalMachine" separately, and that same hive string
    /// is used to match registry backups.
    /// </summary>
    private const string SystemProfileKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    private const string GamesTaskKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";
    private const string GameDvrPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\GameDVR";
    private const string GameConfigStoreKey = @"System\GameConfigStore";
    private const string GameDvrUserKey = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";
    private const string GameBarKey = @"Software\Microsoft\GameBar";
    private const string DshPolicyKey = @"SOFTWARE\Policies\Microsoft\Dsh";
    private const string StickyKeysKey = @"Control Panel\Accessibility\StickyKeys";
    private const string ToggleKeysKey = @"Control Panel\Accessibility\ToggleKeys";
    private const string FilterKeysKey = @"Control Panel\Accessibility\Keyboard Response";
    private const string KernelKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
    private const string DeviceGuardKey = @"SYSTEM\CurrentControlSet\Control\DeviceGuard";
    private const string HvciKey = @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity";

    /// <summary>
    /// Holds everything one verification run accumulates. Every Check method receives the same
    /// instance, so issues, receipt items and the checked count from all sections end up in one
    /// result. It is created without settings for the runtime-only run and the self-test; backup
    /// lookups then find nothing, so receipts show no stored original.
    /// </summary>
    private sealed class VerificationContext
    {
        /// <summary>
        /// Plain issue strings. RunCore and RunRuntimeOnly pass this list to the result, and a run
        /// passes only when it stays empty.
        /// </summary>
        public List<string> Issues { get; } = [];
        public List<OptimizationReceiptItem> Items { get; } = [];
        /// <summary>
        /// Caches the driver fingerprint of the active network adapter so that it is looked up at
        /// most once per context, even though every network receipt item reads it.
        /// </summary>
        private string? _currentNetworkDriverFingerprint;

        public VerificationContext(AppSettings? settings = null)
        {
            Settings = settings;
        }

        public AppSettings? Settings { get; }
        /// <summary>
        /// The ??= assignment caches whatever comes back, including the empty string used when
        /// Settings is null. With no settings no fingerprint lookup is made, and backup matching
        /// then relies on an empty backup fingerprint or sees no match.
        /// </summary>
        public string CurrentNetworkDriverFingerprint =>
            _currentNetworkDriverFingerprint ??= Settings == null
                ? ""
                : PingOptimizer.GetActiveNetworkDriverFingerprint();

        /// <summary>
        /// Counts checks, not receipt items. Most Check methods raise this themselves before
        /// reading anything, so a failed read still counts, and they then add items with
        /// countAsChecked false to avoid counting twice.
        /// </summary>
        public int CheckedCount { get; set; }

        /// <summary>
        /// Appends a receipt item and, by default, counts it as one check. Callers pass false when
        /// they have already counted, or when the item is informational only.
        /// </summary>
        public void AddItem(OptimizationReceiptItem item, bool countAsChecked = true)
        {
            Items.Add(item);
            if (countAsChecked)
            {
                CheckedCount++;
            }
        }
    }

    /// <summary>
    /// The log lives in the settings directory. WriteLog empties it once it grows past 512 KiB.
    /// </summary>
    public static string LogPath => Path.Combine(AppSettings.DirectoryPath, "verification.log");

    /// <summary>
    /// Returns one readable line for each area a run would check, using the same switches and build
    /// flags that RunCore uses, so the two must be kept in sync. The last line is added for every
    /// settings value. Example: only PingOptimizeEnabled on and no restore records gives two lines,
    /// the wired adapter line and the restore safeguard line.
    /// </summary>
    public static IReadOnlyList<string> DescribeCheckedScope(AppSettings settings)
    {
        var scope = new List<string>();

        if (settings.PingOptimizeEnabled)
        {
            scope.Add("유선 랜카드: 인터럽트 완화·흐름 제어·절전·VLAN 우선순위와 Windows 전원 관리");
        }

        if (settings.InputLagOptimizeEnabled)
        {
            scope.Add("게임 캡처: Game DVR·백그라운드 캡처·Game Mode·위젯 정책");
            scope.Add("입력: 고정 키·필터 키·토글 키 단축 팝업 설정");
            scope.Add("전원: 활성 전원 계획의 AC CPU 최대 성능");
        }

        // Shown only when input optimization is on and the build manages the GPU profile, matching
        // the condition under which RunCore calls CheckNvidiaPubgProfile.
        if (settings.InputLagOptimizeEnabled && BuildProfile.ManageNvidiaPubgProfile)
        {
            scope.Add("NVIDIA PUBG 프로필: 최고 성능 선호와 셰이더 디스크 캐시 적용 상태");
        }

        if (settings.AdvancedOptimizeEnabled)
        {
            scope.Add("CPU·부팅: 사용 가능한 CPU 스레드와 구형 BCD 코어/타이머 강제값 제거 상태");
        }

        if (settings.VbsDisableEnabled)
        {
            scope.Add("VBS 선택 항목: VBS·메모리 무결성·하이퍼바이저 시작 상태");
        }

        if (settings.RuntimeBoosterEnabled)
        {
            scope.Add(BuildProfile.IsPublicDistribution
                ? "게임 중 보호: 사용자가 선택한 일반 앱의 세션당 한 번 정리 상태"
                : "게임 중 보호: BITS·DoSvc 복원 상태와 선택한 종료 앱/Unicorn 관리 상태");
        }

        // Mentions restore records only when some are actually stored. The same count drives
        // AddRecoveryStateItem.
        if (settings.CountRestoreRecords() > 0)
        {
            scope.Add("안전·복원: 실제 저장된 원본 기록과 복구 대기 상태");
        }

        scope.Add(BuildProfile.IsPublicDistribution
            ? "복원 안전장치: 원본 백업과 사용자 후속 변경 보호"
            : "복원 안전장치: 구버전 자동 시작·Defender 예외 잔여값 여부");

        return scope;
    }

    /// <summary>
    /// Non-cancelable entry point. Any null from RunCore is replaced by a result with zero checks
    /// and one abort issue, so callers always receive a result.
    /// </summary>
    public static OptimizationVerificationResult Run(AppSettings settings)
    {
        return RunCore(settings, shouldAbort: null) ??
               new OptimizationVerificationResult(0, ["자동 검증이 중단됐습니다."]);
    }

    /// <summary>
    /// Cancelable entry point. A null return means the run stopped early on request; in that case
    /// nothing is logged and no partial result is kept.
    /// </summary>
    public static OptimizationVerificationResult? RunCancelable(
        AppSettings settings,
        Func<bool>? shouldAbort)
    {
        return RunCore(settings, shouldAbort);
    }

    /// <summary>
    /// Runs each enabled section in a fixed order and polls the abort callback before and after
    /// each one. An early return from inside the try skips both the recovery item and the log, so
    /// an aborted run leaves no trace. Any exception thrown by a section ends the remaining
    /// sections, but the catch records only its type name as one issue and the result is still
    /// built and logged.
    /// </summary>
    private static OptimizationVerificationResult? RunCore(
        AppSettings settings,
        Func<bool>? shouldAbort)
    {
        // The context keeps the settings, so the helpers can look up registry, power, BCD, adapter
        // and GPU profile backups.
        var context = new VerificationContext(settings);

        try
        {
            if (AbortRequested(shouldAbort))
            {
                return null;
            }

            // Sections that report false asked to abort, and RunCore then returns null. Sections
            // that only find problems still return true.
            if (settings.PingOptimizeEnabled &&
                !CheckPingSettings(context, shouldAbort))
            {
                return null;
            }

            if (AbortRequested(shouldAbort))
            {
                return null;
            }

            if (settings.InputLagOptimizeEnabled &&
                !CheckInputSettings(context, shouldAbort))
            {
                return null;
            }

            if (AbortRequested(shouldAbort))
            {
                return null;
            }

            // Checks the legacy memory policy restore only in non-public builds, and only when the
            // settings say that restore happened during this run.
            if (!BuildProfile.IsPublicDistribution &&
                settings.LegacyMemoryDpeMigrationChangedThisRun)
            {
                CheckLegacyMemoryDpeMigration(context);
            }

            if (AbortRequested(shouldAbort))
            {
                return null;
            }

            if (settings.InputLagOptimizeEnabled && BuildProfile.ManageNvidiaPubgProfile)
            {
                // The receipt counts as having a stored original if either of the two GPU profile
                // backups exists, even when only the power-state backup is present. Only the
                // profile snapshot is passed on for comparison.
                CheckNvidiaPubgProfile(
                    context,
                    settings.NvidiaPubgProfileBackup,
                    settings.NvidiaPubgProfileBackup != null ||
                        settings.NvidiaPreferredPStateBackup != null);
            }

            if (AbortRequested(shouldAbort))
            {
                return null;
            }

            if (settings.AdvancedOptimizeEnabled &&
                !CheckAdvancedSettings(context, shouldAbort))
            {
                return null;
            }

            if (AbortRequested(shouldAbort))
            {
                return null;
            }

            if (settings.VbsDisableEnabled &&
                !CheckVbsSettings(context, shouldAbort))
            {
                return null;
            }

            if (AbortRequested(shouldAbort))
            {
                return null;
            }

            // Leftover Defender exclusion journal entries produce an issue and a counted warning.
            // Otherwise an informational item is added that does not count as a check.
            if (settings.DefenderExclusions.Count > 0)
            {
                var issue = "구버전 Defender 예외 원복 저널이 남아 있습니다: " +
                            $"{settings.DefenderExclusions.Count}건";
                context.Issues.Add(issue);
                context.AddItem(new OptimizationReceiptItem(
                    "안전·복원",
                    "구버전 Defender 예외",
                    "사용자 설정",
                    $"원복 저널 {settings.DefenderExclusions.Count}건 남음",
                    "앱이 소유한 구버전 예외 없음",
                    "현재 방화벽·Defender·UAC 사용자 설정은 변경하지 않고 구버전 잔여만 확인합니다.",
                    "전체 최적화를 다시 적용해 원복 완료",
                    OptimizationReceiptStatus.Warning));
            }
            else
            {
                // countAsChecked false keeps this purely informational item out of CheckedCount,
                // so enabling nothing can still give zero checks.
                context.AddItem(new OptimizationReceiptItem(
                    "안전·복원",
                    "Defender 사용자 설정 보존",
                    "사용자 설정",
                    "변경하지 않음",
                    "사용자 설정 유지",
                    "새 Defender 예외를 만들지 않으며 사용자가 정한 보안 설정을 유지합니다.",
                    "원복 불필요",
                    OptimizationReceiptStatus.Informational),
                    countAsChecked: false);
            }

            if (AbortRequested(shouldAbort))
            {
                return null;
            }

            // The scheduled-task check runs only when the build supports automatic startup, and it
            // has its own abort poll before the runtime checks. CheckRuntimeSettings runs here
            // with requireGameRunning false, so a game that is not running gives an informational
            // item and no issue.
            if (settings.RuntimeBoosterEnabled)
            {
                if (BuildProfile.EnableAutomaticStartup)
                {
                    CheckStartupRegistration(context);

                    if (AbortRequested(shouldAbort))
                    {
                        return null;
                    }
                }

                CheckRuntimeSettings(context);
            }

            // Builds without automatic startup always look for a leftover older startup task,
            // whatever the RuntimeBoosterEnabled switch says.
            if (!BuildProfile.EnableAutomaticStartup)
            {
                CheckRetiredStartupRegistration(context);

                if (AbortRequested(shouldAbort))
                {
                    return null;
                }
            }
        }
        catch (Exception ex)
        {
            // Records only the exception type name. Issues and items added before the exception
            // are kept.
            context.Issues.Add("자동 검증 실행 중 오류가 발생했습니다: " + ex.GetType().Name);
        }

        // The restore record count is read again after the checks and stored in the result, so the
        // result reflects the records present at the end of the run.
        var restoreRecordCount = settings.CountRestoreRecords();
        // True when any one optimization switch is on. AddRecoveryStateItem adds nothing in that
        // case.
        var optimizationEnabled = settings.PingOptimizeEnabled ||
            settings.InputLagOptimizeEnabled ||
            settings.RuntimeBoosterEnabled ||
            settings.AdvancedOptimizeEnabled ||
            settings.VbsDisableEnabled;
        AddRecoveryStateItem(
            context,
            optimizationEnabled,
            restoreRecordCount,
            settings.ApplyInProgress,
            settings.HasManagedSystemSettings);

        // Copies the items into an array so that the result does not share the context's list.
        var result = new OptimizationVerificationResult(context.CheckedCount, context.Issues)
        {
            Items = context.Items.ToArray(),
            RestoreRecordCount = restoreRecordCount,
            OptimizationEnabled = optimizationEnabled
        };
        WriteLog(result, "APPLY");
        return result;
    }

    /// <summary>
    /// Adds a recovery warning only when every optimization is off but something is still pending:
    /// stored originals, an apply marked in progress, or managed system settings. Example:
    /// everything off with 3 stored records gives one issue naming 3 originals and one item with
    /// HasStoredOriginal true. Everything off with 0 records but ApplyInProgress gives the
    /// interrupted-state message and HasStoredOriginal false. The item is never counted as a check.
    /// </summary>
    private static void AddRecoveryStateItem(
        VerificationContext context,
        bool optimizationEnabled,
        int restoreRecordCount,
        bool applyInProgress,
        bool hasManagedSystemSettings)
    {
        if (optimizationEnabled ||
            (restoreRecordCount <= 0 && !applyInProgress && !hasManagedSystemSettings))
        {
            return;
        }

        var issue = restoreRecordCount > 0
            ? $"전체 최적화는 OFF지만 복구 대기 원본 {restoreRecordCount}개가 남아 있습니다. 복구 모드에서 상태를 확인하세요."
            : "전체 최적화는 OFF지만 중단된 적용 상태가 남아 있습니다. 복구 모드에서 상태를 확인하세요.";
        context.Issues.Add(issue);
        context.AddItem(new OptimizationReceiptItem(
            "안전·복원",
            "복구 대기 상태",
            restoreRecordCount > 0 ? $"저장된 원본 {restoreRecordCount}개" : "중단 상태 표식",
            "복구 확인 필요",
            "원본 복원 또는 중단 상태 정리",
            "OFF 뒤에도 남은 실제 복원 기록과 중단 상태를 숨기지 않고 표시합니다.",
            "복구 모드에서 현재값을 확인한 뒤 안전하게 처리",
            OptimizationReceiptStatus.Warning)
        {
            HasStoredOriginal = restoreRecordCount > 0
        }, countAsChecked: false);
    }

    /// <summary>
    /// Checks AddRecoveryStateItem against two fixed cases. With everything off and 3 originals it
    /// must add exactly one issue containing the count 3 and one Warning item with a stored
    /// original. With optimization on it must add nothing, even though 3 originals and managed
    /// settings are passed.
    /// </summary>
    internal static bool RunRestoreAccountingSelfTest()
    {
        var offWithStoredOriginals = new VerificationContext();
        AddRecoveryStateItem(offWithStoredOriginals, false, 3, false, false);

        var onWithStoredOriginals = new VerificationContext();
        AddRecoveryStateItem(onWithStoredOriginals, true, 3, false, true);

        return offWithStoredOriginals.Issues.Count == 1 &&
            offWithStoredOriginals.Issues[0].Contains("복구 대기 원본 3개", StringComparison.Ordinal) &&
            offWithStoredOriginals.Items.Count == 1 &&
            offWithStoredOriginals.Items[0].HasStoredOriginal &&
            offWithStoredOriginals.Items[0].Status == OptimizationReceiptStatus.Warning &&
            onWithStoredOriginals.Issues.Count == 0 &&
            onWithStoredOriginals.Items.Count == 0;
    }

    /// <summary>
    /// A missing callback never aborts. A callback that throws is treated as a request to abort, so
    /// its exception stops the run instead of escaping into RunCore's catch.
    /// </summary>
    private static bool AbortRequested(Func<bool>? shouldAbort)
    {
        if (shouldAbort == null)
        {
            return false;
        }

        try
        {
            return shouldAbort();
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Verification done at game start. Builds without the runtime booster get an empty passing
    /// result that is not logged. The context has no settings, so no backups are matched, and
    /// requireGameRunning makes a missing game process an issue. OptimizationEnabled is always true
    /// here, so no recovery item is involved.
    /// </summary>
    public static OptimizationVerificationResult RunRuntimeOnly(
        bool ownTimerRequestActive,
        int qosVerifiedProcessCount,
        int trustedRenderProcessCount)
    {
        if (!BuildProfile.EnableRuntimeBooster)
        {
            return new OptimizationVerificationResult(0, Array.Empty<string>());
        }

        var context = new VerificationContext();

        try
        {
            // The three caller-supplied values come from the runtime booster: whether its own
            // timer request is active, how many processes passed its QoS check, and how many
            // render processes it trusts. They feed the timer, QoS and game-running decisions
            // inside CheckRuntimeSettings.
            CheckRuntimeSettings(
                context,
                requireGameRunning: true,
                ownTimerRequestActive,
                qosVerifiedProcessCount,
                trustedRenderProcessCount);
        }
        catch (Exception ex)
        {
            context.Issues.Add("게임 시작 검증 중 오류가 발생했습니다: " + ex.GetType().Name);
        }

        var result = new OptimizationVerificationResult(context.CheckedCount, context.Issues)
        {
            Items = context.Items.ToArray(),
            OptimizationEnabled = true
        };
        // Logged under its own scope so runtime results can be told apart from apply-time results
        // in the file.
        WriteLog(result, "RUNTIME");
        return result;
    }

    /// <summary>
    /// Adds lightweight conflict advisories found at game start to an earlier result. With no
    /// advisories the baseline is returned unchanged and nothing is logged. Otherwise issues are
    /// merged with case-insensitive duplicate removal, one check and one Warning item are added,
    /// and the result is logged as "RUNTIME FINAL". Example: 5 checks and 2 issues plus one
    /// advisory that matches an existing issue except for letter case gives 6 checks and still 2
    /// issues.
    /// </summary>
    public static OptimizationVerificationResult AddRuntimeAdvisories(OptimizationVerificationResult baseline)
    {
        var advisories = GameConflictDetector.DetectLightweightAtGameStart();

        if (advisories.Count == 0)
        {
            return baseline;
        }

        var issues = baseline.Issues
            .Concat(advisories)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var enriched = new OptimizationVerificationResult(baseline.CheckedCount + 1, issues)
        {
            Items = baseline.Items.Concat([
                new OptimizationReceiptItem(
                    "게임 중 보호",
                    "게임 시작 충돌 확인",
                    "확인 전",
                    $"주의 항목 {advisories.Count}건",
                    "중복 오버레이·필터·백그라운드 충돌 없음",
                    "PUBG 시작 직후 가벼운 충돌 항목만 확인합니다.",
                    "자동 변경 없음",
                    OptimizationReceiptStatus.Warning)
            ]).ToArray(),
            RestoreRecordCount = baseline.RestoreRecordCount,
            OptimizationEnabled = baseline.OptimizationEnabled
        };
        WriteLog(enriched, "RUNTIME FINAL");
        return enriched;
    }

    /// <summary>
    /// Reports false only for an abort. Adapter checks run only in builds that manage adapter
    /// driver settings; other builds check nothing here.
    /// </summary>
    private static bool CheckPingSettings(
        VerificationContext context,
        Func<bool>? shouldAbort)
    {
        if (BuildProfile.ManageNetworkAdapterDriverSettings &&
            !CheckNetworkAdapters(context, shouldAbort))
        {
            return false;
        }

        return !AbortRequested(shouldAbort);
    }

    /// <summary>
    /// Checks the capture, Game Mode, widget and accessibility values, then the CPU power cap, with
    /// an abort poll before the power read. Every registry check uses the Input backup category, so
    /// receipts compare against originals saved by the input optimizer. The expected flag strings
    /// are compared as text and converted to readable text by FormatNamedValue, so the two must
    /// stay in step.
    /// </summary>
    private static bool CheckInputSettings(
        VerificationContext context,
        Func<bool>? shouldAbort)
    {
        CheckDword(context, "게임·캡처", "CurrentUser", GameConfigStoreKey, "GameDVR_Enabled", 0,
            "Game DVR 사용자 설정", "Windows 게임 녹화가 백그라운드에서 프레임을 캡처하지 않도록 합니다.",
            backupCategory: "Input");
        CheckDword(context, "게임·캡처", "CurrentUser", GameDvrUserKey, "AppCaptureEnabled", 0,
            "백그라운드 캡처", "앱의 백그라운드 캡처를 꺼 불필요한 녹화 부하를 줄입니다.",
            backupCategory: "Input");
        CheckDword(context, "게임·캡처", "LocalMachine", GameDvrPolicyKey, "AllowGameDVR", 0,
            "Game DVR 정책", "Windows Game DVR 정책을 끄며 기존 게임 필터나 NVIDIA 오버레이는 변경하지 않습니다.",
            backupCategory: "Input");
        CheckDword(context, "게임·캡처", "CurrentUser", GameBarKey, "AllowAutoGameMode", 1,
            "게임 모드 허용", "Windows가 게임 실행을 인식하고 게임 모드를 사용할 수 있게 합니다.",
            backupCategory: "Input");
        CheckDword(context, "게임·캡처", "CurrentUser", GameBarKey, "AutoGameModeEnabled", 1,
            "게임 모드", "게임 중 Windows 작업의 배경 자원 사용을 조정하는 게임 모드를 켭니다.",
            backupCategory: "Input");
        CheckDword(context, "게임·캡처", "LocalMachine", DshPolicyKey, "AllowNewsAndInterests", 0,
            "Windows 위젯", "게임 중에도 다시 실행될 수 있는 Windows 위젯 백그라운드 구성요소를 꺼 둡니다.",
            backupCategory: "Input");
        CheckString(context, "입력", "CurrentUser", StickyKeysKey, "Flags", "506",
            "고정 키 핫키", "Shift 5회 입력으로 게임 포커스를 빼앗는 고정 키 팝업을 막습니다.",
            backupCategory: "Input");
        CheckString(context, "입력", "CurrentUser", ToggleKeysKey, "Flags", "58",
            "토글 키 핫키", "Num Lock 눌러 유지로 뜨는 토글 키 팝업을 막습니다.",
            backupCategory: "Input");
        CheckString(context, "입력", "CurrentUser", FilterKeysKey, "Flags", "122",
            "필터 키 핫키", "Shift 눌러 유지로 뜨는 필터 키 팝업을 막습니다.",
            backupCategory: "Input");
        // Non-public builds also confirm that the old global timer policy value is absent, where
        // any value at all counts as a failure.
        if (!BuildProfile.IsPublicDistribution)
        {
            CheckAbsent(context, "안전·복원", "LocalMachine", KernelKey,
                "GlobalTimerResolutionRequests", "영구 전역 타이머 정책",
                "전역 타이머를 항상 강제하는 구버전 정책이 남아 있지 않은지 확인합니다.");
        }

        if (AbortRequested(shouldAbort))
        {
            return false;
        }

        // Reads the AC maximum processor state of the active power scheme and expects the input
        // optimizer's target value. The receipt shows the values as percentages.
        CheckPowerValue(context, "SUB_PROCESSOR", "PROCTHROTTLEMAX", InputLagOptimizer.MaximumProcessorStateTarget, "CPU 최대 성능", shouldAbort,
            "전원 연결 시 CPU 최대 성능 상한을 100%로 유지해 전원 계획이 게임 성능을 제한하지 않게 합니다.");
        return !AbortRequested(shouldAbort);
    }

    /// <summary>
    /// Adds two to CheckedCount up front and then adds two uncounted items that share one status,
    /// so the legacy memory restore always counts as two checks. When it fails, the detail text
    /// from the verifier becomes both the issue and the first item's current value.
    /// </summary>
    private static void CheckLegacyMemoryDpeMigration(VerificationContext context)
    {
        context.CheckedCount += 2;
        var restored = InputLagOptimizer.VerifyLegacyMemoryDpeMigration(out var detail);
        if (!restored)
        {
            context.Issues.Add(detail);
        }

        var status = restored
            ? OptimizationReceiptStatus.Optimal
            : OptimizationReceiptStatus.Warning;
        context.AddItem(new OptimizationReceiptItem(
            "안전·복원",
            "구버전 메모리 정책 원복",
            "구버전 저널 기준",
            restored ? "정리됨" : detail,
            "Windows 기본 정책",
            "근거가 약한 DisablePagingExecutive 강제값을 정확한 원본으로 돌렸는지 확인합니다.",
            "구버전 호환성 정리",
            status), countAsChecked: false);
        context.AddItem(new OptimizationReceiptItem(
            "안전·복원",
            "구버전 원복 재부팅 상태",
            "이전 부팅",
            restored ? "확인됨" : "확인 필요",
            "원복 상태 확정",
            "재부팅이 필요한 구버전 메모리 설정 정리가 완료됐는지 확인합니다.",
            "구버전 호환성 정리",
            status), countAsChecked: false);
    }

    /// <summary>
    /// Counts one check and reports one of three outcomes. A verified profile is Applied when an
    /// original is stored, otherwise Optimal. A missing vendor API or missing application profile
    /// is NotApplicable and adds no issue. Any other failure adds an issue and a Warning.
    /// ShaderCacheEligible only changes the wording of the texts.
    /// </summary>
    private static void CheckNvidiaPubgProfile(
        VerificationContext context,
        NvidiaPubgProfileSnapshot? restoreSnapshot,
        bool hasStoredOriginal)
    {
        context.CheckedCount++;
        var result = NvidiaProfileOptimizer.VerifyOptimizedProfile(restoreSnapshot);
        var verification = result.Verification;

        if (result.Success && result.Verified)
        {
            context.AddItem(new OptimizationReceiptItem(
                "NVIDIA",
                "PUBG 전원·셰이더 프로필",
                hasStoredOriginal ? "기존 PUBG 프로필 보관" : "이미 권장 상태",
                verification.ShaderCacheEligible ? "최고 성능 선호·셰이더 캐시 적용" : "최고 성능 선호 적용",
                verification.ShaderCacheEligible ? "최고 성능 선호·셰이더 캐시" : "최고 성능 선호",
                "NVIDIA의 기존 PUBG 응용 프로필에만 전원 선호도와 사용 가능한 셰이더 디스크 캐시를 적용합니다.",
                hasStoredOriginal ? "전체 최적화 OFF 시 기존 NVIDIA 프로필로 검증 후 복원" : "변경 없음",
                hasStoredOriginal ? OptimizationReceiptStatus.Applied : OptimizationReceiptStatus.Optimal)
            {
                HasStoredOriginal = hasStoredOriginal
            }, countAsChecked: false);
            return;
        }

        if (!verification.NvApiAvailable || !verification.ApplicationProfileFound)
        {
            context.AddItem(new OptimizationReceiptItem(
                "NVIDIA",
                "PUBG 전원·셰이더 프로필",
                hasStoredOriginal ? "기존 PUBG 프로필 보관" : "확인하지 않음",
                !verification.NvApiAvailable ? "NVIDIA NVAPI 사용 불가" : "PUBG 응용 프로필 없음",
                "지원되는 NVIDIA PUBG 프로필",
                "NVIDIA가 없거나 응용 프로필을 안전하게 특정할 수 없으면 아무 값도 만들거나 변경하지 않습니다.",
                hasStoredOriginal ? "복구 모드에서 저장된 프로필 원본 보존" : "변경 없음",
                OptimizationReceiptStatus.NotApplicable)
            {
                HasStoredOriginal = hasStoredOriginal
            }, countAsChecked: false);
            return;
        }

        var issue = verification.ShaderCacheEligible
            ? "NVIDIA PUBG 프로필의 최고 성능·셰이더 캐시 적용을 확인하지 못했습니다."
            : "NVIDIA PUBG 프로필의 최고 성능 선호 적용을 확인하지 못했습니다.";
        context.Issues.Add(issue);
        context.AddItem(new OptimizationReceiptItem(
            "NVIDIA",
            "PUBG 전원·셰이더 프로필",
            hasStoredOriginal ? "기존 PUBG 프로필 보관" : "원본 변경 없음",
            "적용 확인 실패",
            "최고 성능 선호·셰이더 캐시",
            "NVIDIA PUBG 프로필의 실제 적용값을 NVAPI로 다시 읽어 확인합니다.",
            hasStoredOriginal ? "전체 최적화 OFF 시 기존 NVIDIA 프로필로 복원" : "변경 없음",
            OptimizationReceiptStatus.Warning)
        {
            HasStoredOriginal = hasStoredOriginal
        }, countAsChecked: false);
    }

    /// <summary>
    /// Counts one check. A missing or misconfigured scheduled task is an issue and a Warning item,
    /// and a registered task is reported as Applied.
    /// </summary>
    private static void CheckStartupRegistration(VerificationContext context)
    {
        context.CheckedCount++;
        var registered = StartupRegistration.IsRegistered();

        if (!registered)
        {
            context.Issues.Add("최고 권한 로그인 자동 시작 예약 작업이 없거나 설정이 올바르지 않습니다.");
        }

        context.AddItem(new OptimizationReceiptItem(
            "안전·복원",
            "자동 시작 예약 작업",
            "설치 전 상태",
            registered ? "정상 등록" : "누락되었거나 설정 오류",
            "최고 권한으로 정상 등록",
            "로그인 후 게임 감지와 복원 저널 처리가 작동하도록 예약 작업을 확인합니다.",
            "전체 최적화 OFF 시 앱이 만든 작업 제거",
            registered ? OptimizationReceiptStatus.Applied : OptimizationReceiptStatus.Warning),
            countAsChecked: false);
    }

    /// <summary>
    /// A failed lookup is reported separately from a found task, as an issue with an unknown before
    /// value, so it is not mistaken for an absent task. A leftover task is an issue and a Warning,
    /// and no task gives Optimal.
    /// </summary>
    private static void CheckRetiredStartupRegistration(VerificationContext context)
    {
        context.CheckedCount++;
        if (!StartupRegistration.TryHasOwnedLegacyRegistration(out var exists))
        {
            context.Issues.Add("구버전 자동 시작 잔여 작업을 확인하지 못했습니다.");
            context.AddItem(new OptimizationReceiptItem(
                "안전·복원",
                "구버전 자동 시작 작업",
                "알 수 없음",
                "읽기 실패",
                "잔여 작업 없음",
                "구버전이 남긴 중복 자동 시작 작업이 없는지 확인합니다.",
                "전체 최적화를 다시 적용해 정리",
                OptimizationReceiptStatus.Warning), countAsChecked: false);
            return;
        }

        if (exists)
        {
            context.Issues.Add("구버전 최고 권한 자동 시작 작업이 남아 있습니다. 전체 최적화를 다시 적용하세요.");
        }

        context.AddItem(new OptimizationReceiptItem(
            "안전·복원",
            "구버전 자동 시작 작업",
            exists ? "구버전 등록 있음" : "등록 없음",
            exists ? "잔여 작업 있음" : "잔여 작업 없음",
            "잔여 작업 없음",
            "이전 버전의 중복 실행이 시작 속도나 복원 순서를 방해하지 않도록 확인합니다.",
            "안전 정리 항목",
            exists ? OptimizationReceiptStatus.Warning : OptimizationReceiptStatus.Optimal), countAsChecked: false);
    }

    /// <summary>
    /// Two counted checks: whether Windows sees every hardware thread, and whether any retired BCD
    /// override is still present. Exceptions from the WMI query are not caught here and reach
    /// RunCore's catch, which ends the remaining sections.
    /// </summary>
    private static bool CheckAdvancedSettings(
        VerificationContext context,
        Func<bool>? shouldAbort)
    {
        var hardwareThreads = 0;
        using var processorSearch = new System.Management.ManagementObjectSearcher(
            "SELECT ThreadCount FROM Win32_Processor");
        using var processors = processorSearch.Get();
        // Adds up ThreadCount over every processor object, so multi-socket machines are totalled.
        // Example: two sockets with 16 threads each give 32. Processors that report no ThreadCount
        // add nothing.
        foreach (System.Management.ManagementObject processor in processors)
        {
            using (processor)
            {
                if (processor["ThreadCount"] is not null)
                {
                    hardwareThreads += Convert.ToInt32(processor["ThreadCount"]);
                }
            }
        }

        context.CheckedCount++;
        var availableThreads = Environment.ProcessorCount;
        var hardwareThreadsRead = hardwareThreads > 0;
        // A zero total means the hardware count could not be read, which gives a different issue
        // from a mismatch. Example: 32 hardware threads with Environment.ProcessorCount 16 gives
        // the "16 of 32" issue and a Warning item.
        var fullyVisible = hardwareThreadsRead && availableThreads >= hardwareThreads;
        if (hardwareThreadsRead && !fullyVisible)
        {
            context.Issues.Add(
                $"CPU 스레드 검증 실패: 하드웨어 {hardwareThreads}개 중 {availableThreads}개만 보입니다.");
        }
        else if (!hardwareThreadsRead)
        {
            context.Issues.Add("CPU 하드웨어 스레드 수를 읽지 못했습니다.");
        }

        context.AddItem(new OptimizationReceiptItem(
            "CPU·부팅",
            "CPU 전체 스레드 인식",
            "Windows 부팅 구성",
            hardwareThreadsRead ? $"하드웨어 {hardwareThreads}개 / Windows {availableThreads}개" : $"Windows {availableThreads}개 / 하드웨어 수 읽기 실패",
            hardwareThreadsRead ? $"하드웨어 {hardwareThreads}개 모두 인식" : "하드웨어 스레드 수 확인",
            "BCD에 남은 CPU 코어 수 제한으로 Windows가 일부 스레드만 사용하고 있지 않은지 확인합니다.",
            "폐기된 코어 제한은 안전 정리하며 다시 살리지 않음",
            !hardwareThreadsRead || !fullyVisible ? OptimizationReceiptStatus.Warning : OptimizationReceiptStatus.Optimal),
            countAsChecked: false);

        if (AbortRequested(shouldAbort))
        {
            return false;
        }

        // A failed bcdedit read adds an issue and a Warning item but still returns true, because
        // only an abort should stop RunCore.
        var (bcdSucceeded, bcd) = SystemTweakHelpers.RunPowerShellCapture("bcdedit /enum '{current}'");
        context.CheckedCount++;
        if (!bcdSucceeded)
        {
            context.Issues.Add("BCD 적용 상태를 읽지 못했습니다.");
            context.AddItem(new OptimizationReceiptItem(
                "CPU·부팅",
                "구버전 CPU·타이머 BCD 강제값",
                "확인하지 않음",
                "BCD 읽기 실패",
                "폐기된 강제값 없음",
                "HPET·platform tick·dynamic tick·TSC·CPU 코어 수 강제값이 남아 있지 않은지 확인합니다.",
                "안전 정리 항목·다시 생성하지 않음",
                OptimizationReceiptStatus.Warning), countAsChecked: false);
            return true;
        }

        // Matches each retired option only as a whole option name at the start of a line, followed
        // by whitespace, with the case ignored. Example: a line "useplatformclock    Yes" matches
        // useplatformclock only, and "useplatformtick" does not match it, because the text after
        // "useplatform" differs.
        var retiredBcdValues = new[]
        {
            "disabledynamictick",
            "tscsyncpolicy",
            "useplatformclock",
            "useplatformtick",
            "numproc"
        }.Where(name => Regex.IsMatch(bcd, @"^\s*" + Regex.Escape(name) + @"\s+", RegexOptions.IgnoreCase | RegexOptions.Multiline))
        .ToArray();
        if (retiredBcdValues.Length > 0)
        {
            context.Issues.Add("폐기된 BCD 값이 남아 있습니다: " + string.Join(", ", retiredBcdValues));
        }

        context.AddItem(new OptimizationReceiptItem(
            "CPU·부팅",
            "구버전 CPU·타이머 BCD 강제값",
            "이전 버전의 강제값",
            retiredBcdValues.Length == 0 ? "강제값 없음" : string.Join(", ", retiredBcdValues),
            "강제값 없음",
            "Windows가 CPU 코어와 타이머를 자동으로 선택하도록 근거가 약한 BCD 강제값을 제거합니다.",
            "안전 정리 항목·다시 생성하지 않음",
            retiredBcdValues.Length == 0 ? OptimizationReceiptStatus.Optimal : OptimizationReceiptStatus.Warning),
            countAsChecked: false);

        return !AbortRequested(shouldAbort);
    }

    /// <summary>
    /// Checks the two VBS registry values against the Vbs backup category, then reads
    /// hypervisorlaunchtype from the current boot entry. A failed BCD read is a Warning but returns
    /// normally, so the later sections still run.
    /// </summary>
    private static bool CheckVbsSettings(VerificationContext context, Func<bool>? shouldAbort)
    {
        CheckDword(context, "VBS", "LocalMachine", DeviceGuardKey,
            "EnableVirtualizationBasedSecurity", 0, "VBS",
            "가상화 기반 보안을 끄는 선택 항목입니다. Hyper-V·WSL2·가상 머신에 영향을 줄 수 있어 메인 버튼과 분리합니다.",
            backupCategory: "Vbs");
        CheckDword(context, "VBS", "LocalMachine", HvciKey, "Enabled", 0, "메모리 무결성(HVCI)",
            "VBS 선택 해제에 포함되는 하이퍼바이저 보호 코드 무결성 상태를 확인합니다.",
            backupCategory: "Vbs");

        if (AbortRequested(shouldAbort))
        {
            return false;
        }

        var (bcdSucceeded, bcd) = SystemTweakHelpers.RunPowerShellCapture("bcdedit /enum '{current}'");
        context.CheckedCount++;
        if (!bcdSucceeded)
        {
            context.Issues.Add("VBS 하이퍼바이저 시작 상태를 읽지 못했습니다.");
            context.AddItem(new OptimizationReceiptItem(
                "VBS",
                "하이퍼바이저 시작",
                BcdBeforeValue(context.Settings, "Vbs", "hypervisorlaunchtype"),
                "BCD 읽기 실패",
                "Off",
                "Windows 부팅 시 하이퍼바이저가 시작되지 않도록 한 선택이 적용됐는지 확인합니다.",
                HasBcdBackup(context.Settings, "Vbs", "hypervisorlaunchtype")
                    ? "VBS 해제 OFF 시 원래 BCD 값으로 복원"
                    : "변경 없음",
                OptimizationReceiptStatus.Warning), countAsChecked: false);
            return !AbortRequested(shouldAbort);
        }

        // Takes the first non-space token after the option name. When the option is missing, the
        // receipt states the Windows default and the check fails, because only an explicit Off
        // passes.
        var match = Regex.Match(bcd, @"^\s*hypervisorlaunchtype\s+(\S+)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        var hypervisorLaunchType = match.Success ? match.Groups[1].Value : "값 없음(Windows 기본 Auto)";
        var offApplied = match.Success &&
                         match.Groups[1].Value.Equals("Off", StringComparison.OrdinalIgnoreCase);
        if (!offApplied)
        {
            context.Issues.Add("VBS 해제를 선택했지만 hypervisorlaunchtype이 Off가 아닙니다.");
        }

        // Off with a BCD backup is Applied, because the app changed it. Off with no backup is
        // Optimal, because it was already off. Anything else is a Warning.
        var hasBcdBackup = HasBcdBackup(context.Settings, "Vbs", "hypervisorlaunchtype");
        context.AddItem(new OptimizationReceiptItem(
            "VBS",
            "하이퍼바이저 시작",
            BcdBeforeValue(context.Settings, "Vbs", "hypervisorlaunchtype"),
            hypervisorLaunchType,
            "Off",
            "Windows 부팅 시 하이퍼바이저가 시작되지 않도록 하여 VBS 선택 해제를 완성합니다.",
            hasBcdBackup ? "VBS 해제 OFF 시 원래 BCD 값으로 복원" : "변경 없음",
            offApplied
                ? hasBcdBackup ? OptimizationReceiptStatus.Applied : OptimizationReceiptStatus.Optimal
                : OptimizationReceiptStatus.Warning), countAsChecked: false);

        return !AbortRequested(shouldAbort);
    }

    private static bool CheckDefenderExclusions(
        VerificationContext context,
        IEnumerable<string> ownedPaths,
        Func<bool>? shouldAbort)
    {
        foreach (var path in ownedPaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (AbortRequested(shouldAbort))
            {
                return false;
            }

            context.CheckedCount++;
            if (!DefenderOptimizer.TryQueryExclusion(path, out var exists))
            {
                context.Issues.Add("Defender 예외 상태를 읽지 못했습니다: " + path);
                continue;
            }

            if (!exists)
            {
                context.Issues.Add("앱이 소유한 Defender 예외가 누락됐습니다: " + path);
            }
        }

        return !AbortRequested(shouldAbort);
    }

    /// <summary>
    /// Checks runtime protection while the game runs. The issue count is noted first, so the final
    /// summary item counts only issues added here. Optional arguments come from the runtime
    /// booster; when they are null the checks that need them are skipped or fall back to the
    /// processes found now.
    /// </summary>
    private static void CheckRuntimeSettings(
        VerificationContext context,
        bool requireGameRunning = false,
        bool? ownTimerRequestActive = null,
        int? qosVerifiedProcessCount = null,
        int? trustedRenderProcessCount = null)
    {
        var runtimeIssuesBefore = context.Issues.Count;
        var pubgProcesses = PubgTargets.GetRunningPubgProcesses();
        // No render process is found now and none is trusted from the caller, so nothing else is
        // checked. A missing game is an issue only for the runtime-only run; during apply it gives
        // an informational item.
        if (pubgProcesses.Count <= 0 &&
            (trustedRenderProcessCount ?? 0) <= 0)
        {
            foreach (var process in pubgProcesses)
            {
                process.Dispose();
            }

            if (requireGameRunning)
            {
                context.CheckedCount++;
                context.Issues.Add("게임 시작 검증 시점에 PUBG 프로세스를 찾지 못했습니다.");
            }

            context.AddItem(new OptimizationReceiptItem(
                "게임 중 보호",
                "런타임 최적화 상태",
                "게임 시작 전",
                "PUBG 미실행",
                "PUBG 실행 중에만 확인",
                BuildProfile.ManageBackgroundServices
                    ? "백그라운드 전송 서비스와 사용자가 선택한 종료 앱은 PUBG 세션 중에만 작동합니다."
                    : "사용자가 직접 선택한 일반 앱은 PUBG 세션마다 시작할 때 한 번만 종료합니다.",
                BuildProfile.ManageBackgroundServices
                    ? "게임 종료 시 일시정지 서비스만 자동 복원"
                    : "종료된 앱은 자동으로 다시 실행하지 않음",
                requireGameRunning
                    ? OptimizationReceiptStatus.Warning
                    : OptimizationReceiptStatus.Informational), countAsChecked: false);
            return;
        }

        // Only processes named in RenderProcessNames are counted and have their priority checked.
        // Each process is disposed in finally, whether it matched, was skipped or threw. A failure
        // to read the priority, for example when access is denied, becomes an issue instead of
        // ending the loop.
        var currentSessionRenderProcessCount = 0;
        foreach (var process in pubgProcesses)
        {
            try
            {
                if (!PubgTargets.RenderProcessNames.Contains(
                        process.ProcessName,
                        StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                currentSessionRenderProcessCount++;
                context.CheckedCount++;
                var priority = process.PriorityClass;
                // Only Idle and BelowNormal count as demoted. Normal and any higher class pass.
                if (priority is ProcessPriorityClass.Idle or ProcessPriorityClass.BelowNormal)
                {
                    context.Issues.Add(
                        $"배그 렌더 프로세스가 강등되어 있습니다: {process.ProcessName} PID {process.Id} = {process.PriorityClass}");
                }
            }
            catch (Exception ex)
            {
                context.Issues.Add(
                    $"배그 렌더 프로세스 우선순위를 읽지 못했습니다: PID {process.Id} ({ex.GetType().Name})");
            }
            finally
            {
                process.Dispose();
            }
        }

        // The game counts as running when either the caller trusts a render process or one is
        // found now. Example: a trusted count of 1 and 0 found now still counts as running, so the
        // timer and QoS checks take place.
        var renderProcessCount = Math.Max(
            trustedRenderProcessCount ?? 0,
            currentSessionRenderProcessCount);
        var gameRunning = renderProcessCount > 0;

        if (gameRunning && BuildProfile.EnableGameTimerResolution)
        {
            context.CheckedCount++;
            // NtQueryTimerResolution reports times in 100 ns units and returns an NTSTATUS, where
            // negative values mean failure. The minimum and maximum outputs are discarded.
            var queryStatus = NativeMethods.NtQueryTimerResolution(
                out _,
                out _,
                out var currentResolution);
            // Only an explicit false fails this first branch; the apply path passes null and goes
            // straight to the status and resolution tests. A larger value means a coarser timer.
            // Example: 156250 units is above the 5000 target, and the message shows 15.625ms.
            if (ownTimerRequestActive == false)
            {
                context.Issues.Add("게임 중 이 프로그램의 0.5ms 타이머 요청이 활성화되지 않았습니다.");
            }
            else if (queryStatus < 0)
            {
                context.Issues.Add("게임 중 타이머 해상도 상태를 읽지 못했습니다.");
            }
            else if (currentResolution > NativeMethods.GameTimerResolution100ns)
            {
                context.Issues.Add(
                    $"게임 중 타이머 검증 실패: 현재 {currentResolution / 10000.0:0.###}ms입니다.");
            }
        }

        // Runs only when the caller supplied a QoS count, so the apply path never checks it. A
        // count of zero or less is an issue.
        if (gameRunning && BuildProfile.EnableGameProcessQoSCorrection && qosVerifiedProcessCount.HasValue)
        {
            context.CheckedCount++;
            if (qosVerifiedProcessCount.Value <= 0)
            {
                context.Issues.Add(
                    "PUBG 렌더 프로세스의 기본 우선순위·메모리·HighQoS 상태를 확인하지 못했습니다.");
            }
        }

        // Processes with this executable name are checked only when they are in the current
        // session. They are checked separately from the render list and whether or not the game
        // counted as running, and each one is disposed.
        var gameProcesses = Process.GetProcessesByName("TslGame_SE");
        foreach (var process in gameProcesses)
        {
            try
            {
                if (!PubgTargets.IsInCurrentSession(process))
                {
                    continue;
                }

                context.CheckedCount++;
                var priority = process.PriorityClass;

                if (priority is ProcessPriorityClass.Idle or ProcessPriorityClass.BelowNormal)
                {
                    context.Issues.Add($"TslGame_SE가 잘못 강등되어 있습니다: {process.PriorityClass}");
                }
            }
            catch (Exception ex)
            {
                context.Issues.Add("TslGame_SE 우선순위를 읽지 못했습니다 (" + ex.GetType().Name + ").");
            }
            finally
            {
                process.Dispose();
            }
        }

        // Runs whether or not the game is running. A window process counts only in the current
        // session, but the service and every matching driver service must be stopped in any
        // session.
        if (BuildProfile.ManageUnicornAutomatically)
        {
            var unicornProcesses = Process.GetProcessesByName("UnicornPro");
            context.CheckedCount++;

            // 게임 세션 후 사용자가 직접 연 동명 프로그램은 정리 대상이 아니다.
            if (unicornProcesses.Any(PubgTargets.IsInCurrentSession))
            {
                context.Issues.Add("게임 중 UnicornPro GUI가 아직 실행 중입니다.");
            }

            foreach (var process in unicornProcesses)
            {
                process.Dispose();
            }

            // Each driver service is found by its registry image path, so only driver services
            // installed from that product folder are expected to be stopped.
            CheckStoppedService(context, "UnicornProService", "UnicornProService");
            foreach (var driverServiceName in GetUnicornWinDivertServiceNames())
            {
                CheckStoppedService(context, driverServiceName,
                    $"Unicorn WinDivert 드라이버({driverServiceName})");
            }
        }

        // The background services listed by RuntimeBooster are expected to be stopped only while
        // the game runs, and only in builds that manage them.
        if (gameRunning && BuildProfile.ManageBackgroundServices)
        {
            foreach (var service in RuntimeBooster.BackgroundServiceNames)
            {
                CheckStoppedService(context, service, $"백그라운드 서비스({service})");
            }
        }

        // Compares the issue count with the snapshot taken on entry. Example: 4 issues before and
        // 6 after gives a Warning item reporting 2 items to check.
        var runtimeCorrect = context.Issues.Count == runtimeIssuesBefore;
        context.AddItem(new OptimizationReceiptItem(
            "게임 중 보호",
            "런타임 최적화 상태",
            "게임 시작 전 상태",
            runtimeCorrect ? "PUBG 세션 보호 정상" : $"확인할 항목 {context.Issues.Count - runtimeIssuesBefore}건",
            "PUBG 세션 보호 정상",
            BuildProfile.ManageBackgroundServices
                ? "게임 실행 중에만 백그라운드 전송 서비스와 사용자 선택 종료 앱을 관리합니다."
                : "사용자가 직접 선택한 일반 앱을 게임 세션당 한 번만 정리하며 Windows 서비스는 변경하지 않습니다.",
            BuildProfile.ManageBackgroundServices
                ? "게임 종료 시 일시정지 서비스만 자동 복원"
                : "종료된 앱은 자동으로 다시 실행하지 않음",
            runtimeCorrect ? OptimizationReceiptStatus.Applied : OptimizationReceiptStatus.Warning),
            countAsChecked: false);
    }

    /// <summary>
    /// Always counts one check. A running service is an issue. A service that does not exist is
    /// accepted. Any other failed query is an issue that includes the Win32 error code.
    /// </summary>
    private static void CheckStoppedService(
        VerificationContext context,
        string serviceName,
        string label)
    {
        context.CheckedCount++;
        var status = NativeServiceController.Query(serviceName);

        if (status.IsRunning)
        {
            context.Issues.Add("게임 중 " + label + "가 아직 실행 중입니다.");
            return;
        }

        if (!status.QuerySucceeded && !status.IsMissing)
        {
            context.Issues.Add($"게임 중 {label} 상태를 읽지 못했습니다 (오류 {status.Win32Error}).");
        }
    }

    /// <summary>
    /// A lazy iterator over the service subkeys. A name containing WinDivert is returned only when
    /// its ImagePath, after expanding environment variables, contains the product install folder.
    /// The Services key stays open until enumeration ends or the enumerator is disposed, and a
    /// missing key yields nothing.
    /// </summary>
    private static IEnumerable<string> GetUnicornWinDivertServiceNames()
    {
        using var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services", false);
        if (services is null)
        {
            yield break;
        }

        foreach (var serviceName in services.GetSubKeyNames())
        {
            if (!serviceName.Contains("WinDivert", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            using var service = services.OpenSubKey(serviceName, false);
            var imagePath = Environment.ExpandEnvironmentVariables(service?.GetValue("ImagePath")?.ToString() ?? "");
            if (imagePath.Contains(@"Unicorn Soft\Unicorn Pro", StringComparison.OrdinalIgnoreCase))
            {
                yield return serviceName;
            }
        }
    }

    private static bool CheckNetworkAdapters(
        VerificationContext context,
        Func<bool>? shouldAbort)
    {
        // Builds a read-only PowerShell script that prints one compressed JSON object. When called
        // with an abort callback, it checks for game processes at the start, before each adapter,
        // before each property and at the end, and returns Aborted true as soon as it finds one.
        // It keeps only physical, up, 802.3 adapters with a PCI device ID that are not virtual,
        // bridged, teamed, RDMA-enabled, DCB-enabled or VLAN-tagged. It then manages the one
        // adapter whose default IPv4 route has the lowest route metric plus interface metric. A
        // tie, or no route at all, gives one NotApplicable item instead.
        var script =
$@"$guardGame = {(shouldAbort != null ? "$true" : "$false")}
$publicEdition = {(BuildProfile.IsPublicDistribution ? "$true" : "$false")}
function Test-LanrodorEligibleAdapter {{
  param([Parameter(Mandatory=$true)]$Adapter)
  if ($null -eq $Adapter -or !$Adapter.HardwareInterface) {{ return $false }}
  $identity = (([string]$Adapter.Name) + ' ' + ([string]$Adapter.InterfaceDescription))
  if ($identity -match '(?i)(vEthernet|Hyper-V|Virtual|Bridge|Network Bridge|Team|Teaming|VLAN)') {{
    return $false
  }}

  # USB 랜·도킹 스테이션은 전원/인터럽트 구현 차이가 커 자동 게임 튜닝에서
  # 제외한다. PnP ID를 확인할 수 없는 장치도 추측해서 바꾸지 않는다.
  $pnpId = [string]$Adapter.PnPDeviceID
  if ([string]::IsNullOrWhiteSpace($pnpId) -or $pnpId -notmatch '^(?i:PCI)\\') {{
    return $false
  }}

  if ($null -ne (Get-Command Get-NetLbfoTeamMember -ErrorAction SilentlyContinue)) {{
    $teamMembers = @(Get-NetLbfoTeamMember -ErrorAction SilentlyContinue)
    if (@($teamMembers | Where-Object {{
      ([string]$_.Name -eq [string]$Adapter.Name) -or
      ([string]$_.InterfaceAlias -eq [string]$Adapter.Name) -or
      ([string]$_.InterfaceDescription -eq [string]$Adapter.InterfaceDescription)
    }}).Count -gt 0) {{ return $false }}
  }}

  if ($null -ne (Get-Command Get-NetAdapterRdma -ErrorAction SilentlyContinue)) {{
    $rdma = @(Get-NetAdapterRdma -Name $Adapter.Name -ErrorAction SilentlyContinue)
    if (@($rdma | Where-Object {{ ([string]$_.Enabled) -match '^(?i:true|enabled)$' }}).Count -gt 0) {{
      return $false
    }}
  }}

  if ($null -ne (Get-Command Get-NetAdapterQos -ErrorAction SilentlyContinue)) {{
    $qos = @(Get-NetAdapterQos -Name $Adapter.Name -ErrorAction SilentlyContinue | Select-Object -First 1)
    if ($qos.Count -eq 1 -and ([string]$qos[0].Enabled) -match '^(?i:true|enabled)$') {{
      return $false
    }}
  }}

  $props = @(Get-NetAdapterAdvancedProperty -Name $Adapter.Name -AllProperties -ErrorAction SilentlyContinue)
  foreach ($vlan in @($props | Where-Object {{
    ([string]$_.RegistryKeyword) -match '^(?i:\*?vlan(id|identifier)?)$'
  }})) {{
    $raw = [string]@($vlan.RegistryValue)[0]
    [uint32]$number = 0
    if ([uint32]::TryParse($raw, [ref]$number)) {{
      if ($number -ne 0) {{ return $false }}
    }} elseif (![string]::IsNullOrWhiteSpace($raw) -and
              $raw -notmatch '^(?i:disabled|not present|none)$') {{
      return $false
    }}
  }}
  return $true
}}

function Get-LanrodorAdapterLinkBits {{
  param([Parameter(Mandatory=$true)]$Adapter)
  foreach ($propertyName in @('ReceiveLinkSpeed','TransmitLinkSpeed')) {{
    try {{
      $candidate = [uint64]$Adapter.$propertyName
      if ($candidate -gt 0) {{ return $candidate }}
    }} catch {{ }}
  }}
  $text = [string]$Adapter.LinkSpeed
  if ($text -match '^\s*([0-9]+(?:\.[0-9]+)?)\s*(Gbps|Mbps)\s*$') {{
    $number = [double]::Parse($matches[1], [Globalization.CultureInfo]::InvariantCulture)
    return [uint64]($number * $(if ($matches[2] -eq 'Gbps') {{ 1000000000 }} else {{ 1000000 }}))
  }}
  return [uint64]0
}}
$baseTargets = @(
  @{{ Keyword='*EEE'; Value='0' }},
  @{{ Keyword='*LsoV1IPv4'; Value='1' }},
  @{{ Keyword='*LsoV2IPv4'; Value='1' }},
  @{{ Keyword='*LsoV2IPv6'; Value='1' }},
  @{{ Keyword='*IPChecksumOffloadIPv4'; Value='3' }},
  @{{ Keyword='*TCPChecksumOffloadIPv4'; Value='3' }},
  @{{ Keyword='*TCPChecksumOffloadIPv6'; Value='3' }},
  @{{ Keyword='*UDPChecksumOffloadIPv4'; Value='3' }},
  @{{ Keyword='*UDPChecksumOffloadIPv6'; Value='3' }},
  @{{ Keyword='*RSS'; Value='1' }},
  @{{ Keyword='*SelectiveSuspend'; Value='0' }},
  @{{ Keyword='AdvancedEEE'; Value='0' }},
  @{{ Keyword='EnableGreenEthernet'; Value='0' }},
  @{{ Keyword='GigaLite'; Value='0' }},
  @{{ Keyword='PowerSavingMode'; Value='0' }}
)
$checked = 0
$issues = [Collections.Generic.List[string]]::new()
$items = [Collections.Generic.List[object]]::new()
$pubg = @('ExecPubg','PUBGLAUNCHER','TslGame','TslGame-Win64-Shipping','TslGame_BE','TslGame_UC','TslGame_ZK')
if ($guardGame -and (Get-Process -Name $pubg -ErrorAction SilentlyContinue)) {{
  [pscustomobject]@{{ Aborted=$true; Checked=$checked; Issues=@(); Items=@() }} | ConvertTo-Json -Compress -Depth 4
  return
}}
$wiredAdapters = @(Get-NetAdapter -Physical -ErrorAction SilentlyContinue | Where-Object {{
  $_.Status -eq 'Up' -and
  ($_.MediaType -eq '802.3' -or [uint32]$_.NdisPhysicalMedium -eq 14) -and
  (Test-LanrodorEligibleAdapter $_)
}})
$wiredIndexes = @($wiredAdapters | ForEach-Object {{ [int]$_.ifIndex }})
$routes = @(Get-NetRoute -AddressFamily IPv4 -DestinationPrefix '0.0.0.0/0' -PolicyStore ActiveStore -ErrorAction SilentlyContinue |
  Where-Object {{
    $_.NextHop -ne '0.0.0.0' -and $wiredIndexes -contains ([int]$_.InterfaceIndex)
  }} | ForEach-Object {{
    $routeItem = $_
    $ipif = @(Get-NetIPInterface -AddressFamily IPv4 -InterfaceIndex $routeItem.InterfaceIndex -ErrorAction SilentlyContinue |
      Select-Object -First 1)
    if ($ipif.Count -eq 1) {{
      [pscustomobject]@{{
        InterfaceIndex = [int]$routeItem.InterfaceIndex
        Metric = [int]$routeItem.RouteMetric + [int]$ipif[0].InterfaceMetric
      }}
    }}
  }} | Sort-Object Metric,InterfaceIndex)
$bestMetric = @($routes | Select-Object -First 1 | ForEach-Object {{ $_.Metric }})
$bestIndexes = if ($bestMetric.Count -eq 1) {{
  @($routes | Where-Object Metric -eq $bestMetric[0] | Select-Object -ExpandProperty InterfaceIndex -Unique)
}} else {{ @() }}
$adapters = if ($bestIndexes.Count -eq 1) {{
  @($wiredAdapters | Where-Object {{
      $_.ifIndex -eq [int]$bestIndexes[0]
    }})
}} else {{ @() }}
if ($adapters.Count -eq 0) {{
  # 제외된 Team/VLAN/RDMA/DCB 또는 동률 다중 기본 경로는 안전하게 관리하지 않는다.
  $checked++
  $items.Add([pscustomobject]@{{ Kind='NotApplicable'; Adapter=''; AdapterId=''; Keyword='EligibleAdapter'; Current=''; Expected=''; ReadSucceeded=$true }})
}}
foreach ($adapter in $adapters) {{
  if ($guardGame -and (Get-Process -Name $pubg -ErrorAction SilentlyContinue)) {{
    [pscustomobject]@{{ Aborted=$true; Checked=$checked; Issues=@(); Items=@($items) }} | ConvertTo-Json -Compress -Depth 4
    return
  }}
  $props = @(Get-NetAdapterAdvancedProperty -Name $adapter.Name -AllProperties -ErrorAction SilentlyContinue)
  $targets = @($baseTargets)
  if (!$publicEdition) {{
    $targets += @{{ Keyword='*JumboPacket'; Value='1514' }}
    $targets += @{{ Keyword='*SpeedDuplex'; Value='0' }}
    $targets += @{{ Keyword='*PriorityVlanTag'; Value='0' }}
  }}
  $targets += @{{ Keyword='*FlowControl'; Value='0' }}
  $linkBits = Get-LanrodorAdapterLinkBits $adapter
  if (!$publicEdition -or
      ([Environment]::ProcessorCount -ge 8 -and $linkBits -gt 0 -and $linkBits -le 2500000000)) {{
    $targets += @{{ Keyword='*InterruptModeration'; Value='0' }}
  }}
  foreach ($target in $targets) {{
    if ($guardGame -and (Get-Process -Name $pubg -ErrorAction SilentlyContinue)) {{
      [pscustomobject]@{{ Aborted=$true; Checked=$checked; Issues=@(); Items=@($items) }} | ConvertTo-Json -Compress -Depth 4
      return
    }}
    $prop = @($props | Where-Object RegistryKeyword -eq $target.Keyword | Select-Object -First 1)
    if ($prop.Count -eq 0) {{ continue }}
    $valid = @($prop[0].ValidRegistryValues | ForEach-Object {{ [string]$_ }})
    if ($valid.Count -eq 0 -or $valid -notcontains [string]$target.Value) {{ continue }}
    $checked++
    $current = [string]@($prop[0].RegistryValue)[0]
    $items.Add([pscustomobject]@{{ Kind='Adapter'; Adapter=[string]$adapter.Name; AdapterId=$adapter.InterfaceGuid.ToString().Trim('{{','}}'); Keyword=[string]$target.Keyword; Current=$current; Expected=[string]$target.Value; ReadSucceeded=$true }})
    if ($current -ne [string]$target.Value) {{
      $issues.Add(""$($adapter.Name) $($target.Keyword)=$current (기대 $($target.Value))"")
    }}
  }}

  $power = Get-NetAdapterPowerManagement -Name $adapter.Name -ErrorAction SilentlyContinue
  if ($null -ne $power -and $power.AllowComputerToTurnOffDevice.ToString() -ne 'Unsupported') {{
    $checked++
    $powerCurrent = $power.AllowComputerToTurnOffDevice.ToString()
    $items.Add([pscustomobject]@{{ Kind='AdapterPower'; Adapter=[string]$adapter.Name; AdapterId=$adapter.InterfaceGuid.ToString().Trim('{{','}}'); Keyword='AllowComputerToTurnOffDevice'; Current=$powerCurrent; Expected='Disabled'; ReadSucceeded=$true }})
    if ($powerCurrent -ne 'Disabled') {{
      $issues.Add(""$($adapter.Name) Windows 장치 전원 차단이 활성 상태입니다."")
    }}
  }}

}}

try {{
  $rss = (Get-NetOffloadGlobalSetting -ErrorAction Stop).ReceiveSideScaling.ToString()
  $checked++
  $items.Add([pscustomobject]@{{ Kind='Global'; Adapter='Windows'; AdapterId=''; Keyword='ReceiveSideScaling'; Current=$rss; Expected='Enabled'; ReadSucceeded=$true }})
  if ($rss -ne 'Enabled') {{ $issues.Add(""Windows 글로벌 RSS=$rss (기대 Enabled)"") }}
}} catch {{
  $checked++
  $items.Add([pscustomobject]@{{ Kind='Global'; Adapter='Windows'; AdapterId=''; Keyword='ReceiveSideScaling'; Current='읽기 실패'; Expected='Enabled'; ReadSucceeded=$false }})
  $issues.Add('Windows 글로벌 RSS 상태를 읽지 못했습니다.')
}}

[bool]$aborted = $guardGame -and [bool](Get-Process -Name $pubg -ErrorAction SilentlyContinue)
if ($aborted) {{
  [pscustomobject]@{{ Aborted=$true; Checked=$checked; Issues=@(); Items=@($items) }} | ConvertTo-Json -Compress -Depth 4
  return
}}
[pscustomobject]@{{ Aborted=$false; Checked=$checked; Issues=@($issues); Items=@($items) }} | ConvertTo-Json -Compress -Depth 4";

        // The script checks a property only when the adapter exposes that keyword and lists the
        // expected value among its valid values; anything else is skipped and not counted.
        // Interrupt moderation is added in every non-public build, but in public builds only with
        // at least 8 logical processors and a known link speed up to 2.5 Gbps. Example: a 1 Gbps
        // link on 12 threads is checked, a 10 Gbps link is not.
        var (succeeded, output) = SystemTweakHelpers.RunPowerShellCapture(script);

        // A failed or empty script run counts one check and adds a Warning, then continues,
        // because only an abort should return false.
        if (!succeeded || string.IsNullOrWhiteSpace(output))
        {
            context.CheckedCount++;
            context.Issues.Add("랜카드 적용 상태 자동 검증을 실행하지 못했습니다.");
            context.AddItem(new OptimizationReceiptItem(
                "네트워크",
                "유선 랜카드 설정",
                "확인하지 않음",
                "자동 검증 실패",
                "지원되는 랜카드 설정 확인",
                "현재 기본 경로의 물리 유선 랜카드만 읽기 전용으로 확인합니다.",
                "시스템 변경 없음",
                OptimizationReceiptStatus.Warning), countAsChecked: false);
            return !AbortRequested(shouldAbort);
        }

        try
        {
            // Property names are matched ignoring case, because the script emits PascalCase names
            // such as Aborted and Checked. A JSON null result is turned into an exception so that
            // it goes to the same catch as invalid JSON.
            var parsed = JsonSerializer.Deserialize<NetworkCheckOutput>(output,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new JsonException();

            // An aborted script result is discarded completely, including its partial count and
            // items, and the run stops.
            if (parsed.Aborted)
            {
                return false;
            }

            // The script's own count replaces per-item counting, so each network item is then
            // added with countAsChecked false.
            context.CheckedCount += parsed.Checked;
            context.Issues.AddRange(parsed.Issues ?? []);
            foreach (var item in parsed.Items ?? [])
            {
                AddNetworkReceiptItem(context, item);
            }
        }
        catch
        {
            // Any parse failure, or an exception while adding the items, counts as one check with
            // one issue and a Warning item. Items added before the exception stay in the receipt.
            context.CheckedCount++;
            context.Issues.Add("랜카드 검증 결과를 해석하지 못했습니다.");
            context.AddItem(new OptimizationReceiptItem(
                "네트워크",
                "유선 랜카드 검증 결과",
                "확인하지 않음",
                "결과 해석 실패",
                "올바른 검증 결과",
                "랜카드가 반환한 실제 속성값을 확인합니다.",
                "시스템 변경 없음",
                OptimizationReceiptStatus.Warning), countAsChecked: false);
        }

        return !AbortRequested(shouldAbort);
    }

    /// <summary>
    /// Mirrors the top-level JSON object printed by the script. Issues and Items may be missing and
    /// are treated as empty lists.
    /// </summary>
    private sealed class NetworkCheckOutput
    {
        public bool Aborted { get; set; }
        public int Checked { get; set; }
        public List<string>? Issues { get; set; }
        public List<NetworkCheckItem>? Items { get; set; }
    }

    /// <summary>
    /// One property reading from the script. Kind is NotApplicable, Adapter, AdapterPower or
    /// Global. AdapterId is the interface GUID without braces, and it is empty for Global and
    /// NotApplicable items.
    /// </summary>
    private sealed class NetworkCheckItem
    {
        public string Kind { get; set; } = "";
        public string Adapter { get; set; } = "";
        public string AdapterId { get; set; } = "";
        public string Keyword { get; set; } = "";
        public string Current { get; set; } = "";
        public string Expected { get; set; } = "";
        public bool ReadSucceeded { get; set; }
    }

    /// <summary>
    /// Counts one check and passes only when the value exists with DWORD kind and equals the
    /// expected number. Example: the string "0" stored where DWORD 0 is expected gives a null
    /// current value, an issue showing the raw value, and the type-mismatch text. Read errors are
    /// caught here and become a Warning, so one bad key does not end the section.
    /// </summary>
    private static void CheckDword(
        VerificationContext context,
        string category,
        string hive,
        string path,
        string name,
        int expected,
        string label,
        string description,
        string backupCategory = "Input")
    {
        context.CheckedCount++;
        var backup = FindRegistryBackup(context.Settings, backupCategory, hive, path, name);
        try
        {
            using var key = SystemTweakHelpers.OpenHive(hive, path, false);
            var value = key?.GetValue(name);
            var current = key is not null &&
                          value is int actual &&
                          key.GetValueKind(name) == RegistryValueKind.DWord ? (int?)actual : null;
            var correct = current == expected;
            if (!correct)
            {
                context.Issues.Add($"{label} 검증 실패: {name}={value ?? "없음"} (기대 {expected})");
            }

            context.AddItem(new OptimizationReceiptItem(
                category,
                label,
                RegistryBeforeValue(backup, label),
                current == null ? "없음 또는 형식 불일치" : FormatNamedValue(label, current.Value.ToString()),
                FormatNamedValue(label, expected.ToString()),
                description,
                RegistryRestoreDescription(backup, backupCategory),
                correct ? RegistrySuccessStatus(backup, expected) : OptimizationReceiptStatus.Warning)
            {
                // Marks the receipt as having an original whenever a matching backup exists, even
                // if that backup records an absent value.
                HasStoredOriginal = backup != null
            }, countAsChecked: false);
        }
        catch
        {
            context.Issues.Add(label + " 값을 읽지 못했습니다.");
            context.AddItem(new OptimizationReceiptItem(
                category,
                label,
                RegistryBeforeValue(backup, label),
                "읽기 실패",
                FormatNamedValue(label, expected.ToString()),
                description,
                RegistryRestoreDescription(backup, backupCategory),
                OptimizationReceiptStatus.Warning)
            {
                HasStoredOriginal = backup != null
            }, countAsChecked: false);
        }
    }

    /// <summary>
    /// Counts one check and compares the value's text form with the expected string, ignoring case,
    /// so any value kind whose text equals the expected string passes. Example: a DWORD holding 58
    /// reads as "58" and passes against "58". A missing key or value counts as a failure.
    /// </summary>
    private static void CheckString(
        VerificationContext context,
        string category,
        string hive,
        string path,
        string name,
        string expected,
        string label,
        string description,
        string backupCategory = "Input")
    {
        context.CheckedCount++;
        var backup = FindRegistryBackup(context.Settings, backupCategory, hive, path, name);
        try
        {
            using var key = SystemTweakHelpers.OpenHive(hive, path, false);
            var current = key?.GetValue(name)?.ToString();
            var correct = string.Equals(current, expected, StringComparison.OrdinalIgnoreCase);
            if (!correct)
            {
                context.Issues.Add($"{label} 검증 실패: {name}={current ?? "없음"} (기대 {expected})");
            }

            context.AddItem(new OptimizationReceiptItem(
                category,
                label,
                RegistryBeforeValue(backup, label),
                current == null ? "없음" : FormatNamedValue(label, current),
                FormatNamedValue(label, expected),
                description,
                RegistryRestoreDescription(backup, backupCategory),
                correct ? RegistrySuccessStatus(backup, expected) : OptimizationReceiptStatus.Warning)
            {
                HasStoredOriginal = backup != null
            }, countAsChecked: false);
        }
        catch
        {
            context.Issues.Add(label + " 값을 읽지 못했습니다.");
            context.AddItem(new OptimizationReceiptItem(
                category,
                label,
                RegistryBeforeValue(backup, label),
                "읽기 실패",
                FormatNamedValue(label, expected),
                description,
                RegistryRestoreDescription(backup, backupCategory),
                OptimizationReceiptStatus.Warning)
            {
                HasStoredOriginal = backup != null
            }, countAsChecked: false);
        }
    }

    /// <summary>
    /// Counts one check. Any value present under the name, of any kind, is an issue and a Warning.
    /// The current text shows the value's text form, with a fixed fallback when ToString gives
    /// null.
    /// </summary>
    private static void CheckAbsent(
        VerificationContext context,
        string category,
        string hive,
        string path,
        string name,
        string label,
        string description)
    {
        context.CheckedCount++;
        try
        {
            using var key = SystemTweakHelpers.OpenHive(hive, path, false);
            var value = key?.GetValue(name);
            if (value != null)
            {
                context.Issues.Add(label + "이 다시 생성됐습니다: " + name);
            }

            context.AddItem(new OptimizationReceiptItem(
                category,
                label,
                "구버전 강제값 정리 대상",
                value == null ? "값 없음" : value.ToString() ?? "있음",
                "값 없음",
                description,
                "폐기된 안전 정리 항목·다시 생성하지 않음",
                value == null ? OptimizationReceiptStatus.Optimal : OptimizationReceiptStatus.Warning),
                countAsChecked: false);
        }
        catch
        {
            context.Issues.Add(label + " 값을 읽지 못했습니다.");
            context.AddItem(new OptimizationReceiptItem(
                category,
                label,
                "확인하지 않음",
                "읽기 실패",
                "값 없음",
                description,
                "폐기된 안전 정리 항목",
                OptimizationReceiptStatus.Warning), countAsChecked: false);
        }
    }

    /// <summary>
    /// Reads the AC value of the active scheme and looks for a backup recorded for that scheme. A
    /// backup recorded as SCHEME_CURRENT also matches when the settings' saved scheme GUID equals
    /// the active one. An empty active GUID matches no backup. A wrong or unreadable value is a
    /// Warning; a correct one is Optimal without a backup and Applied with one.
    /// </summary>
    private static void CheckPowerValue(
        VerificationContext context,
        string subgroup,
        string setting,
        int expected,
        string label,
        Func<bool>? shouldAbort,
        string description)
    {
        context.CheckedCount++;
        var actual = SystemTweakHelpers.ReadPowerAcValue("SCHEME_CURRENT", subgroup, setting, shouldAbort);
        // 검증 시점의 활성 전원 계획을 기준으로 저장된 원본인지 판단한다.
        // 사용자가 최적화 중 다른 전원 계획으로 바꾼 경우 다른 계획의 원본으로 잘못 덮어쓰지 않는다.
        var activeScheme = SystemTweakHelpers.GetActivePowerSchemeGuid();
        var backup = context.Settings?.PowerBackups.FirstOrDefault(item =>
            !string.IsNullOrWhiteSpace(activeScheme) &&
            (
                item.Scheme.Equals(activeScheme, StringComparison.OrdinalIgnoreCase) ||
                (item.Scheme.Equals("SCHEME_CURRENT", StringComparison.OrdinalIgnoreCase) &&
                 string.Equals(context.Settings.PowerSchemeGuid, activeScheme, StringComparison.OrdinalIgnoreCase))
            ) &&
            item.Subgroup.Equals(subgroup, StringComparison.OrdinalIgnoreCase) &&
            item.Setting.Equals(setting, StringComparison.OrdinalIgnoreCase));
        if (!actual.HasValue)
        {
            context.Issues.Add(label + " 전원 값을 읽지 못했습니다.");
        }
        else if (actual.Value != expected)
        {
            context.Issues.Add($"{label} 검증 실패: {actual.Value} (기대 {expected})");
        }

        context.AddItem(new OptimizationReceiptItem(
            "전원",
            label,
            backup == null ? "이미 권장 상태" : $"{backup.AcValue}%",
            actual.HasValue ? $"{actual.Value}%" : "읽기 실패",
            $"{expected}%",
            description,
            backup == null
                ? "변경 없음"
                : "전체 최적화 OFF 시 현재값이 앱 적용값일 때만 원래 전원 값으로 복원",
            !actual.HasValue || actual.Value != expected
                ? OptimizationReceiptStatus.Warning
                : backup == null
                    ? OptimizationReceiptStatus.Optimal
                    : OptimizationReceiptStatus.Applied)
        {
            HasStoredOriginal = backup != null
        }, countAsChecked: false);
    }

    /// <summary>
    /// A backup matches only when category, hive, key path and value name are all equal, ignoring
    /// case. The first match wins, and null settings give null.
    /// </summary>
    private static RegistryValueBackupSetting? FindRegistryBackup(
        AppSettings? settings,
        string category,
        string hive,
        string path,
        string name)
    {
        return settings?.RegistryBackups.FirstOrDefault(item =>
            item.Category.Equals(category, StringComparison.OrdinalIgnoreCase) &&
            item.Hive.Equals(hive, StringComparison.OrdinalIgnoreCase) &&
            item.KeyPath.Equals(path, StringComparison.OrdinalIgnoreCase) &&
            item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Formats the stored original for the receipt. No backup means the value was already as
    /// recommended, and a backup of an absent value shows as no value. Binary and None kinds show a
    /// placeholder. Every other kind, including DWord and unknown names, shows DwordValue.
    /// </summary>
    private static string RegistryBeforeValue(RegistryValueBackupSetting? backup, string label)
    {
        if (backup == null)
        {
            return "이미 권장 상태";
        }

        if (!backup.Exists)
        {
            return "값 없음";
        }

        var value = backup.Kind switch
        {
            "String" or "ExpandString" => backup.StringValue,
            "MultiString" => string.Join(", ", backup.StringValues),
            "QWord" => backup.LongValue.ToString(),
            "Binary" or "None" => "바이너리 원본 보관",
            _ => backup.DwordValue.ToString()
        };
        return FormatNamedValue(label, value);
    }

    /// <summary>
    /// The wording depends only on whether a backup exists and whether its category is Vbs.
    /// </summary>
    private static string RegistryRestoreDescription(RegistryValueBackupSetting? backup, string backupCategory)
    {
        if (backup != null)
        {
            return backupCategory.Equals("Vbs", StringComparison.OrdinalIgnoreCase)
                ? "VBS 해제 OFF 시 저장된 원래 값으로 복원"
                : "전체 최적화 OFF 시 저장된 원래 값으로 복원";
        }

        return "변경 없음";
    }

    /// <summary>
    /// A correct DWORD counts as Optimal when no backup exists, or when the stored original was
    /// already the expected DWORD, because then nothing changed. Otherwise it is Applied. Example:
    /// an original DWORD 1 with expected 0 gives Applied, and an original recorded as absent also
    /// gives Applied.
    /// </summary>
    private static OptimizationReceiptStatus RegistrySuccessStatus(
        RegistryValueBackupSetting? backup,
        int expected)
    {
        if (backup == null)
        {
            return OptimizationReceiptStatus.Optimal;
        }

        return backup.Exists &&
               backup.Kind.Equals("DWord", StringComparison.OrdinalIgnoreCase) &&
               backup.DwordValue == expected
            ? OptimizationReceiptStatus.Optimal
            : OptimizationReceiptStatus.Applied;
    }

    /// <summary>
    /// The string version counts as Optimal only for an existing String or ExpandString original
    /// equal to the expected text, ignoring case. A DWORD original holding the same number still
    /// gives Applied.
    /// </summary>
    private static OptimizationReceiptStatus RegistrySuccessStatus(
        RegistryValueBackupSetting? backup,
        string expected)
    {
        if (backup == null)
        {
            return OptimizationReceiptStatus.Optimal;
        }

        return backup.Exists &&
               (backup.Kind.Equals("String", StringComparison.OrdinalIgnoreCase) ||
                backup.Kind.Equals("ExpandString", StringComparison.OrdinalIgnoreCase)) &&
               string.Equals(backup.StringValue, expected, StringComparison.OrdinalIgnoreCase)
            ? OptimizationReceiptStatus.Optimal
            : OptimizationReceiptStatus.Applied;
    }

    /// <summary>
    /// Makes receipt values readable by matching the label text. The three hotkey labels turn only
    /// their own expected flag string into the disabled phrase and show any other value raw. Labels
    /// about capture, widgets, VBS or integrity show 0 as off, and Game Mode labels show 1 as on.
    /// Renaming a label in the checks changes this output.
    /// </summary>
    private static string FormatNamedValue(string label, string value)
    {
        if (label is "고정 키 핫키" or "토글 키 핫키" or "필터 키 핫키")
        {
            var protectedFlags =
                (label == "고정 키 핫키" && value == "506") ||
                (label == "토글 키 핫키" && value == "58") ||
                (label == "필터 키 핫키" && value == "122");
            return protectedFlags ? "게임 중 팝업 단축키 꺼짐" : value;
        }

        if ((label.Contains("Game DVR", StringComparison.OrdinalIgnoreCase) ||
             label.Contains("캡처", StringComparison.OrdinalIgnoreCase) ||
             label.Contains("위젯", StringComparison.OrdinalIgnoreCase) ||
             label.Equals("VBS", StringComparison.OrdinalIgnoreCase) ||
             label.Contains("무결성", StringComparison.OrdinalIgnoreCase)) && value == "0")
        {
            return "꺼짐";
        }

        if (label.Contains("게임 모드", StringComparison.OrdinalIgnoreCase) && value == "1")
        {
            return "켜짐";
        }

        return value;
    }

    /// <summary>
    /// The comparison with true turns a null from missing settings into false.
    /// </summary>
    private static bool HasBcdBackup(AppSettings? settings, string category, string name)
    {
        return settings?.BcdBackups.Any(item =>
            item.Category.Equals(category, StringComparison.OrdinalIgnoreCase) &&
            item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) == true;
    }

    /// <summary>
    /// Reports the original BCD value when a Vbs backup exists. An original recorded as unset shows
    /// the Windows default text, and no backup means it was already as recommended.
    /// </summary>
    private static string BcdBeforeValue(AppSettings? settings, string category, string name)
    {
        var backup = settings?.BcdBackups.FirstOrDefault(item =>
            item.Category.Equals(category, StringComparison.OrdinalIgnoreCase) &&
            item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (backup == null)
        {
            return "이미 권장 상태";
        }

        return backup.HadValue ? backup.Value : "값 없음(Windows 기본 Auto)";
    }

    /// <summary>
    /// Turns one script item into a receipt line. A NotApplicable item becomes a fixed exclusion
    /// notice. Other items look up a matching adapter property backup, adapter power backup or
    /// global offload backup, and the first of these found supplies the before text. A correct
    /// value with any backup is Applied, a correct value with none is Optimal, and a wrong or
    /// unread value is a Warning.
    /// </summary>
    private static void AddNetworkReceiptItem(VerificationContext context, NetworkCheckItem item)
    {
        if (item.Kind.Equals("NotApplicable", StringComparison.OrdinalIgnoreCase))
        {
            context.AddItem(new OptimizationReceiptItem(
    "네트워크",
    "최적화 대상 유선 랜카드",
    "변경 없음",
    "적용 대상 없음",
    "단일 물리 유선 기본 경로",
    "Team·VLAN·Bridge·RDMA·DCB 또는 다중 동률 기본 경로는 잘못된 자동 변경을 피하기 위해 제외합니다.",
    "변경 없음",
    OptimizationReceiptStatus.NotApplicable), countAsChecked: false);
            return;
        }

        var label = NetworkPropertyName(item.Keyword);
        // Global items use only the property name, and adapter items are prefixed with the adapter
        // name when it is known.
        var itemLabel = item.Kind.Equals("Global", StringComparison.OrdinalIgnoreCase)
            ? label
            : string.IsNullOrWhiteSpace(item.Adapter) ? label : item.Adapter + " · " + label;
        var currentText = NetworkPropertyValue(item.Keyword, item.Current);
        var expectedText = NetworkPropertyValue(item.Keyword, item.Expected);
        // Compares the raw script strings, ignoring case, not the readable texts. Example: current
        // "Enabled" against expected "enabled" passes.
        var correct = item.ReadSucceeded &&
                      string.Equals(item.Current, item.Expected, StringComparison.OrdinalIgnoreCase);
        // Property backups must match the same adapter and driver, and the same registry keyword.
        var adapterBackup = context.Settings?.AdapterBackups.FirstOrDefault(backup =>
            NetworkBackupMatchesCurrentAdapter(
                backup.Name,
                backup.AdapterId,
                backup.DriverFingerprint,
                item,
                context.CurrentNetworkDriverFingerprint) &&
            backup.RegistryKeyword.Equals(item.Keyword, StringComparison.OrdinalIgnoreCase));
        // Power backups are looked up only for the power-off keyword, so a power backup cannot be
        // matched to an ordinary property.
        var powerBackup = item.Keyword.Equals("AllowComputerToTurnOffDevice", StringComparison.OrdinalIgnoreCase)
            ? context.Settings?.AdapterPowerBackups.FirstOrDefault(backup =>
                NetworkBackupMatchesCurrentAdapter(
                    backup.Name,
                    backup.AdapterId,
                    backup.DriverFingerprint,
                    item,
                    context.CurrentNetworkDriverFingerprint))
            : null;
        // Global backups are matched by keyword name only, because they belong to Windows rather
        // than to one adapter.
        var globalBackup = item.Kind.Equals("Global", StringComparison.OrdinalIgnoreCase)
            ? context.Settings?.OffloadBackups.FirstOrDefault(backup =>
                backup.Name.Equals(item.Keyword, StringComparison.OrdinalIgnoreCase))
            : null;
        var backupRecorded = adapterBackup != null || powerBackup != null || globalBackup != null;
        var beforeText = adapterBackup != null
            ? NetworkPropertyValue(item.Keyword, adapterBackup.RegistryValue)
            : powerBackup != null
                ? NetworkPropertyValue(item.Keyword, powerBackup.AllowComputerToTurnOffDevice)
                : globalBackup != null
                    ? NetworkPropertyValue(item.Keyword, globalBackup.Value)
                    : item.Kind.Equals("Global", StringComparison.OrdinalIgnoreCase)
                        ? "Windows 기본 상태"
                        : "이미 권장 상태";
        var restoreDescription = backupRecorded
            ? "전체 최적화 OFF 시 같은 장치·드라이버이고 현재값이 앱 적용값일 때만 원래 값으로 복원"
            : "변경 없음";
        var status = !item.ReadSucceeded || !correct
            ? OptimizationReceiptStatus.Warning
            : backupRecorded
                ? OptimizationReceiptStatus.Applied
                : OptimizationReceiptStatus.Optimal;

        context.AddItem(new OptimizationReceiptItem(
            "네트워크",
            itemLabel,
            beforeText,
            currentText,
            expectedText,
            NetworkPropertyDescription(item.Keyword),
            restoreDescription,
            status)
        {
            HasStoredOriginal = backupRecorded
        }, countAsChecked: false);
    }

    /// <summary>
    /// Identifies the adapter by GUID when both the backup and the item have one, ignoring braces,
    /// and by name otherwise. A backup with no driver fingerprint matches any driver. Otherwise the
    /// current fingerprint is split on semicolons and must contain the backup's fingerprint.
    /// Example: current "A; B" and backup "b" match after trimming and case-insensitive comparison.
    /// </summary>
    private static bool NetworkBackupMatchesCurrentAdapter(
        string backupName,
        string backupId,
        string backupFingerprint,
        NetworkCheckItem current,
        string currentDriverFingerprint)
    {
        var sameAdapter = !string.IsNullOrWhiteSpace(backupId) && !string.IsNullOrWhiteSpace(current.AdapterId)
            ? backupId.Trim('{', '}').Equals(current.AdapterId.Trim('{', '}'), StringComparison.OrdinalIgnoreCase)
            : backupName.Equals(current.Adapter, StringComparison.OrdinalIgnoreCase);
        if (!sameAdapter)
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(backupFingerprint) ||
               currentDriverFingerprint.Split(
                   ';',
                   StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim())
                .Contains(backupFingerprint, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keywords not listed fall through unchanged, so new script targets still show their raw
    /// keyword.
    /// </summary>
    private static string NetworkPropertyName(string keyword)
    {
        return keyword switch
        {
            "*InterruptModeration" => "인터럽트 완화",
            "*FlowControl" => "흐름 제어",
            "*PriorityVlanTag" => "우선순위·VLAN 태그",
            "*EEE" => "에너지 효율 이더넷(EEE)",
            "AdvancedEEE" => "고급 EEE 절전",
            "EnableGreenEthernet" => "그린 이더넷 절전",
            "GigaLite" => "기가 라이트 절전",
            "PowerSavingMode" => "랜카드 절전 모드",
            "*LsoV1IPv4" => "대량 전송 오프로드 IPv4(v1)",
            "*LsoV2IPv4" => "대량 전송 오프로드 IPv4(v2)",
            "*LsoV2IPv6" => "대량 전송 오프로드 IPv6(v2)",
            "*IPChecksumOffloadIPv4" => "IP 체크섬 오프로드 IPv4",
            "*TCPChecksumOffloadIPv4" => "TCP 체크섬 오프로드 IPv4",
            "*TCPChecksumOffloadIPv6" => "TCP 체크섬 오프로드 IPv6",
            "*UDPChecksumOffloadIPv4" => "UDP 체크섬 오프로드 IPv4",
            "*UDPChecksumOffloadIPv6" => "UDP 체크섬 오프로드 IPv6",
            "*RSS" or "ReceiveSideScaling" => "RSS 다중 코어 수신",
            "*SelectiveSuspend" => "랜카드 선택적 절전",
            "AllowComputerToTurnOffDevice" => "Windows 장치 전원 차단",
            "*JumboPacket" => "점보 프레임",
            "*SpeedDuplex" => "속도·듀플렉스",
            _ => keyword
        };
    }

    /// <summary>
    /// Keywords without an entry get a general description of a driver-advertised property.
    /// </summary>
    private static string NetworkPropertyDescription(string keyword)
    {
        return keyword switch
        {
            "*InterruptModeration" => "패킷 인터럽트를 모아 처리하는 대기를 줄여 유선 게임 입력·송수신 반응성을 우선합니다.",
            "*FlowControl" => "게임용 단일 유선 경로에서 PAUSE 프레임으로 인한 대기 가능성을 줄입니다.",
            "*PriorityVlanTag" => "VLAN·DCB를 사용하지 않는 대상 NIC에서 우선순위 태그 처리를 꺼 둡니다.",
            "*EEE" or "AdvancedEEE" or "EnableGreenEthernet" or "GigaLite" or "PowerSavingMode" or "*SelectiveSuspend" =>
                "유휴 중 링크를 절전 상태로 바꾸는 기능이 게임 중 복귀 지연을 만들지 않도록 합니다.",
            "*LsoV1IPv4" or "*LsoV2IPv4" or "*LsoV2IPv6" or
            "*IPChecksumOffloadIPv4" or "*TCPChecksumOffloadIPv4" or "*TCPChecksumOffloadIPv6" or
            "*UDPChecksumOffloadIPv4" or "*UDPChecksumOffloadIPv6" =>
                "Windows와 NIC가 현대적인 오프로드를 사용하도록 유지해 CPU 패킷 처리 부하를 줄입니다.",
            "*RSS" or "ReceiveSideScaling" => "네트워크 수신 처리를 여러 CPU 코어에 분산합니다.",
            "AllowComputerToTurnOffDevice" => "Windows가 사용 중인 랜카드의 전원을 끊지 않도록 합니다.",
            "*JumboPacket" => "인터넷 게임 경로에 맞는 표준 프레임 크기를 사용합니다.",
            "*SpeedDuplex" => "링크 속도와 듀플렉스를 스위치와 자동 협상하도록 합니다.",
            _ => "드라이버가 공개한 유효값을 확인한 대상 랜카드 속성입니다."
        };
    }

    /// <summary>
    /// "Enabled" and "Disabled" are translated for every keyword before any keyword-specific rule.
    /// Otherwise only the expected value of each group gets a readable form. Example:
    /// "*FlowControl" with "0" shows off, but "3" stays "3"; "*JumboPacket" with "1514" shows the
    /// standard size.
    /// </summary>
    private static string NetworkPropertyValue(string keyword, string value)
    {
        if (value.Equals("Enabled", StringComparison.OrdinalIgnoreCase))
        {
            return "켜짐";
        }

        if (value.Equals("Disabled", StringComparison.OrdinalIgnoreCase))
        {
            return "꺼짐";
        }

        if (keyword is "*InterruptModeration" or "*FlowControl" or "*PriorityVlanTag" or
            "*EEE" or "AdvancedEEE" or "EnableGreenEthernet" or "GigaLite" or
            "PowerSavingMode" or "*SelectiveSuspend")
        {
            return value == "0" ? "꺼짐" : value;
        }

        if (keyword is "*RSS" or "*LsoV1IPv4" or "*LsoV2IPv4" or "*LsoV2IPv6")
        {
            return value == "1" ? "켜짐" : value;
        }

        if (keyword is "*IPChecksumOffloadIPv4" or "*TCPChecksumOffloadIPv4" or
            "*TCPChecksumOffloadIPv6" or "*UDPChecksumOffloadIPv4" or "*UDPChecksumOffloadIPv6")
        {
            return value == "3" ? "송신·수신 켜짐" : value;
        }

        if (keyword == "*JumboPacket" && value == "1514")
        {
            return "표준(1514)";
        }

        if (keyword == "*SpeedDuplex" && value == "0")
        {
            return "자동 협상";
        }

        return value;
    }

    /// <summary>
    /// Appends one line with time, scope, PASS or WARN and the check count, adding the joined
    /// issues only on WARN. A file larger than 524288 bytes is emptied first, not rotated, so older
    /// lines are lost. Any storage or IO error is ignored, so logging never fails a verification.
    /// </summary>
    private static void WriteLog(OptimizationVerificationResult result, string scope)
    {
        lock (LogSync)
        {
            try
            {
                AppSettings.EnsureStorageReady();

                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 512 * 1024)
                {
                    File.WriteAllText(LogPath, "");
                }

                var status = result.Passed ? "PASS" : "WARN";
                var detail = result.Passed ? "" : " | " + string.Join(" / ", result.Issues);

                File.AppendAllText(
                    LogPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {scope} {status} | checked {result.CheckedCount}{detail}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Interop for the timer check in CheckRuntimeSettings.
    /// </summary>
    private static class NativeMethods
    {
        /// <summary>
        /// The timer target in 100 ns units: 5000 × 100 ns is 0.5 ms. A reported resolution above
        /// this is a failure.
        /// </summary>
        public const uint GameTimerResolution100ns = 5000;

        [System.Runtime.InteropServices.DllImport("ntdll.dll")]
        public static extern int NtQueryTimerResolution(
            out uint minimumResolution,
            out uint maximumResolution,
            out uint currentResolution);
    }

    /// <summary>
    /// One lock object for all callers, so log writes from several threads in this process do not
    /// interleave.
    /// </summary>
    private static readonly object LogSync = new();
}
