/*
 * Holds a service name and a restore flag as an immutable value type.
 */
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;

namespace PubgLatencyOptimizer;

internal readonly record struct NativeServiceStopTarget(string ServiceName, bool RestoreIfPreviouslyRunning);
