/*
 * Compares an OFF sample with an ON sample from one measurement session and turns the pair into a
 * text report or an HTML page. Before that, it rejects any pair whose session, boot, VBS state,
 * build, environment or raw frame artifacts do not line up. BuildReport runs every consistency
 * check and throws InvalidOperationException at the first mismatch. BuildHtmlReport calls it
 * first, so HTML is produced only for pairs that pass, and both reports take their FPS deltas and
 * stability flags from EvaluateFrameEvidence. The two network helpers use PowerShell to find the
 * single preferred IPv4 default route and to check which interface an IPv4 target is routed
 * through.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace PubgLatencyOptimizer;

/// <summary>
/// OFF/ON 결과를 반대 순서로 한 번 더 반복했을 때만 최적화 효과로 확정합니다.
/// 실제 런타임 조건이 달라지면 측정 세션을 버리고, 네트워크는 경로와 DNS를 고정합니다.
/// </summary>
internal static partial class OptimizationEffectValidation
{
    /// <summary>
    /// Returns the adapter, interface index, gateway and up to two DNS servers of the one preferred
    /// IPv4 default route. It returns null when that route is missing or ambiguous, when it
    /// disagrees with the adapter list, or when any step throws.
    /// </summary>
    private static NetworkPathContext? GetDefaultNetworkPath()
    {
        try
        {
            // Keeps only default routes on connected interfaces that have a real next hop, and
            // ranks them by route metric plus interface metric. Exit 2 means no such route exists.
            // Exit 3 means the lowest total is shared by more than one interface, e.g. two
            // adapters both at 0 + 25 = 25, so no single path can be chosen. On success the script
            // prints "index|nexthop".
            const string routeScript = """
                $connected = @(Get-NetIPInterface -AddressFamily IPv4 -ConnectionState Connected -ErrorAction Stop)
                $routes = @(Get-NetRoute -AddressFamily IPv4 -DestinationPrefix '0.0.0.0/0' -PolicyStore ActiveStore -ErrorAction Stop | ForEach-Object {
                    $route = $_
                    $iface = @($connected | Where-Object { $_.InterfaceIndex -eq $route.InterfaceIndex }) | Select-Object -First 1
                    if ($null -ne $iface -and $route.NextHop -ne '0.0.0.0') {
                        [pscustomobject]@{
                            InterfaceIndex = [int]$route.InterfaceIndex
                            NextHop = [string]$route.NextHop
                            Metric = [int]$route.RouteMetric + [int]$iface.InterfaceMetric
                        }
                    }
                } | Sort-Object Metric,InterfaceIndex)
                if ($routes.Count -eq 0) { exit 2 }
                $best = $routes[0]
                $tied = @($routes | Where-Object { $_.Metric -eq $best.Metric } | Select-Object -ExpandProperty InterfaceIndex -Unique)
                if ($tied.Count -ne 1) { exit 3 }
                Write-Output "$($best.InterfaceIndex)|$($best.NextHop)"
                """;
            // A failed capture ends the lookup with null, and no partial output is parsed.
            var (routeSucceeded, routeOutput) = SystemTweakHelpers.RunPowerShellCapture(routeScript);
            if (!routeSucceeded)
            {
                return null;
            }

            // Takes the last non-empty trimmed line that contains a pipe, so other output lines
            // without a pipe do not disturb parsing.
            var routeLine = routeOutput
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(static line => line.Trim())
                .LastOrDefault(static line => line.Contains('|', StringComparison.Ordinal));
            // A missing line becomes an empty array, which then fails the two-part length check
            // below.
            var parts = routeLine?.Split('|', StringSplitOptions.None) ?? [];
            if (parts.Length != 2
                || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var interfaceIndex)
                || !IPAddress.TryParse(parts[1], out var gatewayAddress)
                || gatewayAddress.AddressFamily != AddressFamily.InterNetwork
                || IPAddress.Any.Equals(gatewayAddress)
                || IPAddress.IsLoopback(gatewayAddress))
            {
                return null;
            }

            // Matches the PowerShell interface index against .NET adapters that are up and are
            // neither loopback nor tunnel. Adapters whose IPv4 properties throw count as
            // non-matching instead of aborting the scan.
            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(static adapter => adapter.OperationalStatus == OperationalStatus.Up
                    && adapter.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .Where(adapter =>
                {
                    try { return adapter.GetIPProperties().GetIPv4Properties()?.Index == interfaceIndex; }
                    catch { return false; }
                })
                .ToArray();
            // Zero matches and several adapters sharing the index are both treated as ambiguous
            // and yield null.
            if (adapters.Length != 1)
            {
                return null;
            }

            var adapter = adapters[0];
            // Checks that the adapter itself lists the route's next hop as a gateway, so the route
            // table and the adapter view agree.
            if (!adapter.GetIPProperties().GatewayAddresses.Any(item => item.Address.Equals(gatewayAddress)))
            {
                return null;
            }

            // Keeps up to two usable IPv4 DNS servers, removes duplicates and sorts them
            // ordinally, so the same servers always come back in the same order; e.g. servers B,
            // A, B become A, B. The list can be empty.
            var dnsAddresses = adapter.GetIPProperties().DnsAddresses
                .Where(static address => address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.Any.Equals(address)
                    && !IPAddress.IsLoopback(address))
                .Select(static address => address.ToString())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(static address => address, StringComparer.OrdinalIgnoreCase)
                .Take(2)
                .ToArray();
            // The gateway is stored as a string, and the DNS array may be empty when the adapter
            // has no qualifying server.
            return new NetworkPathContext(adapter, interfaceIndex, gatewayAddress.ToString(), dnsAddresses);
        }
        catch
        {
            // An exception from PowerShell, parsing or the adapter APIs is reported the same way
            // as an unusable path.
            return null;
        }
    }

    /// <summary>
    /// True only when Windows would route the IPv4 target out of the given interface index.
    /// </summary>
    private static bool TargetUsesInterface(string target, int interfaceIndex)
    {
        // The target is concatenated into the PowerShell command. Anything IsValidIpv4Address
        // rejects, and any non-positive index, returns false without running the script.
        if (!IsValidIpv4Address(target) || interfaceIndex <= 0)
        {
            return false;
        }

        // Find-NetRoute returns a mix of objects, and only those of CIM class MSFT_NetRoute carry
        // the chosen route. The script prints the last such object's InterfaceIndex, and exits 2
        // when there is no route object.
        var (succeeded, output) = SystemTweakHelpers.RunPowerShellCapture(
            "$items = @(Find-NetRoute -RemoteIPAddress '" + target + "' -ErrorAction Stop); " +
            "$route = @($items | Where-Object { $_.CimClass.CimClassName -eq 'MSFT_NetRoute' } | Select-Object -Last 1); " +
            "if ($route.Count -eq 1) { Write-Output ([int]$route[0].InterfaceIndex) } else { exit 2 }");
        // A failed capture, non-integer output or a different interface all give false.
        return succeeded
            && int.TryParse(output.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var routeInterfaceIndex)
            && routeInterfaceIndex == interfaceIndex;
    }

    /// <summary>
    /// Checks that the two samples form a comparable OFF/ON pair, throwing
    /// InvalidOperationException with a user-facing message at the first mismatch. It then builds a
    /// multi-line text report whose wording depends on BuildProfile.EnableRuntimeBooster.
    /// </summary>
    public static string BuildReport(EffectStateSample baseline, EffectStateSample optimized)
    {
        // baseline must be the OFF state and optimized the ON state. Swapped or same-state samples
        // are rejected before any other check.
        if (baseline.Optimized || !optimized.Optimized)
        {
            throw new InvalidOperationException("OFF/ON 효과 검증 표본 구성이 잘못됐습니다.");
        }

        // Session IDs are compared ordinally, so a difference in case counts as a different
        // session.
        if (!string.Equals(baseline.SessionId, optimized.SessionId, StringComparison.Ordinal)
            || !IsSafeSessionId(baseline.SessionId))
        {
            throw new InvalidOperationException("OFF와 ON 표본이 같은 검증 세션에 속하지 않습니다.");
        }

        // Different boot markers mean Windows restarted between the samples, and the pair is
        // discarded.
        if (!string.Equals(baseline.BootMarker, optimized.BootMarker, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("빠른 비교 도중 Windows가 다시 시작되어 결과를 폐기했습니다.");
        }

        if (baseline.VbsDisabled != optimized.VbsDisabled)
        {
            throw new InvalidOperationException("OFF와 ON 사이에 VBS 설정이 달라졌습니다.");
        }

        if (!string.Equals(baseline.BuildVersion, optimized.BuildVersion, StringComparison.Ordinal)
            || !string.Equals(baseline.EnvironmentFingerprint, optimized.EnvironmentFingerprint, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("OFF와 ON 사이에 앱·게임 실행 파일·그래픽 설정·핵심 환경이 달라졌습니다.");
        }

        // Each sample's components must match its own fingerprint, and its runtime conditions must
        // pass validation, before the two samples are compared with each other.
        ValidateConditionComponents(baseline.ConditionComponents, baseline.ConditionFingerprint);
        ValidateConditionComponents(optimized.ConditionComponents, optimized.ConditionFingerprint);
        ValidateRuntimeConditions(baseline.RuntimeConditions);
        ValidateRuntimeConditions(optimized.RuntimeConditions);
        // Runtime hashes are compared ignoring case, unlike the ordinal checks above.
        var runtimeHashChanged = !string.Equals(
            baseline.RuntimeConditions.Hash,
            optimized.RuntimeConditions.Hash,
            StringComparison.OrdinalIgnoreCase);
        var changedStaticComponents = GetChangedConditionComponents(baseline, optimized);
        // Counts as a static change only when the fingerprints differ and at least one named
        // component differs as well. A fingerprint difference with no identifiable component is
        // not accepted as a static change.
        var staticHashChanged = !string.Equals(
                baseline.ConditionFingerprint,
                optimized.ConditionFingerprint,
                StringComparison.OrdinalIgnoreCase)
            && changedStaticComponents.Length > 0;

        // Runtime mode requires identical static conditions and a changed runtime hash. The other
        // mode accepts either kind of change but rejects a pair whose only difference is the
        // Unicorn component.
        if (BuildProfile.EnableRuntimeBooster)
        {
            // 같은 구간의 실제 런타임 값이 같으면 무의미한 비교를 거절합니다.
            if (staticHashChanged
                || changedStaticComponents.Length > 0
                || !string.Equals(
                    baseline.ConditionFingerprint,
                    optimized.ConditionFingerprint,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("런타임 비교 중 정적 네트워크·전원·NVIDIA·입력 조건이 달라 결과를 폐기했습니다.");
            }

            if (!runtimeHashChanged)
            {
                throw new InvalidOperationException("OFF와 ON의 실제 런타임 관측값이 같습니다.");
            }
        }
        else
        {
            if (!staticHashChanged
                && !runtimeHashChanged)
            {
                throw new InvalidOperationException("OFF와 ON의 실제 정적·런타임 설정 지문이 모두 같습니다.");
            }

            // Unicorn 실행 상태만 달라졌으면 결과를 폐기합니다.
            if (changedStaticComponents.All(static name => string.Equals(name, UnicornNetworkComponent, StringComparison.Ordinal))
                && !runtimeHashChanged)
            {
                // Reached when every changed static component is the Unicorn one and the runtime
                // hash is unchanged. An empty component list cannot reach here, because with no
                // runtime change that case already threw above.
                throw new InvalidOperationException("OFF와 ON의 핵심 최적화 조건은 같고 Unicorn 실행 상태만 달라 결과를 폐기했습니다.");
            }
        }

        // The same file name or the same content hash on both sides would mean one capture is
        // being compared with itself.
        if (string.Equals(baseline.RawCsvFile, optimized.RawCsvFile, StringComparison.OrdinalIgnoreCase)
            || string.Equals(baseline.RawCsvSha256, optimized.RawCsvSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("OFF와 ON에 같은 원시 프레임 표본이 재사용됐습니다.");
        }

        // Each sample's raw artifact is checked against the app settings directory.
        ValidateRawArtifactAtRoot(baseline, AppSettings.DirectoryPath);
        ValidateRawArtifactAtRoot(optimized, AppSettings.DirectoryPath);

        // Network metrics are validated for both samples, although the text report prints none of
        // them.
        ValidateNetworkMetrics(baseline.Network);
        ValidateNetworkMetrics(optimized.Network);

        // All deltas, repeat deltas, required thresholds and flags printed below come from this
        // single evaluation. The repeat-delta arrays are read at indexes 0 and 1, one per repeat.
        var evidence = EvaluateFrameEvidence(baseline.Frame, optimized.Frame);
        var averageDelta = evidence.AverageDelta;
        var onePercentDelta = evidence.OnePercentLowDelta;
        var pointOnePercentDelta = evidence.PointOnePercentLowDelta;
        // Equal capture times count as OFF first. The confirmation label is always the reverse of
        // the order actually measured.
        var offFirst = baseline.CapturedUtc <= optimized.CapturedUtc;
        var firstLabel = offFirst ? "OFF → ON" : "ON → OFF";
        var confirmationLabel = offFirst ? "ON → OFF" : "OFF → ON";
        var builder = new StringBuilder();
        // DateTime.Now is local time, unlike the UTC capture timestamps used for ordering.
        builder.AppendLine(BuildProfile.EnableRuntimeBooster
            ? $"=== 배그 게임 중 최적화 항목 FPS 비교 ({DateTime.Now:yyyy-MM-dd HH:mm}) ==="
            : $"=== 재부팅 없는 최적화 FPS 비교 ({DateTime.Now:yyyy-MM-dd HH:mm}) ===");
        builder.AppendLine(BuildProfile.EnableRuntimeBooster
            ? "[방식] 정적 최적화·DoSvc/BITS·선택 프로세스는 고정하고 0.5ms·렌더 QoS만 OFF/ON 각각 45초 × 2구간 측정"
            : "[방식] 같은 Windows 부팅에서 전체 최적화 OFF/ON을 각각 45초 × 2구간 측정");
        builder.AppendLine($"[측정 순서] {firstLabel}");
        builder.AppendLine();
        AppendFrame(builder, BuildProfile.EnableRuntimeBooster ? "실시간 항목 OFF 기준" : "OFF 기준", baseline.Frame);
        AppendFrame(builder, BuildProfile.EnableRuntimeBooster ? "실시간 항목 ON" : "ON 최적화", optimized.Frame);
        builder.AppendLine();
        builder.AppendLine($"[FPS 변화] 평균 {Signed(averageDelta)} | 1% Low {Signed(onePercentDelta)} | " +
            $"0.1% Low {Signed(pointOnePercentDelta)}");
        builder.AppendLine($"[같은 상태 반복 편차] 평균 OFF {baseline.Frame.PhaseSpreadPercent:0.0}% / " +
            $"ON {optimized.Frame.PhaseSpreadPercent:0.0}% | 1% Low OFF {baseline.Frame.OnePercentLowPhaseSpreadPercent:0.0}% / " +
            $"ON {optimized.Frame.OnePercentLowPhaseSpreadPercent:0.0}% | 0.1% Low OFF {baseline.Frame.PointOnePercentLowPhaseSpreadPercent:0.0}% / " +
            $"ON {optimized.Frame.PointOnePercentLowPhaseSpreadPercent:0.0}%");
        builder.AppendLine($"[반복별 변화] 1회 평균 {Signed(evidence.AverageRepeatDeltas[0])}, " +
            $"1% {Signed(evidence.OnePercentLowRepeatDeltas[0])}, " +
            $"0.1% {Signed(evidence.PointOnePercentLowRepeatDeltas[0])} | " +
            $"2회 평균 {Signed(evidence.AverageRepeatDeltas[1])}, " +
            $"1% {Signed(evidence.OnePercentLowRepeatDeltas[1])}, " +
            $"0.1% {Signed(evidence.PointOnePercentLowRepeatDeltas[1])}");
        builder.AppendLine($"[이번 표본의 최소 개선 기준] 평균 +{evidence.RequiredAverageDelta:0.0}% | " +
            $"1% Low +{evidence.RequiredOnePercentLowDelta:0.0}% | 0.1% Low 비열화");
        // Verdict checks run in priority order: unstable evidence, then inconsistent repeat
        // direction, then a preliminary signal, then a clear regression, and otherwise
        // unconfirmed. An unstable result is therefore never reported as a failure.
        if (!evidence.Stable)
        {
            builder.AppendLine("[FPS 판정] 보류: 평균·1% Low·0.1% Low의 반복 편차 또는 반복별 프레임 수가 신뢰 기준을 벗어났습니다.");
        }
        else if (!evidence.RepeatDirectionConsistent)
        {
            builder.AppendLine("[FPS 판정] 보류: 두 반복에서 개선 방향이 같지 않아 장면 차이로 판단합니다.");
        }
        else if (evidence.PreliminarySignal)
        {
            builder.AppendLine("[FPS 판정] 1차 개선 신호(보류): 평균 FPS와 Low가 반복 노이즈를 넘어 함께 상승했습니다.");
        }
        else if (averageDelta <= -2 || onePercentDelta <= -3 || pointOnePercentDelta <= -5)
        {
            builder.AppendLine(BuildProfile.EnableRuntimeBooster
                ? "[FPS 판정] 실패: 게임 중 실시간 항목이 이 PC에서 불리하게 측정됐습니다."
                : "[FPS 판정] 실패: 정적 최적화가 이 PC에서 불리하게 측정됐습니다.");
        }
        else
        {
            builder.AppendLine("[FPS 판정] 미확인: 측정 오차를 넘는 평균 FPS·1% Low 동시 상승이 없습니다.");
        }

        // The ETW note becomes conditional if either sample could not read the loss counter.
        var etwNote = baseline.EtwLossCounterUnavailable || optimized.EtwLossCounterUnavailable
            ? " ETW 유실 카운터는 이 Windows에서 조회 불가이므로 결과는 조건부입니다."
            : " ETW 유실 0개를 확인했습니다.";
        // These count condition components that were read, not optimizations that were changed.
        builder.AppendLine($"[실제 상태 확인 수] OFF {baseline.ActualSettingChecks}개 | ON {optimized.ActualSettingChecks}개");
        builder.AppendLine("* 이 숫자는 적용되거나 변경된 최적화 수가 아니라, OFF와 ON에서 같은 방식으로 읽은 조건 구성요소 수입니다.");
        AppendConditionDifferences(builder, baseline, optimized, changedStaticComponents);
        builder.AppendLine($"[데이터 신뢰도] 같은 부팅·같은 앱 버전·같은 그래픽 설정을 확인했습니다. PUBG에는 고정 내장 벤치마크가 없습니다.{etwNote}");
        builder.AppendLine();
        builder.AppendLine(BuildProfile.EnableRuntimeBooster
            ? "* 정적 네트워크·전원·NVIDIA·입력 설정은 양쪽 모두 ON이며 같은 실제 값 지문을 확인했습니다."
            : "* 위 구성요소 목록은 저장된 원시 경로나 레지스트리 덤프 없이 실제 값 지문이 달라진 항목만 표시합니다.");
        builder.AppendLine("* VBS/HVCI는 같은 부팅에서 선택 상태도 같아 이번 ON/OFF 차이로 계산하지 않습니다.");
        builder.AppendLine("* PUBG 서버 UDP 핑은 외부 서버·회선 변동 때문에 이 FPS 비교에서 측정하거나 보증하지 않습니다.");
        builder.AppendLine();
        // Without a preliminary signal the result is always "not confirmed". With one, only
        // runtime mode confirms, and the other mode asks for a repeat in reverse order.
        if (!evidence.PreliminarySignal)
        {
            builder.AppendLine("[최종 판정] 개선 확인 안 됨: 이번 ON/OFF 비교에서 FPS 기준을 충족하지 못했습니다.");
        }
        else if (BuildProfile.EnableRuntimeBooster)
        {
            builder.AppendLine("[최종 판정] 개선 확인: ON에서 평균 FPS와 Low가 반복 노이즈를 넘어 함께 상승했습니다.");
        }
        else
        {
            builder.AppendLine("[최종 판정] 보류: 반대 순서에서도 재현되기 전에는 통과로 확정하지 않습니다.");
        }
        builder.AppendLine();
        // Raw CSV file names are listed so the underlying frame times can be inspected.
        builder.AppendLine($"[원시 프레임타임] OFF {baseline.RawCsvFile} | ON {optimized.RawCsvFile}");
        builder.AppendLine(BuildProfile.EnableRuntimeBooster
            ? "[안내] 버튼 한 번으로 ON 2회와 OFF 2회 측정을 완료했습니다. 장면 부하가 달랐다면 같은 위치에서 다시 측정하세요."
            : $"[권장] 순서 효과를 줄이려면 같은 훈련장 장면에서 반대 순서({confirmationLabel})로 한 번 더 반복하고, 변화 방향이 재현될 때만 이 PC의 결론으로 확정하세요.");
        return builder.ToString();
    }

    /// <summary>
    /// OFF/ON 비교 결과를 HTML 리포트로 만듭니다.
    /// </summary>
    public static string BuildHtmlReport(EffectStateSample baseline, EffectStateSample optimized)
    {
        // Called only for its validation: any mismatch throws here, so no HTML is built for an
        // invalid pair. The text it returns is discarded.
        BuildReport(baseline, optimized);
        // Evaluated again, separately from the call above, to get the deltas for the HTML.
        var evidence = EvaluateFrameEvidence(baseline.Frame, optimized.Frame);
        var averageDelta = evidence.AverageDelta;
        var onePercentDelta = evidence.OnePercentLowDelta;

        string verdict;
        string verdictClass;
        // Both deltas below 1 percent in magnitude count as neutral even if their signs differ,
        // e.g. +0.8 and -0.6.
        if (Math.Abs(averageDelta) < 1.0 && Math.Abs(onePercentDelta) < 1.0)
        {
            verdict = "ON과 OFF의 성능은 사실상 비슷하게 측정됐습니다.";
            verdictClass = "neutral";
        }
        else if (averageDelta > 0 && onePercentDelta > 0)
        {
            verdict = $"ON이 더 좋았습니다 — 평균 FPS {FormatNumber(averageDelta)}%, 1% Low {FormatNumber(onePercentDelta)}% 상승.";
            verdictClass = "positive";
        }
        else if (averageDelta < 0 && onePercentDelta < 0)
        {
            verdict = $"OFF가 더 좋았습니다 — ON에서 평균 FPS {FormatNumber(Math.Abs(averageDelta))}%, 1% Low {FormatNumber(Math.Abs(onePercentDelta))}% 하락.";
            verdictClass = "negative";
        }
        else
        {
            // Mixed case: with a zero average delta the sign of the 1% Low delta picks the phrasing.
            verdict = averageDelta > 0 || onePercentDelta < 0
                ? $"결과가 엇갈렸습니다 — ON 평균 FPS {FormatNumber(averageDelta)}% 상승, 1% Low {FormatNumber(Math.Abs(onePercentDelta))}% 하락."
                : $"결과가 엇갈렸습니다 — ON 평균 FPS {FormatNumber(Math.Abs(averageDelta))}% 하락, 1% Low {FormatNumber(onePercentDelta)}% 상승.";
            verdictClass = "mixed";
        }

        // The confidence text is favorable only when both stability and repeat direction hold.
        // PreliminarySignal plays no part in the HTML verdict.
        var confidence = evidence.Stable && evidence.RepeatDirectionConsistent
            ? "두 번의 반복 방향과 편차가 안정적이었습니다."
            : "두 반복의 차이가 있어 같은 장면에서 한 번 더 확인하는 것이 좋습니다.";
        var firstLabel = baseline.CapturedUtc <= optimized.CapturedUtc ? "OFF → ON" : "ON → OFF";
        var pointDelta = evidence.PointOnePercentLowDelta;

        // Percent change from OFF to ON, with a non-positive OFF value mapped to 0 so there is no
        // division by zero; e.g. OFF 10 ms and ON 9 ms give -10%. The frame-time rows pass true to
        // Pct, in line with the page note that lower frame times are better.
        double Delta(double offValue, double onValue) => offValue <= 0 ? 0 : (onValue / offValue - 1.0) * 100.0;

        // A raw interpolated string with double-brace holes, so single braces stay literal CSS and
        // only the {{...}} holes are filled in.
        return $$"""
            <!doctype html>
            <html lang="ko"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><title>배그 최적화 FPS 비교</title>
            <style>
            *{box-sizing:border-box} body{margin:0;background:#0f172a;color:#e5e7eb;font-family:'Malgun Gothic',sans-serif} .wrap{max-width:920px;margin:40px auto;padding:0 20px 50px}
            h1{font-size:28px;margin:0 0 8px} .sub{color:#94a3b8;margin-bottom:24px} .verdict{padding:24px;border-radius:16px;margin-bottom:20px;border:1px solid #334155}
            .verdict.positive{background:#052e2b;border-color:#10b981} .verdict.negative{background:#3b1219;border-color:#fb7185} .verdict.mixed{background:#3a2b0b;border-color:#f59e0b} .verdict.neutral{background:#1e293b}
            .verdict strong{display:block;font-size:23px;margin-bottom:8px} .verdict span{color:#cbd5e1} .card{background:#172033;border:1px solid #334155;border-radius:16px;padding:20px;margin-top:16px}
            table{width:100%;border-collapse:collapse;margin-top:8px} th,td{padding:14px 12px;text-align:right;border-bottom:1px solid #334155} th:first-child,td:first-child{text-align:left} th{color:#94a3b8;font-weight:600} tr:last-child td{border-bottom:0}
            .good{color:#34d399;font-weight:700} .bad{color:#fb7185;font-weight:700} .same{color:#cbd5e1} .note{color:#94a3b8;line-height:1.7;font-size:14px} .on{color:#34d399;font-weight:700} .off{color:#cbd5e1;font-weight:700}
            </style></head><body><main class="wrap"><h1>배그 최적화 FPS 비교</h1><div class="sub">{{DateTime.Now:yyyy-MM-dd HH:mm}} · 측정 순서 {{firstLabel}} · 각 상태 45초 × 2회</div>
            <section class="verdict {{verdictClass}}"><strong>{{verdict}}</strong><span>{{confidence}}</span></section>
            <section class="card"><h2>ON / OFF 핵심 비교</h2><table><thead><tr><th>항목</th><th class="off">OFF</th><th class="on">ON</th><th>ON 변화</th></tr></thead><tbody>
            <tr><td>평균 FPS</td><td>{{FormatNumber(baseline.Frame.AverageFps)}}</td><td>{{FormatNumber(optimized.Frame.AverageFps)}}</td><td>{{Pct(averageDelta, false)}}</td></tr>
            <tr><td>1% Low</td><td>{{FormatNumber(baseline.Frame.OnePercentLowFps)}}</td><td>{{FormatNumber(optimized.Frame.OnePercentLowFps)}}</td><td>{{Pct(onePercentDelta, false)}}</td></tr>
            <tr><td>0.1% Low</td><td>{{FormatNumber(baseline.Frame.PointOnePercentLowFps)}}</td><td>{{FormatNumber(optimized.Frame.PointOnePercentLowFps)}}</td><td>{{Pct(pointDelta, false)}}</td></tr>
            <tr><td>프레임타임 편차</td><td>{{FormatNumber(baseline.Frame.FrametimeStdDevMs)}} ms</td><td>{{FormatNumber(optimized.Frame.FrametimeStdDevMs)}} ms</td><td>{{Pct(Delta(baseline.Frame.FrametimeStdDevMs, optimized.Frame.FrametimeStdDevMs), true)}}</td></tr>
            <tr><td>P99 프레임타임</td><td>{{FormatNumber(baseline.Frame.P99FrametimeMs)}} ms</td><td>{{FormatNumber(optimized.Frame.P99FrametimeMs)}} ms</td><td>{{Pct(Delta(baseline.Frame.P99FrametimeMs, optimized.Frame.P99FrametimeMs), true)}}</td></tr>
            </tbody></table></section>
            <section class="card"><h2>반복 안정성</h2><table><thead><tr><th>항목</th><th>OFF 반복 편차</th><th>ON 반복 편차</th></tr></thead><tbody>
            <tr><td>평균 FPS</td><td>{{FormatNumber(baseline.Frame.PhaseSpreadPercent)}}%</td><td>{{FormatNumber(optimized.Frame.PhaseSpreadPercent)}}%</td></tr>
            <tr><td>1% Low</td><td>{{FormatNumber(baseline.Frame.OnePercentLowPhaseSpreadPercent)}}%</td><td>{{FormatNumber(optimized.Frame.OnePercentLowPhaseSpreadPercent)}}%</td></tr>
            <tr><td>0.1% Low</td><td>{{FormatNumber(baseline.Frame.PointOnePercentLowPhaseSpreadPercent)}}%</td><td>{{FormatNumber(optimized.Frame.PointOnePercentLowPhaseSpreadPercent)}}%</td></tr>
            </tbody></table></section>
            <section class="card note">정적 네트워크·전원·NVIDIA·입력 설정과 VBS 상태는 양쪽에서 동일하게 유지했습니다. 비교 대상은 게임 중 0.5ms 타이머와 렌더 QoS입니다.<br>FPS가 높을수록 좋고, 프레임타임 편차와 P99 프레임타임은 낮을수록 좋습니다.</section>
            </main></body></html>
            """;
    }
}
