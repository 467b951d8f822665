using System.Diagnostics;

namespace PubgLatencyOptimizer.Tests;

public sealed class DpcDiagnosticTests
{
    private static Task<string> Scan(int seconds, List<string> progress, params string[] events)
    {
        var file = Path.Combine(TestEnvironment.Root, "dpc-events-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllLines(file, events);
        Environment.SetEnvironmentVariable("PUBG_STANDIN_ETW_EVENTS", file);
        return DpcDiagnostic.RunAsync(TimeSpan.FromSeconds(seconds), text => { lock (progress) progress.Add(text); });
    }

    [Fact]
    public async Task ScanNamesTheSlowDriverOverFrameworkShells()
    {
        var progress = new List<string>();
        var watch = Stopwatch.StartNew();
        // nvlddmkm.sys gets 3.2 + 1.1 + 0.6 = 4.9 ms, shown as 5 ms over 3 calls. All three are at
        // least 0.5 ms, and two (3.2, 1.1) are at least 1.0 ms. Wdf01000.sys ranks first on its
        // 4.5 ms peak yet is not the candidate. The event at 30 s lies past the 2 s scan and is
        // never raised.
        var report = await Scan(2, progress,
            @"dcstart,FFFFF80000000000,0x1000000,\SystemRoot\system32\ntoskrnl.exe",
            @"dcstart,FFFFF80010000000,0x80000,\SystemRoot\system32\drivers\Wdf01000.sys",
            @"0.1,image,FFFFF80020000000,0x2000000,\SystemRoot\System32\DriverStore\FileRepository\nv.inf_amd64\nvlddmkm.sys",
            "0.2,timerdpc,FFFFF80000001000,0.1",
            "0.3,dpc,FFFFF80010001000,4.5",
            "0.4,dpc,FFFFF80020001000,3.2",
            "0.5,threadeddpc,FFFFF80020002000,1.1",
            "0.6,isr,FFFFF80020003000,0.6",
            "30,dpc,FFFFF80020001000,9.9");
        watch.Stop();

        // One message per remaining whole second, counting down from 2.
        Assert.Equal(["지연 드라이버 검사 중... 남은 시간 2초 (평소처럼 게임을 플레이하세요)", "지연 드라이버 검사 중... 남은 시간 1초 (평소처럼 게임을 플레이하세요)"], progress);
        // Under 5 s shows the scan ends on Stop rather than waiting for the 30 s event.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), watch.Elapsed.ToString());
        Assert.Contains(" 1. Wdf01000.sys", report);
        Assert.Contains(" 2. nvlddmkm.sys (NVIDIA 그래픽 드라이버)\n     최대 3.200ms | 누적 5ms | 호출 3회 | 0.5ms 이상 3회 · 1.0ms 이상 2회 ◀ 재측정 권장", report.Replace("\r\n", "\n"));
        Assert.Contains("[해석] 재측정 권장 후보: nvlddmkm.sys (NVIDIA 그래픽 드라이버)", report);
        Assert.DoesNotContain("9.900ms", report);
    }

    [Fact]
    public async Task RoutinesBelongToTheImageWhoseRangeHoldsThem()
    {
        // a.sys covers 0x1000–0x1FFF and b.sys covers 0x2000–0x2FFF (4096 bytes), so 0x1FFF is
        // a.sys and 0x2000 is b.sys. 0x3000 lies past both and is unknown. b.sys is known only
        // from the stop rundown, raised after every timed event, yet still gets 0.8 + 0.9 = 1.7
        // ms, shown as 2 ms.
        var report = (await Scan(1, [],
            "0,image,1000,0x1000,a.sys",
            "dcstop,2000,4096,b.sys",
            "0,dpc,1FFF,0.7",
            "0,dpc,2000,0.8",
            "0,isr,2FFF,0.9",
            "0,dpc,3000,0.6")).Replace("\r\n", "\n");

        Assert.Contains("a.sys\n     최대 0.700ms | 누적 1ms | 호출 1회", report);
        Assert.Contains("b.sys\n     최대 0.900ms | 누적 2ms | 호출 2회", report);
        Assert.Contains("(알 수 없음)\n     최대 0.600ms | 누적 1ms | 호출 1회", report);
    }

    [Fact]
    public async Task FrameworkShellsAndUnknownAddressesAreNeverTheCandidate()
    {
        // ntoskrnl.exe, hal.dll and the address outside every image hold the largest values, yet
        // none of them becomes a candidate.
        var report = await Scan(1, [],
            "dcstart,1000,0x1000,ntoskrnl.exe",
            "dcstart,2000,0x1000,hal.dll",
            "0,dpc,1100,5.0",
            "0,isr,2100,4.0",
            "0,dpc,9000,6.0");

        Assert.Contains("(알 수 없음)", report);
        Assert.DoesNotContain("재측정 권장 후보", report);
        Assert.Contains("[해석] 낮은 수준의 단발 관찰값은 있었지만 재측정이 필요한 수준은 아닙니다.", report);
    }

    [Fact]
    public void CandidatesRecurringInSavedReportsFormTheTrend()
    {
        var directory = Path.Combine(TestEnvironment.Root, "dpc-history-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // Thousands of hits are written with a group separator; a peak under 2.5 ms then counts only by them.
        const string previous = "=== 지연 드라이버 검사 결과 (2026-07-19 10:00, 60초 측정) ===\n\n[드라이버별 관찰값 - 최대 지연 순]\n" +
                                " 1. ndis.sys (네트워크 스택)\n     최대 0.900ms | 누적 900ms | 호출 9,000회 | 0.5ms 이상 1,234회 · 1.0ms 이상 0회\n" +
                                " 2. tcpip.sys (TCP/IP 스택)\n     최대 1.900ms | 누적 9ms | 호출 10회 | 0.5ms 이상 3회 · 1.0ms 이상 3회";
        // The same text is saved as the earlier report and passed as the current one, so the trend
        // sees 2 runs. ndis.sys counts through its 1,234 hits. tcpip.sys, with a 1.9 ms peak and 3
        // hits, does not.
        File.WriteAllText(Path.Combine(directory, "driver_latency_20260719_1000.html"), DiagnosticHtmlReport.BuildDriverLatency(new DateTime(2026, 7, 19, 10, 0, 0), previous));

        var trend = System.Net.WebUtility.HtmlDecode(DriverLatencyHistory.BuildHtml(directory, previous));

        Assert.Contains("최근 2회 중 반복 관찰: ndis.sys (네트워크 스택) (2회).", trend);
        Assert.DoesNotContain("tcpip.sys", trend);
    }
}
