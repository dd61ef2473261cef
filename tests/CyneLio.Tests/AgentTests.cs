/*
 * Tests for the relay agent, run entirely over loopback UDP. TestPairs binds ephemeral ports,
 * builds option sets with fresh random keys and waits on sockets or conditions with timeouts.
 * RunningPair registers a client and an exit with a RelayStub, creates both OpaqueRelayClient
 * instances and runs them under one 30-second token, with plain sockets standing where WireGuard
 * listens. The tests push datagrams into the shim ports and read them back from those sockets, or
 * act as a fake relay that crafts raw frames, and they read the agents' counters and status
 * strings.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using CyneLio.Stubs;
using PritaLio.Agent;
using PritaLio.Protocol;

namespace CyneLio.Tests;

internal static class TestPairs
{
    /// <summary>
    /// Binding port 0 lets the OS pick an unused port; the socket is disposed on return, so the
    /// agent can bind that port afterwards.
    /// </summary>
    public static int FreeUdpPort()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    /// <summary>
    /// 32 random bytes, Base64-encoded; every call returns a new key.
    /// </summary>
    public static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Each call draws its own shim port and its own uplink and downlink keys, so the client and
    /// exit of a pair hold different keys; only the pair id and the relay port are shared, and the
    /// relay stub is given both option sets.
    /// </summary>
    public static AgentOptions Options(string role, Guid pairId, int relayPort, int wireGuardPort, bool direct = false, int directListenPort = 0) => new()
    {
        Role = role,
        PairId = pairId,
        RelayHost = "127.0.0.1",
        RelayPort = relayPort,
        LocalShimPort = FreeUdpPort(),
        WireGuardListenPort = wireGuardPort,
        KeepAliveSeconds = 1,
        DataWorkerCount = 1,
        EnableDirectPath = direct,
        DirectListenPort = directListenPort,
        UplinkKey = Key(),
        DownlinkKey = Key()
    };

    /// <summary>
    /// Stands in for WireGuard's listener; its port becomes WireGuardListenPort. The caller owns
    /// the socket and must dispose it.
    /// </summary>
    public static Socket WireGuardSocket()
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return socket;
    }

    public static int PortOf(Socket socket) => ((IPEndPoint)socket.LocalEndPoint!).Port;

    /// <summary>
    /// Waits for a single datagram; if none arrives within the timeout, the token cancels the
    /// receive and the call throws instead of hanging the test.
    /// </summary>
    public static async Task<byte[]> ReceiveAsync(Socket socket, int seconds = 5)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        var buffer = new byte[2048];
        var received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), timeout.Token);
        // The range copy returns only the bytes received, so a 2-byte "up" compares equal to a
        // 2-byte expected array.
        return buffer[..received.ReceivedBytes];
    }

    /// <summary>
    /// Polls every 50 ms and returns at once if the condition already holds; it throws
    /// TimeoutException once the deadline passes, for counters that the agents update
    /// asynchronously.
    /// </summary>
    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not become true.");
            await Task.Delay(50);
        }
    }
}

/// <summary>A client and an exit relay client running through a relay stand-in, with sockets standing where WireGuard listens.</summary>
internal sealed class RunningPair : IAsyncDisposable
{
    /// <summary>
    /// Caps the pair's lifetime at 30 seconds even if a test never disposes it; DisposeAsync
    /// cancels it earlier.
    /// </summary>
    private readonly CancellationTokenSource _stop = new(TimeSpan.FromSeconds(30));
    /// <summary>
    /// Empty until StartAsync stores the two run tasks.
    /// </summary>
    private Task[] _runs = [];

    public RelayStub Relay { get; } = new();
    public Socket ClientWg { get; } = TestPairs.WireGuardSocket();
    public Socket ExitWg { get; } = TestPairs.WireGuardSocket();
    public AgentOptions ClientOptions { get; private set; } = null!;
    public AgentOptions ExitOptions { get; private set; } = null!;
    public OpaqueRelayClient Client { get; private set; } = null!;
    public OpaqueRelayClient Exit { get; private set; } = null!;
    public CancellationToken Token => _stop.Token;

    /// <summary>
    /// Order matters: the relay learns both option sets before either client is created. Both run
    /// loops then share the pair's token, and the log callbacks discard their messages.
    /// </summary>
    public static async Task<RunningPair> StartAsync(bool direct = false)
    {
        var pair = new RunningPair();
        var pairId = Guid.NewGuid();
        pair.ClientOptions = TestPairs.Options("client", pairId, pair.Relay.Port, TestPairs.PortOf(pair.ClientWg), direct);
        pair.ExitOptions = TestPairs.Options("exit", pairId, pair.Relay.Port, TestPairs.PortOf(pair.ExitWg), direct);
        pair.Relay.AddPair(pair.ClientOptions, pair.ExitOptions);
        pair.Client = await OpaqueRelayClient.CreateAsync(pair.ClientOptions, _ => { });
        pair.Exit = await OpaqueRelayClient.CreateAsync(pair.ExitOptions, _ => { });
        pair._runs = [pair.Client.RunAsync(pair.Token), pair.Exit.RunAsync(pair.Token)];
        return pair;
    }

    /// <summary>
    /// Cancelling first lets both run loops finish before their clients, the WireGuard sockets and
    /// the relay are disposed. The token is disposed last because the run tasks observed it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await Task.WhenAll(_runs);
        await Client.DisposeAsync();
        await Exit.DisposeAsync();
        ClientWg.Dispose();
        ExitWg.Dispose();
        await Relay.DisposeAsync();
        _stop.Dispose();
    }
}

public class AgentTests
{
    [Fact]
    public async Task RelayCarriesKeysAndDatagramsBothWays()
    {
        await using var pair = await RunningPair.StartAsync();
        var (client, exit) = (pair.Client, pair.Exit);
        // Both sides must see the relay's acknowledgement before keys are exchanged.
        await client.WaitForAcknowledgementAsync(pair.Token);
        await exit.WaitForAcknowledgementAsync(pair.Token);

        var clientKey = RandomNumberGenerator.GetBytes(32);
        var exitKey = RandomNumberGenerator.GetBytes(32);
        // The two exchanges run together. The result at index 0 belongs to the client and must
        // equal the exit's key; the result at index 1 must equal the client's key.
        var exchanged = await Task.WhenAll(
            client.ExchangePeerPublicKeyAsync(clientKey, pair.Token),
            exit.ExchangePeerPublicKeyAsync(exitKey, pair.Token));
        Assert.Equal(exitKey, exchanged[0]);
        Assert.Equal(clientKey, exchanged[1]);

        // A datagram sent to the client's shim port must come out at the exit's WireGuard socket,
        // and the reverse for "down".
        await pair.ClientWg.SendToAsync("up"u8.ToArray(), SocketFlags.None, new IPEndPoint(IPAddress.Loopback, pair.ClientOptions.LocalShimPort));
        Assert.Equal("up"u8.ToArray(), await TestPairs.ReceiveAsync(pair.ExitWg));
        await pair.ExitWg.SendToAsync("down"u8.ToArray(), SocketFlags.None, new IPEndPoint(IPAddress.Loopback, pair.ExitOptions.LocalShimPort));
        Assert.Equal("down"u8.ToArray(), await TestPairs.ReceiveAsync(pair.ClientWg));
        // Two packets: the client forwards "up" outward and "down" inward.
        await TestPairs.WaitUntilAsync(() => client.ForwardedPackets >= 2);
    }

    [Fact]
    public async Task RelayFramesWithWrongKeyOrReplayedSequenceAreDropped()
    {
        // A plain socket takes the relay's place so that the test sees the agent's raw frames and
        // can send forged ones.
        using var fakeRelay = TestPairs.WireGuardSocket();
        using var clientWg = TestPairs.WireGuardSocket();
        var options = TestPairs.Options("client", Guid.NewGuid(), TestPairs.PortOf(fakeRelay), TestPairs.PortOf(clientWg));
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await using var client = await OpaqueRelayClient.CreateAsync(options, _ => { });
        var run = client.RunAsync(stop.Token);
        var buffer = new byte[2048];
        // The agent's first datagram is a Register frame that decodes under the uplink key; its
        // source endpoint is where replies are sent.
        var register = await fakeRelay.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), stop.Token);
        Assert.True(RelayFrameCodec.TryDecode(buffer.AsSpan(0, register.ReceivedBytes), options.ParsedUplinkKey, out var hello));
        Assert.Equal(RelayFrameType.Register, hello.Header.Type);
        var agent = register.RemoteEndPoint;

        // Sizes the buffer as header plus payload plus tag, then encodes with the pair id, the
        // given sequence and the given key.
        byte[] Frame(RelayFrameType type, EndpointRole role, ulong sequence, byte[] payload, byte[] key)
        {
            var frame = new byte[RelayFrameCodec.HeaderSize + payload.Length + RelayFrameCodec.AuthenticationTagSize];
            Assert.True(RelayFrameCodec.TryEncode(type, role, options.PairId, 5, sequence, payload, key, frame, out _));
            return frame;
        }

        // A RegisterAck sealed with an unrelated random key counts as one drop, and no
        // acknowledgement is recorded, which TimeSinceLastAcknowledgement shows as MaxValue.
        await fakeRelay.SendToAsync(Frame(RelayFrameType.RegisterAck, EndpointRole.Relay, 1, [], RandomNumberGenerator.GetBytes(32)), SocketFlags.None, agent);
        await TestPairs.WaitUntilAsync(() => client.DroppedPackets == 1);
        Assert.Equal(TimeSpan.MaxValue, client.TimeSinceLastAcknowledgement);

        // The same kind of frame under the downlink key, with a new sequence of 2, is accepted.
        await fakeRelay.SendToAsync(Frame(RelayFrameType.RegisterAck, EndpointRole.Relay, 2, [], options.ParsedDownlinkKey), SocketFlags.None, agent);
        await client.WaitForAcknowledgementAsync(stop.Token);

        // Sequence 3 is delivered once to the WireGuard socket. Resending the identical bytes
        // repeats sequence 3, so the frame is dropped and the count reaches 2.
        var data = Frame(RelayFrameType.Data, EndpointRole.Exit, 3, "payload"u8.ToArray(), options.ParsedDownlinkKey);
        await fakeRelay.SendToAsync(data, SocketFlags.None, agent);
        Assert.Equal("payload"u8.ToArray(), await TestPairs.ReceiveAsync(clientWg));
        await fakeRelay.SendToAsync(data, SocketFlags.None, agent);
        await TestPairs.WaitUntilAsync(() => client.DroppedPackets == 2);

        // An authenticated Error frame carrying "pair-revoked" makes RunAsync fail with an
        // IOException whose message mentions revocation.
        await fakeRelay.SendToAsync(Frame(RelayFrameType.Error, EndpointRole.Relay, 4, "pair-revoked"u8.ToArray(), options.ParsedDownlinkKey), SocketFlags.None, agent);
        var revoked = await Assert.ThrowsAsync<IOException>(() => run);
        Assert.Contains("revoked", revoked.Message);
    }

    [Fact]
    public async Task DirectPathBecomesActiveAndCarriesData()
    {
        await using var pair = await RunningPair.StartAsync(direct: true);
        var client = pair.Client;
        await TestPairs.WaitUntilAsync(() => client.DirectPathActive && pair.Exit.DirectPathActive);
        Assert.Equal("active", client.DirectPathStatus);
        // The direct path becomes active in this setup while port mapping reports "unavailable".
        Assert.Equal("unavailable", client.DirectPortMappingStatus);
        // Every datagram must reach the exit whichever path carries it. Sending repeats, at most
        // 20 times, until the direct counter is nonzero.
        for (var attempt = 0; attempt < 20 && client.DirectForwardedPackets == 0; attempt++)
        {
            await pair.ClientWg.SendToAsync(Encoding.ASCII.GetBytes("direct"), SocketFlags.None, new IPEndPoint(IPAddress.Loopback, pair.ClientOptions.LocalShimPort));
            Assert.Equal("direct"u8.ToArray(), await TestPairs.ReceiveAsync(pair.ExitWg));
        }
        Assert.True(client.DirectForwardedPackets > 0);
        Assert.True(client.DirectAuthenticatedControls > 0);
    }

    [Fact]
    public void AgentOptionsRefuseABadConfiguration()
    {
        // The ports 1000 and 2000 are never bound; this test only parses options.
        var good = TestPairs.Options("client", Guid.NewGuid(), 1000, 2000);
        // Web serializer defaults give camelCase JSON, so the round trip shows that Parse reads
        // that shape.
        var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(good, System.Text.Json.JsonSerializerOptions.Web);
        Assert.Equal(good.PairId, AgentOptions.Parse(json).PairId);
        // Each entry breaks one rule: the unknown role "server", an empty pair id, a shim port
        // equal to the WireGuard port, relay port 0, a 16-byte uplink key, and a downlink key
        // equal to the uplink key.
        AgentOptions[] bad =
        [
            new() { Role = "server", PairId = good.PairId, RelayHost = "x", RelayPort = 1, LocalShimPort = 2, WireGuardListenPort = 3, UplinkKey = good.UplinkKey, DownlinkKey = good.DownlinkKey },
            new() { Role = "exit", PairId = Guid.Empty, RelayHost = "x", RelayPort = 1, LocalShimPort = 2, WireGuardListenPort = 3, UplinkKey = good.UplinkKey, DownlinkKey = good.DownlinkKey },
            new() { Role = "exit", PairId = good.PairId, RelayHost = "x", RelayPort = 1, LocalShimPort = 2, WireGuardListenPort = 2, UplinkKey = good.UplinkKey, DownlinkKey = good.DownlinkKey },
            new() { Role = "exit", PairId = good.PairId, RelayHost = "x", RelayPort = 0, LocalShimPort = 2, WireGuardListenPort = 3, UplinkKey = good.UplinkKey, DownlinkKey = good.DownlinkKey },
            new() { Role = "exit", PairId = good.PairId, RelayHost = "x", RelayPort = 1, LocalShimPort = 2, WireGuardListenPort = 3, UplinkKey = Convert.ToBase64String(new byte[16]), DownlinkKey = good.DownlinkKey },
            new() { Role = "exit", PairId = good.PairId, RelayHost = "x", RelayPort = 1, LocalShimPort = 2, WireGuardListenPort = 3, UplinkKey = good.UplinkKey, DownlinkKey = good.UplinkKey },
        ];
        foreach (var options in bad)
            Assert.Throws<InvalidDataException>(() => AgentOptions.Parse(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(options, System.Text.Json.JsonSerializerOptions.Web)));
        // Truncated JSON must also surface as InvalidDataException.
        Assert.Throws<InvalidDataException>(() => AgentOptions.Parse("{\"role\":"u8.ToArray()));
    }

    [Fact]
    public async Task AClientThatCannotBindItsDirectPortReleasesItsLocalShimPort()
    {
        // Holding this port makes the agent's direct-port bind fail.
        using var taken = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        taken.Bind(new IPEndPoint(IPAddress.Any, 0));
        var options = TestPairs.Options("client", Guid.NewGuid(), 1000, 2000, directListenPort: TestPairs.PortOf(taken));
        // Creation fails with SocketException even though the direct path is left disabled in
        // these options.
        await Assert.ThrowsAsync<SocketException>(() => OpaqueRelayClient.CreateAsync(options, _ => { }));
        // This bind succeeds only if the failed create released the shim port it had already
        // bound.
        using var shim = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        shim.Bind(new IPEndPoint(IPAddress.Loopback, options.LocalShimPort));
    }

    [Fact]
    public async Task LatencyQueueServesTheLatencyLaneFirstWithoutStarvingBulk()
    {
        // With these arguments the latency lane accepts three items and refuses a fourth.
        using var queue = new LatencyAwareQueue<string>(3, 3, 2, 1);
        Assert.True(queue.TryEnqueue("b1", false));
        Assert.True(queue.TryEnqueue("l1", true));
        Assert.True(queue.TryEnqueue("l2", true));
        Assert.True(queue.TryEnqueue("l3", true));
        Assert.False(queue.TryEnqueue("l4", true));
        // The peak is 4: the one bulk item plus three latency items. The refused "l4" is not
        // counted.
        Assert.Equal(4, queue.TakeIntervalPeakCount());
        var order = new List<string?>();
        for (var index = 0; index < 4; index++) order.Add(await queue.DequeueAsync(CancellationToken.None));
        // Two latency items are served, then one bulk item, then the latency lane resumes, so bulk
        // is not starved.
        Assert.Equal(["l1", "l2", "b1", "l3"], order);
        // After Complete, enqueue is refused and a dequeue on the empty queue returns null.
        // PeakCount still reports 4.
        queue.Complete();
        Assert.False(queue.TryEnqueue("late", true));
        Assert.Null(await queue.DequeueAsync(CancellationToken.None));
        Assert.Equal(4, queue.PeakCount);
    }
}
