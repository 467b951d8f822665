/*
 * Record structs describe Windows service queries, stops and restores, judging success from
 * whether the service exists, its state and a Win32 error code. Stop and restore results each
 * combine a final status with their own error, and a batch groups restore results.
 */
using System.Collections.Generic;
using System.Security.Principal;
using Microsoft.Win32;

namespace PubgLatencyOptimizer;

internal readonly record struct NativeServiceStatus(
    string ServiceName,
    bool Exists,
    NativeServiceState State,
    NativeServiceKind Kind,
    uint ServiceType,
    int Win32Error)
{
    /// <summary>
    /// A status counts as queried only when the service exists and no error was recorded, so every
    /// Failed status fails this.
    /// </summary>
    internal bool QuerySucceeded => Exists && Win32Error == 0;
    internal bool IsRunning => QuerySucceeded && State == NativeServiceState.Running;
    /// <summary>
    /// Missing sets exactly the code checked here, so Missing(name).IsMissing is true.
    /// </summary>
    internal bool IsMissing => !Exists && Win32Error == 1060;

    internal static NativeServiceStatus Missing(string serviceName)
    {
        return new NativeServiceStatus(
            serviceName,
            false,
            NativeServiceState.Unknown,
            NativeServiceKind.Unknown,
            ServiceType: 0,
            1060);
    }

    internal static NativeServiceStatus Failed(string serviceName, int error)
    {
        return new NativeServiceStatus(
            serviceName,
            false,
            NativeServiceState.Unknown,
            NativeServiceKind.Unknown,
            ServiceType: 0,
            error);
    }
}

internal readonly record struct NativeServiceStopResult(
    NativeServiceStopTarget Target,
    NativeServiceStatus InitialStatus,
    NativeServiceStatus FinalStatus,
    bool RestoreEligible,
    int Win32Error)
{
    internal bool ReachedStoppedState => FinalStatus.QuerySucceeded &&
        FinalStatus.State == NativeServiceState.Stopped;

    /// <summary>
    /// A final Stopped state still fails if the stop itself reported an error.
    /// </summary>
    internal bool Succeeded => ReachedStoppedState && Win32Error == 0;
}

internal readonly record struct NativeServiceRestoreResult(
    string ServiceName,
    NativeServiceStatus InitialStatus,
    NativeServiceStatus FinalStatus,
    int Win32Error)
{
    /// <summary>
    /// A service absent after restore counts as success regardless of Win32Error.
    /// </summary>
    internal bool Succeeded => FinalStatus.IsMissing ||
        (FinalStatus.QuerySucceeded &&
            FinalStatus.State == NativeServiceState.Running &&
            Win32Error == 0);
}

internal readonly record struct NativeServiceRestoreBatch(
    bool WasAlreadyRestored,
    IReadOnlyList<NativeServiceRestoreResult> Results);
