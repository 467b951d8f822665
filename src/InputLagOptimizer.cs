namespace PubgLatencyOptimizer;

internal sealed class InputLagOptimizer
{
    internal sealed class LegacyMemoryDpeMigrationResult
    {
        public bool DisablePagingExecutiveChanged { get; init; }
    }

    private readonly AppSettings _settings;

    public InputLagOptimizer(AppSettings settings)
    {
        _settings = settings;
    }

    public bool DisablePagingExecutiveChangedThisRun { get; private set; }

    public static bool HasActivePowerSchemeChanged(string savedSchemeGuid) => throw new NotImplementedException();
    public static bool HasLegacyDpeJournalRestorePending(AppSettings settings) => throw new NotImplementedException();
    public static bool HasLegacyMemoryDpeMigrationPending(AppSettings settings) => throw new NotImplementedException();
    public static bool HasLegacyRuntimeVendorAffinityPending(AppSettings settings) => throw new NotImplementedException();
    public static bool HasRetiredPowerRestorePending(AppSettings settings) => throw new NotImplementedException();
    public static bool ShouldPrepareBeforeGame() => throw new NotImplementedException();
    public static bool VerifyLegacyMemoryDpeMigration(out string detail) => throw new NotImplementedException();
    public void Apply(bool enabled, Func<bool>? shouldAbort) => throw new NotImplementedException();
    public bool ReconcileLegacyDpeRebootJournal() => throw new NotImplementedException();
    public void ResetLegacyMemoryDpeTransientState() => throw new NotImplementedException();
    public LegacyMemoryDpeMigrationResult RunLegacyMemoryDpeMigration(Func<bool>? shouldAbort) => throw new NotImplementedException();
}
