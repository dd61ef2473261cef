/*
 * Encodes and checks relay datagrams made of a 44-byte header, up to 1392 payload bytes and a
 * 16-byte tag. The tag is the first 16 bytes of an HMAC-SHA256 over the header and payload.
 * TryReadRoutingHeader parses and checks a header's structure without any key, so a frame can be
 * routed. TryAuthenticate adds the tag check on top of that, and TryDecode adds a copy of the
 * payload. TryEncode writes exactly the layout these readers expect.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace PritaLio.Protocol;

public static class RelayFrameCodec
{
    public const byte CurrentVersion = 1;
    public const int HeaderSize = 44;
    public const int AuthenticationTagSize = 16;
    public const int MinimumKeySize = 32;
    public const int MaximumPayloadSize = 1392;
    /// <summary>
    /// The maximum frame is 44 + 1392 + 16 = 1452 bytes.
    /// </summary>
    public const int MaximumFrameSize = HeaderSize + MaximumPayloadSize + AuthenticationTagSize;

    private static ReadOnlySpan<byte> Magic => "XNR1"u8;

    public static bool TryEncode(
        RelayFrameType type,
        EndpointRole role,
        Guid pairId,
        ulong epoch,
        ulong sequence,
        ReadOnlySpan<byte> payload,
        ReadOnlySpan<byte> authenticationKey,
        Span<byte> destination,
        out int bytesWritten)
    {
        bytesWritten = 0;
        // A zero pair ID, epoch or sequence, an unknown type or role, an oversized payload or a
        // key under 32 bytes each fail before anything is written.
        if (!IsKnown(type) || !IsKnown(role) || pairId == Guid.Empty || epoch == 0 || sequence == 0 ||
            payload.Length > MaximumPayloadSize || authenticationKey.Length < MinimumKeySize)
            return false;
        // Example: a 100-byte payload gives a 160-byte frame, with the tag at bytes 144 to 159.
        var frameLength = HeaderSize + payload.Length + AuthenticationTagSize;
        if (destination.Length < frameLength) return false;

        // Header: magic, version, type, role, a zero byte, the pair ID big-endian at 8 to 23,
        // epoch at 24, sequence at 32, payload length at 40, and zero bytes at 42 and 43.
        Magic.CopyTo(destination);
        destination[4] = CurrentVersion;
        destination[5] = (byte)type;
        destination[6] = (byte)role;
        destination[7] = 0;
        if (!pairId.TryWriteBytes(destination.Slice(8, AuthenticationTagSize), bigEndian: true, out var written)
            || written != AuthenticationTagSize)
            return false;
        BinaryPrimitives.WriteUInt64BigEndian(destination.Slice(24, 8), epoch);
        BinaryPrimitives.WriteUInt64BigEndian(destination.Slice(32, 8), sequence);
        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(40, 2), checked((ushort)payload.Length));
        destination[42] = 0;
        destination[43] = 0;
        payload.CopyTo(destination.Slice(HeaderSize));
        var authenticatedLength = HeaderSize + payload.Length;
        // Only the first 16 of the 32 HMAC bytes are stored, and the full hash is zeroed
        // afterwards.
        Span<byte> fullTag = stackalloc byte[HMACSHA256.HashSizeInBytes];
        HMACSHA256.HashData(
            authenticationKey,
            destination.Slice(0, authenticatedLength),
            fullTag);
        fullTag.Slice(0, AuthenticationTagSize).CopyTo(destination.Slice(authenticatedLength, AuthenticationTagSize));
        CryptographicOperations.ZeroMemory(fullTag);
        bytesWritten = frameLength;
        return true;
    }

    /// <summary>
    /// Does not check the tag, so a header from this method alone is unauthenticated.
    /// </summary>
    public static bool TryReadRoutingHeader(ReadOnlySpan<byte> datagram, out RelayRoutingHeader header)
    {
        header = default;
        if (datagram.Length < HeaderSize + AuthenticationTagSize ||
            !datagram.Slice(0, 4).SequenceEqual(Magic) ||
            datagram[4] != CurrentVersion ||
            datagram[7] != 0 ||
            datagram[42] != 0 ||
            datagram[43] != 0)
            return false;
        var type = (RelayFrameType)datagram[5];
        var role = (EndpointRole)datagram[6];
        if (!IsKnown(type) || !IsKnown(role)) return false;
        var pairId = new Guid(datagram.Slice(8, AuthenticationTagSize), bigEndian: true);
        var epoch = BinaryPrimitives.ReadUInt64BigEndian(datagram.Slice(24, 8));
        var sequence = BinaryPrimitives.ReadUInt64BigEndian(datagram.Slice(32, 8));
        var payloadLength = BinaryPrimitives.ReadUInt16BigEndian(datagram.Slice(40, 2));
        // The length must match exactly, so both truncated datagrams and trailing bytes are
        // refused.
        var expectedLength = HeaderSize + payloadLength + AuthenticationTagSize;
        if (pairId == Guid.Empty || epoch == 0 || sequence == 0 || payloadLength > MaximumPayloadSize ||
            datagram.Length != expectedLength) return false;
        header = new RelayRoutingHeader(type, role, pairId, epoch, sequence, payloadLength);
        return true;
    }

    public static bool TryDecode(
        ReadOnlySpan<byte> datagram,
        ReadOnlySpan<byte> authenticationKey,
        out RelayFrame frame)
    {
        frame = null!;
        if (!TryAuthenticate(datagram, authenticationKey, out var header)) return false;
        // Copies the payload, so the frame does not reference the caller's datagram buffer.
        frame = new RelayFrame(header, datagram.Slice(HeaderSize, header.PayloadLength).ToArray());
        return true;
    }

    public static bool TryAuthenticate(
        ReadOnlySpan<byte> datagram,
        ReadOnlySpan<byte> authenticationKey,
        out RelayRoutingHeader header)
    {
        header = default;
        // Recomputes the HMAC over the same header-plus-payload range that the encoder signed.
        if (authenticationKey.Length < MinimumKeySize ||
            !TryReadRoutingHeader(datagram, out var candidate))
            return false;
        var authenticatedLength = HeaderSize + candidate.PayloadLength;
        Span<byte> expectedTag = stackalloc byte[HMACSHA256.HashSizeInBytes];
        HMACSHA256.HashData(
            authenticationKey,
            datagram.Slice(0, authenticatedLength),
            expectedTag);
        // FixedTimeEquals compares all 16 bytes in time that does not depend on where they differ.
        var valid = CryptographicOperations.FixedTimeEquals(
            expectedTag.Slice(0, AuthenticationTagSize),
            datagram.Slice(authenticatedLength, AuthenticationTagSize));
        CryptographicOperations.ZeroMemory(expectedTag);
        if (!valid) return false;
        header = candidate;
        return true;
    }

    /// <summary>
    /// Only the eight defined frame types are accepted.
    /// </summary>
    private static bool IsKnown(RelayFrameType type) =>
        type is RelayFrameType.Register or RelayFrameType.RegisterAck or
            RelayFrameType.Data or RelayFrameType.KeepAlive or RelayFrameType.Error or
            RelayFrameType.PeerPublicKey or RelayFrameType.DirectPathCapability or
            RelayFrameType.DirectPathOffer;

    private static bool IsKnown(EndpointRole role) =>
        role is EndpointRole.Client or EndpointRole.Exit or EndpointRole.Relay;
}
