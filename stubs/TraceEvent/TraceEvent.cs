// Stand-in for the ETW kernel trace of Windows (Microsoft.Diagnostics.Tracing.TraceEvent), built
// instead of the package where Windows isn't there. It has only the members DpcDiagnostic uses.
//
// A kernel session replays the events of a text file named by the environment variable
// PUBG_STANDIN_ETW_EVENTS, read when EnableKernelProvider starts the trace (a missing file or an
// unset variable throws there, as the real trace fails without its host). One event per line,
// comma-separated; blank lines and lines starting with # are skipped; numbers use '.' decimals;
// addresses are hex (0x optional); sizes decimal or 0x hex; the file name is the rest of the line.
//
//   dcstart,<baseHex>,<size>,<fileName>       image rundown at session start (given first by Process)
//   dcstop,<baseHex>,<size>,<fileName>        image rundown at session end (given after Stop)
//   <sec>,image,<baseHex>,<size>,<fileName>   image load
//   <sec>,dpc,<routineHex>,<elapsedMs>        also timerdpc, threadeddpc, isr
//
// <sec> is the time since the trace started: Process() raises each timed event when the session
// has run that long, so events after Stop() are never seen. Process() blocks until Stop() (or
// Dispose) and returns right after the dcstop rundown. Events of a kind whose keyword was not
// enabled are dropped (ImageLoad, DeferedProcedureCalls, Interrupt).
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;

namespace Microsoft.Diagnostics.Tracing.Session
{
    [Flags]
    public enum TraceEventSessionOptions
    {
        Create = 1,
        Attach = 2,
        NoRestartOnCreate = 4
    }

    public sealed class TraceEventSession : IDisposable
    {
        private const string EventFileVariable = "PUBG_STANDIN_ETW_EVENTS";

        public TraceEventSession(string sessionName, TraceEventSessionOptions options = TraceEventSessionOptions.Create)
        {
            Source = new ETWTraceEventSource();
        }

        public int BufferSizeMB { get; set; }
        public ETWTraceEventSource Source { get; }

        public bool EnableKernelProvider(KernelTraceEventParser.Keywords flags, KernelTraceEventParser.Keywords stackCapture = KernelTraceEventParser.Keywords.None)
        {
            var path = Environment.GetEnvironmentVariable(EventFileVariable);
            if (string.IsNullOrWhiteSpace(path))
                throw new FileNotFoundException($"No kernel event file: {EventFileVariable} is not set.");
            Source.Start(File.ReadAllLines(path), flags);
            return true;
        }

        public bool Stop(bool noThrow = false)
        {
            Source.Stop();
            return true;
        }

        public void Dispose() => Source.Stop();
    }
}

namespace Microsoft.Diagnostics.Tracing
{
    public sealed class ETWTraceEventSource
    {
        private readonly object _gate = new();
        private readonly Stopwatch _clock = new();
        private readonly List<Action<KernelTraceEventParser>> _startRundown = new();
        private readonly List<Action<KernelTraceEventParser>> _stopRundown = new();
        private List<(double seconds, Action<KernelTraceEventParser> raise)> _timed = new();
        private bool _stopped;

        public KernelTraceEventParser Kernel { get; } = new();

        public bool Process()
        {
            foreach (var raise in _startRundown) raise(Kernel);
            foreach (var (seconds, raise) in _timed)
            {
                lock (_gate)
                {
                    double remaining;
                    while (!_stopped && (remaining = seconds - _clock.Elapsed.TotalSeconds) > 0)
                        Monitor.Wait(_gate, TimeSpan.FromSeconds(Math.Min(remaining, 60)));
                    if (_stopped) break;
                }
                raise(Kernel);
            }
            lock (_gate)
            {
                while (!_stopped) Monitor.Wait(_gate);
            }
            foreach (var raise in _stopRundown) raise(Kernel);
            return true;
        }

        internal void Start(string[] lines, KernelTraceEventParser.Keywords flags)
        {
            var timed = new List<(double seconds, Action<KernelTraceEventParser> raise)>();
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                try
                {
                    var kind = line.Split(',')[0].Trim().ToLowerInvariant();
                    if (kind is "dcstart" or "dcstop")
                    {
                        var rundown = ParseImage(line.Split(new[] { ',' }, 4));
                        if ((flags & KernelTraceEventParser.Keywords.ImageLoad) == 0) continue;
                        if (kind == "dcstart") _startRundown.Add(k => k.RaiseImageDCStart(rundown));
                        else _stopRundown.Add(k => k.RaiseImageDCStop(rundown));
                        continue;
                    }
                    var fields = line.Split(new[] { ',' }, 5);
                    var seconds = double.Parse(fields[0].Trim(), CultureInfo.InvariantCulture);
                    kind = fields[1].Trim().ToLowerInvariant();
                    Action<KernelTraceEventParser> raise;
                    KernelTraceEventParser.Keywords needs;
                    if (kind == "image")
                    {
                        var image = ParseImage(fields.Skip(1).ToArray());
                        raise = k => k.RaiseImageLoad(image);
                        needs = KernelTraceEventParser.Keywords.ImageLoad;
                    }
                    else
                    {
                        if (fields.Length != 4) throw new FormatException("expected <sec>,<kind>,<routineHex>,<elapsedMs>");
                        var routine = ParseHex(fields[2]);
                        var elapsed = double.Parse(fields[3].Trim(), CultureInfo.InvariantCulture);
                        raise = kind switch
                        {
                            "dpc" => k => k.RaiseDpc(new DPCTraceData { Routine = routine, ElapsedTimeMSec = elapsed }),
                            "timerdpc" => k => k.RaiseTimerDpc(new DPCTraceData { Routine = routine, ElapsedTimeMSec = elapsed }),
                            "threadeddpc" => k => k.RaiseThreadedDpc(new DPCTraceData { Routine = routine, ElapsedTimeMSec = elapsed }),
                            "isr" => k => k.RaiseIsr(new ISRTraceData { Routine = routine, ElapsedTimeMSec = elapsed }),
                            _ => throw new FormatException($"unknown event kind '{kind}'")
                        };
                        needs = kind == "isr" ? KernelTraceEventParser.Keywords.Interrupt : KernelTraceEventParser.Keywords.DeferedProcedureCalls;
                    }
                    if ((flags & needs) != 0) timed.Add((seconds, raise));
                }
                catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or OverflowException)
                {
                    throw new FormatException($"Kernel event file line {i + 1}: {ex.Message}", ex);
                }
            }
            // Stable sort, so events of the same second keep the file's order.
            _timed = timed.OrderBy(e => e.seconds).ToList();
            _clock.Start();
        }

        internal void Stop()
        {
            lock (_gate)
            {
                _stopped = true;
                Monitor.PulseAll(_gate);
            }
        }

        // fields: kind, baseHex, size, fileName
        private static ImageLoadTraceData ParseImage(string[] fields)
        {
            if (fields.Length != 4) throw new FormatException("expected <kind>,<baseHex>,<size>,<fileName>");
            var size = fields[2].Trim();
            return new ImageLoadTraceData
            {
                ImageBase = ParseHex(fields[1]),
                ImageSize = size.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? int.Parse(size.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                    : int.Parse(size, CultureInfo.InvariantCulture),
                FileName = fields[3].Trim()
            };
        }

        private static ulong ParseHex(string text)
        {
            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text.Substring(2);
            return ulong.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers
{
    public sealed class KernelTraceEventParser
    {
        [Flags]
        public enum Keywords
        {
            None = 0,
            ImageLoad = 0x4,
            DeferedProcedureCalls = 0x20,
            Interrupt = 0x40
        }

        public event Action<DPCTraceData>? PerfInfoDPC;
        public event Action<DPCTraceData>? PerfInfoTimerDPC;
        public event Action<DPCTraceData>? PerfInfoThreadedDPC;
        public event Action<ISRTraceData>? PerfInfoISR;
        public event Action<ImageLoadTraceData>? ImageLoad;
        public event Action<ImageLoadTraceData>? ImageDCStart;
        public event Action<ImageLoadTraceData>? ImageDCStop;

        internal void RaiseDpc(DPCTraceData data) => PerfInfoDPC?.Invoke(data);
        internal void RaiseTimerDpc(DPCTraceData data) => PerfInfoTimerDPC?.Invoke(data);
        internal void RaiseThreadedDpc(DPCTraceData data) => PerfInfoThreadedDPC?.Invoke(data);
        internal void RaiseIsr(ISRTraceData data) => PerfInfoISR?.Invoke(data);
        internal void RaiseImageLoad(ImageLoadTraceData data) => ImageLoad?.Invoke(data);
        internal void RaiseImageDCStart(ImageLoadTraceData data) => ImageDCStart?.Invoke(data);
        internal void RaiseImageDCStop(ImageLoadTraceData data) => ImageDCStop?.Invoke(data);
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers.Kernel
{
    public sealed class DPCTraceData
    {
        public ulong Routine { get; set; }
        public double ElapsedTimeMSec { get; set; }
    }

    public sealed class ISRTraceData
    {
        public ulong Routine { get; set; }
        public double ElapsedTimeMSec { get; set; }
    }

    public sealed class ImageLoadTraceData
    {
        public string FileName { get; set; } = "";
        public ulong ImageBase { get; set; }
        public int ImageSize { get; set; }
    }
}
