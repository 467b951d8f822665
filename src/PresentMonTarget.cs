/*
 * Immutable value records that identify a process by id, start time and name, one also holding a
 * window handle.
 */
namespace PubgLatencyOptimizer;

/// <summary>
/// Record equality compares every field, so the same id with another start time is a different
/// target.
/// </summary>
internal readonly record struct PresentMonTarget(
    int ProcessId,
    DateTime ProcessStartUtc,
    string ProcessName,
    nint WindowHandle);

internal readonly record struct ManagedProcessSnapshot(
    string Name,
    int ProcessId,
    DateTime ProcessStartUtc);
