# Reads the CyneLio status pipe once a second for -DurationMinutes and logs latency, throughput and drops to a CSV
# file on the desktop. The tray starts it from the install folder ("1시간 게임 품질 기록").
param([ValidateRange(1, 1440)][int]$DurationMinutes = 60)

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

$log = Join-Path ([Environment]::GetFolderPath('Desktop')) ('RozeVPN-GameQuality-{0:yyyyMMdd-HHmmss}.csv' -f (Get-Date))
'time,phase,latency_ms,throughput_mbps,forwarded_packets,transport_drops,queue_drops,queue_depth,direct_path' | Set-Content -Path $log -Encoding UTF8
Write-Host "Recording CyneLio game quality for $DurationMinutes minute(s) to $log"
$end = (Get-Date).AddMinutes($DurationMinutes)
while ((Get-Date) -lt $end) {
    $time = (Get-Date).ToString('s')
    try {
        $s = Get-CyneLioStatus
        "$time,$($s.Phase),$($s.TunnelLatencyMs),$([Math]::Round($s.TunnelThroughputMbps, 2)),$($s.ForwardedPackets),$($s.TransportDroppedPackets),$($s.QueueDroppedPackets),$($s.UplinkQueueDepth),$($s.DirectPathActive)" |
            Add-Content -Path $log -Encoding UTF8
    }
    catch { "$time,unreachable,,,,,,," | Add-Content -Path $log -Encoding UTF8 }
    Start-Sleep -Seconds 1
}
Write-Host "Saved $log"
