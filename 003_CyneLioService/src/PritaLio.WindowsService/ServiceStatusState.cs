/*
 * Holds the service's current status as one snapshot record that several writers replace and
 * readers fetch whole. Each method takes the lock, builds a new snapshot from the previous one
 * plus its inputs, and swaps the field. Because of that, Read never returns a mix of two updates,
 * and the class never alters a snapshot after storing it. Update sets the tunnel and protection
 * flags and decides which earlier telemetry survives. UpdateTransport gates its values on the
 * stored tunnel flag, so its result depends on the latest Update. A path diagnostic run is reset
 * by BeginPathDiagnostic and then merged piece by piece by UpdatePathDiagnostic.
 */
namespace PritaLio.WindowsService;

internal sealed class ServiceStatusState
{
    /// <summary>
    /// Guards every read and replacement of _snapshot; no method hands out the lock.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Until the first Update, the status reads as phase Starting, with tunnel and device
    /// protection both false, no message, and the time this object was created.
    /// </summary>
    private ServiceStatusSnapshot _snapshot = new(
        "Starting",
        false,
        false,
        null,
        DateTimeOffset.UtcNow);

    /// <summary>
    /// Records a phase change and the tunnel and whole-device flags, and decides which earlier
    /// telemetry still applies. When the tunnel is down, live values are cleared: peer connection
    /// and direct path become false, latency and the direct path statuses become null, and
    /// throughput, current queue depth and every recent-window queue and drop figure become 0.
    /// Running totals, peak queue depth, relay state, context and all path diagnostic fields carry
    /// over unchanged. The public IP is kept only while whole-device protection is on.
    /// </summary>
    public void Update(
        string phase,
        bool tunnelConnected,
        bool wholeDeviceProtected,
        string? message = null)
    {
        lock (_sync)
        {
            // A fresh constructor call rather than a with-expression, so only the properties named
            // in this initializer come from the old snapshot; anything left out takes its
            // constructor or default value. Example: Update("Reconnecting", false, true) after a
            // snapshot with UplinkQueueDepth 12, PeakUplinkQueueDepth 40 and PublicIp set gives
            // depth 0, peak 40 and the same PublicIp.
            _snapshot = new ServiceStatusSnapshot(
                phase, tunnelConnected, wholeDeviceProtected, message,
                DateTimeOffset.UtcNow)
            {
                Role = _snapshot.Role,
                FailoverMode = _snapshot.FailoverMode,
                TrafficMode = _snapshot.TrafficMode,
                RelayConnected = _snapshot.RelayConnected,
                PeerConnected = tunnelConnected && _snapshot.PeerConnected,
                PublicIp = wholeDeviceProtected ? _snapshot.PublicIp : null,
                TunnelLatencyMs = tunnelConnected ? _snapshot.TunnelLatencyMs : null,
                LastHealthCheckUtc = _snapshot.LastHealthCheckUtc,
                TunnelThroughputMbps = tunnelConnected
                    ? _snapshot.TunnelThroughputMbps : 0,
                ForwardedPackets = _snapshot.ForwardedPackets,
                DirectPathActive = tunnelConnected && _snapshot.DirectPathActive,
                DirectPathStatus = tunnelConnected
                    ? _snapshot.DirectPathStatus : null,
                DirectPortMappingStatus = tunnelConnected
                    ? _snapshot.DirectPortMappingStatus : null,
                DirectProbeAttempts = _snapshot.DirectProbeAttempts,
                DirectAuthenticatedControls =
                    _snapshot.DirectAuthenticatedControls,
                DirectForwardedPackets = _snapshot.DirectForwardedPackets,
                DirectForwardedBytes = _snapshot.DirectForwardedBytes,
                TransportDroppedPackets = _snapshot.TransportDroppedPackets,
                QueueDroppedPackets = _snapshot.QueueDroppedPackets,
                UplinkQueueDepth = tunnelConnected ? _snapshot.UplinkQueueDepth : 0,
                PeakUplinkQueueDepth = _snapshot.PeakUplinkQueueDepth,
                RecentQueueSampleCount = tunnelConnected
                    ? _snapshot.RecentQueueSampleCount : 0,
                RecentQueueAverageDepth = tunnelConnected
                    ? _snapshot.RecentQueueAverageDepth : 0,
                RecentQueueActivePercent = tunnelConnected
                    ? _snapshot.RecentQueueActivePercent : 0,
                RecentQueuePeakDepth = tunnelConnected
                    ? _snapshot.RecentQueuePeakDepth : 0,
                ConsecutiveQueueActiveSeconds =
                    tunnelConnected ? _snapshot.ConsecutiveQueueActiveSeconds : 0,
                RecentTransportDroppedPackets =
                    tunnelConnected ? _snapshot.RecentTransportDroppedPackets : 0,
                RecentQueueDroppedPackets =
                    tunnelConnected ? _snapshot.RecentQueueDroppedPackets : 0,
                LastTransportCheckUtc = _snapshot.LastTransportCheckUtc,
                PathDiagnosticState = _snapshot.PathDiagnosticState,
                PathDiagnosticStage = _snapshot.PathDiagnosticStage,
                PathDiagnosticProgress = _snapshot.PathDiagnosticProgress,
                PathDiagnosticMessage = _snapshot.PathDiagnosticMessage,
                PathDiagnosticP1Mbps = _snapshot.PathDiagnosticP1Mbps,
                PathDiagnosticP4LogicalMbps = _snapshot.PathDiagnosticP4LogicalMbps,
                PathDiagnosticP4Mbps = _snapshot.PathDiagnosticP4Mbps,
                PathDiagnosticReverseP1Mbps = _snapshot.PathDiagnosticReverseP1Mbps,
                PathDiagnosticWireGuardUploadMbps =
                    _snapshot.PathDiagnosticWireGuardUploadMbps,
                PathDiagnosticWireGuardDownloadMbps =
                    _snapshot.PathDiagnosticWireGuardDownloadMbps,
                PathDiagnosticWireGuardUploadParallelMbps =
                    _snapshot.PathDiagnosticWireGuardUploadParallelMbps,
                PathDiagnosticWireGuardDownloadParallelMbps =
                    _snapshot.PathDiagnosticWireGuardDownloadParallelMbps,
                PathDiagnosticP4Available = _snapshot.PathDiagnosticP4Available,
                PathDiagnosticP4UnavailableReason =
                    _snapshot.PathDiagnosticP4UnavailableReason,
                PathDiagnosticReadyLanes = _snapshot.PathDiagnosticReadyLanes,
                PathDiagnosticPeerLanesReady =
                    _snapshot.PathDiagnosticPeerLanesReady,
                PathDiagnosticLocalLanesReadyAcknowledged =
                    _snapshot.PathDiagnosticLocalLanesReadyAcknowledged,
                PathDiagnosticVerdict = _snapshot.PathDiagnosticVerdict,
                PathDiagnosticQueueSummary = _snapshot.PathDiagnosticQueueSummary,
                PathDiagnosticUpdatedUtc = _snapshot.PathDiagnosticUpdatedUtc
            };
        }
    }

    /// <summary>
    /// Stores the role and the failover and traffic modes, converting each mode to its command
    /// string through AgentRuntimeSettings.ToCommandValue. Update copies these three fields
    /// forward, so they persist across phase changes.
    /// </summary>
    public void SetContext(
        string role,
        ClientFailoverMode failoverMode,
        ClientTrafficMode trafficMode)
    {
        // Checked before the lock, so a null, empty or whitespace role throws and leaves the
        // snapshot untouched.
        ArgumentException.ThrowIfNullOrWhiteSpace(role);
        lock (_sync)
        {
            _snapshot = _snapshot with
            {
                Role = role,
                FailoverMode = AgentRuntimeSettings.ToCommandValue(failoverMode),
                TrafficMode = AgentRuntimeSettings.ToCommandValue(trafficMode),
                UpdatedUtc = DateTimeOffset.UtcNow
            };
        }
    }

    /// <summary>
    /// Relay state is independent of the tunnel flag, because Update carries it forward whatever
    /// tunnelConnected is.
    /// </summary>
    public void SetRelayConnected(bool connected)
    {
        lock (_sync)
        {
            _snapshot = _snapshot with
            {
                RelayConnected = connected,
                UpdatedUtc = DateTimeOffset.UtcNow
            };
        }
    }

    /// <summary>
    /// Applies a health check result as given, with no gating on the tunnel flag, so a null
    /// publicIp or latency clears the stored value. A later Update with tunnelConnected false still
    /// forces PeerConnected false and latency null, and one with wholeDeviceProtected false clears
    /// PublicIp.
    /// </summary>
    public void UpdateTelemetry(
        bool peerConnected, string? publicIp, int? tunnelLatencyMs, DateTimeOffset checkedUtc)
    {
        lock (_sync)
        {
            _snapshot = _snapshot with
            {
                PeerConnected = peerConnected,
                PublicIp = publicIp,
                TunnelLatencyMs = tunnelLatencyMs,
                LastHealthCheckUtc = checkedUtc,
                UpdatedUtc = DateTimeOffset.UtcNow
            };
        }
    }

    /// <summary>
    /// Merges a transport telemetry sample but trusts its live values only while the stored
    /// snapshot says the tunnel is connected, so it must follow the Update that sets that flag.
    /// </summary>
    public void UpdateTransport(TransportTelemetry telemetry)
    {
        ArgumentNullException.ThrowIfNull(telemetry);
        lock (_sync)
        {
            // Read inside the lock so the flag used for gating cannot change before the new
            // snapshot is stored.
            bool connected = _snapshot.TunnelConnected;
            // When disconnected, throughput, current queue depth and the recent-window figures
            // become 0, direct path becomes false with null statuses, and the direct counters and
            // peak queue depth keep their previous values instead of the sample's.
            // ForwardedPackets, both dropped-packet totals and LastTransportCheckUtc come from the
            // sample in either case. Example: with the tunnel down, a sample reporting
            // UplinkQueueDepth 8 and DroppedPackets 3 stores depth 0 and TransportDroppedPackets
            // 3.
            _snapshot = _snapshot with
            {
                TunnelThroughputMbps = connected ? telemetry.ThroughputMbps : 0,
                ForwardedPackets = telemetry.ForwardedPackets,
                DirectPathActive = connected && telemetry.DirectPathActive,
                DirectPathStatus = connected ? telemetry.DirectPathStatus : null,
                DirectPortMappingStatus = connected
                    ? telemetry.DirectPortMappingStatus : null,
                DirectProbeAttempts = connected
                    ? telemetry.DirectProbeAttempts : _snapshot.DirectProbeAttempts,
                DirectAuthenticatedControls = connected
                    ? telemetry.DirectAuthenticatedControls
                    : _snapshot.DirectAuthenticatedControls,
                DirectForwardedPackets = connected
                    ? telemetry.DirectForwardedPackets
                    : _snapshot.DirectForwardedPackets,
                DirectForwardedBytes = connected
                    ? telemetry.DirectForwardedBytes
                    : _snapshot.DirectForwardedBytes,
                TransportDroppedPackets = telemetry.DroppedPackets,
                QueueDroppedPackets = telemetry.QueueDroppedPackets,
                UplinkQueueDepth = connected ? telemetry.UplinkQueueDepth : 0,
                PeakUplinkQueueDepth = connected
                    ? telemetry.PeakUplinkQueueDepth
                    : _snapshot.PeakUplinkQueueDepth,
                RecentQueueSampleCount = connected
                    ? telemetry.RecentQueueSampleCount : 0,
                RecentQueueAverageDepth = connected
                    ? telemetry.RecentQueueAverageDepth : 0,
                RecentQueueActivePercent = connected
                    ? telemetry.RecentQueueActivePercent : 0,
                RecentQueuePeakDepth = connected ? telemetry.RecentQueuePeakDepth : 0,
                ConsecutiveQueueActiveSeconds = connected
                    ? telemetry.ConsecutiveQueueActiveSeconds : 0,
                RecentTransportDroppedPackets = connected
                    ? telemetry.RecentTransportDroppedPackets : 0,
                RecentQueueDroppedPackets = connected
                    ? telemetry.RecentQueueDroppedPackets : 0,
                LastTransportCheckUtc = telemetry.CheckedUtc,
                UpdatedUtc = DateTimeOffset.UtcNow
            };
        }
    }

    /// <summary>
    /// Merges one progress report from a path diagnostic run. State, progress and message always
    /// replace the stored values. Every optional argument left null keeps its stored value, so this
    /// method can set a result but never clear one back to null; only BeginPathDiagnostic does
    /// that.
    /// </summary>
    public void UpdatePathDiagnostic(
        string state,
        int progress,
        string message,
        double? p1Mbps = null,
        double? p4LogicalMbps = null,
        double? p4Mbps = null,
        int? readyLanes = null,
        string? verdict = null,
        string? queueSummary = null,
        string? stage = null,
        bool? peerLanesReady = null,
        bool? localLanesReadyAcknowledged = null,
        bool? p4Available = null,
        string? p4UnavailableReason = null,
        double? reverseP1Mbps = null,
        double? wireGuardUploadMbps = null,
        double? wireGuardDownloadMbps = null,
        double? wireGuardUploadParallelMbps = null,
        double? wireGuardDownloadParallelMbps = null)
    {
        // Only state is checked; message is stored exactly as passed.
        ArgumentException.ThrowIfNullOrWhiteSpace(state);
        lock (_sync)
        {
            // Progress is clamped to 0–100, so 130 is stored as 100 and -5 as 0. Ready lanes are
            // merged first and then clamped to 0–4: passing 6 stores 4, and passing null re-clamps
            // the stored count. Both the diagnostic timestamp and UpdatedUtc are refreshed.
            _snapshot = _snapshot with
            {
                PathDiagnosticState = state,
                PathDiagnosticStage = stage ?? _snapshot.PathDiagnosticStage,
                PathDiagnosticProgress = Math.Clamp(progress, 0, 100),
                PathDiagnosticMessage = message,
                PathDiagnosticP1Mbps = p1Mbps ?? _snapshot.PathDiagnosticP1Mbps,
                PathDiagnosticP4LogicalMbps =
                    p4LogicalMbps ?? _snapshot.PathDiagnosticP4LogicalMbps,
                PathDiagnosticP4Mbps = p4Mbps ?? _snapshot.PathDiagnosticP4Mbps,
                PathDiagnosticReverseP1Mbps =
                    reverseP1Mbps ?? _snapshot.PathDiagnosticReverseP1Mbps,
                PathDiagnosticWireGuardUploadMbps =
                    wireGuardUploadMbps
                    ?? _snapshot.PathDiagnosticWireGuardUploadMbps,
                PathDiagnosticWireGuardDownloadMbps =
                    wireGuardDownloadMbps
                    ?? _snapshot.PathDiagnosticWireGuardDownloadMbps,
                PathDiagnosticWireGuardUploadParallelMbps =
                    wireGuardUploadParallelMbps
                    ?? _snapshot.PathDiagnosticWireGuardUploadParallelMbps,
                PathDiagnosticWireGuardDownloadParallelMbps =
                    wireGuardDownloadParallelMbps
                    ?? _snapshot.PathDiagnosticWireGuardDownloadParallelMbps,
                PathDiagnosticP4Available =
                    p4Available ?? _snapshot.PathDiagnosticP4Available,
                PathDiagnosticP4UnavailableReason =
                    p4UnavailableReason ?? _snapshot.PathDiagnosticP4UnavailableReason,
                PathDiagnosticReadyLanes = Math.Clamp(
                    readyLanes ?? _snapshot.PathDiagnosticReadyLanes, 0, 4),
                PathDiagnosticPeerLanesReady =
                    peerLanesReady ?? _snapshot.PathDiagnosticPeerLanesReady,
                PathDiagnosticLocalLanesReadyAcknowledged =
                    localLanesReadyAcknowledged
                    ?? _snapshot.PathDiagnosticLocalLanesReadyAcknowledged,
                PathDiagnosticVerdict = verdict ?? _snapshot.PathDiagnosticVerdict,
                PathDiagnosticQueueSummary =
                    queueSummary ?? _snapshot.PathDiagnosticQueueSummary,
                PathDiagnosticUpdatedUtc = DateTimeOffset.UtcNow,
                UpdatedUtc = DateTimeOffset.UtcNow
            };
        }
    }

    /// <summary>
    /// Starts a new diagnostic run with state running, stage starting, progress 0 and the given
    /// message, and clears every result to null, 0 or false. It must come before the run's
    /// UpdatePathDiagnostic calls, because those keep old values wherever an argument is null and
    /// would otherwise show figures from the previous run.
    /// </summary>
    public void BeginPathDiagnostic(string message)
    {
        // A null, empty or whitespace message throws before anything changes.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        lock (_sync)
        {
            _snapshot = _snapshot with
            {
                PathDiagnosticState = "running",
                PathDiagnosticStage = "starting",
                PathDiagnosticProgress = 0,
                PathDiagnosticMessage = message,
                PathDiagnosticP1Mbps = null,
                PathDiagnosticP4LogicalMbps = null,
                PathDiagnosticP4Mbps = null,
                PathDiagnosticReverseP1Mbps = null,
                PathDiagnosticWireGuardUploadMbps = null,
                PathDiagnosticWireGuardDownloadMbps = null,
                PathDiagnosticWireGuardUploadParallelMbps = null,
                PathDiagnosticWireGuardDownloadParallelMbps = null,
                PathDiagnosticP4Available = null,
                PathDiagnosticP4UnavailableReason = null,
                PathDiagnosticReadyLanes = 0,
                PathDiagnosticPeerLanesReady = false,
                PathDiagnosticLocalLanesReadyAcknowledged = false,
                PathDiagnosticVerdict = null,
                PathDiagnosticQueueSummary = null,
                PathDiagnosticUpdatedUtc = DateTimeOffset.UtcNow,
                UpdatedUtc = DateTimeOffset.UtcNow
            };
        }
    }

    /// <summary>
    /// Returns the snapshot stored by the most recent writer. Later updates replace the field and
    /// leave the object already handed out unchanged.
    /// </summary>
    public ServiceStatusSnapshot Read()
    {
        lock (_sync)
        {
            return _snapshot;
        }
    }
}
