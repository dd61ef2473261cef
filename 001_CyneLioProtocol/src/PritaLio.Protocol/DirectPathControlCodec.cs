/*
 * Builds and checks fixed-size 72-byte control datagrams: a 56-byte big-endian header followed by
 * the first 16 bytes of an HMAC-SHA256 over that header. TryEncode validates its inputs, lays out
 * the header and appends the truncated tag. TryAuthenticate reverses this, applying the same field
 * rules before recomputing and comparing the tag, so a datagram the encoder builds with a given
 * key passes authentication with that key. IsControlDatagram only classifies by length and leading
 * bytes and proves nothing about the tag.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace PritaLio.Protocol;

public static class DirectPathControlCodec
{
    /// <summary>
    /// Four ASCII bytes at offsets 0 to 3 that mark this datagram kind; they differ from the
    /// diagnostic codec's marker.
    /// </summary>
    private static ReadOnlySpan<byte> Magic => "XND1"u8;
    public const int HeaderSize = 56;
    public const int AuthenticationTagSize = 16;
    public const int DatagramSize = HeaderSize + AuthenticationTagSize;

    /// <summary>
    /// A quick shape test that never looks at byte 7, the field values or the tag, so a true result
    /// still needs TryAuthenticate.
    /// </summary>
    public static bool IsControlDatagram(ReadOnlySpan<byte> datagram) =>
        datagram.Length == DatagramSize &&
        datagram[.. 4].SequenceEqual(Magic) &&
        datagram[4] == 1;

    public static bool TryEncode(
        DirectPathControlType type,
        EndpointRole role,
        Guid pairId,
        Guid sessionId,
        ulong epoch,
        ulong sequence,
        ReadOnlySpan<byte> authenticationKey,
        Span<byte> destination,
        out int bytesWritten)
    {
        bytesWritten = 0;
        // Zero GUIDs, a zero epoch or sequence, unknown enum values and keys shorter than 32 bytes
        // are all refused, the same checks TryAuthenticate applies on receipt.
        if (!IsKnown(type) || !IsEndpoint(role) || pairId == Guid.Empty ||
            sessionId == Guid.Empty || epoch == 0 || sequence == 0 ||
            authenticationKey.Length < 32 || destination.Length < DatagramSize)
            return false;

        var datagram = destination[.. DatagramSize];
        // Clearing leaves byte 7 at zero, which TryAuthenticate requires.
        datagram.Clear();
        Magic.CopyTo(datagram);
        datagram[4] = 1;
        datagram[5] = (byte)type;
        datagram[6] = (byte)role;
        if (!pairId.TryWriteBytes(datagram.Slice(8, AuthenticationTagSize), bigEndian: true, out var pairWritten) ||
            pairWritten != AuthenticationTagSize ||
            !sessionId.TryWriteBytes(datagram.Slice(24, AuthenticationTagSize), bigEndian: true, out var sessionWritten) ||
            sessionWritten != AuthenticationTagSize)
            return false;
        BinaryPrimitives.WriteUInt64BigEndian(datagram.Slice(40, 8), epoch);
        BinaryPrimitives.WriteUInt64BigEndian(datagram.Slice(48, 8), sequence);
        // HMAC-SHA256 yields 32 bytes; only the first 16 go on the wire, and the whole buffer is
        // wiped afterwards.
        Span<byte> tag = stackalloc byte[HMACSHA256.HashSizeInBytes];
        HMACSHA256.HashData(authenticationKey, datagram[..HeaderSize], tag);
        tag[..AuthenticationTagSize].CopyTo(datagram[HeaderSize..]);
        CryptographicOperations.ZeroMemory(tag);
        bytesWritten = DatagramSize;
        return true;
    }

    public static bool TryAuthenticate(
        ReadOnlySpan<byte> datagram,
        ReadOnlySpan<byte> authenticationKey,
        out DirectPathControlHeader header)
    {
        header = default;
        // Unlike IsControlDatagram, this also rejects a non-zero byte 7.
        if (datagram.Length != DatagramSize || authenticationKey.Length < 32 ||
            !datagram[..4].SequenceEqual(Magic) || datagram[4] != 1 || datagram[7] != 0)
            return false;

        var type = (DirectPathControlType)datagram[5];
        var role = (EndpointRole)datagram[6];
        var pairId = new Guid(datagram.Slice(8, AuthenticationTagSize), bigEndian: true);
        var sessionId = new Guid(datagram.Slice(24, AuthenticationTagSize), bigEndian: true);
        var epoch = BinaryPrimitives.ReadUInt64BigEndian(datagram.Slice(40, 8));
        var sequence = BinaryPrimitives.ReadUInt64BigEndian(datagram.Slice(48, 8));
        if (!IsKnown(type) || !IsEndpoint(role) || pairId == Guid.Empty ||
            sessionId == Guid.Empty || epoch == 0 || sequence == 0)
            return false;
        Span<byte> tag = stackalloc byte[HMACSHA256.HashSizeInBytes];
        HMACSHA256.HashData(authenticationKey, datagram[..HeaderSize], tag);
        // Runs in time that does not depend on where the bytes differ; the 16 stored tag bytes are
        // checked against the truncated recomputed tag.
        var valid = CryptographicOperations.FixedTimeEquals(tag[..AuthenticationTagSize], datagram[HeaderSize..]);
        CryptographicOperations.ZeroMemory(tag);
        if (!valid) return false;
        header = new DirectPathControlHeader(type, role, pairId, sessionId, epoch, sequence);
        return true;
    }

    private static bool IsKnown(DirectPathControlType type) =>
        type is DirectPathControlType.Probe or DirectPathControlType.Acknowledgement or
            DirectPathControlType.DataAcknowledgement;

    private static bool IsEndpoint(EndpointRole role) =>
        role is EndpointRole.Client or EndpointRole.Exit;
}
