# Writes a CyneLio diagnostic report to -OutputPath: the service, a configuration summary (no keys), the runtime
# settings, the service's status, and the network state. The tray runs it elevated from the install folder.
param([Parameter(Mandatory = $true)][string]$OutputPath)

$installRoot = Join-Path $env:ProgramFiles 'CyneLio'
$dataRoot = Join-Path $env:ProgramData 'CyneLio'
$report = New-Object System.Collections.Generic.List[string]

function Add-Section([string]$Title, [scriptblock]$Body) {
    $report.Add("== $Title")
    try { $report.Add(((& $Body) | Out-String -Width 200).TrimEnd()) }
    catch { $report.Add("error: $($_.Exception.Message)") }
    $report.Add('')
}

function Get-CyneLioStatus {
    $pipe = New-Object System.IO.Pipes.NamedPipeClientStream('.', 'PritaLioVpn.Status.v1', [System.IO.Pipes.PipeDirection]::InOut)
    try {
        $pipe.Connect(1000)
        $writer = New-Object System.IO.StreamWriter($pipe, (New-Object System.Text.UTF8Encoding($false)), 1024, $true)
        $writer.AutoFlush = $true
        $reader = New-Object System.IO.StreamReader($pipe, [System.Text.Encoding]::UTF8, $true, 1024, $true)
        $writer.WriteLine('status')
        $reader.ReadLine() | ConvertFrom-Json
    }
    finally { $pipe.Dispose() }
}

Add-Section 'Report' { "CyneLio diagnostics created $((Get-Date).ToUniversalTime().ToString('u')) on $env:COMPUTERNAME" }
Add-Section 'Service' { Get-Service -Name PritaLioAgent | Format-List Name, Status, StartType }
Add-Section 'Configuration summary' {
    $config = Join-Path $dataRoot 'agent-config.dpapi'
    if (Test-Path $config) { & (Join-Path $installRoot 'CyneLio.Service.exe') configuration-summary $config 2>&1 }
    else { 'No protected endpoint configuration.' }
}
Add-Section 'Runtime settings' {
    $settings = Join-Path $dataRoot 'runtime-settings.json'
    if (Test-Path $settings) { Get-Content -Raw $settings } else { 'Defaults: auto-fallback, whole-device.' }
}
Add-Section 'Status' { Get-CyneLioStatus | Format-List }
Add-Section 'Network adapters' { Get-NetAdapter | Format-Table Name, InterfaceDescription, Status, LinkSpeed -AutoSize }
Add-Section 'IPv4 addresses' { Get-NetIPAddress -AddressFamily IPv4 | Format-Table InterfaceAlias, IPAddress, PrefixLength -AutoSize }
Add-Section 'IPv4 routes' {
    Get-NetRoute -AddressFamily IPv4 | Sort-Object RouteMetric | Select-Object -First 40 |
        Format-Table DestinationPrefix, NextHop, InterfaceAlias, RouteMetric -AutoSize
}
Add-Section 'WireGuard tunnel' {
    & (Join-Path $env:ProgramFiles 'WireGuard\wg.exe') show CyneLio 2>&1 | Where-Object { $_ -notmatch 'private key' }
}
Add-Section 'Recent service events' {
    Get-EventLog -LogName Application -Source PritaLioAgent -Newest 30 | Format-Table TimeGenerated, EntryType, Message -AutoSize -Wrap
}

Set-Content -Path $OutputPath -Value $report -Encoding UTF8
