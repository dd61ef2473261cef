namespace PritaLio.WindowsService;

/// <summary>Authenticated, reproducible WireGuard application round-trip result.</summary>
internal sealed record WireGuardTunnelDiagnosticResult(
	// Peer serves TCP bytes. Controller uploads through the one WireGuard tunnel.
	double GameToHostMbps,
	// Peer sends TCP bytes. Controller downloads through the one WireGuard tunnel.
	double HostToGameMbps,
	// Peer serves TCP bytes. Controller uploads through four sockets on the one tunnel.
	double GameToHostParallelMbps = 0,
	// Peer sends TCP bytes. Controller downloads through four sockets on the one tunnel.
	double HostToGameParallelMbps = 0);

/// <summary>
/// Normalized phase feed for the Controller progress bar. Percentages are phase
/// checkpoints, not fabricated byte progress, so local DPAPI/connect time and
/// negotiated remote throughput can legitimately differ.
/// </summary>
internal sealed record WireGuardTunnelDiagnosticProgress(
	int Percent,
	string Stage,
	string Message);
