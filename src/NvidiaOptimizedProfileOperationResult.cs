namespace PubgLatencyOptimizer;

/// <summary>
/// Outcome of a completed optimized-profile operation (apply, rollback, or
/// restore).
/// </summary>
/// <param name="Success">True when the operation completed successfully.</param>
/// <param name="Changed">True when the driver profile was modified by this operation.</param>
/// <param name="Verified">True when the result was verified.</param>
/// <param name="RestoreRequired">True when a restore is required.</param>
/// <param name="RollbackAttempted">True when a rollback was attempted.</param>
/// <param name="RollbackSucceeded">True when the rollback succeeded.</param>
/// <param name="RestoreSnapshot">Snapshot of the profile used for restoring.</param>
/// <param name="Verification">Read-back evidence for the optimized profile.</param>
/// <param name="NvApiStatus">Raw NVAPI status code when one was produced; null otherwise.</param>
/// <param name="Message">Human readable result message.</param>
sealed record NvidiaOptimizedProfileOperationResult(
    bool Success,
    bool Changed,
    bool Verified,
    bool RestoreRequired,
    bool RollbackAttempted,
    bool RollbackSucceeded,
    NvidiaPubgProfileSnapshot RestoreSnapshot,
    NvidiaOptimizedProfileProbeResult Verification,
    int? NvApiStatus,
    string Message);
