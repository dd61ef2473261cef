// STAND-IN: the CyneLio UDP relay is not in this repository. This is a small loopback-only replacement for
// local runs and tests: it authenticates each agent's frames with the pair's keys, acknowledges Register and
// KeepAlive, forwards Data and PeerPublicKey frames to the pair's other endpoint, and hands each endpoint a
// DirectPathOffer for the other's observed address.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using PritaLio.Agent;
using PritaLio.Protocol;

namespace CyneLio.Stubs;

public sealed class RelayStub : IAsyncDisposable
{
    private static ReadOnlySpan<byte> OfferMagic => "DPO1"u8;
    private static ReadOnlySpan<byte> OfferKeyLabel => "PritaLio.DirectPathOffer.AesGcm.v1"u8;
    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly Dictionary<Guid, Pair> _pairs = [];
    private readonly ulong _epoch = EpochGenerator.Create();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;
    private readonly Action<string> _log;

    public RelayStub(int port = 0, Action<string>? log = null)
    {
        _log = log ?? (_ => { });
        _socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
        _loop = ReceiveLoopAsync(_stop.Token);
    }

    public int Port => ((IPEndPoint)_socket.LocalEndPoint!).Port;

    /// <summary>Learns a pair from its two agent configurations (one client, one exit).</summary>
    public void AddPair(AgentOptions first, AgentOptions second)
    {
        if (first.PairId != second.PairId || first.ParsedRole == second.ParsedRole)
            throw new ArgumentException("A pair needs one client and one exit configuration with the same pair ID.");
        var client = first.ParsedRole == EndpointRole.Client ? first : second;
        var exit = ReferenceEquals(client, first) ? second : first;
        lock (_pairs) _pairs[client.PairId] = new Pair(new Side(client), new Side(exit));
    }

    public void Revoke(Guid pairId)
    {
        lock (_pairs)
            if (_pairs.TryGetValue(pairId, out var pair)) pair.Revoked = true;
    }

    public long RelayedBytes(Guid pairId)
    {
        lock (_pairs) return _pairs.TryGetValue(pairId, out var pair) ? pair.RelayedBytes : 0;
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[RelayFrameCodec.MaximumFrameSize + 1];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!cancellationToken.IsCancellationRequested)
        {
            SocketReceiveFromResult received;
            try
            {
                received = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any, cancellationToken);
            }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { continue; }
            try
            {
                await HandleAsync(buffer.AsMemory(0, received.ReceivedBytes), (IPEndPoint)received.RemoteEndPoint, cancellationToken);
            }
            catch (SocketException) { }
        }
    }

    private async Task HandleAsync(ReadOnlyMemory<byte> datagram, IPEndPoint remote, CancellationToken cancellationToken)
    {
        var sends = new List<(byte[] Frame, IPEndPoint To)>();
        lock (_pairs)
        {
            if (!RelayFrameCodec.TryReadRoutingHeader(datagram.Span, out var routing) ||
                routing.Role == EndpointRole.Relay ||
                !_pairs.TryGetValue(routing.PairId, out var pair))
                return;
            var self = routing.Role == EndpointRole.Client ? pair.Client : pair.Exit;
            var peer = ReferenceEquals(self, pair.Client) ? pair.Exit : pair.Client;
            if (!RelayFrameCodec.TryAuthenticate(datagram.Span, self.UplinkKey, out var header) ||
                !self.Replay.TryAccept(header.Epoch, header.Sequence))
                return;
            if (self.Endpoint is null || !self.Endpoint.Equals(remote))
            {
                self.Endpoint = remote;
                pair.SessionId = Guid.Empty;
            }
            var payload = datagram.Span.Slice(RelayFrameCodec.HeaderSize, header.PayloadLength);
            if (pair.Revoked)
            {
                sends.Add((Encode(pair, self, RelayFrameType.Error, EndpointRole.Relay, "pair-revoked"u8), remote));
            }
            else switch (header.Type)
            {
                case RelayFrameType.Register or RelayFrameType.KeepAlive:
                    sends.Add((Encode(pair, self, RelayFrameType.RegisterAck, EndpointRole.Relay, []), remote));
                    break;
                case RelayFrameType.Data or RelayFrameType.PeerPublicKey when peer.Endpoint is not null:
                    pair.RelayedBytes += payload.Length;
                    sends.Add((Encode(pair, peer, header.Type, header.Role, payload), peer.Endpoint));
                    break;
                case RelayFrameType.DirectPathCapability:
                    self.DirectCapable = true;
                    if (!peer.DirectCapable || peer.Endpoint is null) break;
                    if (pair.SessionId == Guid.Empty)
                    {
                        pair.SessionId = Guid.NewGuid();
                        RandomNumberGenerator.Fill(pair.SessionKey);
                    }
                    sends.Add((Encode(pair, self, RelayFrameType.DirectPathOffer, EndpointRole.Relay, EncodeOffer(pair, self, peer)), self.Endpoint));
                    sends.Add((Encode(pair, peer, RelayFrameType.DirectPathOffer, EndpointRole.Relay, EncodeOffer(pair, peer, self)), peer.Endpoint));
                    break;
                case RelayFrameType.Error:
                    _log($"relay: {header.Role} of pair {header.PairId} reported: {System.Text.Encoding.UTF8.GetString(payload)}");
                    break;
            }
        }
        foreach (var (frame, to) in sends)
            await _socket.SendToAsync(frame, SocketFlags.None, to, cancellationToken);
    }

    private byte[] Encode(Pair pair, Side recipient, RelayFrameType type, EndpointRole role, ReadOnlySpan<byte> payload)
    {
        var frame = new byte[RelayFrameCodec.HeaderSize + payload.Length + RelayFrameCodec.AuthenticationTagSize];
        if (!RelayFrameCodec.TryEncode(type, role, pair.Client.PairId, _epoch, ++recipient.SendSequence, payload,
                recipient.DownlinkKey, frame, out _))
            throw new InvalidOperationException("The relay could not encode a frame.");
        return frame;
    }

    /// <summary>The encoder that DirectPathOfferCodec.TryDecrypt reads: AES-GCM under a key derived from the recipient's downlink key.</summary>
    internal static byte[] EncodeOffer(Guid pairId, EndpointRole recipientRole, byte[] recipientDownlinkKey,
        Guid sessionId, EndpointRole peerRole, IPEndPoint peerEndpoint, byte[] sessionKey)
    {
        var address = peerEndpoint.Address.IsIPv4MappedToIPv6 ? peerEndpoint.Address.MapToIPv4() : peerEndpoint.Address;
        var plaintext = new byte[70];
        plaintext[0] = 1;
        plaintext[1] = address.AddressFamily == AddressFamily.InterNetwork ? (byte)4 : (byte)6;
        plaintext[2] = (byte)peerRole;
        sessionId.TryWriteBytes(plaintext.AsSpan(4, 16), bigEndian: true, out _);
        BinaryPrimitives.WriteUInt16BigEndian(plaintext.AsSpan(20, 2), (ushort)peerEndpoint.Port);
        address.TryWriteBytes(plaintext.AsSpan(22, 16), out _);
        sessionKey.CopyTo(plaintext, 38);
        var associatedData = new byte[17];
        pairId.TryWriteBytes(associatedData.AsSpan(0, 16), bigEndian: true, out _);
        associatedData[16] = (byte)recipientRole;
        var key = HMACSHA256.HashData(recipientDownlinkKey, OfferKeyLabel);
        var encoded = new byte[DirectPathOfferCodec.EncodedSize];
        OfferMagic.CopyTo(encoded);
        RandomNumberGenerator.Fill(encoded.AsSpan(4, 12));
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(encoded.AsSpan(4, 12), plaintext, encoded.AsSpan(16, 70), encoded.AsSpan(86, 16), associatedData);
        CryptographicOperations.ZeroMemory(plaintext);
        CryptographicOperations.ZeroMemory(key);
        return encoded;
    }

    private static byte[] EncodeOffer(Pair pair, Side recipient, Side peer) =>
        EncodeOffer(pair.Client.PairId, recipient.Role, recipient.DownlinkKey, pair.SessionId, peer.Role, peer.Endpoint!, pair.SessionKey);

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _socket.Dispose();
        await _loop.ConfigureAwait(false);
        _stop.Dispose();
    }

    private sealed class Pair(Side client, Side exit)
    {
        public Side Client { get; } = client;
        public Side Exit { get; } = exit;
        public bool Revoked { get; set; }
        public long RelayedBytes { get; set; }
        public Guid SessionId { get; set; }
        public byte[] SessionKey { get; } = new byte[32];
    }

    private sealed class Side(AgentOptions options)
    {
        public Guid PairId { get; } = options.PairId;
        public EndpointRole Role { get; } = options.ParsedRole;
        public byte[] UplinkKey { get; } = options.ParsedUplinkKey;
        public byte[] DownlinkKey { get; } = options.ParsedDownlinkKey;
        public EpochReplayWindow Replay { get; } = new();
        public IPEndPoint? Endpoint { get; set; }
        public ulong SendSequence { get; set; }
        public bool DirectCapable { get; set; }
    }
}
