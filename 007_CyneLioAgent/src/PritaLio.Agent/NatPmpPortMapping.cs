/*
 * Maps a UDP port on the IPv4 gateway of the interface that routes toward the relay, sending
 * NAT-PMP datagrams to that gateway's port 5351. TryCreateAsync finds the gateway and asks for an
 * external port equal to the internal one, returning null when there is no gateway or no valid
 * answer. RunAsync then renews the one-hour lease every half hour and records any new external
 * port, and DisposeAsync asks the gateway to drop the mapping. Every exchange goes through
 * RequestAsync, which builds the 12-byte request and checks the 16-byte reply.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PritaLio.Agent;

/// <summary>A NAT-PMP (RFC 6886) UDP port mapping on the gateway that routes toward the relay.</summary>
public sealed class NatPmpPortMapping : IAsyncDisposable {
    private const int GatewayPort = 5351;
    private const uint LeaseSeconds = 3600;
    private readonly IPEndPoint _gateway;
    private readonly int _internalPort;
    private readonly Action<string> _log;

    private NatPmpPortMapping(IPEndPoint gateway, int internalPort, int externalPort, Action<string> log) {
        _gateway = gateway;
        _internalPort = internalPort;
        ExternalPort = externalPort;
        _log = log;
    }

    public int ExternalPort { get; private set; }

    public static async Task<NatPmpPortMapping?> TryCreateAsync(
        IPEndPoint relayEndpoint,
        int port,
        Action<string> log,
        CancellationToken cancellationToken) {
        var gateway = FindGateway(relayEndpoint);
        if (gateway is null) return null;
        var endpoint = new IPEndPoint(gateway, GatewayPort);
        var external = await RequestAsync(endpoint, port, port, LeaseSeconds, cancellationToken).ConfigureAwait(false);
        if (external is null) return null;
        log($"direct-path NAT-PMP mapped UDP {port} -> {external}");
        return new NatPmpPortMapping(endpoint, port, external.Value, log);
    }

    /// <summary>Refreshes the lease at half its lifetime until cancelled.</summary>
    public async Task RunAsync(CancellationToken cancellationToken) {
        // LeaseSeconds / 2 is 1800, so the one-hour lease is renewed every 30 minutes.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(LeaseSeconds / 2));
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false)) {
            // The current external port is sent as the suggestion so the gateway can keep the
            // existing mapping; a different answer replaces ExternalPort, and a failed refresh is
            // only logged.
            var external = await RequestAsync(_gateway, _internalPort, ExternalPort, LeaseSeconds, cancellationToken).ConfigureAwait(false);
            if (external is null) _log("direct-path NAT-PMP lease refresh failed");
            else ExternalPort = external.Value;
        }
    }

    public async ValueTask DisposeAsync() {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try {
            // External port 0 with lifetime 0 is the RFC 6886 request to delete a mapping; the
            // 2-second timeout surfaces from RequestAsync as cancellation and is ignored.
            await RequestAsync(_gateway, _internalPort, 0, 0, timeout.Token).ConfigureAwait(false);
        } catch (OperationCanceledException) {
        }
    }

    internal static IPAddress? FindGateway(IPEndPoint relayEndpoint) {
        IPAddress local;
        try {
            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket sends nothing; it only makes the OS choose the local address
            // on the route to the relay.
            probe.Connect(relayEndpoint);
            local = ((IPEndPoint)probe.LocalEndPoint!).Address;
        } catch (SocketException) {
            return null;
        }
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()) {
            var properties = adapter.GetIPProperties();
            if (!properties.UnicastAddresses.Any(address => address.Address.Equals(local))) continue;
            return properties.GatewayAddresses
                .Select(gateway => gateway.Address)
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any));
        }
        return null;
    }

    private static async Task<int?> RequestAsync(
        IPEndPoint gateway, int internalPort, int externalPort, uint lifetime, CancellationToken cancellationToken) {
        // Byte 0 stays 0 for protocol version 0, and bytes 2-3 stay zero as reserved.
        var request = new byte[12];
        request[1] = 1; // map UDP
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(4), (ushort)internalPort);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(6), (ushort)externalPort);
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(8), lifetime);
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        var response = new byte[16];
        // RFC 6886 retry schedule: 250 ms doubling, bounded here to four tries.
        for (var attempt = 0; attempt < 4; attempt++) {
            try {
                // Each try resends the request; a per-try timeout is swallowed only while the
                // caller's token is still live, so the caller's cancellation escapes.
                await socket.SendToAsync(request, SocketFlags.None, gateway, cancellationToken).ConfigureAwait(false);
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The per-try waits are 250, 500, 1000 and 2000 ms, about 3.75 s in all before
                // null is returned.
                wait.CancelAfter(TimeSpan.FromMilliseconds(250 << attempt));
                var received = await socket.ReceiveFromAsync(response, SocketFlags.None, gateway, wait.Token).ConfigureAwait(false);
                // A valid reply is version 0, opcode 129 (the mapping opcode plus 128), result
                // code 0 and the same internal port at bytes 8-9; any other reply ends the request
                // without a retry.
                if (received.ReceivedBytes != 16 || response[0] != 0 || response[1] != 129 ||
                    BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(2)) != 0 ||
                    BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(8)) != internalPort)
                    return null;
                // Bytes 10-11 hold the external port the gateway actually assigned.
                return BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(10));
            } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
            } catch (SocketException) {
                return null;
            }
        }
        return null;
    }
}
