# Stand-in for Windows' NetAdapter, NetTCPIP (Get-NetRoute, Get-NetIPInterface) and
# NetOffloadGlobalSetting cmdlets, for the network scripts of OptimizationVerifier and PingOptimizer.
# Adapters are this machine's real interfaces (.NET NetworkInterface: name, status, index, MAC, link
# speed) shown as wired PCI Ethernet adapters; routes come from the real IPv4 routing table. Device
# settings (advanced properties, power management, RDMA/QoS/team flags, global RSS) live in the
# stand-in state file under "NetAdapters" (by adapter name) and "NetOffloadGlobalSetting", so a Set is
# seen by the next Get. An adapter entry may hold:
#   Virtual (true = a Hyper-V virtual adapter), InterfaceGuid, DriverVersion, LinkSpeedBits,
#   InterfaceMetric, Rdma, Qos, LbfoTeam (true = enabled/member), Advanced { keyword = value },
#   AllowComputerToTurnOffDevice, SelectiveSuspend.

# Driver defaults of the stand-in's advanced properties: keyword, display name, default, valid values.
$script:AdvancedDefaults = @(
    @('*EEE', 'Energy Efficient Ethernet', '1', @('0', '1')),
    @('AdvancedEEE', 'Advanced EEE', '1', @('0', '1')),
    @('EnableGreenEthernet', 'Green Ethernet', '1', @('0', '1')),
    @('GigaLite', 'Gigabit Lite', '1', @('0', '1')),
    @('PowerSavingMode', 'Power Saving Mode', '1', @('0', '1')),
    @('*FlowControl', 'Flow Control', '3', @('0', '1', '2', '3')),
    @('*InterruptModeration', 'Interrupt Moderation', '1', @('0', '1')),
    @('*LsoV2IPv4', 'Large Send Offload v2 (IPv4)', '1', @('0', '1')),
    @('*LsoV2IPv6', 'Large Send Offload v2 (IPv6)', '1', @('0', '1')),
    @('*IPChecksumOffloadIPv4', 'IPv4 Checksum Offload', '3', @('0', '1', '2', '3')),
    @('*TCPChecksumOffloadIPv4', 'TCP Checksum Offload (IPv4)', '3', @('0', '1', '2', '3')),
    @('*TCPChecksumOffloadIPv6', 'TCP Checksum Offload (IPv6)', '3', @('0', '1', '2', '3')),
    @('*UDPChecksumOffloadIPv4', 'UDP Checksum Offload (IPv4)', '3', @('0', '1', '2', '3')),
    @('*UDPChecksumOffloadIPv6', 'UDP Checksum Offload (IPv6)', '3', @('0', '1', '2', '3')),
    @('*RSS', 'Receive Side Scaling', '1', @('0', '1')),
    @('*JumboPacket', 'Jumbo Packet', '1514', @('1514', '4088', '9014')),
    @('*SpeedDuplex', 'Speed & Duplex', '0', @('0', '1', '2', '3', '4', '6')),
    @('*PriorityVlanTag', 'Priority & VLAN', '3', @('0', '1', '2', '3')),
    @('VlanID', 'VLAN ID', '0', @()),
    @('*WakeOnMagicPacket', 'Wake on Magic Packet', '1', @('0', '1'))
)

function Get-StandInAdapterEntry([hashtable] $State, [string] $Name, [switch] $Create) {
    if (-not $State.ContainsKey('NetAdapters')) {
        if (-not $Create) { return @{} }
        $State['NetAdapters'] = @{}
    }
    $adapters = $State['NetAdapters']
    if (-not $adapters.ContainsKey($Name)) {
        if (-not $Create) { return @{} }
        $adapters[$Name] = @{}
    }
    return $adapters[$Name]
}

function Get-StandInInterfaceIndex($Interface) {
    try { return [int]$Interface.GetIPProperties().GetIPv4Properties().Index } catch { }
    try { return [int]$Interface.GetIPProperties().GetIPv6Properties().Index } catch { }
    return 0
}

# Real interfaces except loopback and tunnels, as NetAdapter objects.
function Get-StandInAdapters {
    $state = Get-StandInState
    foreach ($nic in [System.Net.NetworkInformation.NetworkInterface]::GetAllNetworkInterfaces()) {
        if ($nic.NetworkInterfaceType -in @('Loopback', 'Tunnel')) { continue }
        $entry = Get-StandInAdapterEntry $state $nic.Name
        $mac = $nic.GetPhysicalAddress().ToString()
        $virtual = [bool]$entry['Virtual']
        $guid = if ($entry['InterfaceGuid']) { [string]$entry['InterfaceGuid'] } else {
            [guid]::new([System.Security.Cryptography.MD5]::Create().ComputeHash(
                [Text.Encoding]::UTF8.GetBytes($nic.Name + '|' + $mac))).ToString('B')
        }
        # .NET reports an unknown link speed as a negative or overflowed value; a wired PCI adapter
        # then shows the common gigabit link.
        $bits = if ($entry['LinkSpeedBits']) { [uint64]$entry['LinkSpeedBits'] } else { [int64]$nic.Speed }
        if ($bits -le 0 -or $bits -gt 400000000000) { $bits = 1000000000 }
        $speedText = if ($bits -ge 1000000000) { '{0} Gbps' -f ($bits / 1000000000) } else { '{0} Mbps' -f ($bits / 1000000) }
        $status = switch ([string]$nic.OperationalStatus) {
            'Up' { 'Up' }
            'NotPresent' { 'Not Present' }
            default { 'Disconnected' }
        }
        $description = if ($virtual) { 'Hyper-V Virtual Ethernet Adapter' } else { 'Stand-in PCIe Gigabit Ethernet Controller' }
        [pscustomobject]@{
            Name                 = $nic.Name
            InterfaceAlias       = $nic.Name
            ifAlias              = $nic.Name
            InterfaceDescription = $description
            DriverDescription    = $description
            ifIndex              = Get-StandInInterfaceIndex $nic
            InterfaceIndex       = Get-StandInInterfaceIndex $nic
            InterfaceGuid        = $guid
            Status               = $status
            MediaType            = '802.3'
            NdisPhysicalMedium   = [uint32]14
            HardwareInterface    = -not $virtual
            Virtual              = $virtual
            PnPDeviceID          = if ($virtual) { 'ROOT\VMS_MP\0000' } else { 'PCI\VEN_STANDIN&DEV_ETHERNET\' + $mac }
            ComponentID          = if ($virtual) { 'VMS_MP' } else { 'PCI\VEN_STANDIN&DEV_ETHERNET' }
            DriverProvider       = 'Stand-in'
            DriverVersion        = if ($entry['DriverVersion']) { [string]$entry['DriverVersion'] } else { '1.0.0.0' }
            DriverDate           = '2026-01-01'
            MacAddress           = (($mac -split '(..)' | Where-Object { $_ }) -join '-')
            LinkSpeed            = $speedText
            ReceiveLinkSpeed     = [uint64]$bits
            TransmitLinkSpeed    = [uint64]$bits
        }
    }
}

function Get-NetAdapter {
    [CmdletBinding()]
    param([string[]] $Name = @('*'), [switch] $Physical, [switch] $IncludeHidden)
    $found = @(Get-StandInAdapters | Where-Object {
        $adapter = $_
        (-not $Physical -or $adapter.HardwareInterface) -and
            @($Name | Where-Object { $adapter.Name -like $_ }).Count -gt 0
    })
    if ($found.Count -eq 0 -and @($Name | Where-Object { -not [WildcardPattern]::ContainsWildcardCharacters($_) }).Count -gt 0) {
        Write-Error "No MSFT_NetAdapter objects found with property 'Name' equal to '$($Name -join ',')'."
        return
    }
    $found
}

function Get-StandInNamedAdapter([string] $Name) {
    $adapter = @(Get-StandInAdapters | Where-Object Name -eq $Name) | Select-Object -First 1
    if ($null -eq $adapter) {
        throw "No MSFT_NetAdapter objects found with property 'Name' equal to '$Name'."
    }
    return $adapter
}

function Get-NetAdapterAdvancedProperty {
    [CmdletBinding()]
    param([string] $Name, [switch] $AllProperties, [string[]] $RegistryKeyword)
    try { $adapter = Get-StandInNamedAdapter $Name } catch { Write-Error $_; return }
    if ($adapter.Virtual) { return }
    $advanced = (Get-StandInAdapterEntry (Get-StandInState) $Name)['Advanced']
    foreach ($row in $script:AdvancedDefaults) {
        if ($RegistryKeyword -and $RegistryKeyword -notcontains $row[0]) { continue }
        $value = if ($advanced -and $advanced.ContainsKey($row[0])) { [string]$advanced[$row[0]] } else { $row[2] }
        [pscustomobject]@{
            Name                = $Name
            DisplayName         = $row[1]
            DisplayValue        = $value
            RegistryKeyword     = $row[0]
            RegistryValue       = @($value)
            DefaultRegistryValue = $row[2]
            ValidRegistryValues = $row[3]
        }
    }
}

function Set-NetAdapterAdvancedProperty {
    [CmdletBinding()]
    param([string] $Name, [string] $RegistryKeyword, [string[]] $RegistryValue, [switch] $NoRestart)
    try { $adapter = Get-StandInNamedAdapter $Name } catch { Write-Error $_; return }
    $row = $script:AdvancedDefaults | Where-Object { $_[0] -eq $RegistryKeyword } | Select-Object -First 1
    if ($adapter.Virtual -or $null -eq $row) {
        Write-Error "No matching keyword '$RegistryKeyword' on adapter '$Name'."
        return
    }
    $value = [string]@($RegistryValue)[0]
    if (@($row[3]).Count -gt 0 -and @($row[3]) -notcontains $value) {
        Write-Error "'$value' is not a valid value for '$RegistryKeyword'."
        return
    }
    $state = Get-StandInState
    $entry = Get-StandInAdapterEntry $state $Name -Create
    if (-not $entry.ContainsKey('Advanced')) { $entry['Advanced'] = @{} }
    $entry['Advanced'][$RegistryKeyword] = $value
    Save-StandInState $state
}

function Get-NetAdapterPowerManagement {
    [CmdletBinding()]
    param([string] $Name)
    try { $adapter = Get-StandInNamedAdapter $Name } catch { Write-Error $_; return }
    $entry = Get-StandInAdapterEntry (Get-StandInState) $Name
    $unsupported = if ($adapter.Virtual) { 'Unsupported' } else { $null }
    [pscustomobject]@{
        Name                         = $Name
        AllowComputerToTurnOffDevice = if ($unsupported) { $unsupported } elseif ($entry['AllowComputerToTurnOffDevice']) { [string]$entry['AllowComputerToTurnOffDevice'] } else { 'Enabled' }
        SelectiveSuspend             = if ($unsupported) { $unsupported } elseif ($entry['SelectiveSuspend']) { [string]$entry['SelectiveSuspend'] } else { 'Unsupported' }
    }
}

function Set-NetAdapterPowerManagement {
    [CmdletBinding()]
    param([string] $Name, [ValidateSet('Enabled', 'Disabled')][string] $AllowComputerToTurnOffDevice, [switch] $NoRestart)
    try { $adapter = Get-StandInNamedAdapter $Name } catch { Write-Error $_; return }
    if ($adapter.Virtual) { Write-Error "Power management is not supported on '$Name'."; return }
    $state = Get-StandInState
    (Get-StandInAdapterEntry $state $Name -Create)['AllowComputerToTurnOffDevice'] = $AllowComputerToTurnOffDevice
    Save-StandInState $state
}

function Restart-NetAdapter {
    [CmdletBinding(SupportsShouldProcess = $true, ConfirmImpact = 'High')]
    param([string] $Name)
    # Nothing to restart here; the adapter must exist, as on Windows.
    try { $null = Get-StandInNamedAdapter $Name } catch { Write-Error $_ }
}

function Get-NetAdapterRdma {
    [CmdletBinding()]
    param([string] $Name)
    # Adapters without RDMA return nothing, as consumer NICs do on Windows.
    if ((Get-StandInAdapterEntry (Get-StandInState) $Name)['Rdma']) {
        [pscustomobject]@{ Name = $Name; Enabled = $true }
    }
}

function Get-NetAdapterQos {
    [CmdletBinding()]
    param([string] $Name)
    if ((Get-StandInAdapterEntry (Get-StandInState) $Name)['Qos']) {
        [pscustomobject]@{ Name = $Name; Enabled = $true }
    }
}

function Get-NetLbfoTeamMember {
    [CmdletBinding()]
    param()
    Get-StandInAdapters | Where-Object { (Get-StandInAdapterEntry (Get-StandInState) $_.Name)['LbfoTeam'] } | ForEach-Object {
        [pscustomobject]@{ Name = $_.Name; InterfaceAlias = $_.Name; InterfaceDescription = $_.InterfaceDescription; Team = 'Team' }
    }
}

function Get-NetOffloadGlobalSetting {
    [CmdletBinding()]
    param()
    $global = (Get-StandInState)['NetOffloadGlobalSetting']
    [pscustomobject]@{
        ReceiveSideScaling = if ($global -and $global['ReceiveSideScaling']) { [string]$global['ReceiveSideScaling'] } else { 'Enabled' }
    }
}

function Set-NetOffloadGlobalSetting {
    [CmdletBinding()]
    param([ValidateSet('Enabled', 'Disabled')][string] $ReceiveSideScaling)
    $state = Get-StandInState
    if (-not $state.ContainsKey('NetOffloadGlobalSetting')) { $state['NetOffloadGlobalSetting'] = @{} }
    $state['NetOffloadGlobalSetting']['ReceiveSideScaling'] = $ReceiveSideScaling
    Save-StandInState $state
}

function Get-NetIPInterface {
    [CmdletBinding()]
    param([string] $AddressFamily = 'IPv4', [int[]] $InterfaceIndex, [string] $ConnectionState, [string] $InterfaceAlias)
    $state = Get-StandInState
    foreach ($nic in [System.Net.NetworkInformation.NetworkInterface]::GetAllNetworkInterfaces()) {
        $index = Get-StandInInterfaceIndex $nic
        $loopback = $nic.NetworkInterfaceType -eq 'Loopback'
        $connection = if ([string]$nic.OperationalStatus -eq 'Up') { 'Connected' } else { 'Disconnected' }
        if ($InterfaceIndex -and $InterfaceIndex -notcontains $index) { continue }
        if ($ConnectionState -and $ConnectionState -ne $connection) { continue }
        if ($InterfaceAlias -and $InterfaceAlias -ne $nic.Name) { continue }
        $metric = (Get-StandInAdapterEntry $state $nic.Name)['InterfaceMetric']
        [pscustomobject]@{
            InterfaceIndex  = $index
            InterfaceAlias  = $nic.Name
            AddressFamily   = $AddressFamily
            # Windows' automatic metric: 75 for loopback, 25 for a gigabit wired link.
            InterfaceMetric = if ($null -ne $metric) { [int]$metric } elseif ($loopback) { 75 } else { 25 }
            ConnectionState = $connection
        }
    }
}

function ConvertFrom-StandInHexAddress([string] $Hex) {
    $bytes = [BitConverter]::GetBytes([Convert]::ToUInt32($Hex, 16))
    return ([System.Net.IPAddress]::new($bytes)).ToString()
}

# IPv4 routes from the kernel's routing table (/proc/net/route), else each interface's gateways.
function Get-NetRoute {
    [CmdletBinding()]
    param([string] $AddressFamily = 'IPv4', [string] $DestinationPrefix, [string] $PolicyStore, [int[]] $InterfaceIndex)
    $indexes = @{}
    $gateways = @()
    foreach ($nic in [System.Net.NetworkInformation.NetworkInterface]::GetAllNetworkInterfaces()) {
        $indexes[$nic.Name] = Get-StandInInterfaceIndex $nic
        foreach ($gateway in $nic.GetIPProperties().GatewayAddresses) {
            if ($gateway.Address.AddressFamily -eq 'InterNetwork') {
                $gateways += [pscustomobject]@{ Alias = $nic.Name; Prefix = '0.0.0.0/0'; NextHop = $gateway.Address.ToString(); Metric = 0 }
            }
        }
    }
    $rows = if (Test-Path -LiteralPath '/proc/net/route') {
        Get-Content -LiteralPath '/proc/net/route' | Select-Object -Skip 1 | ForEach-Object {
            $f = $_ -split '\s+'
            if ($f.Count -ge 8) {
                $length = ([Convert]::ToString([Convert]::ToUInt32($f[7], 16), 2) -replace '0', '').Length
                [pscustomobject]@{ Alias = $f[0]; Prefix = "$(ConvertFrom-StandInHexAddress $f[1])/$length"; NextHop = ConvertFrom-StandInHexAddress $f[2]; Metric = [int]$f[6] }
            }
        }
    } else { $gateways }
    foreach ($row in $rows) {
        $index = $indexes[$row.Alias]
        if ($null -eq $index) { continue }
        if ($DestinationPrefix -and $row.Prefix -ne $DestinationPrefix) { continue }
        if ($InterfaceIndex -and $InterfaceIndex -notcontains $index) { continue }
        [pscustomobject]@{
            DestinationPrefix = $row.Prefix
            NextHop           = $row.NextHop
            InterfaceIndex    = $index
            InterfaceAlias    = $row.Alias
            RouteMetric       = $row.Metric
            AddressFamily     = 'IPv4'
        }
    }
}

Export-ModuleMember -Function Get-NetAdapter, Get-NetAdapterAdvancedProperty, Set-NetAdapterAdvancedProperty,
    Get-NetAdapterPowerManagement, Set-NetAdapterPowerManagement, Restart-NetAdapter, Get-NetAdapterRdma,
    Get-NetAdapterQos, Get-NetLbfoTeamMember, Get-NetOffloadGlobalSetting, Set-NetOffloadGlobalSetting,
    Get-NetIPInterface, Get-NetRoute
