/*
 * Holds one endpoint's agent settings, read from UTF-8 JSON with web defaults and checked by
 * Validate before Parse returns them. Defaults cover the tuning values, while role, pair ID, relay
 * host, ports and both keys must come from the JSON. The Parsed and Resolved members derive typed
 * values on demand and are left out of serialization. The keys are decoded afresh on each read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PritaLio.Protocol;

namespace PritaLio.Agent;

/// <summary>One endpoint's agent configuration, as enrollment and the controller hand it out.</summary>
public sealed class AgentOptions {
    /// <summary>
    /// ParsedRole accepts only the lower-case strings client and exit, so the empty default fails
    /// validation.
    /// </summary>
    public string Role { get; init; } = string.Empty;
    public Guid PairId { get; init; }
    public string RelayHost { get; init; } = string.Empty;
    public int RelayPort { get; init; }
    public int LocalShimPort { get; init; }
    public int WireGuardListenPort { get; init; }
    /// <summary>
    /// Of all the ports, only this one may be 0, as Validate's allowAny shows.
    /// </summary>
    public int DirectListenPort { get; init; }
    public int KeepAliveSeconds { get; init; } = 5;
    /// <summary>
    /// Zero means the count is chosen automatically by ResolvedDataWorkerCount.
    /// </summary>
    public int DataWorkerCount { get; init; }
    public int LatencySensitiveQueueCapacity { get; init; } = 512;
    public int BulkQueueCapacity { get; init; } = 4096;
    public int LatencySensitivePayloadBytes { get; init; } = 256;
    public int LatencySensitiveBurstLimit { get; init; } = 16;
    public int SocketReceiveBufferBytes { get; init; } = 4 * 1024 * 1024;
    public int SocketSendBufferBytes { get; init; } = 4 * 1024 * 1024;
    public bool EnableDirectPath { get; init; }
    public bool EnableNatPmp { get; init; }
    public bool EnableUpnp { get; init; }
    public bool AutoConfigureWireGuard { get; init; }
    public bool AutoConfigureApplicationRouting { get; init; }
    /// <summary>
    /// Each is a base64 string that must decode to at least RelayFrameCodec.MinimumKeySize bytes,
    /// and the two keys must differ.
    /// </summary>
    public string UplinkKey { get; init; } = string.Empty;
    public string DownlinkKey { get; init; } = string.Empty;

    [JsonIgnore]
    public EndpointRole ParsedRole => Role switch {
        "client" => EndpointRole.Client,
        "exit" => EndpointRole.Exit,
        _ => throw new InvalidDataException("The agent role must be client or exit.")
    };

    /// <summary>A fresh copy of the key on every read: callers zero it.</summary>
    [JsonIgnore]
    public byte[] ParsedUplinkKey => DecodeKey(UplinkKey, "uplink");

    /// <summary>A fresh copy of the key on every read: callers zero it.</summary>
    [JsonIgnore]
    public byte[] ParsedDownlinkKey => DecodeKey(DownlinkKey, "downlink");

    /// <summary>
    /// For example, 12 processors give 6, clamped to 4, and 1 processor gives 0, clamped to 1.
    /// </summary>
    [JsonIgnore]
    public int ResolvedDataWorkerCount => DataWorkerCount > 0
        ? DataWorkerCount
        : Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    public static AgentOptions Parse(byte[] utf8Json) {
        ArgumentNullException.ThrowIfNull(utf8Json);
        AgentOptions? options;
        try {
            // Malformed JSON becomes InvalidDataException, and the literal null becomes the
            // empty-configuration error below.
            options = JsonSerializer.Deserialize<AgentOptions>(utf8Json, JsonSerializerOptions.Web);
        } catch (JsonException error) {
            throw new InvalidDataException("The agent configuration is not valid JSON.", error);
        }
        if (options is null) throw new InvalidDataException("The agent configuration is empty.");
        options.Validate();
        return options;
    }

    public void Validate() {
        // Reading ParsedRole throws for an unknown role. The checks run in order, and the first
        // failure is the one reported.
        _ = ParsedRole;
        if (PairId == Guid.Empty) throw new InvalidDataException("The agent configuration has no pair ID.");
        // CheckHostName accepts DNS names and IPv4 or IPv6 literals, so whitespace-only or
        // unparseable hosts are refused.
        if (string.IsNullOrWhiteSpace(RelayHost) || Uri.CheckHostName(RelayHost) == UriHostNameType.Unknown)
            throw new InvalidDataException("The relay host is invalid.");
        RequirePort(RelayPort, "relay", allowAny: false);
        RequirePort(LocalShimPort, "local shim", allowAny: false);
        RequirePort(WireGuardListenPort, "WireGuard listen", allowAny: false);
        RequirePort(DirectListenPort, "direct listen", allowAny: true);
        // For example, setting both to 51820 is refused.
        if (LocalShimPort == WireGuardListenPort) throw new InvalidDataException("The local shim and WireGuard ports must differ.");
        RequireRange(KeepAliveSeconds, 1, 300, "keep-alive seconds");
        RequireRange(DataWorkerCount, 0, 64, "data worker count");
        RequireRange(LatencySensitiveQueueCapacity, 1, 1 << 20, "latency-sensitive queue capacity");
        RequireRange(BulkQueueCapacity, 1, 1 << 20, "bulk queue capacity");
        RequireRange(LatencySensitivePayloadBytes, 0, RelayFrameCodec.MaximumPayloadSize, "latency-sensitive payload bytes");
        RequireRange(LatencySensitiveBurstLimit, 1, 1 << 16, "latency-sensitive burst limit");
        RequireRange(SocketReceiveBufferBytes, 4096, 64 * 1024 * 1024, "socket receive buffer");
        RequireRange(SocketSendBufferBytes, 4096, 64 * 1024 * 1024, "socket send buffer");
        // The keys are decoded only to compare them, and the finally block zeroes both copies
        // whether or not the comparison throws. A bad uplink key throws before the downlink key is
        // decoded.
        var uplink = ParsedUplinkKey;
        var downlink = ParsedDownlinkKey;
        try {
            if (uplink.AsSpan().SequenceEqual(downlink))
                throw new InvalidDataException("The uplink and downlink keys must differ.");
        } finally {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(uplink);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(downlink);
        }
    }

    private static byte[] DecodeKey(string value, string name) {
        byte[] key;
        try {
            key = Convert.FromBase64String(value ?? string.Empty);
        } catch (FormatException error) {
            throw new InvalidDataException($"The {name} key is not valid base64.", error);
        }
        if (key.Length < RelayFrameCodec.MinimumKeySize) {
            // A key that is too short is zeroed before the exception, so no decoded bytes are left
            // behind.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
            throw new InvalidDataException($"The {name} key must hold at least 256 bits.");
        }
        return key;
    }

    private static void RequirePort(int port, string name, bool allowAny) {
        // Ports must lie in 0..65535, and may be 0 only where allowAny is set.
        if (port is < 0 or > 65535 || (port == 0 && !allowAny))
            throw new InvalidDataException($"The {name} port is invalid.");
    }

    private static void RequireRange(int value, int minimum, int maximum, string name) {
        if (value < minimum || value > maximum)
            throw new InvalidDataException($"The {name} is out of range.");
    }
}
