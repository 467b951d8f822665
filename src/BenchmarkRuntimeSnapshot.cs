/*
 * Holds the measurements from one benchmark phase, including frame pacing statistics, raw
 * frametimes and trace status. Each phase also carries a snapshot of the timer, priority and
 * service state at that time. Numeric results start at -1 until filled in. A separate exception
 * type signals that the benchmark was interrupted through the foreground.
 */
using System;

namespace PubgLatencyOptimizer;

internal sealed class BenchmarkRuntimeSnapshot
{
    public bool RequestedEnabled;
    public bool TimerRequestActive;
    public double ActualTimerResolutionMs = -1;
    public string CollectorProcessPriority = "unknown";
    public string CollectorThreadPriority = "unknown";
    public string GamePriorities = "unknown";
    public string ServiceStates = "excluded";
    public int PriorityVerifiedProcessCount;
}

internal sealed class BenchmarkPhaseResult
{
    public string Label = "";
    public int PhaseNumber;
    public bool BoosterEnabled;
    public DateTime StartedUtc;
    public DateTime EndedUtc;
    public int FrameCount;
    public double AvgFps = -1;
    public double OnePercentLowFps = -1;
    public double PointOnePercentLowFps = -1;
    public double FrametimeStdDevMs = -1;
    public double ElapsedSeconds;
    /// <summary>
    /// Starts as an empty array rather than null, so readers can enumerate it before any frames are
    /// captured.
    /// </summary>
    public double[] FrametimeMs = Array.Empty<double>();
    public bool FrametimeCaptured;
    public int RenderProcessId;
    public ulong SwapChainId;
    /// <summary>
    /// Stays at -1 until a trace result supplies a real count, so zero lost events can be told
    /// apart from an unknown count.
    /// </summary>
    public int EventsLost = -1;
    public bool TraceConsumerCompleted;
    public BenchmarkRuntimeSnapshot RuntimeState = new();
}

internal sealed class BenchmarkForegroundInterruptedException : Exception
{
    public BenchmarkForegroundInterruptedException(string message) : base(message)
    {
    }
}
