/*
 * Brings the single wired adapter that carries the best IPv4 default route, plus the global
 * receive-side scaling setting, to fixed target values, and writes recorded originals back when
 * the feature is turned off. Every PowerShell script gets the guard and edition variables
 * prepended and prints compressed JSON, which is read into the private output classes. Apply reads
 * the selected adapter, records originals in the settings backup lists, saves them, then runs the
 * Set commands with -NoRestart and an optional adapter restart. Restore reads every physical
 * adapter and writes back only values still at what Apply wrote. A restart-pending flag with a
 * boot marker carries across calls to tell when -NoRestart changes have taken effect.
 */
using System.Text;
using System.Text.Json;

namespace PubgLatencyOptimizer;

/// <summary>
/// Wired network adapter settings: on the one eligible adapter (chosen exactly as the verifier's
/// network check chooses it) sets the advanced properties, power management and global RSS to
/// their targets, backing up only the values it changes, and restores them when turned off.
/// </summary>
internal sealed class PingOptimizer
{
    /// <summary>
    /// Name prefix of the program's own network adapters; one that is present means network work
    /// is pending and blocks light start.
    /// </summary>
    public const string AdapterPrefix = "Lanrodor";

    /// <summary>
    /// Key of the single OffloadBackups record this class creates and later looks up by name.
    /// </summary>
    private const string ReceiveSideScaling = "ReceiveSideScaling";
    /// <summary>
    /// Written to AllowComputerToTurnOffDevice by Apply; Restore treats an adapter still showing
    /// this value as holding the program's setting.
    /// </summary>
    private const string PowerAppliedValue = "Disabled";
    /// <summary>
    /// Target for global receive-side scaling; Restore only reverts RSS while it still reads this
    /// value.
    /// </summary>
    private const string RssAppliedValue = "Enabled";

    /// <summary>
    /// Case-insensitive so the scripts' JSON property names bind to the output classes regardless
    /// of casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    // Same helpers, targets and adapter selection as OptimizationVerifier.CheckNetworkAdapters.
    private const string SelectionScript = """
        function Test-LanrodorEligibleAdapter {
          param([Parameter(Mandatory=$true)]$Adapter)
          if ($null -eq $Adapter -or !$Adapter.HardwareInterface) { return $false }
          $identity = (([string]$Adapter.Name) + ' ' + ([string]$Adapter.InterfaceDescription))
          if ($identity -match '(?i)(vEthernet|Hyper-V|Virtual|Bridge|Network Bridge|Team|Teaming|VLAN)') {
            return $false
          }
          $pnpId = [string]$Adapter.PnPDeviceID
          if ([string]::IsNullOrWhiteSpace($pnpId) -or $pnpId -notmatch '^(?i:PCI)\\') {
            return $false
          }
          if ($null -ne (Get-Command Get-NetLbfoTeamMember -ErrorAction SilentlyContinue)) {
            $teamMembers = @(Get-NetLbfoTeamMember -ErrorAction SilentlyContinue)
            if (@($teamMembers | Where-Object {
              ([string]$_.Name -eq [string]$Adapter.Name) -or
              ([string]$_.InterfaceAlias -eq [string]$Adapter.Name) -or
              ([string]$_.InterfaceDescription -eq [string]$Adapter.InterfaceDescription)
            }).Count -gt 0) { return $false }
          }
          if ($null -ne (Get-Command Get-NetAdapterRdma -ErrorAction SilentlyContinue)) {
            $rdma = @(Get-NetAdapterRdma -Name $Adapter.Name -ErrorAction SilentlyContinue)
            if (@($rdma | Where-Object { ([string]$_.Enabled) -match '^(?i:true|enabled)$' }).Count -gt 0) {
              return $false
            }
          }
          if ($null -ne (Get-Command Get-NetAdapterQos -ErrorAction SilentlyContinue)) {
            $qos = @(Get-NetAdapterQos -Name $Adapter.Name -ErrorAction SilentlyContinue | Select-Object -First 1)
            if ($qos.Count -eq 1 -and ([string]$qos[0].Enabled) -match '^(?i:true|enabled)$') {
              return $false
            }
          }
          $props = @(Get-NetAdapterAdvancedProperty -Name $Adapter.Name -AllProperties -ErrorAction SilentlyContinue)
          foreach ($vlan in @($props | Where-Object {
            ([string]$_.RegistryKeyword) -match '^(?i:\*?vlan(id|identifier)?)$'
          })) {
            $raw = [string]@($vlan.RegistryValue)[0]
            [uint32]$number = 0
            if ([uint32]::TryParse($raw, [ref]$number)) {
              if ($number -ne 0) { return $false }
            } elseif (![string]::IsNullOrWhiteSpace($raw) -and
                      $raw -notmatch '^(?i:disabled|not present|none)$') {
              return $false
            }
          }
          return $true
        }

        function Get-LanrodorAdapterLinkBits {
          param([Parameter(Mandatory=$true)]$Adapter)
          foreach ($propertyName in @('ReceiveLinkSpeed','TransmitLinkSpeed')) {
            try {
              $candidate = [uint64]$Adapter.$propertyName
              if ($candidate -gt 0) { return $candidate }
            } catch { }
          }
          $text = [string]$Adapter.LinkSpeed
          if ($text -match '^\s*([0-9]+(?:\.[0-9]+)?)\s*(Gbps|Mbps)\s*$') {
            $number = [double]::Parse($matches[1], [Globalization.CultureInfo]::InvariantCulture)
            return [uint64]($number * $(if ($matches[2] -eq 'Gbps') { 1000000000 } else { 1000000 }))
          }
          return [uint64]0
        }

        function Get-LanrodorDriverFingerprint {
          param([Parameter(Mandatory=$true)]$Adapter)
          return ('{0}|{1}|{2}|{3}' -f $Adapter.ComponentID, $Adapter.DriverProvider, $Adapter.DriverVersion, $Adapter.DriverDate)
        }

        $baseTargets = @(
          @{ Keyword='*EEE'; Value='0' },
          @{ Keyword='*LsoV1IPv4'; Value='1' },
          @{ Keyword='*LsoV2IPv4'; Value='1' },
          @{ Keyword='*LsoV2IPv6'; Value='1' },
          @{ Keyword='*IPChecksumOffloadIPv4'; Value='3' },
          @{ Keyword='*TCPChecksumOffloadIPv4'; Value='3' },
          @{ Keyword='*TCPChecksumOffloadIPv6'; Value='3' },
          @{ Keyword='*UDPChecksumOffloadIPv4'; Value='3' },
          @{ Keyword='*UDPChecksumOffloadIPv6'; Value='3' },
          @{ Keyword='*RSS'; Value='1' },
          @{ Keyword='*SelectiveSuspend'; Value='0' },
          @{ Keyword='AdvancedEEE'; Value='0' },
          @{ Keyword='EnableGreenEthernet'; Value='0' },
          @{ Keyword='GigaLite'; Value='0' },
          @{ Keyword='PowerSavingMode'; Value='0' }
        )
        $pubg = @('ExecPubg','PUBGLAUNCHER','TslGame','TslGame-Win64-Shipping','TslGame_BE','TslGame_UC','TslGame_ZK')
        if ($guardGame -and (Get-Process -Name $pubg -ErrorAction SilentlyContinue)) {
          [pscustomobject]@{ Aborted=$true } | ConvertTo-Json -Compress
          return
        }
        $fingerprints = @(Get-NetAdapter -Physical -ErrorAction SilentlyContinue | Where-Object { $_.Status -eq 'Up' } |
          ForEach-Object { Get-LanrodorDriverFingerprint $_ } | Sort-Object -Unique) -join ';'
        $wiredAdapters = @(Get-NetAdapter -Physical -ErrorAction SilentlyContinue | Where-Object {
          $_.Status -eq 'Up' -and
          ($_.MediaType -eq '802.3' -or [uint32]$_.NdisPhysicalMedium -eq 14) -and
          (Test-LanrodorEligibleAdapter $_)
        })
        $wiredIndexes = @($wiredAdapters | ForEach-Object { [int]$_.ifIndex })
        $routes = @(Get-NetRoute -AddressFamily IPv4 -DestinationPrefix '0.0.0.0/0' -PolicyStore ActiveStore -ErrorAction SilentlyContinue |
          Where-Object {
            $_.NextHop -ne '0.0.0.0' -and $wiredIndexes -contains ([int]$_.InterfaceIndex)
          } | ForEach-Object {
            $routeItem = $_
            $ipif = @(Get-NetIPInterface -AddressFamily IPv4 -InterfaceIndex $routeItem.InterfaceIndex -ErrorAction SilentlyContinue |
              Select-Object -First 1)
            if ($ipif.Count -eq 1) {
              [pscustomobject]@{
                InterfaceIndex = [int]$routeItem.InterfaceIndex
                Metric = [int]$routeItem.RouteMetric + [int]$ipif[0].InterfaceMetric
              }
            }
          } | Sort-Object Metric,InterfaceIndex)
        $bestMetric = @($routes | Select-Object -First 1 | ForEach-Object { $_.Metric })
        $bestIndexes = if ($bestMetric.Count -eq 1) {
          @($routes | Where-Object Metric -eq $bestMetric[0] | Select-Object -ExpandProperty InterfaceIndex -Unique)
        } else { @() }
        $adapters = if ($bestIndexes.Count -eq 1) {
          @($wiredAdapters | Where-Object { $_.ifIndex -eq [int]$bestIndexes[0] })
        } else { @() }
        $result = [ordered]@{ Aborted=$false; Fingerprints=$fingerprints; Adapter=''; AdapterId=''; Fingerprint=''; Properties=@(); Power=''; SelectiveSuspend=''; Rss='' }
        foreach ($adapter in @($adapters | Select-Object -First 1)) {
          $props = @(Get-NetAdapterAdvancedProperty -Name $adapter.Name -AllProperties -ErrorAction SilentlyContinue)
          $targets = @($baseTargets)
          if (!$publicEdition) {
            $targets += @{ Keyword='*JumboPacket'; Value='1514' }
            $targets += @{ Keyword='*SpeedDuplex'; Value='0' }
            $targets += @{ Keyword='*PriorityVlanTag'; Value='0' }
          }
          $targets += @{ Keyword='*FlowControl'; Value='0' }
          $linkBits = Get-LanrodorAdapterLinkBits $adapter
          if (!$publicEdition -or
              ([Environment]::ProcessorCount -ge 8 -and $linkBits -gt 0 -and $linkBits -le 2500000000)) {
            $targets += @{ Keyword='*InterruptModeration'; Value='0' }
          }
          $items = foreach ($target in $targets) {
            $prop = @($props | Where-Object RegistryKeyword -eq $target.Keyword | Select-Object -First 1)
            if ($prop.Count -eq 0) { continue }
            $valid = @($prop[0].ValidRegistryValues | ForEach-Object { [string]$_ })
            if ($valid.Count -eq 0 -or $valid -notcontains [string]$target.Value) { continue }
            [pscustomobject]@{ Keyword=[string]$target.Keyword; Current=[string]@($prop[0].RegistryValue)[0]; Expected=[string]$target.Value }
          }
          $result.Adapter = [string]$adapter.Name
          $result.AdapterId = $adapter.InterfaceGuid.ToString().Trim('{','}')
          $result.Fingerprint = Get-LanrodorDriverFingerprint $adapter
          $result.Properties = @($items)
          $power = Get-NetAdapterPowerManagement -Name $adapter.Name -ErrorAction SilentlyContinue
          if ($null -ne $power) {
            $result.Power = $power.AllowComputerToTurnOffDevice.ToString()
            $result.SelectiveSuspend = [string]$power.SelectiveSuspend
          }
        }
        try { $result.Rss = (Get-NetOffloadGlobalSetting -ErrorAction Stop).ReceiveSideScaling.ToString() } catch { }
        [pscustomobject]$result | ConvertTo-Json -Compress -Depth 4
        """;

    // Every physical adapter, whatever its state, with all its advanced property values: the
    // restore looks for the adapter a backup was taken from.
    private const string InventoryScript = """
        $pubg = @('ExecPubg','PUBGLAUNCHER','TslGame','TslGame-Win64-Shipping','TslGame_BE','TslGame_UC','TslGame_ZK')
        if ($guardGame -and (Get-Process -Name $pubg -ErrorAction SilentlyContinue)) {
          [pscustomobject]@{ Aborted=$true } | ConvertTo-Json -Compress
          return
        }
        $adapters = @(Get-NetAdapter -Physical -ErrorAction Stop | ForEach-Object {
          $adapter = $_
          $values = @{}
          foreach ($prop in @(Get-NetAdapterAdvancedProperty -Name $adapter.Name -AllProperties -ErrorAction SilentlyContinue)) {
            $values[[string]$prop.RegistryKeyword] = [string]@($prop.RegistryValue)[0]
          }
          $power = Get-NetAdapterPowerManagement -Name $adapter.Name -ErrorAction SilentlyContinue
          [pscustomobject]@{
            Name = [string]$adapter.Name
            AdapterId = $adapter.InterfaceGuid.ToString().Trim('{','}')
            Fingerprint = ('{0}|{1}|{2}|{3}' -f $adapter.ComponentID, $adapter.DriverProvider, $adapter.DriverVersion, $adapter.DriverDate)
            Properties = $values
            Power = $(if ($null -ne $power) { $power.AllowComputerToTurnOffDevice.ToString() } else { '' })
          }
        })
        $rss = ''
        try { $rss = (Get-NetOffloadGlobalSetting -ErrorAction Stop).ReceiveSideScaling.ToString() } catch { }
        [pscustomobject]@{ Aborted=$false; Adapters=@($adapters); Rss=$rss } | ConvertTo-Json -Compress -Depth 4
        """;

    /// <summary>
    /// Builds the same component|provider|version|date string as the selection script, so the
    /// stored and current values compare as equal text; -Unique sorting keeps the joined order
    /// stable. -ErrorAction Stop makes a failing Get-NetAdapter a terminating error instead of an
    /// empty list.
    /// </summary>
    private const string FingerprintScript = """
        @(Get-NetAdapter -Physical -ErrorAction Stop | Where-Object { $_.Status -eq 'Up' } |
          ForEach-Object { '{0}|{1}|{2}|{3}' -f $_.ComponentID, $_.DriverProvider, $_.DriverVersion, $_.DriverDate } |
          Sort-Object -Unique) -join ';'
        """;

    /// <summary>
    /// Holds the backup lists, stored fingerprint and restart flags; Apply and Restore change them
    /// and persist them with Save.
    /// </summary>
    private readonly AppSettings _settings;

    public PingOptimizer(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// The driver fingerprints (component|provider|version|date) of the connected physical
    /// adapters, sorted and joined by ';'. "" when they cannot be read.
    /// </summary>
    public static string GetActiveNetworkDriverFingerprint() => ReadActiveFingerprints() ?? "";

    /// <summary>
    /// True when the connected adapters' drivers differ from the saved fingerprint. An unreadable
    /// adapter list counts as no change.
    /// </summary>
    public static bool HasNetworkDriverChanged(string savedFingerprint)
    {
        // Null means the script failed; that returns false, so a failed read never reports a
        // change.
        var current = ReadActiveFingerprints();
        // A null saved value compares as "", so with nothing saved any readable non-empty list
        // counts as changed, e.g. saved "" against current "a|b|c|d" gives true.
        return current != null && !current.Equals(savedFingerprint ?? "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the adapter carrying the default route has a managed property or its power
    /// setting away from the target, e.g. after a driver reset. Unreadable state counts as none.
    /// </summary>
    public static bool HasActiveTcpInterfaceDrift()
    {
        // guardGame false means the script never aborts for a running game; a null result (failed
        // run or bad JSON) yields false.
        var state = ReadTargetAdapter(guardGame: false);
        // No adapter is selected when no wired route wins outright, which also yields false.
        return state is { Aborted: false } && state.Adapter != "" &&
               (state.Properties.Any(property => !SameValue(property.Current, property.Expected)) ||
                PowerNeedsChange(state.Power));
    }

    /// <summary>
    /// An aborted run returns without the final Save. Backups are saved before any value changes.
    /// </summary>
    public void Apply(bool enabled, Func<bool>? shouldAbort, bool allowGameInterruption, bool allowNetworkAdapterRestart)
    {
        // Checked before anything is read or cleared so a cancelled run touches neither the system
        // nor the settings.
        if (AdvancedOptimizer.AbortRequested(shouldAbort))
        {
            return;
        }
        // Runs first so the restartNow decision below sees whether an earlier pending restart has
        // already been covered by a reboot.
        ClearRestartPendingAfterReboot();
        if (!enabled)
        {
            Restore(shouldAbort, allowGameInterruption, allowNetworkAdapterRestart);
            return;
        }
        // Turning the feature off still restores above; only applying depends on this build
        // switch.
        if (!BuildProfile.ManageNetworkAdapterDriverSettings)
        {
            return;
        }

        // The game guard is on exactly when interrupting the game is not allowed; a null read
        // (failed script or unparsable output) throws instead of continuing blind.
        var state = ReadTargetAdapter(!allowGameInterruption)
            ?? throw new InvalidOperationException("랜카드 설정을 읽지 못했습니다.");
        if (state.Aborted || AdvancedOptimizer.AbortRequested(shouldAbort))
        {
            return;
        }

        var commands = new List<string>();
        var adapterChanged = false;
        if (state.Adapter != "")
        {
            // The script lists only targets the driver exposes and accepts, so each property here
            // is one the Set command can take.
            foreach (var property in state.Properties.Where(property => !SameValue(property.Current, property.Expected)))
            {
                // Reusing the record for the same adapter, driver and keyword keeps the first
                // original value across repeated applies instead of overwriting it with the
                // program's own value.
                var backup = _settings.AdapterBackups.FirstOrDefault(item =>
                    BackupMatchesAdapter(item.Name, item.AdapterId, item.DriverFingerprint, state.Adapter, state.AdapterId, state.Fingerprint) &&
                    item.RegistryKeyword.Equals(property.Keyword, StringComparison.OrdinalIgnoreCase));
                if (backup == null)
                {
                    backup = new AdapterPropertyBackupSetting { RegistryKeyword = property.Keyword, RegistryValue = property.Current };
                    _settings.AdapterBackups.Add(backup);
                }
                else if (!SameValue(property.Current, backup.AppliedRegistryValue))
                {
                    // Changed by the user since the last apply: that value is now the one to restore.
                    backup.RegistryValue = property.Current;
                }
                // Identity and driver are refreshed each time so Restore matches the adapter as it
                // is now; AppliedRegistryValue is what Restore checks before reverting.
                backup.Name = state.Adapter;
                backup.AdapterId = state.AdapterId;
                backup.DriverFingerprint = state.Fingerprint;
                backup.AppliedRegistryValue = property.Expected;
                // -NoRestart defers the effect to the next adapter restart, which
                // MarkAdapterRestart tracks; Quote protects names containing apostrophes.
                commands.Add($"Set-NetAdapterAdvancedProperty -Name {Quote(state.Adapter)} -RegistryKeyword {Quote(property.Keyword)} -RegistryValue {Quote(property.Expected)} -NoRestart");
            }

            // Only adapters whose setting is readable, supported and not already Disabled get a
            // power command and backup.
            if (PowerNeedsChange(state.Power))
            {
                var backup = _settings.AdapterPowerBackups.FirstOrDefault(item =>
                    BackupMatchesAdapter(item.Name, item.AdapterId, item.DriverFingerprint, state.Adapter, state.AdapterId, state.Fingerprint));
                if (backup == null)
                {
                    backup = new AdapterPowerManagementBackupSetting();
                    _settings.AdapterPowerBackups.Add(backup);
                }
                backup.Name = state.Adapter;
                backup.AdapterId = state.AdapterId;
                backup.DriverFingerprint = state.Fingerprint;
                // SelectiveSuspend is recorded alongside, though only AllowComputerToTurnOffDevice
                // is changed here.
                backup.SelectiveSuspend = state.SelectiveSuspend;
                backup.AllowComputerToTurnOffDevice = state.Power;
                commands.Add($"Set-NetAdapterPowerManagement -Name {Quote(state.Adapter)} -AllowComputerToTurnOffDevice {PowerAppliedValue} -NoRestart");
            }
            // Taken before the RSS command is added, so a global RSS change alone does not count
            // as an adapter change needing a restart.
            adapterChanged = commands.Count > 0;
        }

        // "" means the global setting could not be read, so it is left alone.
        if (state.Rss != "" && !SameValue(state.Rss, RssAppliedValue))
        {
            var backup = _settings.OffloadBackups.FirstOrDefault(item => item.Name.Equals(ReceiveSideScaling, StringComparison.OrdinalIgnoreCase));
            if (backup == null)
            {
                backup = new OffloadGlobalBackupSetting { Name = ReceiveSideScaling };
                _settings.OffloadBackups.Add(backup);
            }
            // Only reached while RSS differs from the target, so the recorded value is never the
            // program's own.
            backup.Value = state.Rss;
            commands.Add($"Set-NetOffloadGlobalSetting -ReceiveSideScaling {RssAppliedValue}");
        }

        // All connected adapters' fingerprints, not just the selected one, so any driver change
        // shows up in HasNetworkDriverChanged.
        _settings.NetworkDriverFingerprint = state.Fingerprints;
        // A pending restart from an earlier apply on this boot also triggers a restart now, e.g.
        // restart allowed, nothing left to change, pending true: the adapter is restarted to
        // activate the earlier changes.
        var restartNow = allowNetworkAdapterRestart && state.Adapter != "" &&
                         (adapterChanged || _settings.NetworkAdapterRestartPending);
        if (commands.Count > 0 || restartNow)
        {
            // Backups hit disk before any value changes, so an interrupted run still leaves
            // originals to restore; a failed save throws and nothing is changed.
            if (!_settings.Save())
            {
                throw new InvalidOperationException("랜카드 원래 값을 저장하지 못해 변경하지 않았습니다.");
            }
            // False from RunCommands means the game started before the commands ran, so nothing
            // was changed and the restart flags stay as they were.
            if (AdvancedOptimizer.AbortRequested(shouldAbort) ||
                !RunCommands(commands, restartNow ? [state.Adapter] : [], !allowGameInterruption, "랜카드 설정을 적용하지 못했습니다."))
            {
                return;
            }
            MarkAdapterRestart(adapterChanged, restartNow);
        }

        // Persists the restart flags and fingerprint; also reached when nothing needed changing,
        // to store the fresh fingerprint.
        _settings.Save();
    }

    /// <summary>
    /// Reverts adapter and RSS values, then older registry backups, then forgets the stored
    /// fingerprint.
    /// </summary>
    private void Restore(Func<bool>? shouldAbort, bool allowGameInterruption, bool allowNetworkAdapterRestart)
    {
        // With no backups the inventory script is skipped entirely.
        if (_settings.AdapterBackups.Count > 0 || _settings.AdapterPowerBackups.Count > 0 || _settings.OffloadBackups.Count > 0)
        {
            // The inventory covers adapters in any state, so a backup taken while an adapter was
            // up can still be matched after it goes down or is renamed.
            var inventory = Read<InventoryOutput>(ScriptWithGuard(InventoryScript, !allowGameInterruption))
                ?? throw new InvalidOperationException("랜카드 원래 값을 확인하지 못했습니다.");
            if (inventory.Aborted || AdvancedOptimizer.AbortRequested(shouldAbort))
            {
                return;
            }

            // A missing adapter list is treated as no adapters, so every adapter backup is simply
            // dropped below.
            var adapters = inventory.Adapters ?? [];
            var commands = new List<string>();
            var restarted = new List<string>();
            // A value is put back only on the same adapter and driver, and only while it still
            // holds the value this program applied; otherwise the user's value stays and the
            // record is dropped.
            foreach (var backup in _settings.AdapterBackups)
            {
                var adapter = adapters.FirstOrDefault(item =>
                    BackupMatchesAdapter(backup.Name, backup.AdapterId, backup.DriverFingerprint, item.Name, item.AdapterId, item.Fingerprint));
                // When the keyword is absent, FirstOrDefault on the dictionary returns a default
                // pair whose Value is null, which skips the record.
                var current = adapter?.Properties?.FirstOrDefault(pair => pair.Key.Equals(backup.RegistryKeyword, StringComparison.OrdinalIgnoreCase)).Value;
                if (adapter != null && current != null && SameValue(current, backup.AppliedRegistryValue))
                {
                    commands.Add($"Set-NetAdapterAdvancedProperty -Name {Quote(adapter.Name)} -RegistryKeyword {Quote(backup.RegistryKeyword)} -RegistryValue {Quote(backup.RegistryValue)} -NoRestart");
                    restarted.Add(adapter.Name);
                }
            }
            foreach (var backup in _settings.AdapterPowerBackups)
            {
                var adapter = adapters.FirstOrDefault(item =>
                    BackupMatchesAdapter(backup.Name, backup.AdapterId, backup.DriverFingerprint, item.Name, item.AdapterId, item.Fingerprint));
                // Only the two known values are passed to the cmdlet, so a blank or odd recorded
                // value is dropped rather than written.
                if (adapter != null && SameValue(adapter.Power, PowerAppliedValue) &&
                    backup.AllowComputerToTurnOffDevice is "Enabled" or "Disabled")
                {
                    commands.Add($"Set-NetAdapterPowerManagement -Name {Quote(adapter.Name)} -AllowComputerToTurnOffDevice {backup.AllowComputerToTurnOffDevice} -NoRestart");
                    restarted.Add(adapter.Name);
                }
            }
            foreach (var backup in _settings.OffloadBackups)
            {
                // Same rule as for adapters: only revert while RSS still shows the program's
                // value.
                if (backup.Name.Equals(ReceiveSideScaling, StringComparison.OrdinalIgnoreCase) &&
                    SameValue(inventory.Rss, RssAppliedValue) && backup.Value is "Enabled" or "Disabled")
                {
                    commands.Add($"Set-NetOffloadGlobalSetting -ReceiveSideScaling {backup.Value}");
                }
            }

            // restarted holds one entry per reverted value; Distinct below gives each adapter a
            // single restart.
            var adapterChanged = restarted.Count > 0;
            var restartNow = allowNetworkAdapterRestart && adapterChanged;
            // With no commands there is nothing to run, and the records are still cleared below.
            if (commands.Count > 0 &&
                (AdvancedOptimizer.AbortRequested(shouldAbort) ||
                 !RunCommands(commands, restartNow ? restarted.Distinct(StringComparer.OrdinalIgnoreCase) : [], !allowGameInterruption, "랜카드 원래 값을 복원하지 못했습니다.")))
            {
                return;
            }

            // Records that matched nothing or were skipped are discarded here too, so a later
            // Restore will not retry them.
            _settings.AdapterBackups.Clear();
            _settings.AdapterPowerBackups.Clear();
            _settings.OffloadBackups.Clear();
            MarkAdapterRestart(adapterChanged, restartNow);
        }

        // Registry restore and fingerprint clearing are skipped when cancelled, leaving them for
        // the next run.
        if (AdvancedOptimizer.AbortRequested(shouldAbort))
        {
            return;
        }
        // TCP values of older versions, kept in the "Ping" registry category.
        if (_settings.RegistryBackups.Any(backup => backup.Category.Equals("Ping", StringComparison.OrdinalIgnoreCase)))
        {
            // Reverts only entries saved under this category.
            SystemTweakHelpers.RestoreRegistryValues(_settings, "Ping");
        }
        // Cleared so no fingerprint stays tied to settings that are no longer applied.
        _settings.NetworkDriverFingerprint = "";
        _settings.Save();
    }

    /// <summary>
    /// Adapter changes made with -NoRestart take effect at the adapter's next restart: now, when
    /// allowed, else at the next Windows start, which the boot marker tells apart.
    /// </summary>
    private void MarkAdapterRestart(bool adapterChanged, bool restartedNow)
    {
        // A restart just done makes every earlier -NoRestart change active, so pending and marker
        // are reset.
        if (restartedNow)
        {
            _settings.NetworkAdapterRestartPending = false;
            _settings.NetworkAdapterRestartBootMarker = "";
        }
        else if (adapterChanged)
        {
            _settings.NetworkAdapterRestartPending = true;
            // The marker of the current boot; ClearRestartPendingAfterReboot treats a different
            // marker later as proof Windows restarted.
            _settings.NetworkAdapterRestartBootMarker = OptimizationEffectValidation.GetBootMarker();
        }
    }

    /// <summary>
    /// A reboot restarts the adapters too, so a pending flag recorded on an earlier boot is no
    /// longer needed; a blank marker keeps the flag set.
    /// </summary>
    private void ClearRestartPendingAfterReboot()
    {
        if (_settings.NetworkAdapterRestartPending &&
            !string.IsNullOrWhiteSpace(_settings.NetworkAdapterRestartBootMarker) &&
            _settings.NetworkAdapterRestartBootMarker != OptimizationEffectValidation.GetBootMarker())
        {
            _settings.NetworkAdapterRestartPending = false;
            _settings.NetworkAdapterRestartBootMarker = "";
        }
    }

    /// <summary>
    /// Runs the Set commands, then the adapter restarts. False when the game started first.
    /// </summary>
    private static bool RunCommands(IEnumerable<string> commands, IEnumerable<string> restartAdapters, bool guardGame, string failure)
    {
        // With ErrorActionPreference Stop the first failing command halts the rest; the guard
        // prints Aborted and returns before any Set or restart runs.
        var script = new StringBuilder(ScriptWithGuard("""
            $ErrorActionPreference = 'Stop'
            $pubg = @('ExecPubg','PUBGLAUNCHER','TslGame','TslGame-Win64-Shipping','TslGame_BE','TslGame_UC','TslGame_ZK')
            if ($guardGame -and (Get-Process -Name $pubg -ErrorAction SilentlyContinue)) {
              'Aborted'
              return
            }
            """, guardGame));
        foreach (var command in commands)
        {
            script.AppendLine(command);
        }
        foreach (var adapter in restartAdapters)
        {
            // Restarts follow all Set commands so every -NoRestart change takes effect together.
            script.AppendLine($"Restart-NetAdapter -Name {Quote(adapter)} -Confirm:$false");
        }

        var (succeeded, output) = SystemTweakHelpers.RunPowerShellCapture(script.ToString());
        if (!succeeded)
        {
            // A failed run throws with the caller's message rather than returning false, which is
            // reserved for the game guard.
            throw new InvalidOperationException(failure);
        }
        // Only output that is exactly Aborted after trimming counts as stopped by the game guard.
        return output.Trim() != "Aborted";
    }

    /// <summary>
    /// The script keeps physical, Up, wired adapters that pass its eligibility filter, ranks their
    /// IPv4 default routes with a real next hop by route metric plus interface metric, and selects
    /// an adapter only when a single interface holds the lowest sum.
    /// </summary>
    private static TargetAdapterOutput? ReadTargetAdapter(bool guardGame) =>
        Read<TargetAdapterOutput>(ScriptWithGuard(SelectionScript, guardGame));

    private static string? ReadActiveFingerprints()
    {
        var (succeeded, output) = SystemTweakHelpers.RunPowerShellCapture(FingerprintScript);
        // Null on failure lets callers tell an unreadable list from an empty one.
        return succeeded ? output.Trim() : null;
    }

    /// <summary>
    /// Prepends the two variables every script reads, e.g. guardGame true in a public build gives
    /// "$guardGame = $true" and "$publicEdition = $true" lines before the script body.
    /// </summary>
    private static string ScriptWithGuard(string script, bool guardGame) =>
        $"$guardGame = {(guardGame ? "$true" : "$false")}{Environment.NewLine}" +
        $"$publicEdition = {(BuildProfile.IsPublicDistribution ? "$true" : "$false")}{Environment.NewLine}" +
        script + Environment.NewLine;

    /// <summary>
    /// Returns null for a failed run, blank output or JSON that does not parse; only the parse
    /// failure is logged.
    /// </summary>
    private static T? Read<T>(string script) where T : class
    {
        var (succeeded, output) = SystemTweakHelpers.RunPowerShellCapture(script);
        if (!succeeded || string.IsNullOrWhiteSpace(output))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<T>(output, JsonOptions);
        }
        catch (JsonException ex)
        {
            SystemTweakHelpers.LogApplicationFailure("랜카드 상태 해석 실패", ex);
            return null;
        }
    }

    /// <summary>
    /// The verifier's rule: by InterfaceGuid when both sides have one, else by name; a blank
    /// driver fingerprint matches any driver, otherwise it must be the adapter's own.
    /// </summary>
    private static bool BackupMatchesAdapter(string backupName, string backupId, string backupFingerprint,
        string adapterName, string adapterId, string adapterFingerprint)
    {
        // GUIDs win when both sides have one, braces ignored: "{AB}" matches "ab" even under a new
        // name; otherwise names are compared case-insensitively.
        var sameAdapter = !string.IsNullOrWhiteSpace(backupId) && !string.IsNullOrWhiteSpace(adapterId)
            ? backupId.Trim('{', '}').Equals(adapterId.Trim('{', '}'), StringComparison.OrdinalIgnoreCase)
            : backupName.Equals(adapterName, StringComparison.OrdinalIgnoreCase);
        return sameAdapter &&
               (string.IsNullOrWhiteSpace(backupFingerprint) ||
                backupFingerprint.Equals(adapterFingerprint, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Unreadable (""), "Unsupported" and already-"Disabled" states need no power command.
    /// </summary>
    private static bool PowerNeedsChange(string power) =>
        power != "" && !SameValue(power, "Unsupported") && !SameValue(power, PowerAppliedValue);

    /// <summary>
    /// Trims and ignores case, e.g. " enabled" equals "Enabled"; two nulls count as equal.
    /// </summary>
    private static bool SameValue(string? left, string? right) =>
        string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Wraps in single quotes and doubles inner ones, so Eth'1 becomes 'Eth''1' and cannot end the
    /// PowerShell string early.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// Shape of the selection script's JSON; Adapter and its identity fields stay "" when no single
    /// adapter wins, and only Aborted is set when the game guard trips.
    /// </summary>
    private sealed class TargetAdapterOutput
    {
        public bool Aborted { get; set; }
        public string Fingerprints { get; set; } = "";
        public string Adapter { get; set; } = "";
        public string AdapterId { get; set; } = "";
        public string Fingerprint { get; set; } = "";
        public List<TargetProperty> Properties { get; set; } = [];
        public string Power { get; set; } = "";
        public string SelectiveSuspend { get; set; } = "";
        public string Rss { get; set; } = "";
    }

    /// <summary>
    /// One target the driver exposes, with the adapter's first current registry value and the value
    /// to write.
    /// </summary>
    private sealed class TargetProperty
    {
        public string Keyword { get; set; } = "";
        public string Current { get; set; } = "";
        public string Expected { get; set; } = "";
    }

    /// <summary>
    /// Shape of the inventory script's JSON, covering every physical adapter plus the global RSS
    /// state.
    /// </summary>
    private sealed class InventoryOutput
    {
        public bool Aborted { get; set; }
        public List<InventoryAdapter>? Adapters { get; set; }
        public string Rss { get; set; } = "";
    }

    private sealed class InventoryAdapter
    {
        public string Name { get; set; } = "";
        public string AdapterId { get; set; } = "";
        public string Fingerprint { get; set; } = "";
        /// <summary>
        /// Registry keyword to its first current value, for every advanced property the adapter
        /// reports.
        /// </summary>
        public Dictionary<string, string>? Properties { get; set; }
        public string Power { get; set; } = "";
    }
}
