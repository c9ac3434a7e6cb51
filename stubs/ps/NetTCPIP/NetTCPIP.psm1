# Stand-in for Windows' NetTCPIP module: Get-NetTCPConnection, Get-NetRoute and Get-NetIPAddress,
# with only the parameters and properties that Unlock Power uses, read from Linux's ss and ip.

function Get-HostAddress([string]$s) {
    $s.Substring(0, $s.LastIndexOf(':')).Trim('[', ']') -replace '^::ffff:', '' -replace '%.*$', ''
}

function Get-NetTCPConnection([uint32[]]$OwningProcess) {
    foreach ($line in (ss -tanpH)) {
        $f = -split $line
        if ($f.Count -lt 5) { continue }
        $pids = @([regex]::Matches($line, 'pid=(\d+)') | ForEach-Object { [uint32]$_.Groups[1].Value } | Select-Object -Unique)
        foreach ($p in $pids) {
            if ($OwningProcess -and $OwningProcess -notcontains $p) { continue }
            [pscustomobject]@{ LocalAddress = (Get-HostAddress $f[3]); RemoteAddress = (Get-HostAddress $f[4]); OwningProcess = $p }
        }
    }
}

function Get-NetRoute([string]$DestinationPrefix) {
    foreach ($line in (ip -4 route show)) {
        $f = -split $line
        $prefix = if ($f[0] -eq 'default') { '0.0.0.0/0' } elseif ($f[0] -notmatch '/') { $f[0] + '/32' } else { $f[0] }
        if ($DestinationPrefix -and $prefix -ne $DestinationPrefix) { continue }
        $via = [array]::IndexOf($f, 'via'); $dev = [array]::IndexOf($f, 'dev')
        [pscustomobject]@{ NextHop = $(if ($via -ge 0) { $f[$via + 1] } else { '0.0.0.0' }); InterfaceAlias = $(if ($dev -ge 0) { $f[$dev + 1] } else { '' }) }
    }
}

function Get-NetIPAddress([string]$AddressFamily, [string[]]$IPAddress) {
    foreach ($line in (ip -o addr show)) {
        $f = -split $line
        $fam = if ($f[2] -eq 'inet') { 'IPv4' } elseif ($f[2] -eq 'inet6') { 'IPv6' } else { continue }
        $a = $f[3] -replace '/.*$', ''
        if ($AddressFamily -and $fam -ne $AddressFamily) { continue }
        if ($IPAddress -and $IPAddress -notcontains $a) { continue }
        [pscustomobject]@{ IPAddress = $a; InterfaceAlias = $f[1] }
    }
}

Export-ModuleMember -Function Get-NetTCPConnection, Get-NetRoute, Get-NetIPAddress
