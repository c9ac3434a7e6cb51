# Stand-in for Windows' NetAdapter module: Get-NetAdapter, Get-NetAdapterAdvancedProperty and
# Set-NetAdapterAdvancedProperty, with only the parameters and properties that Unlock Power uses.
# The adapters are Linux's interfaces; their drivers' advanced properties are a device, kept in the
# state file stubs/.state/netadapter.txt ("name keyword value" a line). Each real interface (one
# with a device behind it) starts with the power-saving keywords below at "1".

$State = Join-Path $PSScriptRoot '../../.state/netadapter.txt'
$Keywords = '*EEE', 'AdvancedEEE', 'EnableGreenEthernet', 'GigaLite', 'PowerSavingMode', 'ULPMode', '*SelectiveSuspend'

function Read-State {
    $rows = [System.Collections.Generic.List[object]]::new()
    if (Test-Path $State) { foreach ($l in Get-Content $State) { $f = -split $l; if ($f.Count -eq 3) { $rows.Add([pscustomobject]@{ Name = $f[0]; RegistryKeyword = $f[1]; RegistryValue = $f[2] }) } } }
    $new = $false
    foreach ($d in Get-ChildItem /sys/class/net) {
        if (-not (Test-Path "$($d.FullName)/device") -or ($rows | Where-Object Name -eq $d.Name)) { continue }
        foreach ($k in $Keywords) { $rows.Add([pscustomobject]@{ Name = $d.Name; RegistryKeyword = $k; RegistryValue = '1' }) }
        $new = $true
    }
    if ($new) { Save-State $rows }
    $rows
}

function Save-State($rows) {
    New-Item -ItemType Directory -Force (Split-Path $State) | Out-Null
    Set-Content $State ($rows | ForEach-Object { "$($_.Name) $($_.RegistryKeyword) $($_.RegistryValue)" })
}

function Get-NetAdapter([string[]]$Name) {
    foreach ($d in Get-ChildItem /sys/class/net) {
        if ($d.Name -eq 'lo' -or ($Name -and $Name -notcontains $d.Name)) { continue }
        $drv = "$($d.FullName)/device/driver"
        $desc = if (Test-Path $drv) { 'Linux ' + (Split-Path -Leaf (Get-Item $drv).LinkTarget) + ' adapter' } else { 'Linux virtual adapter' }
        [pscustomobject]@{ Name = $d.Name; InterfaceDescription = $desc }
    }
}

function Get-NetAdapterAdvancedProperty([string[]]$Name) {
    Read-State | Where-Object { -not $Name -or $Name -contains $_.Name } | ForEach-Object { $_.PSObject.Copy() }
}

function Set-NetAdapterAdvancedProperty([string]$Name, [string]$RegistryKeyword, [string]$RegistryValue) {
    $rows = Read-State
    $row = $rows | Where-Object { $_.Name -eq $Name -and $_.RegistryKeyword -eq $RegistryKeyword }
    if (-not $row) { Write-Error "No matching keyword '$RegistryKeyword' on adapter '$Name'"; return }
    $row.RegistryValue = $RegistryValue
    Save-State $rows
}

Export-ModuleMember -Function Get-NetAdapter, Get-NetAdapterAdvancedProperty, Set-NetAdapterAdvancedProperty
