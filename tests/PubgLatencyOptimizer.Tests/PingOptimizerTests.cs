using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PubgLatencyOptimizer.Tests;

/// <summary>
/// Runs PingOptimizer's PowerShell through the stand-in (stubs/powershell) on this machine's
/// interface that carries the IPv4 default route; device settings live in a temporary state file.
/// </summary>
[Collection("PowerShell stand-in state")]
public sealed class PingOptimizerTests
{
    /// <summary>
    /// Keywords that hold nonzero driver defaults and that apply sets to 0. They are listed in
    /// ordinal order so they compare directly with the sorted backup keywords.
    /// </summary>
    private static readonly string[] ChangedAtDriverDefaults =
        ["*EEE", "*FlowControl", "AdvancedEEE", "EnableGreenEthernet", "GigaLite", "PowerSavingMode"];

    /// <summary>
    /// A new test-class instance is created for each test, so each test gets its own state file.
    /// </summary>
    private readonly string _statePath = Path.Combine(TestEnvironment.Root, "standin-" + Guid.NewGuid().ToString("N") + ".json");
    private readonly string _adapter;

    public PingOptimizerTests()
    {
        TestEnvironment.ResetDataFolder();
        TestEnvironment.UsePowerShellStandIn(_statePath);
        // The first match wins; a machine without one fails every test here with an explanatory
        // exception.
        _adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(nic =>
            nic.OperationalStatus == OperationalStatus.Up &&
            nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
            nic.GetIPProperties().GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork))?.Name
            ?? throw new InvalidOperationException("These tests need an interface with an IPv4 default route.");
    }

    [Fact]
    public void OnSetsTheTargetsWithBackupsAndOffRestoresThemExceptHandChangedValues()
    {
        WriteState(new JsonObject { ["ReceiveSideScaling"] = "Disabled" }, null);
        var settings = new AppSettings();
        var optimizer = new PingOptimizer(settings);

        optimizer.Apply(true, null, true, false);

        // Only the values that differed from the target are backed up (LSO, checksum offload and
        // RSS are already at their targets at driver defaults).
        Assert.Equal(ChangedAtDriverDefaults, settings.AdapterBackups.Select(backup => backup.RegistryKeyword).OrderBy(k => k, StringComparer.Ordinal));
        // Flow control's original 3 is kept for restore.
        Assert.Equal("3", settings.AdapterBackups.Single(backup => backup.RegistryKeyword == "*FlowControl").RegistryValue);
        Assert.All(ChangedAtDriverDefaults, keyword => Assert.Equal("0", Advanced(keyword)));
        // The power record holds the original Enabled, and the device now reads Disabled.
        Assert.Equal("Enabled", settings.AdapterPowerBackups.Single().AllowComputerToTurnOffDevice);
        Assert.Equal("Disabled", (string?)Adapter()["AllowComputerToTurnOffDevice"]);
        // The global RSS original Disabled is recorded while the state now reads Enabled.
        Assert.Equal("Disabled", settings.OffloadBackups.Single().Value);
        Assert.Equal("Enabled", (string?)State()["NetOffloadGlobalSetting"]!["ReceiveSideScaling"]);
        // Adapter changes mark a restart as pending, tied to the current boot.
        Assert.True(settings.NetworkAdapterRestartPending);
        Assert.Equal(OptimizationEffectValidation.GetBootMarker(), settings.NetworkAdapterRestartBootMarker);

        // The user changes flow control by hand while optimization is on.
        var state = State();
        // The value moves from the applied 0 to 1, so it no longer matches the record's applied
        // value.
        state["NetAdapters"]![_adapter]!["Advanced"]!["*FlowControl"] = "1";
        File.WriteAllText(_statePath, state.ToJsonString());

        optimizer.Apply(false, null, true, false);

        // The hand-set 1 is kept instead of the recorded 3.
        Assert.Equal("1", Advanced("*FlowControl"));
        Assert.All(ChangedAtDriverDefaults.Where(keyword => keyword != "*FlowControl"), keyword => Assert.Equal("1", Advanced(keyword)));
        Assert.Equal("Enabled", (string?)Adapter()["AllowComputerToTurnOffDevice"]);
        // The global RSS setting returns to its original.
        Assert.Equal("Disabled", (string?)State()["NetOffloadGlobalSetting"]!["ReceiveSideScaling"]);
        Assert.Empty(settings.AdapterBackups);
        Assert.Empty(settings.AdapterPowerBackups);
        Assert.Empty(settings.OffloadBackups);
        // With every record gone, the saved driver fingerprint is cleared too.
        Assert.Equal("", settings.NetworkDriverFingerprint);
    }

    [Fact]
    public void OffRestoresOnlyOnTheSameAdapterByGuidElseNameAndTheSameDriver()
    {
        // The state stores the GUID in braces and the record stores it bare, and the match is
        // still expected.
        const string guid = "5a0b3c1e-7d2f-4e6a-9b8c-0d1e2f3a4b5c";
        // All four values sit at 0, equal to each record's applied value, so only identity decides
        // what is restored.
        WriteState(null, new JsonObject
        {
            ["InterfaceGuid"] = "{" + guid + "}",
            ["Advanced"] = new JsonObject { ["*EEE"] = "0", ["AdvancedEEE"] = "0", ["*FlowControl"] = "0", ["GigaLite"] = "0" }
        });
        var settings = new AppSettings();
        // Renamed since the backup: matched by its GUID.
        settings.AdapterBackups.Add(Backup("*EEE", "이전 이름", guid, "", "1"));
        // No GUID recorded: matched by name.
        settings.AdapterBackups.Add(Backup("AdvancedEEE", _adapter, "", "", "1"));
        // Same name, other GUID: another device.
        settings.AdapterBackups.Add(Backup("*FlowControl", _adapter, "0f0f0f0f-0000-0000-0000-000000000000", "", "3"));
        // Same name, other driver: the driver's values were reset by its reinstall.
        settings.AdapterBackups.Add(Backup("GigaLite", _adapter, "", @"PCI\VEN_OTHER|Other|9.9|2020-01-01", "1"));

        // Only restore runs here; no apply precedes it.
        new PingOptimizer(settings).Apply(false, null, true, false);

        Assert.Equal("1", Advanced("*EEE"));
        Assert.Equal("1", Advanced("AdvancedEEE"));
        Assert.Equal("0", Advanced("*FlowControl"));
        Assert.Equal("0", Advanced("GigaLite"));
        // Records are dropped whether their value was restored or skipped.
        Assert.Empty(settings.AdapterBackups);
        // Two values were restored, so a restart is pending.
        Assert.True(settings.NetworkAdapterRestartPending);
    }

    [Fact]
    public void OnWithoutAnEligibleAdapterChangesNoAdapter()
    {
        // A virtual adapter is not eligible, so apply finds nothing to change.
        WriteState(null, new JsonObject { ["Virtual"] = true });
        var settings = new AppSettings();

        new PingOptimizer(settings).Apply(true, null, true, false);

        Assert.Empty(settings.AdapterBackups);
        Assert.Empty(settings.AdapterPowerBackups);
        Assert.False(settings.NetworkAdapterRestartPending);
        // No advanced properties were written for the adapter.
        Assert.Null(Adapter()["Advanced"]);
    }

    /// <summary>
    /// The applied value "0" matches what the tests seed, so restore depends only on the adapter
    /// and driver identity.
    /// </summary>
    private static AdapterPropertyBackupSetting Backup(string keyword, string name, string id, string fingerprint, string original) =>
        new() { Name = name, AdapterId = id, DriverFingerprint = fingerprint, RegistryKeyword = keyword, RegistryValue = original, AppliedRegistryValue = "0" };

    /// <summary>
    /// A null argument leaves that section out of the state entirely.
    /// </summary>
    private void WriteState(JsonObject? offload, JsonObject? adapter)
    {
        var state = new JsonObject();
        if (offload != null)
            state["NetOffloadGlobalSetting"] = offload;
        if (adapter != null)
            state["NetAdapters"] = new JsonObject { [_adapter] = adapter };
        File.WriteAllText(_statePath, state.ToJsonString());
    }

    private JsonNode State() => JsonNode.Parse(File.ReadAllText(_statePath))!;

    private JsonNode Adapter() => State()["NetAdapters"]![_adapter]!;

    /// <summary>
    /// Null when the adapter has no Advanced section or lacks the keyword.
    /// </summary>
    private string? Advanced(string keyword) => (string?)Adapter()["Advanced"]?[keyword];
}
