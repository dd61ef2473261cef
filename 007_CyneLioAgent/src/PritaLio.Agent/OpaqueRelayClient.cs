/*
 * Carries UDP datagrams between a local WireGuard instance and a remote peer. They go either as
 * keyed frames through a relay server or as raw datagrams over a direct peer-to-peer path once
 * that path is authenticated. Datagrams from the loopback shim socket are sent direct at once or
 * put in a latency-aware queue; uplink workers frame queued ones with the uplink key, a
 * per-instance epoch and a shared sequence, then send them to the relay. One receive loop on the
 * relay socket splits incoming traffic into relay frames, direct-path control datagrams and raw
 * direct data, and passes data on to WireGuard. Callers build an instance with CreateAsync and
 * start RunAsync, which also runs keep-alive, NAT probing and a watchdog.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using PritaLio.Protocol;

namespace PritaLio.Agent;

/// <summary>
/// Counters are changed only through Interlocked calls, so the public properties can be read from
/// any thread while RunAsync's workers run.
/// </summary>
public sealed class OpaqueRelayClient : IAsyncDisposable {
    private readonly AgentOptions _options;
    private readonly EndpointRole _role;
    /// <summary>
    /// The peer is the opposite endpoint role: a Client pairs with an Exit and every other role
    /// pairs with a Client. Only relay frames carrying this role are taken as peer data or peer
    /// keys.
    /// </summary>
    private readonly EndpointRole _peerRole;
    private readonly byte[] _uplinkKey;
    private readonly byte[] _downlinkKey;
    private readonly Socket _localSocket;
    private readonly Socket _relaySocket;
    private readonly IPEndPoint _relayEndpoint;
    private readonly IPEndPoint _wireGuardEndpoint;
    /// <summary>
    /// Fixed for the lifetime of this instance and written into every uplink frame together with
    /// _uplinkSequence.
    /// </summary>
    private readonly ulong _epoch = EpochGenerator.Create();
    /// <summary>
    /// Tracks the (epoch, sequence) pairs already seen on downlink frames, so
    /// HandleRelayDatagramAsync can reject repeated frames.
    /// </summary>
    private readonly EpochReplayWindow _downlinkReplay = new();
    /// <summary>
    /// Completed by the receive loop when the first valid peer key frame arrives.
    /// RunContinuationsAsynchronously stops the awaiting ExchangePeerPublicKeyAsync code from
    /// running inline on the receive loop's thread.
    /// </summary>
    private readonly TaskCompletionSource<byte[]> _peerPublicKey = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly DirectPathState _directPath;
    private readonly Action<string> _log;
    /// <summary>
    /// Non-null only while RunAsync is running, so the queue-depth properties report 0 before the
    /// run starts and after it ends.
    /// </summary>
    private LatencyAwareQueue<PooledUplinkDatagram>? _uplinkQueue;
    private byte[]? _ownPublicKey;
    /// <summary>
    /// Shared by control frames and data frames. Every uplink frame gets the next value from
    /// Interlocked.Increment, so sequence numbers stay unique across all sending tasks.
    /// </summary>
    private long _uplinkSequence;
    private long _forwardedPackets;
    private long _forwardedBytes;
    private long _droppedPackets;
    private long _queueDroppedPackets;
    private long _latencySensitivePackets;
    private long _directForwardedPackets;
    private long _directForwardedBytes;
    private long _handoverMirroredPackets;
    private long _handoverMirroredBytes;
    private long _handoverMirrorDroppedPackets;
    private long _directProbeAttempts;
    private long _directAuthenticatedControls;
    /// <summary>
    /// Unix milliseconds of the last relay acknowledgement. Zero means none has arrived yet, and
    /// TimeSinceLastAcknowledgement turns that into TimeSpan.MaxValue.
    /// </summary>
    private long _lastAckUnixMilliseconds;
    /// <summary>
    /// Stopwatch timestamp of the last direct data acknowledgement sent. Zero means none has been
    /// sent yet.
    /// </summary>
    private long _lastDirectDataAcknowledgementTimestamp;
    /// <summary>
    /// Holds the queue's peak after RunAsync clears _uplinkQueue, so PeakUplinkQueueDepth keeps
    /// reporting it after the run.
    /// </summary>
    private int _peakUplinkQueueDepth;
    private string _directPortMappingStatus = "not-attempted";

    private OpaqueRelayClient(AgentOptions options, IPEndPoint relayEndpoint, Action<string>? log) {
        _options = options;
        _role = options.ParsedRole;
        _peerRole = _role == EndpointRole.Client ? EndpointRole.Exit : EndpointRole.Client;
        _uplinkKey = options.ParsedUplinkKey;
        _downlinkKey = options.ParsedDownlinkKey;
        _log = log ?? Console.WriteLine;
        _relayEndpoint = relayEndpoint;
        _wireGuardEndpoint = new IPEndPoint(IPAddress.Loopback, options.WireGuardListenPort);
        _directPath = new DirectPathState(options.PairId, _role);
        _localSocket = CreateDatagramSocket(AddressFamily.InterNetwork, options);
        try {
            _localSocket.Bind(new IPEndPoint(IPAddress.Loopback, options.LocalShimPort));
            _relaySocket = CreateDatagramSocket(relayEndpoint.AddressFamily, options);
            _relaySocket.Bind(new IPEndPoint(
                relayEndpoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any,
                options.DirectListenPort));
        } catch {
            _relaySocket?.Dispose();
            _localSocket.Dispose();
            _directPath.Dispose();
            throw;
        }
    }

    public long ForwardedPackets => Interlocked.Read(ref _forwardedPackets);
    public long ForwardedBytes => Interlocked.Read(ref _forwardedBytes);
    public long DroppedPackets => Interlocked.Read(ref _droppedPackets);
    public long QueueDroppedPackets => Interlocked.Read(ref _queueDroppedPackets);
    public long LatencySensitivePackets => Interlocked.Read(ref _latencySensitivePackets);
    public long DirectForwardedPackets => Interlocked.Read(ref _directForwardedPackets);
    public long DirectForwardedBytes => Interlocked.Read(ref _directForwardedBytes);
    public long HandoverMirroredPackets => Interlocked.Read(ref _handoverMirroredPackets);
    public long HandoverMirroredBytes => Interlocked.Read(ref _handoverMirroredBytes);
    public long HandoverMirrorDroppedPackets => Interlocked.Read(ref _handoverMirrorDroppedPackets);
    public bool DirectPathActive => _options.EnableDirectPath && _directPath.IsActive;

    /// <summary>
    /// Checks are tried in order, and the first match wins. For example, with the direct path
    /// enabled, not active, not in probation fallback, not reachable and with a candidate known,
    /// the status is "probing-nat"; with no candidate it is "waiting-peer-candidate".
    /// </summary>
    public string DirectPathStatus => !_options.EnableDirectPath ? "disabled"
        : _directPath.IsActive ? "active"
        : _directPath.IsProbationSuppressed ? "relay-fallback"
        : !_directPath.IsReachable ? _directPath.HasCandidate ? "probing-nat" : "waiting-peer-candidate"
        : "direct-ready";
    public long DirectProbeAttempts => Interlocked.Read(ref _directProbeAttempts);
    public long DirectAuthenticatedControls => Interlocked.Read(ref _directAuthenticatedControls);
    public string DirectPortMappingStatus => Volatile.Read(ref _directPortMappingStatus);

    public System.Net.IPAddress? DirectPeerAddress => _directPath.PeerAddress;
    public int UplinkQueueDepth => Volatile.Read(ref _uplinkQueue)?.Count ?? 0;
    /// <summary>
    /// Takes the larger of the live queue's peak and the peak saved when the last run ended, so the
    /// value survives across the end of RunAsync.
    /// </summary>
    public int PeakUplinkQueueDepth => Math.Max(Volatile.Read(ref _peakUplinkQueueDepth), Volatile.Read(ref _uplinkQueue)?.PeakCount ?? 0);
    public int TakeUplinkQueueIntervalPeak() => Volatile.Read(ref _uplinkQueue)?.TakeIntervalPeakCount() ?? 0;
    public System.Net.IPAddress RelayAddress => _relayEndpoint.Address;
    public TimeSpan TimeSinceLastAcknowledgement {
        get {
            var milliseconds = Interlocked.Read(ref _lastAckUnixMilliseconds);
            // Returns MaxValue until the first acknowledgement. RelayHealthWatchdogAsync and
            // WaitForAcknowledgementAsync both use that value to mean "never acknowledged".
            return milliseconds == 0 ? TimeSpan.MaxValue : DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
        }
    }

    /// <summary>
    /// Repeats the own WireGuard public key to the relay every two seconds until the peer's key
    /// arrives, then returns a copy of the peer's key. The own key is also stored so KeepAliveAsync
    /// keeps re-announcing it. Any key stored earlier is zeroed when it is replaced.
    /// </summary>
    public async Task<byte[]> ExchangePeerPublicKeyAsync(ReadOnlyMemory<byte> ownPublicKey, CancellationToken cancellationToken) {
        if (ownPublicKey.Length != 32)
            throw new ArgumentException("WireGuard public keys must contain exactly 256 bits.", nameof(ownPublicKey));
        var own = ownPublicKey.ToArray();
        var previous = Interlocked.Exchange(ref _ownPublicKey, own);
        if (previous is not null) CryptographicOperations.ZeroMemory(previous);

        using var retryTimer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        while (true) {
            // The key is sent before the completion check, so a peer key that was already received
            // still causes at least one announcement of our own key.
            await SendUplinkAsync(RelayFrameType.PeerPublicKey, ownPublicKey, cancellationToken).ConfigureAwait(false);
            if (_peerPublicKey.Task.IsCompleted) break;
            var tick = retryTimer.WaitForNextTickAsync(cancellationToken).AsTask();
            // Waits for either the peer key or the next two-second tick. When the timer wins, the
            // loop sends the key again.
            var completed = await Task.WhenAny(_peerPublicKey.Task, tick).ConfigureAwait(false);
            if (ReferenceEquals(completed, _peerPublicKey.Task)) break;
            // WaitForNextTickAsync returns false only when the timer is disposed. The timer lives
            // in this method, so that result is an error here.
            if (!await tick.ConfigureAwait(false))
                throw new InvalidOperationException("Public-key exchange timer stopped unexpectedly.");
        }

        var peer = await _peerPublicKey.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        // After the peer key is known, three more copies of our key are sent 100 ms apart. This
        // gives the peer more chances to get our key if it has not received it yet.
        for (var repeat = 0; repeat < 3; repeat++) {
            await SendUplinkAsync(RelayFrameType.PeerPublicKey, ownPublicKey, cancellationToken).ConfigureAwait(false);
            if (repeat < 2) await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }
        return peer.ToArray();
    }

    /// <summary>
    /// Polls every 50 ms until HandleRelayDatagramAsync has recorded at least one acknowledgement,
    /// or until the token is cancelled.
    /// </summary>
    public async Task WaitForAcknowledgementAsync(CancellationToken cancellationToken) {
        while (TimeSinceLastAcknowledgement == TimeSpan.MaxValue)
            await Task.Delay(50, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<OpaqueRelayClient> CreateAsync(AgentOptions options, Action<string>? log = null, CancellationToken cancellationToken = default) {
        options.Validate();
        var addresses = await Dns.GetHostAddressesAsync(options.RelayHost, cancellationToken).ConfigureAwait(false);
        // An IPv4 address is preferred; otherwise the first address of any family is used. For
        // example, if resolution gives one IPv6 and one IPv4 address, the IPv4 address becomes the
        // relay endpoint.
        var address = addresses.FirstOrDefault(candidate => candidate.AddressFamily == AddressFamily.InterNetwork)
            ?? addresses.FirstOrDefault()
            ?? throw new InvalidOperationException("Relay hostname resolved to no addresses.");
        return new OpaqueRelayClient(options, new IPEndPoint(address, options.RelayPort), log);
    }

    /// <summary>
    /// Sends a short text to the relay as an Error frame. Text longer than 256 UTF-8 bytes is cut
    /// to its first 256 bytes. The encoded bytes are zeroed after sending, even if the send fails.
    /// </summary>
    public async Task ReportErrorAsync(string message, CancellationToken cancellationToken) {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        var payload = Encoding.UTF8.GetBytes(message);
        if (payload.Length > 256) Array.Resize(ref payload, 256);
        try {
            await SendUplinkAsync(RelayFrameType.Error, payload, cancellationToken).ConfigureAwait(false);
        } finally {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Registers with the relay, optionally sets up a router port mapping, then starts every worker
    /// on a linked token. The method returns as soon as any worker ends. A worker's exception is
    /// rethrown; a worker that ends without error is an error unless the caller cancelled.
    /// Cancellation by the caller returns normally.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken) {
        _log($"agent {_role.ToString().ToLowerInvariant()} shim listening on 127.0.0.1:{_options.LocalShimPort}");
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        await SendControlAsync(RelayFrameType.Register, lifetime.Token).ConfigureAwait(false);
        NatPmpPortMapping? natPmpMapping = null;
        UpnpPortMapping? upnpMapping = null;
        if (_options.EnableDirectPath) {
            if (_options.EnableNatPmp) {
                // NAT-PMP needs the actual bound local port, so it is tried only when the relay
                // socket reports an IP endpoint.
                if (_relaySocket.LocalEndPoint is IPEndPoint localEndPoint) {
                    natPmpMapping = await NatPmpPortMapping.TryCreateAsync(
                        _relayEndpoint,
                        localEndPoint.Port,
                        _log,
                        lifetime.Token).ConfigureAwait(false);
                    if (natPmpMapping is null) {
                        _log("direct-path NAT-PMP unavailable; continuing with UDP hole punching");
                    } else {
                        Volatile.Write(ref _directPortMappingStatus, "nat-pmp");
                    }
                }
            }
            // UPnP is tried only when NAT-PMP produced no mapping. If neither produces one, the
            // status becomes "unavailable" and direct traffic depends on hole punching alone.
            if (natPmpMapping is null && _options.EnableUpnp) {
                upnpMapping = await UpnpPortMapping.TryCreateAsync(
                    _relayEndpoint,
                    _options.DirectListenPort,
                    _log,
                    lifetime.Token).ConfigureAwait(false);
                if (upnpMapping is not null) {
                    Volatile.Write(ref _directPortMappingStatus, "upnp");
                }
            }
            if (natPmpMapping is null && upnpMapping is null) {
                Volatile.Write(ref _directPortMappingStatus, "unavailable");
            }
            await SendControlAsync(RelayFrameType.DirectPathCapability, lifetime.Token).ConfigureAwait(false);
        }
        // One local receiver and one downlink receiver are always started; only the number of
        // uplink send workers follows the configured data-worker count.
        var workerCounts = ResolveProductionWorkerCounts(_options.ResolvedDataWorkerCount);
        using var uplinkQueue = new LatencyAwareQueue<PooledUplinkDatagram>(
            _options.LatencySensitiveQueueCapacity,
            _options.BulkQueueCapacity,
            _options.LatencySensitiveBurstLimit,
            workerCounts.UplinkWorkers);
        // Published through Volatile.Write so the depth properties on other threads see the live
        // queue.
        Volatile.Write(ref _uplinkQueue, uplinkQueue);
        var localReceivers = Enumerable.Range(0, workerCounts.LocalReceiveWorkers)
            .Select(_ => ForwardLocalToQueueAsync(uplinkQueue, lifetime.Token)).ToArray();
        var networkReceivers = Enumerable.Range(0, workerCounts.DownlinkWorkers)
            .Select(_ => ForwardNetworkToLocalAsync(lifetime.Token)).ToArray();
        var sendWorkers = Enumerable.Range(0, workerCounts.UplinkWorkers)
            .Select(_ => UplinkSendWorkerAsync(uplinkQueue, lifetime.Token)).ToArray();
        var keepAlive = KeepAliveAsync(lifetime.Token);
        var directPathProbe = DirectPathProbeAsync(lifetime.Token);
        var watchdog = RelayHealthWatchdogAsync(lifetime.Token);
        var natPmpRefresh = natPmpMapping?.RunAsync(lifetime.Token);
        var tasks = new List<Task>(localReceivers.Length + sendWorkers.Length + networkReceivers.Length + 4) {
            keepAlive,
            directPathProbe,
            watchdog
        };
        tasks.AddRange(localReceivers);
        tasks.AddRange(sendWorkers);
        tasks.AddRange(networkReceivers);
        if (natPmpRefresh is not null) tasks.Add(natPmpRefresh);
        _log(
            $"agent transport local-rx-workers={workerCounts.LocalReceiveWorkers} " +
            $"uplink-workers={workerCounts.UplinkWorkers} " +
            $"downlink-workers={workerCounts.DownlinkWorkers}; " +
            $"latency-queue={_options.LatencySensitiveQueueCapacity}; " +
            $"bulk-queue={_options.BulkQueueCapacity}; " +
            $"threshold={_options.LatencySensitivePayloadBytes} bytes; " +
            $"socket-buffers local-rx={_localSocket.ReceiveBufferSize} local-tx={_localSocket.SendBufferSize} relay-rx={_relaySocket.ReceiveBufferSize} relay-tx={_relaySocket.SendBufferSize}");
        try {
            // The first task to finish decides how the run ends. Awaiting it rethrows its
            // exception, such as the watchdog's IOException or a revocation from the receive loop.
            var completed = await Task.WhenAny(tasks).ConfigureAwait(false);
            await completed.ConfigureAwait(false);
            if (!cancellationToken.IsCancellationRequested) {
                throw new InvalidOperationException("An endpoint relay worker stopped unexpectedly.");
            }
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            return;
        } finally {
            // Shutdown order matters. Local receivers are stopped first so nothing more is
            // enqueued. Then the queue is completed, so send workers get null and exit. Their
            // lifetime token is already cancelled, so each item they still dequeue is released and
            // counted as dropped.
            lifetime.Cancel();
            await Task.WhenAll(localReceivers.Select(ObserveWorkerShutdownAsync)).ConfigureAwait(false);
            uplinkQueue.Complete();
            await Task.WhenAll(sendWorkers.Select(ObserveWorkerShutdownAsync)).ConfigureAwait(false);
            await Task.WhenAll(networkReceivers.Select(ObserveWorkerShutdownAsync)).ConfigureAwait(false);
            await ObserveWorkerShutdownAsync(keepAlive).ConfigureAwait(false);
            await ObserveWorkerShutdownAsync(directPathProbe).ConfigureAwait(false);
            await ObserveWorkerShutdownAsync(watchdog).ConfigureAwait(false);
            if (natPmpRefresh is not null) await ObserveWorkerShutdownAsync(natPmpRefresh).ConfigureAwait(false);
            if (natPmpMapping is not null) await natPmpMapping.DisposeAsync().ConfigureAwait(false);
            if (upnpMapping is not null) await upnpMapping.DisposeAsync().ConfigureAwait(false);
            // Any datagrams still left after the workers exit have their pooled buffers returned
            // here and are counted as drops.
            foreach (var queued in uplinkQueue.Drain()) {
                queued.Release();
                DropQueued(queued);
            }
            Volatile.Write(ref _peakUplinkQueueDepth, uplinkQueue.PeakCount);
            Volatile.Write(ref _uplinkQueue, null);
        }
    }
    /// <summary>
    /// Checks on every keep-alive tick. Before any acknowledgement, it fails once the time since
    /// start passes the timeout; after one, it fails once the last acknowledgement is older than
    /// the timeout. With KeepAliveSeconds 5 the timeout is 15 s, so a silent relay is detected 15
    /// to 20 s later.
    /// </summary>
    private async Task RelayHealthWatchdogAsync(CancellationToken cancellationToken) {
        var timeout = AcknowledgementTimeout(_options.KeepAliveSeconds);
        var started = Stopwatch.GetTimestamp();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(_options.KeepAliveSeconds));
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false)) {
            var elapsed = TimeSinceLastAcknowledgement;
            var startupElapsed = Stopwatch.GetElapsedTime(started);
            var startupTimedOut = elapsed == TimeSpan.MaxValue && startupElapsed > timeout;
            var runtimeTimedOut = elapsed != TimeSpan.MaxValue && elapsed > timeout;
            if (startupTimedOut || runtimeTimedOut) {
                throw new IOException("The authenticated relay acknowledgement timed out.");
            }
        }
    }

    /// <summary>
    /// Three keep-alive intervals, but never less than 10 seconds. For example, 2 s gives max(6,
    /// 10) = 10 s, and 5 s gives 15 s.
    /// </summary>
    internal static TimeSpan AcknowledgementTimeout(int keepAliveSeconds) =>
        TimeSpan.FromSeconds(Math.Max(keepAliveSeconds * 3, 10));

    /// <summary>
    /// For example, a data-worker count of 4 gives (1, 1, 4). A count below 1 throws.
    /// </summary>
    internal static (int LocalReceiveWorkers, int DownlinkWorkers, int UplinkWorkers) ResolveProductionWorkerCounts(int dataWorkerCount) {
        ArgumentOutOfRangeException.ThrowIfLessThan(dataWorkerCount, 1);
        return (1, 1, dataWorkerCount);
    }

    private static Socket CreateDatagramSocket(AddressFamily addressFamily, AgentOptions options) => new(addressFamily, SocketType.Dgram, ProtocolType.Udp) {
        ReceiveBufferSize = options.SocketReceiveBufferBytes,
        SendBufferSize = options.SocketSendBufferBytes
    };

    /// <summary>
    /// Reads WireGuard datagrams into a pooled buffer at offset HeaderSize, leaving room for the
    /// header in front, so the uplink worker can encode the frame in place. Each datagram is sent
    /// straight to the peer, queued for the relay, or both. On a successful enqueue, ownership of
    /// the buffer passes to the queued item and a fresh buffer is rented.
    /// </summary>
    private async Task ForwardLocalToQueueAsync(LatencyAwareQueue<PooledUplinkDatagram> queue, CancellationToken cancellationToken) {
        EndPoint receiveFrom = new IPEndPoint(IPAddress.Any, 0);
        var buffer = ArrayPool<byte>.Shared.Rent(RelayFrameCodec.MaximumFrameSize + 1);
        try {
            while (!cancellationToken.IsCancellationRequested) {
                SocketReceiveFromResult received;
                try {
                    // Receiving up to MaximumPayloadSize + 1 bytes lets an oversize datagram fill
                    // that extra byte and fail the size check below.
                    received = await _localSocket.ReceiveFromAsync(
                        buffer.AsMemory(RelayFrameCodec.HeaderSize, RelayFrameCodec.MaximumPayloadSize + 1),
                        SocketFlags.None,
                        receiveFrom,
                        cancellationToken).ConfigureAwait(false);
                } catch (SocketException error) when (OperatingSystem.IsWindows() &&
                    error.SocketErrorCode == SocketError.ConnectionReset) {
                    Drop();
                    continue;
                }
                if (!((IPEndPoint)received.RemoteEndPoint).Address.Equals(IPAddress.Loopback) ||
                    received.ReceivedBytes is <= 0 or > RelayFrameCodec.MaximumPayloadSize) {
                    Drop();
                    continue;
                }
                // The peer's receive loop treats any datagram with the control shape as control,
                // never as data. A local payload of that shape could not be delivered as data, so
                // it is dropped here.
                if (DirectPathControlCodec.IsControlDatagram(buffer.AsSpan(RelayFrameCodec.HeaderSize, received.ReceivedBytes))) {
                    Drop();
                    continue;
                }

                var payloadLength = received.ReceivedBytes;
                var latencySensitive = payloadLength <= _options.LatencySensitivePayloadBytes;
                if (latencySensitive) Interlocked.Increment(ref _latencySensitivePackets);
                var directResult = await TrySendValidatedDirectAsync(
                        buffer,
                        payloadLength,
                        latencySensitive,
                        cancellationToken)
                    .ConfigureAwait(false);
                // DirectOnly means the validated direct path already delivered the datagram, so
                // the buffer is reused for the next receive without being queued.
                if (directResult == ValidatedDirectSendResult.DirectOnly) continue;
                var queued = new PooledUplinkDatagram(
                    buffer,
                    payloadLength,
                    directResult == ValidatedDirectSendResult.MirrorRelay);
                if (!queue.TryEnqueue(queued, latencySensitive)) {
                    // A rejected mirror copy counts only as a mirror drop, because the direct send
                    // already delivered and counted the datagram.
                    if (queued.IsRelayMirror) DropHandoverMirror();
                    else Drop(queueDrop: !cancellationToken.IsCancellationRequested);
                    continue;
                }
                // The queued item now owns the old buffer. Clearing the reference before renting
                // keeps the finally block from returning a buffer the queue still holds if Rent
                // were to throw.
                buffer = null!;
                buffer = ArrayPool<byte>.Shared.Rent(RelayFrameCodec.MaximumFrameSize + 1);
            }
        } finally {
            if (buffer is not null) ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Dequeues until the completed queue returns null. It uses CancellationToken.None so that
    /// after cancellation the remaining items are still dequeued, released and counted as dropped
    /// instead of being stranded. The finally block returns each item's buffer exactly once.
    /// </summary>
    private async Task UplinkSendWorkerAsync(LatencyAwareQueue<PooledUplinkDatagram> queue, CancellationToken cancellationToken) {
        while (true) {
            var queued = await queue.DequeueAsync(CancellationToken.None).ConfigureAwait(false);
            if (queued is null) return;
            try {
                try {
                    if (cancellationToken.IsCancellationRequested) {
                        DropQueued(queued);
                        continue;
                    }
                    // Mirror copies go to the relay only. Other items try the direct path first,
                    // and only a Validated result skips the relay. A Probation send still goes on
                    // to the relay, so the relay copy covers delivery while the direct path is
                    // unproven.
                    if (!queued.IsRelayMirror) {
                        var directResult = await TrySendDirectAsync(queued, cancellationToken)
                            .ConfigureAwait(false);
                        if (directResult == DirectSendResult.Validated) continue;
                    }
                    var sequence = (ulong)Interlocked.Increment(ref _uplinkSequence);
                    // The frame is written over the same buffer: header, then the payload already
                    // at HeaderSize, then AuthenticationTagSize bytes. For example, a 100-byte
                    // payload gives HeaderSize + 100 + AuthenticationTagSize bytes.
                    var datagramLength = RelayFrameCodec.HeaderSize + queued.PayloadLength + RelayFrameCodec.AuthenticationTagSize;
                    var payload = queued.Buffer.AsSpan(RelayFrameCodec.HeaderSize, queued.PayloadLength);
                    if (!RelayFrameCodec.TryEncode(
                            RelayFrameType.Data,
                            _role,
                            _options.PairId,
                            _epoch,
                            sequence,
                            payload,
                            _uplinkKey,
                            queued.Buffer.AsSpan(0, datagramLength),
                            out var encodedLength) || encodedLength != datagramLength) {
                        DropQueued(queued);
                        continue;
                    }

                    var sent = await _relaySocket.SendToAsync(
                            queued.Buffer.AsMemory(0, datagramLength),
                            SocketFlags.None,
                            _relayEndpoint,
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (sent == datagramLength) {
                        // A successful mirror send updates only the handover counters, because the
                        // packet was already counted as forwarded when it went direct.
                        if (queued.IsRelayMirror) {
                            Interlocked.Increment(ref _handoverMirroredPackets);
                            Interlocked.Add(ref _handoverMirroredBytes, queued.PayloadLength);
                        } else {
                            Accept(queued.PayloadLength);
                        }
                    } else {
                        DropQueued(queued);
                    }
                } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                    DropQueued(queued);
                } catch (SocketException) {
                    DropQueued(queued);
                } catch (CryptographicException) {
                    DropQueued(queued);
                }
            } finally {
                queued.Release();
            }
        }
    }


    /// <summary>
    /// Used by uplink workers for queued datagrams. It sends the raw payload, without relay
    /// framing, to the authenticated peer endpoint. An unvalidated path is used only if
    /// TryBeginProbationSend allows it. A short send or socket error deactivates the direct path.
    /// Forwarded counters are updated only for a validated send, because a probation datagram is
    /// also sent and counted by the relay path.
    /// </summary>
    private async Task<DirectSendResult> TrySendDirectAsync(
        PooledUplinkDatagram queued,
        CancellationToken cancellationToken)
    {
        if (!_options.EnableDirectPath ||
            !_directPath.TryGetAuthenticatedEndpoint(out var endpoint, out var dataPathValidated) ||
            endpoint is null)
            return DirectSendResult.NotSent;
        try {
            if (!dataPathValidated && !_directPath.TryBeginProbationSend())
                return DirectSendResult.NotSent;
            var sent = await _relaySocket.SendToAsync(
                    queued.Buffer.AsMemory(RelayFrameCodec.HeaderSize, queued.PayloadLength),
                    SocketFlags.None,
                    endpoint,
                    cancellationToken)
                .ConfigureAwait(false);
            if (sent != queued.PayloadLength) {
                _directPath.Deactivate();
                return DirectSendResult.NotSent;
            }
            Interlocked.Increment(ref _directForwardedPackets);
            Interlocked.Add(ref _directForwardedBytes, queued.PayloadLength);
            if (dataPathValidated) {
                Accept(queued.PayloadLength);
                return DirectSendResult.Validated;
            }
            return DirectSendResult.Probation;
        } catch (SocketException) {
            _directPath.Deactivate();
            return DirectSendResult.NotSent;
        }
    }

    private enum DirectSendResult {
        NotSent,
        Probation,
        Validated
    }

    private enum ValidatedDirectSendResult {
        NotSent,
        DirectOnly,
        MirrorRelay
    }

    /// <summary>
    /// Used by the local receive loop before queuing, and only on a data path that is already
    /// validated. After a full send the datagram counts as forwarded. DirectPathHandoverPolicy then
    /// decides, from latency sensitivity and the time since the peer's last data acknowledgement,
    /// whether a relay mirror copy is also needed.
    /// </summary>
    private async ValueTask<ValidatedDirectSendResult> TrySendValidatedDirectAsync(
        byte[] buffer,
        int payloadLength,
        bool latencySensitive,
        CancellationToken cancellationToken)
    {
        if (!_options.EnableDirectPath ||
            !_directPath.TryGetAuthenticatedEndpoint(out var endpoint, out var dataPathValidated) ||
            !dataPathValidated ||
            endpoint is null)
            return ValidatedDirectSendResult.NotSent;
        try {
            var sent = await _relaySocket.SendToAsync(
                    buffer.AsMemory(RelayFrameCodec.HeaderSize, payloadLength),
                    SocketFlags.None,
                    endpoint,
                    cancellationToken)
                .ConfigureAwait(false);
            if (sent != payloadLength) {
                _directPath.Deactivate();
                return ValidatedDirectSendResult.NotSent;
            }
            Accept(payloadLength);
            Interlocked.Increment(ref _directForwardedPackets);
            Interlocked.Add(ref _directForwardedBytes, payloadLength);
            return DirectPathHandoverPolicy.ShouldMirrorToRelay(
                true,
                latencySensitive,
                _directPath.TimeSinceLastDataAcknowledgement)
                ? ValidatedDirectSendResult.MirrorRelay
                : ValidatedDirectSendResult.DirectOnly;
        } catch (SocketException) {
            _directPath.Deactivate();
            return ValidatedDirectSendResult.NotSent;
        }
    }

    /// <summary>
    /// Single receive loop on the relay socket. The exact relay endpoint (address and port) means a
    /// relay frame. From any other sender, an authenticated direct-path control datagram is handled
    /// first, any other control-shaped datagram is dropped, and what is left may be raw peer data.
    /// </summary>
    private async Task ForwardNetworkToLocalAsync(CancellationToken cancellationToken) {
        EndPoint receiveFrom = _relayEndpoint.AddressFamily == AddressFamily.InterNetworkV6
            ? new IPEndPoint(IPAddress.IPv6Any, 0)
            : new IPEndPoint(IPAddress.Any, 0);
        var buffer = ArrayPool<byte>.Shared.Rent(RelayFrameCodec.MaximumFrameSize + 1);
        try {
            while (!cancellationToken.IsCancellationRequested) {
                SocketReceiveFromResult received;
                try {
                    received = await _relaySocket.ReceiveFromAsync(
                        buffer.AsMemory(0, RelayFrameCodec.MaximumFrameSize + 1),
                        SocketFlags.None,
                        receiveFrom,
                        cancellationToken).ConfigureAwait(false);
                } catch (SocketException error) when (OperatingSystem.IsWindows() &&
                    error.SocketErrorCode == SocketError.ConnectionReset) {
                    Drop();
                    continue;
                }
                var remote = (IPEndPoint)received.RemoteEndPoint;
                if (remote.Equals(_relayEndpoint)) {
                    await HandleRelayDatagramAsync(buffer, received.ReceivedBytes, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                var datagram = buffer.AsSpan(0, received.ReceivedBytes);
                // A valid Probe is answered at once with an Acknowledgement. Other authenticated
                // control types only update the direct-path state and count as authenticated
                // controls.
                if (_options.EnableDirectPath &&
                    _directPath.TryAuthenticateControl(datagram, remote, out var controlType)) {
                    Interlocked.Increment(ref _directAuthenticatedControls);
                    if (controlType == DirectPathControlType.Probe) {
                        await SendDirectControlAsync(
                            DirectPathControlType.Acknowledgement,
                            cancellationToken).ConfigureAwait(false);
                    }
                    continue;
                }
                if (DirectPathControlCodec.IsControlDatagram(datagram)) {
                    Drop();
                    continue;
                }
                if (!_options.EnableDirectPath ||
                    received.ReceivedBytes is <= 0 or > RelayFrameCodec.MaximumPayloadSize ||
                    !_directPath.AcceptsDirectDataFrom(remote)) {
                    Drop();
                    continue;
                }
                var directPayload = buffer.AsMemory(0, received.ReceivedBytes);
                // Data goes to WireGuard from the local shim socket, so WireGuard sees all peer
                // traffic, direct or relayed, coming from the same loopback port.
                var sentToWireGuard = await _localSocket.SendToAsync(
                        directPayload,
                        SocketFlags.None,
                        _wireGuardEndpoint,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (sentToWireGuard == directPayload.Length) {
                    Accept(directPayload.Length);
                    Interlocked.Increment(ref _directForwardedPackets);
                    Interlocked.Add(ref _directForwardedBytes, directPayload.Length);
                    // Each delivered direct datagram may trigger a data acknowledgement.
                    // SendDirectDataAcknowledgementAsync sends at most one per 250 ms.
                    await SendDirectDataAcknowledgementAsync(cancellationToken).ConfigureAwait(false);
                } else {
                    Drop();
                }
            }
        } finally {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Checks run in order: frame size, authentication with the downlink key, pair ID, then the
    /// replay window. Only the replay check records state, so a failing frame never takes up a
    /// replay slot. Accepted frames are then dispatched by type and sender role, and anything
    /// unmatched counts as a drop.
    /// </summary>
    private async Task HandleRelayDatagramAsync(byte[] buffer, int received, CancellationToken cancellationToken) {
        if (received > RelayFrameCodec.MaximumFrameSize ||
            !TryAuthenticateDownlink(buffer.AsSpan(0, received), out var header) ||
            header.PairId != _options.PairId ||
            !_downlinkReplay.TryAccept(header.Epoch, header.Sequence)) {
            Drop();
            return;
        }
        var payload = buffer.AsMemory(RelayFrameCodec.HeaderSize, header.PayloadLength);
        // A revocation notice ends the receive loop with an IOException, which makes RunAsync
        // stop.
        if (IsAuthorizationRevocation(header, payload.Span))
            throw new IOException("The VPN account or connection authorization was revoked.");
        // Only an empty RegisterAck from the relay role refreshes the acknowledgement time that
        // the watchdog depends on.
        if (header.Type == RelayFrameType.RegisterAck && header.Role == EndpointRole.Relay && payload.Length == 0) {
            MarkRelayAcknowledged();
            return;
        }
        if (header.Type == RelayFrameType.DirectPathOffer &&
            header.Role == EndpointRole.Relay &&
            _options.EnableDirectPath &&
            DirectPathOfferCodec.TryDecrypt(
                _options.PairId,
                _role,
                payload.Span,
                _downlinkKey,
                out var offer) &&
            offer is not null) {
            // A valid offer also counts as a relay acknowledgement. The candidate is logged only
            // when the peer endpoint actually changed.
            var candidateChanged = _directPath.UpdateOffer(offer);
            MarkRelayAcknowledged();
            if (candidateChanged) _log($"direct-path candidate {offer.PeerEndpoint.Address}:{offer.PeerEndpoint.Port}");
            return;
        }
        if (header.Type == RelayFrameType.PeerPublicKey && header.Role == _peerRole && payload.Length == 32) {
            // The key is copied because the receive buffer is overwritten by the next datagram.
            // TrySetResult keeps only the first key, so later announcements are ignored.
            _peerPublicKey.TrySetResult(payload.ToArray());
            return;
        }
        // Only non-empty Data frames from the peer's role reach WireGuard.
        if (header.Type != RelayFrameType.Data ||
            header.Role != _peerRole ||
            payload.Length == 0) {
            Drop();
            return;
        }
        if (await _localSocket.SendToAsync(payload, SocketFlags.None, _wireGuardEndpoint, cancellationToken).ConfigureAwait(false) == payload.Length) {
            Accept(payload.Length);
        } else Drop();
    }

    /// <summary>
    /// True only for an Error frame from the relay role whose payload is exactly the bytes
    /// "pair-revoked".
    /// </summary>
    internal static bool IsAuthorizationRevocation(
        RelayRoutingHeader header,
        ReadOnlySpan<byte> payload) =>
        header.Type == RelayFrameType.Error &&
        header.Role == EndpointRole.Relay &&
        payload.SequenceEqual(AuthorizationRevokedPayload);

    private static ReadOnlySpan<byte> AuthorizationRevokedPayload => "pair-revoked"u8;

    private void MarkRelayAcknowledged() => Interlocked.Exchange(
        ref _lastAckUnixMilliseconds,
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>
    /// Turns a CryptographicException into a false result, so a malformed datagram is only counted
    /// as a drop and does not end the receive loop.
    /// </summary>
    private bool TryAuthenticateDownlink(ReadOnlySpan<byte> datagram, out RelayRoutingHeader header) {
        try {
            return RelayFrameCodec.TryAuthenticate(datagram, _downlinkKey, out header);
        } catch (CryptographicException) {
            header = default;
            return false;
        }
    }

    /// <summary>
    /// On every tick, sends a KeepAlive, re-advertises direct-path capability when it is enabled,
    /// and re-sends the own public key once ExchangePeerPublicKeyAsync has stored one. The key is
    /// repeated because the peer may start later. A send failure here ends this task and so the
    /// run.
    /// </summary>
    private async Task KeepAliveAsync(CancellationToken cancellationToken) {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(_options.KeepAliveSeconds));
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false)) {
            await SendControlAsync(RelayFrameType.KeepAlive, cancellationToken).ConfigureAwait(false);
            if (_options.EnableDirectPath) {
                await SendControlAsync(RelayFrameType.DirectPathCapability, cancellationToken).ConfigureAwait(false);
            }
            var own = Volatile.Read(ref _ownPublicKey);
            if (own is not null) await SendUplinkAsync(RelayFrameType.PeerPublicKey, own, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Every 500 ms, sends a probe to the candidate port only while a direct path is active.
    /// Otherwise it sends probes to the candidate port and to each of the sixteen ports up to 8
    /// above and below it. It then also probes the peer at our own DirectListenPort. With no active
    /// path, that is up to eighteen probes per tick.
    /// </summary>
    private async Task DirectPathProbeAsync(CancellationToken cancellationToken) {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false)) {
            if (!_options.EnableDirectPath) continue;
            // When no path is active, probe a range of nearby ports as well.
            var offsets = _directPath.IsActive ? new[] { 0 } : DirectProbePortOffsets;
            foreach (var offset in offsets) {
                await SendDirectControlAsync(
                    DirectPathControlType.Probe,
                    cancellationToken,
                    offset).ConfigureAwait(false);
            }
            await SendDirectProbeToPortAsync(_options.DirectListenPort, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends a probe to a chosen port on the peer. It does nothing when the direct-path state
    /// cannot produce a probe and target. A short send or socket error deactivates the direct path
    /// instead of throwing.
    /// </summary>
    private async Task SendDirectProbeToPortAsync(int targetPort, CancellationToken cancellationToken) {
        var buffer = ArrayPool<byte>.Shared.Rent(DirectPathControlCodec.DatagramSize);
        try {
            if (!_directPath.TryCreateProbeToPort(
                    targetPort,
                    buffer.AsSpan(0, DirectPathControlCodec.DatagramSize),
                    out var endpoint,
                    out var bytesWritten) || endpoint is null) return;
            var sent = await _relaySocket.SendToAsync(
                    buffer.AsMemory(0, bytesWritten),
                    SocketFlags.None,
                    endpoint,
                    cancellationToken)
                .ConfigureAwait(false);
            Interlocked.Increment(ref _directProbeAttempts);
            if (sent != bytesWritten) _directPath.Deactivate();
        } catch (SocketException) {
            _directPath.Deactivate();
        } finally {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Builds a control datagram of the given type for the peer's candidate endpoint, shifted by
    /// portOffset, and sends it from the relay socket. Only probes count as probe attempts.
    /// </summary>
    private async Task SendDirectControlAsync(
        DirectPathControlType type,
        CancellationToken cancellationToken,
        int portOffset = 0) {
        var buffer = ArrayPool<byte>.Shared.Rent(DirectPathControlCodec.DatagramSize);
        try {
            if (!_directPath.TryCreateControl(
                    type,
                    buffer.AsSpan(0, DirectPathControlCodec.DatagramSize),
                    portOffset,
                    out var endpoint,
                    out var bytesWritten) || endpoint is null) return;
            var sent = await _relaySocket.SendToAsync(
                    buffer.AsMemory(0, bytesWritten),
                    SocketFlags.None,
                    endpoint,
                    cancellationToken)
                .ConfigureAwait(false);
            if (type == DirectPathControlType.Probe) Interlocked.Increment(ref _directProbeAttempts);
            if (sent != bytesWritten) _directPath.Deactivate();
        } catch (SocketException) {
            _directPath.Deactivate();
        } finally {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Limits data acknowledgements to one per 250 ms. For example, if the last one was sent 100 ms
    /// ago, the method returns without sending. The compare-exchange lets only one of several
    /// concurrent callers claim the slot and send.
    /// </summary>
    private async Task SendDirectDataAcknowledgementAsync(CancellationToken cancellationToken) {
        var now = Stopwatch.GetTimestamp();
        var previous = Interlocked.Read(ref _lastDirectDataAcknowledgementTimestamp);
        if (previous != 0 && Stopwatch.GetElapsedTime(previous, now) < TimeSpan.FromMilliseconds(250)) return;
        if (Interlocked.CompareExchange(ref _lastDirectDataAcknowledgementTimestamp, now, previous) != previous) return;
        await SendDirectControlAsync(DirectPathControlType.DataAcknowledgement, cancellationToken).ConfigureAwait(false);
    }

    private Task SendControlAsync(RelayFrameType type, CancellationToken cancellationToken) => SendUplinkAsync(type, ReadOnlyMemory<byte>.Empty, cancellationToken);
    /// <summary>
    /// Frames control and small payloads the same way as data. Unlike the data path, which counts
    /// failures as drops, an encoding failure or a short send throws here.
    /// </summary>
    private async Task SendUplinkAsync(RelayFrameType type, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken) {
        var datagramLength = RelayFrameCodec.HeaderSize + payload.Length + RelayFrameCodec.AuthenticationTagSize;
        var buffer = ArrayPool<byte>.Shared.Rent(datagramLength);
        try {
            var sequence = (ulong)Interlocked.Increment(ref _uplinkSequence);
            if (!RelayFrameCodec.TryEncode(type, _role, _options.PairId, _epoch, sequence, payload.Span, _uplinkKey, buffer.AsSpan(0, datagramLength), out var encodedLength) || encodedLength != datagramLength)
                throw new InvalidOperationException("Failed to encode a validated agent frame.");
            var sent = await _relaySocket.SendToAsync(buffer.AsMemory(0, datagramLength), SocketFlags.None, _relayEndpoint, cancellationToken).ConfigureAwait(false);
            if (sent != datagramLength) throw new IOException("The complete relay control datagram was not sent.");
        } finally {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Counts one forwarded packet and its payload bytes. Mirror copies are never counted here.
    /// </summary>
    private void Accept(int payloadLength) {
        Interlocked.Increment(ref _forwardedPackets);
        Interlocked.Add(ref _forwardedBytes, payloadLength);
    }

    private void Drop(bool queueDrop = false) {
        Interlocked.Increment(ref _droppedPackets);
        if (queueDrop) Interlocked.Increment(ref _queueDroppedPackets);
    }

    private void DropHandoverMirror() => Interlocked.Increment(ref _handoverMirrorDroppedPackets);

    /// <summary>
    /// Sends each failure to the right counter: mirror copies go to the handover-mirror drops and
    /// other datagrams to the general drops.
    /// </summary>
    private void DropQueued(PooledUplinkDatagram queued) {
        if (queued.IsRelayMirror) DropHandoverMirror();
        else Drop();
    }

    /// <summary>
    /// Waits for a worker and ignores its failure or cancellation, so one faulted worker cannot
    /// stop the rest of the shutdown sequence.
    /// </summary>
    private static async Task ObserveWorkerShutdownAsync(Task worker) {
        try {
            await worker.ConfigureAwait(false);
        } catch {
        }
    }


    /// <summary>
    /// Owns a buffer rented from the shared pool from enqueue until Release. The payload sits at
    /// HeaderSize, so the frame can be encoded in place. Release returns the buffer and throws if
    /// called a second time.
    /// </summary>
    private sealed class PooledUplinkDatagram {
        private int _released;
        public PooledUplinkDatagram(byte[] buffer, int payloadLength, bool isRelayMirror = false) {
            Buffer = buffer;
            PayloadLength = payloadLength;
            IsRelayMirror = isRelayMirror;
        }

        public byte[] Buffer { get; }
        public int PayloadLength { get; }
        public bool IsRelayMirror { get; }

        public void Release() {
            if (Interlocked.Exchange(ref _released, 1) != 0)
                throw new InvalidOperationException("An endpoint datagram was released twice.");
            ArrayPool<byte>.Shared.Return(Buffer);
        }
    }
    /// <summary>
    /// Order used when no direct path is active: the candidate port first, then alternating steps
    /// of 1 to 8 above and below it, seventeen offsets in all.
    /// </summary>
    private static readonly int[] DirectProbePortOffsets = new[]
    {
        0,
        1, -1,
        2, -2,
        3, -3,
        4, -4,
        5, -5,
        6, -6,
        7, -7,
        8, -8
    };

    public async ValueTask DisposeAsync() {
        DisposeCore();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Zeroes the stored own public key and both relay keys, then disposes the direct-path state
    /// and both sockets. Workers still running then fail on the closed sockets.
    /// </summary>
    private void DisposeCore() {
        var own = Interlocked.Exchange(ref _ownPublicKey, null);
        if (own is not null) CryptographicOperations.ZeroMemory(own);
        CryptographicOperations.ZeroMemory(_uplinkKey);
        CryptographicOperations.ZeroMemory(_downlinkKey);
        _directPath.Dispose();
        _localSocket.Dispose();
        _relaySocket.Dispose();
    }
}
