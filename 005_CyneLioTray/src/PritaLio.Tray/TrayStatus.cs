/*
 * An immutable status snapshot with no behaviour: five core values are required by the
 * constructor, and every other field is an optional init-only property set through an object
 * initializer or a `with` expression. Being a record, two snapshots compare equal only when all of
 * their properties match.
 */
using System;

namespace PritaLio.Tray;

/// <summary>
/// The positional parameters become init-only properties and form the only constructor, so these
/// five must be supplied on every construction.
/// </summary>
internal sealed record TrayStatus(
    string Phase,
    bool TunnelConnected,
    bool WholeDeviceProtected,
    string Message,
    DateTimeOffset UpdatedUtc)
{
    /// <summary>
    /// Properties left out of an initializer keep their type defaults: strings are null, numbers
    /// are zero and flags are false.
    /// </summary>
    public string Role { get; init; }
    public string FailoverMode { get; init; }
    public string TrafficMode { get; init; }
    public bool RelayConnected { get; init; }
    public bool PeerConnected { get; init; }
    public string PublicIp { get; init; }
    /// <summary>
    /// Being nullable, this keeps an unset latency (null) distinct from a measured 0 ms.
    /// </summary>
    public int? TunnelLatencyMs { get; init; }
    public DateTimeOffset? LastHealthCheckUtc { get; init; }
    public double TunnelThroughputMbps { get; init; }
    public long ForwardedPackets { get; init; }
    public bool DirectPathActive { get; init; }
    public string DirectPathStatus { get; init; }
    public string DirectPortMappingStatus { get; init; }
    public long DirectProbeAttempts { get; init; }
    public long DirectAuthenticatedControls { get; init; }
    public long DirectForwardedPackets { get; init; }
    public long DirectForwardedBytes { get; init; }
    public long TransportDroppedPackets { get; init; }
    public long QueueDroppedPackets { get; init; }
    public int UplinkQueueDepth { get; init; }
    public int PeakUplinkQueueDepth { get; init; }
    public int RecentQueueSampleCount { get; init; }
    public double RecentQueueAverageDepth { get; init; }
    public double RecentQueueActivePercent { get; init; }
    public int RecentQueuePeakDepth { get; init; }
    public int ConsecutiveQueueActiveSeconds { get; init; }
    public long RecentTransportDroppedPackets { get; init; }
    public long RecentQueueDroppedPackets { get; init; }
    public DateTimeOffset? LastTransportCheckUtc { get; init; }

    /// <summary>
    /// This is the only property with an explicit default, so a snapshot built without diagnostic
    /// values reads "idle" here, not null.
    /// </summary>
    public string PathDiagnosticState { get; init; } = "idle";
    public string PathDiagnosticStage { get; init; }
    public int PathDiagnosticProgress { get; init; }
    public string PathDiagnosticMessage { get; init; }
    /// <summary>
    /// Each nullable rate stays null unless it is set, which keeps it distinct from a rate of 0.
    /// </summary>
    public double? PathDiagnosticP1Mbps { get; init; }
    public double? PathDiagnosticP4LogicalMbps { get; init; }
    public double? PathDiagnosticP4Mbps { get; init; }
    public double? PathDiagnosticReverseP1Mbps { get; init; }
    public double? PathDiagnosticWireGuardUploadMbps { get; init; }
    public double? PathDiagnosticWireGuardDownloadMbps { get; init; }
    public double? PathDiagnosticWireGuardUploadParallelMbps { get; init; }
    public double? PathDiagnosticWireGuardDownloadParallelMbps { get; init; }
    /// <summary>
    /// Three states are possible: null when unset, plus true and false.
    /// </summary>
    public bool? PathDiagnosticP4Available { get; init; }
    public string PathDiagnosticP4UnavailableReason { get; init; }
    public int PathDiagnosticReadyLanes { get; init; }
    public bool PathDiagnosticPeerLanesReady { get; init; }
    public bool PathDiagnosticLocalLanesReadyAcknowledged { get; init; }
    public string PathDiagnosticVerdict { get; init; }
    public string PathDiagnosticQueueSummary { get; init; }
    public DateTimeOffset? PathDiagnosticUpdatedUtc { get; init; }
}
