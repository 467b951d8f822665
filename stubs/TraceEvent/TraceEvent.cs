// Stand-in for the ETW kernel trace (TraceEvent) of Windows: skeleton, replay comes later.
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
        public TraceEventSession(string sessionName, TraceEventSessionOptions options = TraceEventSessionOptions.Create)
        {
            Source = new ETWTraceEventSource();
        }

        public int BufferSizeMB { get; set; }
        public ETWTraceEventSource Source { get; }
        public bool EnableKernelProvider(KernelTraceEventParser.Keywords flags, KernelTraceEventParser.Keywords stackCapture = KernelTraceEventParser.Keywords.None) => true;
        public bool Stop(bool noThrow = false) => true;
        public void Dispose()
        {
        }
    }
}

namespace Microsoft.Diagnostics.Tracing
{
    public sealed class ETWTraceEventSource
    {
        public KernelTraceEventParser Kernel { get; } = new();
        public bool Process() => true;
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
