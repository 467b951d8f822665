# Stand-in for Windows' powercfg.exe (/getactivescheme, /query, /setacvalueindex, /setactive) and the
# ScheduledTasks cmdlets Get-ScheduledTask / Unregister-ScheduledTask. Power plans start as Windows'
# three built-in schemes (Balanced active, CPU maximum 100% on AC and DC); plans and tasks live in
# the stand-in state file, so a Set is seen by the next Get.

$script:Subgroups = @{
    'SUB_PROCESSOR' = @{ Guid = '54533251-82be-4824-96c1-47b60b740d00'; Name = 'Processor power management' }
}
$script:Settings = @{
    'PROCTHROTTLEMAX' = @{ Guid = 'bc5038f7-23e0-4960-96da-33abaf5935ec'; Subgroup = 'SUB_PROCESSOR'; Name = 'Maximum processor state'; Min = 0; Max = 100; Unit = '%'; Default = 100 }
}

function Get-StandInPowerState([hashtable] $State) {
    if (-not $State.ContainsKey('Power')) {
        $State['Power'] = @{
            ActiveScheme = '381b4222-f694-41f0-9685-ff5bb260df2e'
            Schemes = @{
                '381b4222-f694-41f0-9685-ff5bb260df2e' = @{ Name = 'Balanced'; Values = @{} }
                '8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c' = @{ Name = 'High performance'; Values = @{} }
                'a1841308-3541-4fab-bc81-f71556f20b4a' = @{ Name = 'Power saver'; Values = @{} }
            }
        }
    }
    return $State['Power']
}

function Resolve-StandInAlias([hashtable] $Table, [string] $Name) {
    foreach ($alias in $Table.Keys) {
        if ($alias -ieq $Name -or $Table[$alias].Guid -ieq $Name) { return $alias }
    }
    return $null
}

function Write-PowercfgError([string] $Message) {
    [Console]::Error.WriteLine($Message)
    $global:LASTEXITCODE = 1
}

function powercfg {
    $global:LASTEXITCODE = 0
    $state = Get-StandInState
    $power = Get-StandInPowerState $state
    $verb = ([string]$args[0]).TrimStart('/', '-').ToLowerInvariant()
    $scheme = $null
    if ($args.Count -gt 1) {
        $scheme = if ($args[1] -ieq 'SCHEME_CURRENT') { $power.ActiveScheme } else { ([string]$args[1]).ToLowerInvariant() }
        if (-not $power.Schemes.ContainsKey($scheme)) { Write-PowercfgError 'The power scheme, subgroup or setting specified does not exist.'; return }
    }
    switch ($verb) {
        'getactivescheme' {
            "Power Scheme GUID: $($power.ActiveScheme)  ($($power.Schemes[$power.ActiveScheme].Name))"
        }
        'setactive' {
            if ($null -eq $scheme) { Write-PowercfgError 'Invalid Parameters -- try "/?" for help'; return }
            $power.ActiveScheme = $scheme
            Save-StandInState $state
        }
        { $_ -in 'query', 'q' } {
            $subgroup = Resolve-StandInAlias $script:Subgroups $args[2]
            $setting = Resolve-StandInAlias $script:Settings $args[3]
            if ($null -eq $subgroup -or $null -eq $setting -or $script:Settings[$setting].Subgroup -ne $subgroup) {
                Write-PowercfgError 'The power scheme, subgroup or setting specified does not exist.'; return
            }
            $info = $script:Settings[$setting]
            $value = $power.Schemes[$scheme].Values["$subgroup/$setting"]
            $ac = if ($value) { $value.Ac } else { $info.Default }
            $dc = if ($value) { $value.Dc } else { $info.Default }
            "Power Scheme GUID: $scheme  ($($power.Schemes[$scheme].Name))"
            "  Subgroup GUID: $($script:Subgroups[$subgroup].Guid)  ($($script:Subgroups[$subgroup].Name))"
            "    GUID Alias: $subgroup"
            "    Power Setting GUID: $($info.Guid)  ($($info.Name))"
            "      GUID Alias: $setting"
            "      Minimum Possible Setting: 0x{0:x8}" -f $info.Min
            "      Maximum Possible Setting: 0x{0:x8}" -f $info.Max
            "      Possible Settings increment: 0x00000001"
            "      Possible Settings units: $($info.Unit)"
            "    Current AC Power Setting Index: 0x{0:x8}" -f [int]$ac
            "    Current DC Power Setting Index: 0x{0:x8}" -f [int]$dc
        }
        'setacvalueindex' {
            $subgroup = Resolve-StandInAlias $script:Subgroups $args[2]
            $setting = Resolve-StandInAlias $script:Settings $args[3]
            $number = 0
            if ($null -eq $subgroup -or $null -eq $setting -or -not [int]::TryParse([string]$args[4], [ref]$number) -or
                $number -lt $script:Settings[$setting].Min -or $number -gt $script:Settings[$setting].Max) {
                Write-PowercfgError 'The power scheme, subgroup or setting specified does not exist.'; return
            }
            $values = $power.Schemes[$scheme].Values
            if (-not $values["$subgroup/$setting"]) { $values["$subgroup/$setting"] = @{ Ac = $script:Settings[$setting].Default; Dc = $script:Settings[$setting].Default } }
            $values["$subgroup/$setting"].Ac = $number
            Save-StandInState $state
        }
        default { Write-PowercfgError 'Invalid Parameters -- try "/?" for help' }
    }
}

# Tasks are kept as { TaskName, TaskPath, Execute, Arguments, RunLevel, Trigger ("Logon"/...) }.
function Get-ScheduledTask {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [string] $TaskName = '*', [string] $TaskPath = '*')
    $tasks = (Get-StandInState)['ScheduledTasks']
    $found = @($tasks | Where-Object { $_ -and $_.TaskName -like $TaskName -and $_.TaskPath -like $TaskPath })
    if ($found.Count -eq 0) {
        Write-Error -Message "No MSFT_ScheduledTask objects found with property 'TaskName' equal to '$TaskName'." -Category ObjectNotFound
        return
    }
    foreach ($task in $found) {
        [pscustomobject]@{
            TaskName  = $task.TaskName
            TaskPath  = $task.TaskPath
            Actions   = @([pscustomobject]@{ Execute = $task.Execute; Arguments = $task.Arguments })
            Principal = [pscustomobject]@{ RunLevel = $task.RunLevel }
            Triggers  = @([pscustomobject]@{ CimClass = [pscustomobject]@{ CimClassName = "MSFT_Task$($task.Trigger)Trigger" } })
        }
    }
}

function Unregister-ScheduledTask {
    [CmdletBinding(SupportsShouldProcess = $true, ConfirmImpact = 'High')]
    param([Parameter(Position = 0)] [string] $TaskName, [string] $TaskPath = '*')
    $state = Get-StandInState
    $tasks = @($state['ScheduledTasks'] | Where-Object { $_ })
    $kept = @($tasks | Where-Object { -not ($_.TaskName -like $TaskName -and $_.TaskPath -like $TaskPath) })
    if ($kept.Count -eq $tasks.Count) {
        Write-Error -Message "No MSFT_ScheduledTask objects found with property 'TaskName' equal to '$TaskName'." -Category ObjectNotFound
        return
    }
    if ($PSCmdlet.ShouldProcess($TaskName)) {
        $state['ScheduledTasks'] = $kept
        Save-StandInState $state
    }
}

Export-ModuleMember -Function powercfg, Get-ScheduledTask, Unregister-ScheduledTask
