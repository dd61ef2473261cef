/*
 * Builds and checks 104-byte diagnostic control datagrams: an 88-byte big-endian header with type,
 * role, a free parameter byte, pair, session and run identifiers, epoch, sequence and two 64-bit
 * values, followed by a 16-byte truncated HMAC-SHA256 of that header. It follows the same encode,
 * classify and authenticate pattern as the plain control codec but with a longer layout. Here byte
 * 7 carries the parameter instead of being zero, and value1 and value2 are taken as given, with no
 * range checks on either side.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace PritaLio.Protocol;

public static class DirectPathDiagnosticControlCodec
{
    private static ReadOnlySpan<byte> Magic => "XNB1"u8;
    public const int HeaderSize = 88;
    public const int AuthenticationTagSize = 16;
    public const int DatagramSize = HeaderSize + AuthenticationTagSize;

    /// <summary>
    /// Checks only length, marker and the fixed value 1 in byte 4; the tag and field rules are left
    /// to TryAuthenticate.
    /// </summary>
    public static bool IsControlDatagram(ReadOnlySpan<byte> datagram) =>
        datagram.Length == DatagramSize && datagram[..4].SequenceEqual(Magic) && datagram[4] == 1;

    public static bool TryEncode(
        DirectPathDiagnosticControlType type,
        EndpointRole role,
        byte parameter,
        Guid pairId,
        Guid sessionId,
        Guid runId,
        ulong epoch,
        ulong sequence,
        ulong value1,
        ulong value2,
        ReadOnlySpan<byte> authenticationKey,
        Span<byte> destination,
        out int bytesWritten)
    {
        bytesWritten = 0;
        // The run id must also be non-empty here, and TryAuthenticate applies the same rules
        // again, so a datagram this method refuses to build would also be refused on receipt.
        if (!IsKnown(type) || !IsEndpoint(role) || pairId == Guid.Empty ||
            sessionId == Guid.Empty || runId == Guid.Empty || epoch == 0 || sequence == 0 ||
            authenticationKey.Length < 32 || destination.Length < DatagramSize)
            return false;

        var datagram = destination[..DatagramSize];
        datagram.Clear();
        Magic.CopyTo(datagram);
        datagram[4] = 1;
        datagram[5] = (byte)type;
        datagram[6] = (byte)role;
        datagram[7] = parameter;
        // Field offsets: pair id 8 to 23, session id 24 to 39, run id 40 to 55, then epoch at 56,
        // sequence at 64, value1 at 72 and value2 at 80, eight bytes each, ending at the 88-byte
        // header.
        if (!pairId.TryWriteBytes(datagram.Slice(8, AuthenticationTagSize), bigEndian: true, out var pairWritten) ||
            pairWritten != AuthenticationTagSize ||
            !sessionId.TryWriteBytes(datagram.Slice(24, AuthenticationTagSize), bigEndian: true, out var sessionWritten) ||
            sessionWritten != AuthenticationTagSize ||
            !runId.TryWriteBytes(datagram.Slice(40, AuthenticationTagSize), bigEndian: true, out var runWritten) ||
            runWritten != AuthenticationTagSize)
            return false;
        BinaryPrimitives.WriteUInt64BigEndian(datagram.Slice(56, 8), epoch);
        BinaryPrimitives.WriteUInt64BigEndian(datagram.Slice(64, 8), sequence);
        BinaryPrimitives.WriteUInt64BigEndian(datagram.Slice(72, 8), value1);
        BinaryPrimitives.WriteUInt64BigEndian(datagram.Slice(80, 8), value2);
        Span<byte> tag = stackalloc byte[HMACSHA256.HashSizeInBytes];
        // The finally wipes the whole 32-byte HMAC even if hashing throws.
        try
        {
            HMACSHA256.HashData(authenticationKey, datagram[..HeaderSize], tag);
            tag[..AuthenticationTagSize].CopyTo(datagram[HeaderSize..]);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(tag);
        }
        bytesWritten = DatagramSize;
        return true;
    }

    public static bool TryAuthenticate(
        ReadOnlySpan<byte> datagram,
        ReadOnlySpan<byte> authenticationKey,
        out DirectPathDiagnosticControlHeader header)
    {
        header = default;
        if (datagram.Length != DatagramSize || authenticationKey.Length < 32 ||
            !datagram[..4].SequenceEqual(Magic) || datagram[4] != 1)
            return false;

        var type = (DirectPathDiagnosticControlType)datagram[5];
        var role = (EndpointRole)datagram[6];
        var parameter = datagram[7];
        var pairId = new Guid(datagram.Slice(8, AuthenticationTagSize), bigEndian: true);
        var sessionId = new Guid(datagram.Slice(24, AuthenticationTagSize), bigEndian: true);
        var runId = new Guid(datagram.Slice(40, AuthenticationTagSize), bigEndian: true);
        var epoch = BinaryPrimitives.ReadUInt64BigEndian(datagram.Slice(56, 8));
        var sequence = BinaryPrimitives.ReadUInt64BigEndian(datagram.Slice(64, 8));
        var value1 = BinaryPrimitives.ReadUInt64BigEndian(datagram.Slice(72, 8));
        var value2 = BinaryPrimitives.ReadUInt64BigEndian(datagram.Slice(80, 8));
        if (!IsKnown(type) || !IsEndpoint(role) || pairId == Guid.Empty ||
            sessionId == Guid.Empty || runId == Guid.Empty || epoch == 0 || sequence == 0)
            return false;
        Span<byte> tag = stackalloc byte[HMACSHA256.HashSizeInBytes];
        // A tag mismatch returns from inside the try, and the finally still wipes the recomputed
        // HMAC before the method leaves; header stays default on every false return.
        try
        {
            HMACSHA256.HashData(authenticationKey, datagram[..HeaderSize], tag);
            if (!CryptographicOperations.FixedTimeEquals(tag[..AuthenticationTagSize], datagram[HeaderSize..]))
                return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(tag);
        }
        header = new DirectPathDiagnosticControlHeader(
            type, role, parameter, pairId, sessionId, runId, epoch, sequence, value1, value2);
        return true;
    }

    /// <summary>
    /// Accepts any value whose number lies between Prepare and ReverseRunResult inclusive, so an
    /// enum member placed outside that span would be rejected.
    /// </summary>
    private static bool IsKnown(DirectPathDiagnosticControlType type) =>
        type is >= DirectPathDiagnosticControlType.Prepare and <= DirectPathDiagnosticControlType.ReverseRunResult;

    private static bool IsEndpoint(EndpointRole role) =>
        role is EndpointRole.Client or EndpointRole.Exit;
}
