/*
 * Collects how long kernel deferred procedure calls and interrupt routines run during a game
 * session, then turns the figures into a Korean text report. A kernel ETW session records the
 * duration of four kinds of event (DPC, timer DPC, threaded DPC and ISR), keyed by routine
 * address. Image load and rundown events give each driver's address range. The ETW callback thread
 * fills shared collections under one lock while RunAsync counts down the requested seconds. After
 * the session is stopped, any failure or cancellation is rethrown, and BuildReport maps routine
 * addresses to modules, sums them and ranks the ten highest peaks, using NeedsRecheck as the
 * single threshold rule.
 */
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using System.IO;
using System.Threading;

namespace PubgLatencyOptimizer;

/// <summary>
/// ETW를 이용해 "게임을 순간적으로 방해할 수 있는 드라이버"를 관찰한다.
/// DPC/ISR 처리 시간을 모듈별로 집계하고, 별도로 분류한 Windows 프레임워크의 공용 실행기를
/// 제외한 후보가 반복 관찰될 때만 재측정을 권유한다.
/// </summary>
internal static class DpcDiagnostic
{
    /// <summary>
    /// Wdf01000.sys는 여러 입력 장치가 함께 실행하는 Microsoft 프레임워크 코드이고, 커널(ntoskrnl.exe)의
    /// 일반적인 타이머 처리도 정상이므로 범인 후보에서 제외한다.
    /// </summary>
    static readonly HashSet<string> FrameworkShells = new(StringComparer.OrdinalIgnoreCase)
    {
        "ntoskrnl.exe", "Wdf01000.sys", "hal.dll", "(알 수 없음)"
    };

    /// <summary>
    /// 모듈(드라이버) → 정체 설명.
    /// </summary>
    static readonly Dictionary<string, string> DriverHints = new(StringComparer.OrdinalIgnoreCase)
    {
        ["nvlddmkm.sys"] = "NVIDIA 그래픽 드라이버", ["amdkmdag.sys"] = "AMD 그래픽 드라이버", ["igdkmd64.sys"] = "인텔 내장 그래픽 드라이버",
        ["dxgkrnl.sys"] = "DirectX 커널 (그래픽 하위 시스템)", ["dxgmms2.sys"] = "DirectX 메모리 관리",
        ["ntoskrnl.exe"] = "Windows 커널 (타이머 포함, 대부분 정상)", ["Wdf01000.sys"] = "Windows 드라이버 프레임워크 (공용 실행기 - 아래 분해 참조)",
        ["ndis.sys"] = "네트워크 스택", ["tcpip.sys"] = "TCP/IP 스택", ["rt640x64.sys"] = "Realtek 유선 랜 드라이버",
        ["rtwlanu.sys"] = "Realtek 무선 랜 드라이버", ["Netwtw10.sys"] = "인텔 무선 랜 드라이버", ["Netwtw12.sys"] = "인텔 무선 랜 드라이버",
        ["storport.sys"] = "스토리지(디스크) 포트 드라이버", ["stornvme.sys"] = "NVMe SSD 드라이버",
        ["HDAudBus.sys"] = "HD 오디오 버스", ["portcls.sys"] = "오디오 포트 클래스",
        ["USBXHCI.SYS"] = "USB 3.x 컨트롤러", ["ACPI.sys"] = "ACPI (전원/펌웨어)",
        ["kbdclass.sys"] = "키보드 클래스 드라이버", ["mouclass.sys"] = "마우스 클래스 드라이버",
        ["bthport.sys"] = "블루투스", ["ElgatoUsbAudio.sys"] = "Elgato USB 오디오 장비", ["vgk.sys"] = "Riot Vanguard 보안 드라이버"
    };

    /// <summary>
    /// 검사 시간 중에는 ETW 세션을 계속 처리하면서, "남은 시간"을 진행 상황으로 알린다.
    /// </summary>
    public static async Task<string> RunAsync(TimeSpan duration, Action<string> progress, CancellationToken cancellationToken = default)
    {
        // Holds per-routine totals: summed and peak milliseconds, call count, and counts at or
        // above 0.5 ms and 1.0 ms. It is written only by Accumulate, under sync.
        var samples = new Dictionary<ulong, (double totalMs, double maxMs, long count, long aboveHalf, long aboveOne)>();
        // Holds half-open ranges [base, base+size) with the image file name. Duplicates are kept,
        // and Resolve uses the first range that matches.
        var modules = new List<(ulong baseAddress, ulong end, string name)>();
        // ETW 콜백 스레드에서 누적하고 검사 시간이 끝난 뒤에만 읽기/해석한다.
        var sync = new object();
        // These are declared outside the try so the cleanup after the catch can stop the session
        // and wait for the consumer, even when setup or the countdown threw.
        TraceEventSession? session = null;
        Task? eventTask = null;
        Exception? eventFailure = null;

        // Runs on the ETW processing thread for every DPC/ISR event. On the first sample for a
        // routine, TryGetValue yields an all-zero tuple, so a 0.7 ms sample stores (0.7, 0.7, 1,
        // 1, 0).
        void Accumulate(ulong routine, double ms)
        {
            lock (sync)
            {
                samples.TryGetValue(routine, out var current);
                samples[routine] = (
                    current.totalMs + ms,
                    Math.Max(current.maxMs, ms),
                    current.count + 1,
                    current.aboveHalf + (ms >= 0.5 ? 1 : 0),
                    current.aboveOne + (ms >= 1.0 ? 1 : 0)
                );
            }
        }

        try
        {
            // DPC/ISR 지연 원본은 커널의 DPCTraceData/ISRTraceData 에서 받는다.
            session = new TraceEventSession("PubgLatencyOptimizerDpc", TraceEventSessionOptions.Create)
            {
                BufferSizeMB = 64
            };
            // ImageLoad supplies the load and rundown events that map addresses to drivers.
            // Without it, every routine would resolve to the unknown label.
            session.EnableKernelProvider(KernelTraceEventParser.Keywords.ImageLoad | KernelTraceEventParser.Keywords.DeferedProcedureCalls | KernelTraceEventParser.Keywords.Interrupt);
            // All four event kinds feed the same per-routine totals, so a module's figures combine
            // DPC and ISR time.
            session.Source.Kernel.PerfInfoDPC += data => Accumulate(data.Routine, data.ElapsedTimeMSec);
            session.Source.Kernel.PerfInfoTimerDPC += data => Accumulate(data.Routine, data.ElapsedTimeMSec);
            session.Source.Kernel.PerfInfoThreadedDPC += data => Accumulate(data.Routine, data.ElapsedTimeMSec);
            session.Source.Kernel.PerfInfoISR += data => Accumulate(data.Routine, data.ElapsedTimeMSec);
            session.Source.Kernel.ImageLoad += data =>
            {
                // Only the file name is kept, so the same driver seen by different paths shares
                // one entry. Events with no file name are dropped.
                var image = Path.GetFileName(data.FileName.Replace('\\', '/'));
                if (image.Length == 0) return;
                var baseAddress = data.ImageBase;
                lock (sync) modules.Add((baseAddress, baseAddress + (ulong)data.ImageSize, image));
            };
            // Rundown events report drivers already loaded when the session began, which ImageLoad
            // alone would miss. Their entries are appended the same way.
            session.Source.Kernel.ImageDCStart += data =>
            {
                var image = Path.GetFileName(data.FileName.Replace('\\', '/'));
                if (image.Length == 0) return;
                var baseAddress = data.ImageBase;
                lock (sync) modules.Add((baseAddress, baseAddress + (ulong)data.ImageSize, image));
            };
            // 측정 도중에는 이미 로드된 모듈의 DCStart를 이벤트로 제공하지 않으므로 종료 시 세션 모듈도 조회한다.
            session.Source.Kernel.ImageDCStop += data =>
            {
                var image = Path.GetFileName(data.FileName.Replace('\\', '/'));
                if (image.Length == 0) return;
                var baseAddress = data.ImageBase;
                lock (sync) modules.Add((baseAddress, baseAddress + (ulong)data.ImageSize, image));
            };
            // Process blocks until the session stops, so it runs on a pool thread while this
            // method drives the countdown.
            eventTask = Task.Run(() =>
            {
                try { session.Source.Process(); }
                catch { /* 강제 중지 시 반환되는 소비자 종료 예외는 정상 종료로 처리한다. */ }
            });

            // Fractional seconds are truncated: 60.9 s gives 60 one-second steps, and a duration
            // under one second stops collection at once.
            var totalSeconds = (int)duration.TotalSeconds;
            for (var elapsed = 0; elapsed < totalSeconds; elapsed++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var remaining = totalSeconds - elapsed;
                // With 75 seconds left this gives "1분 15초"; below 60 seconds only the seconds are
                // shown.
                var remainingLabel = remaining >= 60
                    ? $"{remaining / 60}분 {remaining % 60:00}초"
                    : $"{remaining}초";
                progress($"지연 드라이버 검사 중... 남은 시간 {remainingLabel} (평소처럼 게임을 플레이하세요)");
                // Cancellation here, or at ThrowIfCancellationRequested, throws into the catch
                // below, so cleanup still runs before the exception resurfaces.
                await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // The exception is held rather than thrown so the session is torn down first. It is
            // rethrown after cleanup with its original stack trace.
            eventFailure = ex;
        }

        // 정상/취소 모두 가장 먼저 수집을 멈춰 프로바이더가 살아 있는 상태로 남지 않게 한다.
        try { session?.Stop(noThrow: false); } catch { }
        try { session?.Dispose(); } catch { }
        // This waits for the consumer to return after Stop, bounded at 5 seconds normally and 0.5
        // seconds when cancelled, so a stalled consumer delays the result only that long.
        if (eventTask != null)
            await Task.WhenAny(eventTask, Task.Delay(cancellationToken.IsCancellationRequested ? 500 : 5000)).ConfigureAwait(false);

        if (eventFailure is Exception capturedFailure) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(capturedFailure).Throw();
        // Covers a cancellation requested after the last countdown step, when nothing was
        // captured.
        cancellationToken.ThrowIfCancellationRequested();

        Dictionary<ulong, (double totalMs, double maxMs, long count, long aboveHalf, long aboveOne)> sampleSnapshot;
        List<(ulong baseAddress, ulong end, string name)> moduleSnapshot;
        // The copies are taken under the lock because the consumer thread may still be delivering
        // events if it did not return within the wait above.
        lock (sync)
        {
            sampleSnapshot = new Dictionary<ulong, (double, double, long, long, long)>(samples);
            moduleSnapshot = modules.ToList();
        }

        // The report is built off the caller's thread from the copies. A cancellation before the
        // task starts cancels it.
        return await Task.Run(() => BuildReport(sampleSnapshot, moduleSnapshot, duration), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Works only on the snapshots and touches no shared state, so it needs no lock.
    /// </summary>
    static string BuildReport(
        Dictionary<ulong, (double totalMs, double maxMs, long count, long aboveHalf, long aboveOne)> samples,
        List<(ulong baseAddress, ulong end, string name)> modules,
        TimeSpan duration)
    {
        // 실행 주소를 로드된 모듈의 주소 범위로 소유권 귀속한다.
        string Resolve(ulong address)
        {
            // A linear scan for each routine. Overlapping or repeated ranges resolve to whichever
            // was added first.
            foreach (var (baseAddress, end, name) in modules)
            {
                if (address >= baseAddress && address < end) return name;
            }
            // This label is listed in FrameworkShells, so unresolved addresses can appear in the
            // ranking but are never chosen as the candidate.
            return "(알 수 없음)";
        }
        var perModule = new Dictionary<string, (double totalMs, double maxMs, long count, long aboveHalf, long aboveOne)>(StringComparer.OrdinalIgnoreCase);
        // Folds routine stats into their module. Two routines with peaks of 0.8 and 1.3 ms and 10
        // and 5 calls become one module with a 1.3 ms peak and 15 calls.
        foreach (var (routine, value) in samples)
        {
            var image = Resolve(routine);
            perModule.TryGetValue(image, out var current);
            perModule[image] = (
                current.totalMs + value.totalMs,
                Math.Max(current.maxMs, value.maxMs),
                current.count + value.count,
                current.aboveHalf + value.aboveHalf,
                current.aboveOne + value.aboveOne
            );
        }

        // ntoskrnl.exe는 목록에서 제외하지 않고 포함한다.
        var ordered = perModule.OrderByDescending(kv => kv.Value.maxMs).Take(10).ToArray();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"=== 지연 드라이버 검사 결과 ({DateTime.Now:yyyy-MM-dd HH:mm}, {duration.TotalSeconds:0}초 측정) ===");
        sb.AppendLine();
        sb.AppendLine("게임을 순간적으로 방해할 수 있는 드라이버를 찾는 검사입니다. DPC/ISR 처리 시간을 관찰해 반복 확인할 후보를 좁힙니다.");
        sb.AppendLine("한 번의 최대값만으로 게임 끊김의 원인을 확정하지 않으며, 같은 상황에서 반복되는지 확인해야 합니다.");
        sb.AppendLine();
        // The ranking is empty only when no DPC/ISR event was recorded, since every sample
        // resolves to some name.
        if (ordered.Length == 0)
        {
            sb.AppendLine("수집된 데이터가 없습니다. 관리자 권한과 ETW 상태를 확인하세요.");
            return sb.ToString();
        }
        sb.AppendLine("[드라이버별 관찰값 - 최대 지연 순]");
        var index = 1;
        foreach (var (name, value) in ordered)
        {
            var hint = DriverHints.TryGetValue(name, out var h) ? $" ({h})" : "";
            var needsRecheck = NeedsRecheck(value.maxMs, value.aboveHalf, value.aboveOne);
            // A module that fails the threshold but had any call at or above 0.5 ms gets the
            // weaker marker instead.
            var note = needsRecheck ? " ◀ 재측정 권장" : value.aboveHalf > 0 ? " ◀ 낮은 수준의 단발 관찰" : "";
            sb.AppendLine($"{index,2}. {name}{hint}");
            sb.AppendLine($"     최대 {value.maxMs:0.000}ms | 누적 {value.totalMs:0}ms | 호출 {value.count:N0}회 | " +
                          $"0.5ms 이상 {value.aboveHalf:N0}회 · 1.0ms 이상 {value.aboveOne:N0}회{note}");
            index++;
        }
        sb.AppendLine();

        // ntoskrnl.exe는 개별 타이머가 만든 정상적인 처리시간 기록 때문에 수치가 높을 수 있으므로 자동 진단 대상에서는 제외한다.
        var top = ordered
            .Where(kv => !FrameworkShells.Contains(kv.Key))
            .FirstOrDefault(kv => NeedsRecheck(kv.Value.maxMs, kv.Value.aboveHalf, kv.Value.aboveOne));
        // FirstOrDefault on the filtered top ten gives a default pair with a null Key when nothing
        // qualifies, which this check catches. A module outside the ten highest peaks is never
        // named as the candidate.
        if (!string.IsNullOrWhiteSpace(top.Key))
        {
            var hint = DriverHints.TryGetValue(top.Key, out var h) ? $" ({h})" : "";
            sb.AppendLine($"[해석] 재측정 권장 후보: {top.Key}{hint}");
            sb.AppendLine($"같은 측정에서 0.5ms 이상 {top.Value.aboveHalf:N0}회, " +
                          $"1.0ms 이상 {top.Value.aboveOne:N0}회 관찰됐습니다.");
            sb.AppendLine("같은 게임 상황에서 한 번 더 측정해 같은 후보가 반복될 때만 드라이버 업데이트·롤백 또는 장치 분리 A/B를 검토하세요.");
        }
        else if (ordered.Any(kv => kv.Value.aboveHalf > 0))
        {
            sb.AppendLine("[해석] 낮은 수준의 단발 관찰값은 있었지만 재측정이 필요한 수준은 아닙니다.");
            sb.AppendLine("게임 끊김과 같은 시각에 다시 재현되는지 확인하기 전에는 드라이버나 장치 설정을 바꾸지 마세요.");
        }
        else
        {
            sb.AppendLine("[해석] 이번 측정에서는 재측정이 필요한 드라이버 후보가 관찰되지 않았습니다.");
        }
        sb.AppendLine();
        sb.AppendLine("* Wdf01000.sys·ntoskrnl.exe는 여러 장치가 함께 쓰는 공용 실행 경로라 단독으로 실제 장치 범인을 뜻하지 않습니다.");
        sb.AppendLine("* ntoskrnl.exe(Windows 커널)의 높은 호출 수는 타이머 처리로 정상입니다.");
        sb.AppendLine("* 이 검사는 프레임타임을 직접 측정하지 않으므로, 한 번의 높은 값만으로 끊김 원인을 확정하지 않습니다.");
        sb.AppendLine("* 측정 자체도 소량의 ETW 부하가 있으므로 60초 관찰을 기본으로 사용합니다.");
        sb.AppendLine("* 게임을 플레이하는 도중에 측정해야 실제 상황의 지연이 잡힙니다.");
        return sb.ToString();
    }

    /// <summary>
    /// Any one condition is enough: a 2.5 ms peak, four calls of at least 1.0 ms, or twelve calls
    /// of at least 0.5 ms. For example, a 1.2 ms peak with aboveOne 4 qualifies, while a 2.4 ms
    /// peak with aboveOne 3 and aboveHalf 11 does not.
    /// </summary>
    static bool NeedsRecheck(double maxMs, long aboveHalfMs, long aboveOneMs)
        => maxMs >= 2.5 || aboveOneMs >= 4 || aboveHalfMs >= 12;
}
