/*
 * Keeps the user's toggles, window position, verification summary and the backup journals of
 * changed system values in one object that is serialized whole to settings.json under the local
 * application data folder. Load and Read turn a missing, null or unreadable file into defaults and
 * refill null lists and strings, so callers can use them without checks. Save writes the whole
 * object through a temporary file, under a lock shared by every instance. CountRestoreRecords
 * feeds two checks: TryRepairInactiveMetadata, which resets stale apply markers only when nothing
 * is left to undo, and the check of the other edition's folder, which reads that file with the
 * same Read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PubgLatencyOptimizer;

/// <summary>
/// Saved choices and the restore journals, kept as JSON in the program's data folder.
/// </summary>
internal sealed class AppSettings
{
    /// <summary>
    /// DirectoryPath, ReportDirectoryPath and FilePath are all derived from this folder name under
    /// local application data.
    /// </summary>
    private const string DirectoryName = "PubgLatencyOptimizerPublic";
    // The other edition keeps its own data folder; its journals must not be undone from here.
    private const string OtherEditionDirectoryName = "PubgLatencyOptimizer";
    /// <summary>
    /// Static, so saves from different instances or threads in this process never write the
    /// temporary file at the same time.
    /// </summary>
    private static readonly object SaveSync = new();
    /// <summary>
    /// Read and Save share these options; indenting changes only the file's layout, not what is
    /// read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DirectoryName);
    public static string ReportDirectoryPath => Path.Combine(DirectoryPath, "reports");
    public static string FilePath => Path.Combine(DirectoryPath, "settings.json");

    public bool PingOptimizeEnabled { get; set; }
    public bool InputLagOptimizeEnabled { get; set; }
    public bool RuntimeBoosterEnabled { get; set; }
    public bool AdvancedOptimizeEnabled { get; set; }
    public bool VbsDisableEnabled { get; set; }
    public bool HasManagedSystemSettings { get; set; }
    public bool ApplyInProgress { get; set; }
    public string AppliedVersion { get; set; } = "";
    /// <summary>
    /// Stays DateTime.MinValue until something sets it.
    /// </summary>
    public DateTime LastFullApplyUtc { get; set; }
    public bool PublicSafetyNoticeAccepted { get; set; }
    public bool AlwaysOnTop { get; set; }
    /// <summary>
    /// Both stay null until SetMainWindowLocation has run and the settings were saved.
    /// </summary>
    public int? MainWindowX { get; set; }
    public int? MainWindowY { get; set; }
    /// <summary>
    /// Null means no value was recorded; any value, true or false, keeps TryRepairInactiveMetadata
    /// from resetting the markers.
    /// </summary>
    public bool? MemoryCompressionWasOn { get; set; }
    public bool? PendingBenchmarkOriginalState { get; set; }
    public long? OriginalDpcWatchdogTimeoutOverrideMicroseconds { get; set; }
    public string LegacyDpeRebootBootMarker { get; set; } = "";
    /// <summary>
    /// It is never serialized, so every Load starts it at false and it describes only the current
    /// run.
    /// </summary>
    [JsonIgnore]
    public bool LegacyMemoryDpeMigrationChangedThisRun { get; set; }
    public string InputLagCapabilityFingerprint { get; set; } = "";
    public string PowerSchemeGuid { get; set; } = "";
    public string NetworkDriverFingerprint { get; set; } = "";
    public bool NetworkAdapterRestartPending { get; set; }
    public string NetworkAdapterRestartBootMarker { get; set; } = "";
    public DateTime LastVerificationUtc { get; set; }
    public int LastVerificationCheckedCount { get; set; }
    public int LastVerificationIssueCount { get; set; }
    public string LastVerificationBuildFingerprint { get; set; } = "";
    /// <summary>
    /// Process names (without .exe) the user picked to close once when a game session starts.
    /// </summary>
    public List<string> KillListProcesses { get; set; } = new();
    public List<RegistryValueBackupSetting> RegistryBackups { get; set; } = new();
    public List<AdapterPropertyBackupSetting> AdapterBackups { get; set; } = new();
    public List<AdapterPowerManagementBackupSetting> AdapterPowerBackups { get; set; } = new();
    public List<OffloadGlobalBackupSetting> OffloadBackups { get; set; } = new();
    public List<PowerSettingBackupSetting> PowerBackups { get; set; } = new();
    public List<BcdBackupSetting> BcdBackups { get; set; } = new();
    public List<string> DefenderExclusions { get; set; } = new();
    public NvidiaPubgProfileSnapshot? NvidiaPubgProfileBackup { get; set; }
    public NvidiaPreferredPStateSnapshot? NvidiaPreferredPStateBackup { get; set; }

    /// <summary>
    /// A missing or unreadable file gives the defaults; nothing is written here.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            // Exceptions from Read, such as malformed JSON or a locked file, fall to the catch and
            // also give the defaults.
            if (File.Exists(FilePath))
                return Read(FilePath) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            SystemTweakHelpers.LogApplicationFailure("설정 읽기 실패", ex);
        }
        return new AppSettings();
    }

    private static AppSettings? Read(string path)
    {
        // Properties absent from the file keep their initializer values; only an explicit null
        // overrides them, and the lines below undo that.
        var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions);
        if (settings is null)
            return null;
        // A JSON null gives a null list; the callers expect empty ones.
        settings.KillListProcesses ??= new();
        settings.RegistryBackups ??= new();
        settings.AdapterBackups ??= new();
        settings.AdapterPowerBackups ??= new();
        settings.OffloadBackups ??= new();
        settings.PowerBackups ??= new();
        settings.BcdBackups ??= new();
        settings.DefenderExclusions ??= new();
        // The string markers get the same treatment, so comparisons with "" such as those in
        // TryRepairInactiveMetadata never meet null.
        settings.AppliedVersion ??= "";
        settings.LegacyDpeRebootBootMarker ??= "";
        settings.InputLagCapabilityFingerprint ??= "";
        settings.PowerSchemeGuid ??= "";
        settings.NetworkDriverFingerprint ??= "";
        settings.NetworkAdapterRestartBootMarker ??= "";
        settings.LastVerificationBuildFingerprint ??= "";
        return settings;
    }

    /// <summary>
    /// Writes through a temporary file so a crash never leaves half a file. Returns false instead of
    /// throwing.
    /// </summary>
    public bool Save()
    {
        try
        {
            lock (SaveSync)
            {
                // The folder must exist first, or writing the temporary file throws.
                EnsureStorageReady();
                // A .tmp file left by an earlier crash is simply overwritten.
                var temporaryPath = FilePath + ".tmp";
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(this, JsonOptions));
                // File.Replace needs an existing destination, so the first save moves the
                // temporary file into place instead.
                if (File.Exists(FilePath))
                    File.Replace(temporaryPath, FilePath, null);
                else
                    File.Move(temporaryPath, FilePath);
            }
            return true;
        }
        catch (Exception ex)
        {
            SystemTweakHelpers.LogApplicationFailure("설정 저장 실패", ex);
            return false;
        }
    }

    public static void EnsureStorageReady() => Directory.CreateDirectory(DirectoryPath);

    public static void EnsureReportStorageReady() => Directory.CreateDirectory(ReportDirectoryPath);

    /// <summary>
    /// A compatible pair of NVIDIA journals describes one profile change and counts once.
    /// </summary>
    public int CountRestoreRecords()
    {
        // The sums tolerate null, so a list set to null from code counts as zero instead of
        // throwing. Example: 3 registry backups and 1 power backup give 4 before the NVIDIA
        // journals are counted.
        var count = (RegistryBackups?.Count ?? 0)
            + (AdapterBackups?.Count ?? 0)
            + (AdapterPowerBackups?.Count ?? 0)
            + (OffloadBackups?.Count ?? 0)
            + (PowerBackups?.Count ?? 0)
            + (BcdBackups?.Count ?? 0)
            + (DefenderExclusions?.Count ?? 0);
        // One or both NVIDIA journals add 1, which turns the example above into 5; a pair that is
        // not compatible adds a second 1, giving 6.
        if (NvidiaPubgProfileBackup is not null || NvidiaPreferredPStateBackup is not null)
            count++;
        if (NvidiaPubgProfileBackup is not null && NvidiaPreferredPStateBackup is not null &&
            !NvidiaProfileOptimizer.AreCompatibleJournals(NvidiaPubgProfileBackup, NvidiaPreferredPStateBackup))
            count++;
        return count;
    }

    /// <summary>
    /// With every toggle off and nothing left to restore, markers of an interrupted older apply are
    /// cleared. Returns true when anything changed.
    /// </summary>
    public bool TryRepairInactiveMetadata()
    {
        // Any toggle, journal entry, pending adapter restart or recorded memory or benchmark state
        // means work remains, so nothing is reset.
        if (PingOptimizeEnabled || InputLagOptimizeEnabled || RuntimeBoosterEnabled || AdvancedOptimizeEnabled ||
            VbsDisableEnabled || CountRestoreRecords() > 0 || NetworkAdapterRestartPending ||
            MemoryCompressionWasOn.HasValue || PendingBenchmarkOriginalState.HasValue)
        {
            return false;
        }
        // This is computed before the resets below, so it reflects the old values; nothing is
        // saved here, so the caller must call Save to keep the repair.
        var changed = ApplyInProgress || AppliedVersion != "" || HasManagedSystemSettings ||
            PowerSchemeGuid != "" || NetworkDriverFingerprint != "" || NetworkAdapterRestartBootMarker != "";
        ApplyInProgress = false;
        AppliedVersion = "";
        HasManagedSystemSettings = false;
        PowerSchemeGuid = "";
        NetworkDriverFingerprint = "";
        NetworkAdapterRestartBootMarker = "";
        return changed;
    }

    /// <summary>
    /// True when the other edition's data folder still records system state that it manages.
    /// </summary>
    public static bool OtherEditionHasManagedSystemState(out string managedOwnerState)
    {
        managedOwnerState = "";
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            OtherEditionDirectoryName,
            "settings.json");
        try
        {
            // A missing file, or one holding a JSON null, counts as no managed state.
            if (!File.Exists(path) || Read(path) is not { } other)
                return false;
            if (other.HasManagedSystemSettings || other.ApplyInProgress || other.CountRestoreRecords() > 0 ||
                other.PingOptimizeEnabled || other.InputLagOptimizeEnabled || other.AdvancedOptimizeEnabled ||
                other.VbsDisableEnabled)
            {
                // On a positive answer the out value names the file, so the caller can point the
                // user at it.
                managedOwnerState = path;
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            // An unreadable journal of the other edition is treated as owned, never as free.
            managedOwnerState = path + ": " + ex.Message;
            return true;
        }
    }

    public void SetVerificationSummary(int checkedCount, int issueCount, DateTime verifiedUtc, string buildFingerprint)
    {
        LastVerificationCheckedCount = checkedCount;
        LastVerificationIssueCount = issueCount;
        LastVerificationUtc = verifiedUtc;
        // A null fingerprint is stored as "", which matches what Read produces.
        LastVerificationBuildFingerprint = buildFingerprint ?? "";
    }

    public void ClearVerificationSummary()
    {
        // DateTime.MinValue is also what a new instance holds, so a cleared summary looks like one
        // never taken.
        LastVerificationUtc = DateTime.MinValue;
        LastVerificationCheckedCount = 0;
        LastVerificationIssueCount = 0;
        LastVerificationBuildFingerprint = "";
    }

    public void SetMainWindowLocation(int x, int y)
    {
        MainWindowX = x;
        MainWindowY = y;
    }
}
