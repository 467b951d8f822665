using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using PubgLatencyOptimizer.Hardware;

namespace PubgLatencyOptimizer.Tests;

[Collection("SystemState")]
public sealed class InputLagTests
{
    /// <summary>
    /// The state file keys the active scheme and its values by this GUID, and PowerAcValue and the
    /// scheme assertions read it back through the same key.
    /// </summary>
    private const string Balanced = "381b4222-f694-41f0-9685-ff5bb260df2e";
    /// <summary>
    /// One file is shared by every test in this class; Start replaces its Power section but keeps
    /// other sections such as ScheduledTasks.
    /// </summary>
    private static readonly string StatePath = Path.Combine(TestEnvironment.Root, "standin-state.json");

    [Fact]
    public void ApplyThenRestoreSetsTheTargetsAndPutsTheOriginalsBack()
    {
        // The AC CPU maximum starts at 80, so apply has to move it to 100 and restore has to bring
        // back 80.
        var settings = Start(powerAcValue: 80);
        // Deleting the three trees (a missing tree is not an error) removes values left by earlier
        // runs, which would change which entries get backup records.
        foreach (var path in new[] { @"System\GameConfigStore", @"Software\Microsoft\GameBar", @"Control Panel\Accessibility" })
            Registry.CurrentUser.DeleteSubKeyTree(path, false);
        SetUserValue(@"System\GameConfigStore", "GameDVR_Enabled", 1, RegistryValueKind.DWord);
        // Seeded at 1 so that the backup list below shows apply leaves a value already at its
        // target without a record.
        SetUserValue(@"Software\Microsoft\GameBar", "AutoGameModeEnabled", 1, RegistryValueKind.DWord);
        SetUserValue(@"Control Panel\Accessibility\StickyKeys", "Flags", "510", RegistryValueKind.String);
        var optimizer = new InputLagOptimizer(settings);

        optimizer.Apply(true, null);

        // Apply turns the DVR value to 0 and creates AllowAutoGameMode, which did not exist
        // before.
        Assert.Equal(0, UserValue(@"System\GameConfigStore", "GameDVR_Enabled"));
        Assert.Equal(1, UserValue(@"Software\Microsoft\GameBar", "AllowAutoGameMode"));
        Assert.Equal("506", UserValue(@"Control Panel\Accessibility\StickyKeys", "Flags"));
        Assert.Equal(100, PowerAcValue());
        Assert.False(InputLagOptimizer.ShouldPrepareBeforeGame());
        // Nine values, one of them already at its target and so without a record.
        Assert.Equal(8, AppSettings.Load().RegistryBackups.Count);
        Assert.DoesNotContain(settings.RegistryBackups, backup => backup.Name == "AutoGameModeEnabled");
        // The single power record holds the plan's original 80, and the scheme it came from is
        // saved alongside it.
        Assert.Equal(80, Assert.Single(settings.PowerBackups).AcValue);
        Assert.Equal(Balanced, settings.PowerSchemeGuid);
        Assert.Equal(PubgCapabilityService.Fingerprint, settings.InputLagCapabilityFingerprint);

        // Turning off runs the restore path on the records saved above.
        optimizer.Apply(false, null);

        Assert.Equal(1, UserValue(@"System\GameConfigStore", "GameDVR_Enabled"));
        // AllowAutoGameMode had no original, so restore deletes it instead of writing a value.
        Assert.Null(UserValue(@"Software\Microsoft\GameBar", "AllowAutoGameMode"));
        Assert.Equal(1, UserValue(@"Software\Microsoft\GameBar", "AutoGameModeEnabled"));
        Assert.Equal("510", UserValue(@"Control Panel\Accessibility\StickyKeys", "Flags"));
        Assert.Equal(80, PowerAcValue());
        // Once every value is back, no restore record of any category remains, and the saved
        // scheme GUID is cleared to empty.
        Assert.Equal(0, AppSettings.Load().CountRestoreRecords());
        Assert.Equal("", settings.PowerSchemeGuid);
    }

    [Fact]
    public void RestoreOnlyPutsBackValuesStillAtTheAppliedValue()
    {
        var settings = Start(powerAcValue: null);
        // A private test key, so the restore rules are checked without touching real Windows
        // settings.
        const string key = @"Software\PubgLatencyOptimizerTests\Restore";
        Registry.CurrentUser.DeleteSubKeyTree(key, false);
        // Unchanged still equals its applied 0 and should return to 1. ChangedByHand was moved to
        // 7 after apply and should stay. Created had no original and still holds its applied
        // "506", so it should be deleted. OlderRecord carries no applied value and should go back
        // to 3 regardless.
        SetUserValue(key, "Unchanged", 0, RegistryValueKind.DWord);
        SetUserValue(key, "ChangedByHand", 7, RegistryValueKind.DWord);
        SetUserValue(key, "Created", "506", RegistryValueKind.String);
        SetUserValue(key, "OlderRecord", 0, RegistryValueKind.DWord);
        settings.RegistryBackups.Add(Backup(key, "Unchanged", original: 1, applied: 0));
        settings.RegistryBackups.Add(Backup(key, "ChangedByHand", original: 1, applied: 0));
        // A null original makes Exists false and Kind empty; the applied value is set separately
        // as a string because the Backup helper only writes DWord.
        var created = Backup(key, "Created", original: null, applied: null);
        created.SetAppliedValue(RegistryValueKind.String, "506");
        settings.RegistryBackups.Add(created);
        // A record of an older build carries no applied value and is restored as it always was.
        settings.RegistryBackups.Add(Backup(key, "OlderRecord", original: 3, applied: null));

        // Only records of category "Input" are restored, and all four are in that category.
        SystemTweakHelpers.RestoreRegistryValues(settings, "Input");

        Assert.Equal(1, UserValue(key, "Unchanged"));
        Assert.Equal(7, UserValue(key, "ChangedByHand"));
        Assert.Null(UserValue(key, "Created"));
        Assert.Equal(3, UserValue(key, "OlderRecord"));
        // Every record is dropped, including the one whose value was left at 7.
        Assert.Empty(AppSettings.Load().RegistryBackups);
    }

    [Fact]
    public void PowerRestoreKeepsAValueChangedAfterTheApply()
    {
        // The plan now holds 90 while the record's original is 70; restore is expected to keep 90
        // as a later change and still drop the record.
        var settings = Start(powerAcValue: 90);
        settings.PowerSchemeGuid = Balanced;
        settings.PowerBackups.Add(new PowerSettingBackupSetting
        {
            Scheme = Balanced,
            Subgroup = "SUB_PROCESSOR",
            Setting = "PROCTHROTTLEMAX",
            AcValue = 70
        });

        new InputLagOptimizer(settings).Apply(false, null);

        Assert.Equal(90, PowerAcValue());
        Assert.Empty(AppSettings.Load().PowerBackups);
    }

    [Fact]
    public void StartupCleanupRemovesOnlyThisProgramsLogonTask()
    {
        Start(powerAcValue: null);
        var state = ReadState();
        // The first task is named for this program and runs its executable; the second belongs to
        // another app and has to survive.
        state["ScheduledTasks"] = new JsonArray(
            Task("PubgLatencyOptimizerPublic", @"C:\Program Files\PUBG Optimizer\PubgLatencyOptimizer.exe"),
            Task("OtherApp", @"C:\Other\Other.exe"));
        File.WriteAllText(StatePath, state.ToJsonString());

        // Turning startup registration off is expected to report success.
        Assert.True(StartupRegistration.Apply(false));

        var left = ReadState()["ScheduledTasks"]!.AsArray();
        Assert.Equal("OtherApp", (string?)Assert.Single(left)!["TaskName"]);
    }

    /// <summary>
    /// Settings in a fresh data folder, the PowerShell stand-in first on PATH and its state file
    /// holding the active Balanced plan with the given AC CPU maximum (null: no power state).
    /// </summary>
    private static AppSettings Start(int? powerAcValue)
    {
        TestEnvironment.ResetDataFolder();
        TestEnvironment.UsePowerShellStandIn(StatePath);

        // Existing sections such as ScheduledTasks are kept; only Power is rebuilt.
        var state = ReadState();
        // Removing it first means a null argument leaves no power state at all.
        state.Remove("Power");
        if (powerAcValue.HasValue)
        {
            state["Power"] = new JsonObject
            {
                ["ActiveScheme"] = Balanced,
                ["Schemes"] = new JsonObject
                {
                    [Balanced] = new JsonObject
                    {
                        ["Name"] = "Balanced",
                        ["Values"] = new JsonObject { ["SUB_PROCESSOR/PROCTHROTTLEMAX"] = new JsonObject { ["Ac"] = powerAcValue.Value, ["Dc"] = 100 } }
                    }
                }
            };
        }
        File.WriteAllText(StatePath, state.ToJsonString());
        return new AppSettings();
    }

    /// <summary>
    /// A missing file reads as an empty object, so the first Start works on a clean root.
    /// </summary>
    private static JsonObject ReadState() =>
        File.Exists(StatePath) ? JsonNode.Parse(File.ReadAllText(StatePath))!.AsObject() : new JsonObject();

    /// <summary>
    /// Valid only after a Start with a power value; otherwise the Power section is missing and the
    /// cast fails.
    /// </summary>
    private static int PowerAcValue() =>
        (int)ReadState()["Power"]!["Schemes"]![Balanced]!["Values"]!["SUB_PROCESSOR/PROCTHROTTLEMAX"]!["Ac"]!;

    private static JsonObject Task(string name, string execute) => new()
    {
        ["TaskName"] = name, ["TaskPath"] = "\\", ["Execute"] = execute,
        ["Arguments"] = "--autostart", ["RunLevel"] = "Highest", ["Trigger"] = "Logon"
    };

    /// <summary>
    /// Builds an Input-category current-user record. A null original means the value did not exist,
    /// and a null applied value leaves the record without one, like a record from an older build.
    /// </summary>
    private static RegistryValueBackupSetting Backup(string key, string name, int? original, int? applied)
    {
        var backup = new RegistryValueBackupSetting
        {
            Category = "Input", Hive = "CurrentUser", KeyPath = key, Name = name,
            Exists = original.HasValue, Kind = original.HasValue ? "DWord" : "", DwordValue = original ?? 0
        };
        if (applied.HasValue)
            backup.SetAppliedValue(RegistryValueKind.DWord, applied.Value);
        return backup;
    }

    private static void SetUserValue(string key, string name, object value, RegistryValueKind kind)
    {
        using var opened = Registry.CurrentUser.CreateSubKey(key);
        opened.SetValue(name, value, kind);
    }

    /// <summary>
    /// Null when the key or the value is missing; a DWord comes back as an int and a string value
    /// as a string.
    /// </summary>
    private static object? UserValue(string key, string name)
    {
        using var opened = Registry.CurrentUser.OpenSubKey(key);
        return opened?.GetValue(name);
    }
}
