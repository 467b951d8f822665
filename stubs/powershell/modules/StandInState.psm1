# Stand-in state of Windows device settings (adapter properties, power plan values, tasks, ...):
# one JSON file, so a Set is seen by the next Get. $env:PUBG_STANDIN_STATE names it.
function Get-StandInStatePath {
    if ($env:PUBG_STANDIN_STATE) { return $env:PUBG_STANDIN_STATE }
    return Join-Path $HOME '.pubg-standin/state.json'
}

function Get-StandInState {
    $path = Get-StandInStatePath
    if (Test-Path -LiteralPath $path) {
        return (Get-Content -LiteralPath $path -Raw | ConvertFrom-Json -AsHashtable)
    }
    return @{}
}

function Save-StandInState([hashtable] $State) {
    $path = Get-StandInStatePath
    $folder = Split-Path -Parent $path
    if (-not (Test-Path -LiteralPath $folder)) { New-Item -ItemType Directory -Path $folder | Out-Null }
    $State | ConvertTo-Json -Depth 10 | Set-Content -LiteralPath $path -Encoding utf8
}

Export-ModuleMember -Function Get-StandInStatePath, Get-StandInState, Save-StandInState
