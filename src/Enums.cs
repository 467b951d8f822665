/*
 * Enumerations shared across the program for status, tone, service, NVIDIA profile and comparison
 * states; each uses implicit values that count from 0 in declared order.
 */
namespace PubgLatencyOptimizer;

internal enum OptimizationReceiptStatus
{
    Applied,
    Optimal,
    Warning,
    NotApplicable,
    Informational
}

internal enum ReadinessTone
{
    Neutral,
    Off,
    Busy,
    Ready,
    Game,
    Warning
}

/// <summary>
/// It has the same members in the same order as ReadinessTone, plus Error, so shared members have
/// equal numbers: Warning is 5 in both, and Error is 6.
/// </summary>
internal enum DashboardTone
{
    Neutral,
    Off,
    Busy,
    Ready,
    Game,
    Warning,
    Error
}

internal enum DashboardActionIcon
{
    SystemCheck,
    Receipt,
    Driver
}

internal enum RecoveryOutcomeKind
{
    NothingToDo,
    Complete,
    WaitingForGameExit,
    WaitingForReboot,
    Failed
}

internal enum SystemCheckStatus
{
    Normal,
    Warning,
    Unavailable,
    NotApplicable
}

internal enum NativeServiceState
{
    Unknown,
    Stopped,
    Running
}

internal enum NativeServiceKind
{
    Unknown,
    Driver,
    Win32
}

internal enum NvidiaProfileSettingLocation
{
    CurrentProfile,
    DefaultProfile,
    GlobalProfile,
    BaseProfile
}

internal enum NvidiaVrrMode
{
    Unknown,
    Inactive,
    Active
}

/// <summary>
/// Unavailable must stay the default value: a comparison that was never decided reads as unavailable.
/// </summary>
internal enum NetworkComparisonStatus
{
    Unavailable,
    NoThresholdCrossing,
    ImprovementSignal,
    WorseningSignal
}

/// <summary>
/// None is 0, so an unset stage reads as None.
/// </summary>
internal enum PresentMonComparisonStage
{
    None,
    Baseline,
    Optimized,
    Completed
}
