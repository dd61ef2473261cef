/*
 * Tracks one direct UDP path to the peer under a single lock. UpdateOffer installs the relay's
 * offer and resets all state, TryAuthenticateControl records authenticated probes and
 * acknowledgements from the peer, and TryCreateControl and TryCreateProbeToPort encode outgoing
 * control datagrams under the same offer's key. Timestamps are Stopwatch ticks, with 0 meaning
 * never, and Fresh compares them against fixed timeouts, so path status decays without a timer.
 * Callers read IsActive, TryGetAuthenticatedEndpoint and TryBeginProbationSend to choose between
 * direct and relay sends, and the state zeroes each offer's key when it is replaced or disposed.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using PritaLio.Protocol;

namespace PritaLio.Agent;

/// <summary>
/// The direct UDP path to the peer, built on the relay's latest <see cref="DirectPathOffer"/>:
/// probes and acknowledgements are authenticated with the offer's session key, a path is active
/// while the peer acknowledges our probes, and data may go direct once the peer acknowledges data.
/// </summary>
public sealed class DirectPathState : IDisposable {
    /// <summary>
    /// Control traffic must be newer than 3 s for the path to count as active or reachable, and
    /// data acknowledgements newer than 5 s for data to count as validated.
    /// </summary>
    private static readonly TimeSpan PathTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan DataValidationTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Unvalidated direct sends are allowed for 2 s. If that window lapses without a data
    /// acknowledgement, probation is refused for 30 s.
    /// </summary>
    private static readonly TimeSpan ProbationWindow = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ProbationSuppression = TimeSpan.FromSeconds(30);
    private readonly object _gate = new();
    private readonly Guid _pairId;
    private readonly EndpointRole _role;
    /// <summary>
    /// Created once per instance and sent in every control datagram together with the increasing
    /// _sequence, for the peer's replay window.
    /// </summary>
    private readonly ulong _epoch = EpochGenerator.Create();
    private DirectPathOffer? _offer;
    /// <summary>
    /// Replaced with each new offer, so epochs and sequences from an earlier session do not block
    /// the new one.
    /// </summary>
    private EpochReplayWindow _replay = new();
    private IPEndPoint? _authenticatedEndpoint;
    private ulong _sequence;
    private bool _active;
    private long _lastControl;
    private long _lastDataAcknowledgement;
    private long _probationStarted;
    private long _suppressedUntil;

    public DirectPathState(Guid pairId, EndpointRole role) {
        _pairId = pairId;
        _role = role;
    }

    public bool IsActive {
        get { lock (_gate) return _active && Fresh(_lastControl, PathTimeout); }
    }

    public bool IsProbationSuppressed {
        get { lock (_gate) return _suppressedUntil > Stopwatch.GetTimestamp(); }
    }

    public bool IsReachable {
        get { lock (_gate) return _authenticatedEndpoint is not null && Fresh(_lastControl, PathTimeout); }
    }

    public bool HasCandidate {
        get { lock (_gate) return _offer is not null; }
    }

    public IPAddress? PeerAddress {
        get { lock (_gate) return _offer?.PeerEndpoint.Address; }
    }

    public TimeSpan TimeSinceLastDataAcknowledgement {
        get {
            // Returns TimeSpan.MaxValue when no data acknowledgement has been seen, so any
            // staleness comparison treats the path as stale.
            lock (_gate) return _lastDataAcknowledgement == 0 ? TimeSpan.MaxValue : Stopwatch.GetElapsedTime(_lastDataAcknowledgement);
        }
    }

    /// <summary>Takes a new offer; returns true when the peer's session or endpoint changed.</summary>
    public bool UpdateOffer(DirectPathOffer offer) {
        ArgumentNullException.ThrowIfNull(offer);
        lock (_gate) {
            // With the same session and endpoint, the incoming key is zeroed and the stored offer
            // kept. The caller's offer is consumed either way, and its key must not be used
            // afterwards.
            if (_offer is not null && _offer.SessionId == offer.SessionId && _offer.PeerEndpoint.Equals(offer.PeerEndpoint)) {
                CryptographicOperations.ZeroMemory(offer.AuthenticationKey);
                return false;
            }
            // A new session or endpoint zeroes the old key and clears the endpoint, activity,
            // timestamps, probation and suppression.
            if (_offer is not null) CryptographicOperations.ZeroMemory(_offer.AuthenticationKey);
            _offer = offer;
            _replay = new EpochReplayWindow();
            _authenticatedEndpoint = null;
            _active = false;
            _lastControl = 0;
            _lastDataAcknowledgement = 0;
            _probationStarted = 0;
            _suppressedUntil = 0;
            return true;
        }
    }

    public bool TryAuthenticateControl(ReadOnlySpan<byte> datagram, IPEndPoint remote, out DirectPathControlType type) {
        type = default;
        lock (_gate) {
            // Only the source address is checked against the offer, not the port; the port that
            // actually answered becomes the authenticated endpoint. Datagrams failing any earlier
            // check never reach the replay window.
            if (_offer is null ||
                !remote.Address.Equals(_offer.PeerEndpoint.Address) ||
                !DirectPathControlCodec.TryAuthenticate(datagram, _offer.AuthenticationKey, out var header) ||
                header.PairId != _pairId ||
                header.SessionId != _offer.SessionId ||
                header.Role != _offer.PeerRole ||
                !_replay.TryAccept(header.Epoch, header.Sequence))
                return false;
            type = header.Type;
            var now = Stopwatch.GetTimestamp();
            _authenticatedEndpoint = remote;
            _lastControl = now;
            // A probe only makes the path reachable. An acknowledgement also activates it, and a
            // data acknowledgement also validates data and ends any probation window.
            if (header.Type == DirectPathControlType.Acknowledgement) _active = true;
            if (header.Type == DirectPathControlType.DataAcknowledgement) {
                _active = true;
                _lastDataAcknowledgement = now;
                _probationStarted = 0;
            }
            return true;
        }
    }

    public bool TryCreateControl(
        DirectPathControlType type,
        Span<byte> destination,
        int portOffset,
        out IPEndPoint? endpoint,
        out int bytesWritten) {
        lock (_gate) {
            endpoint = null;
            bytesWritten = 0;
            if (_offer is null) return false;
            if (type == DirectPathControlType.Probe) {
                // With offset 0, probes go to the endpoint that last authenticated, if there is
                // one. Otherwise offsets count from the offer's port: for example, port 50000 with
                // offset 2 gives 50002, while 65535 with offset 1 is refused.
                var basis = portOffset == 0 && _authenticatedEndpoint is not null ? _authenticatedEndpoint : _offer.PeerEndpoint;
                var port = basis.Port + portOffset;
                if (port is < 1 or > 65535) return false;
                endpoint = new IPEndPoint(basis.Address, port);
            } else {
                // Other control types go only to an endpoint that has already authenticated.
                if (_authenticatedEndpoint is null) return false;
                endpoint = _authenticatedEndpoint;
            }
            return Encode(type, destination, out bytesWritten);
        }
    }

    public bool TryCreateProbeToPort(int port, Span<byte> destination, out IPEndPoint? endpoint, out int bytesWritten) {
        lock (_gate) {
            endpoint = null;
            bytesWritten = 0;
            if (_offer is null || port is < 1 or > 65535) return false;
            endpoint = new IPEndPoint(_offer.PeerEndpoint.Address, port);
            return Encode(DirectPathControlType.Probe, destination, out bytesWritten);
        }
    }

    public bool TryGetAuthenticatedEndpoint(out IPEndPoint? endpoint, out bool dataPathValidated) {
        lock (_gate) {
            endpoint = null;
            dataPathValidated = false;
            // Requires an acknowledged, fresh path; dataPathValidated additionally requires a data
            // acknowledgement within the last 5 s.
            if (!_active || !Fresh(_lastControl, PathTimeout) || _authenticatedEndpoint is null) return false;
            endpoint = _authenticatedEndpoint;
            dataPathValidated = Fresh(_lastDataAcknowledgement, DataValidationTimeout);
            return true;
        }
    }

    /// <summary>Allows unvalidated direct sends for a short window; without a data acknowledgement the path falls back to the relay.</summary>
    public bool TryBeginProbationSend() {
        lock (_gate) {
            var now = Stopwatch.GetTimestamp();
            // For example, a first call at t=0 starts probation, and calls up to t=2 s return
            // true. A call at t=2.1 s with no data acknowledgement in between returns false and
            // suppresses probation until t=32.1 s. A data acknowledgement does not lift
            // suppression; only time or a new offer does.
            if (!_active || _suppressedUntil > now) return false;
            if (_probationStarted == 0) {
                _probationStarted = now;
                return true;
            }
            if (Stopwatch.GetElapsedTime(_probationStarted, now) <= ProbationWindow) return true;
            _probationStarted = 0;
            // Converts 30 s into Stopwatch ticks so it compares directly with GetTimestamp values.
            _suppressedUntil = now + (long)(ProbationSuppression.TotalSeconds * Stopwatch.Frequency);
            return false;
        }
    }

    public bool AcceptsDirectDataFrom(IPEndPoint remote) {
        // Direct data is accepted only from the exact address and port that last authenticated,
        // and only while control traffic is within 3 s.
        lock (_gate) return _authenticatedEndpoint is not null && Fresh(_lastControl, PathTimeout) && remote.Equals(_authenticatedEndpoint);
    }

    public void Deactivate() {
        lock (_gate) {
            // Keeps the offer and timestamps; the next authenticated control datagram sets the
            // endpoint again, and an acknowledgement reactivates the path.
            _active = false;
            _authenticatedEndpoint = null;
        }
    }

    public void Dispose() {
        lock (_gate) {
            // After the key is zeroed and the offer dropped, later calls see no offer and return
            // false.
            if (_offer is not null) CryptographicOperations.ZeroMemory(_offer.AuthenticationKey);
            _offer = null;
        }
    }

    /// <summary>
    /// The sequence is pre-incremented, so the first datagram carries 1. Callers hold _gate and
    /// have already checked _offer.
    /// </summary>
    private bool Encode(DirectPathControlType type, Span<byte> destination, out int bytesWritten) =>
        DirectPathControlCodec.TryEncode(type, _role, _pairId, _offer!.SessionId, _epoch, ++_sequence,
            _offer.AuthenticationKey, destination, out bytesWritten);

    /// <summary>
    /// A timestamp of 0 means never, so it is never fresh.
    /// </summary>
    private static bool Fresh(long timestamp, TimeSpan limit) =>
        timestamp != 0 && Stopwatch.GetElapsedTime(timestamp) <= limit;
}
