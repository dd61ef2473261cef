/*
 * Builds and parses the 40-byte header of direct-path diagnostic data datagrams, which must be
 * exactly 1200 bytes long. TryEncodeHeader writes only the header and leaves the remaining 1160
 * payload bytes for the caller to fill. TryDecode first requires IsDataDatagram to pass, then
 * applies the same field rules the encoder enforces, so any header the encoder writes decodes back
 * to the same values.
 */
using System.Buffers.Binary;

namespace PritaLio.Protocol;

public static class DirectPathDiagnosticDataCodec
{
    public const int HeaderSize = 40;
    public const int DatagramSize = 1200;
    public const int PayloadSize = DatagramSize - HeaderSize;
    private static ReadOnlySpan<byte> Magic => "XNB2"u8;
    private static ReadOnlySpan<byte> CookieLabel => "CyneLio-P1P4-Data-v1"u8;

    /// <summary>
    /// Checks only the length, the magic and version byte 1; the field values are checked by
    /// TryDecode.
    /// </summary>
    public static bool IsDataDatagram(ReadOnlySpan<byte> datagram) =>
        datagram.Length == DatagramSize && datagram[..4].SequenceEqual(Magic) && datagram[4] == 1;

    public static bool TryEncodeHeader(
        EndpointRole role,
        byte lane,
        DirectPathDiagnosticMode mode,
        Guid runId,
        ulong cookie,
        ulong sequence,
        Span<byte> destination)
    {
        // Lanes run from 0 to 3, and a zero run ID, cookie or sequence is refused. The buffer must
        // hold a whole 1200-byte datagram even though only 40 bytes are written.
        if (!IsEndpoint(role) || lane >= 4 || !IsKnownMode(mode) ||
            runId == Guid.Empty || cookie == 0 || sequence == 0 || destination.Length < DatagramSize)
            return false;

        var datagram = destination[..DatagramSize];
        Magic.CopyTo(datagram);
        datagram[4] = 1;
        datagram[5] = (byte)role;
        datagram[6] = lane;
        datagram[7] = (byte)mode;
        if (!runId.TryWriteBytes(datagram.Slice(8, 16), bigEndian: true, out var written) || written != 16) return false;
        BinaryPrimitives.WriteUInt64BigEndian(datagram.Slice(24, 8), cookie);
        BinaryPrimitives.WriteUInt64BigEndian(datagram.Slice(32, 8), sequence);
        return true;
    }

    public static bool TryDecode(ReadOnlySpan<byte> datagram, out DirectPathDiagnosticDataHeader header)
    {
        header = default;
        if (!IsDataDatagram(datagram)) return false;
        var role = (EndpointRole)datagram[5];
        var lane = datagram[6];
        var mode = (DirectPathDiagnosticMode)datagram[7];
        var runId = new Guid(datagram.Slice(8, 16), bigEndian: true);
        var cookie = BinaryPrimitives.ReadUInt64BigEndian(datagram.Slice(24, 8));
        var sequence = BinaryPrimitives.ReadUInt64BigEndian(datagram.Slice(32, 8));
        // A datagram of the right shape still fails if it has an unknown role or mode, a lane of 4
        // or above, or a zero field.
        if (!IsEndpoint(role) || lane >= 4 || !IsKnownMode(mode) ||
            runId == Guid.Empty || cookie == 0 || sequence == 0)
            return false;
        header = new DirectPathDiagnosticDataHeader(role, lane, mode, runId, cookie, sequence);
        return true;
    }

    private static bool IsEndpoint(EndpointRole role) => role is EndpointRole.Client or EndpointRole.Exit;

    private static bool IsKnownMode(DirectPathDiagnosticMode mode) =>
        mode is DirectPathDiagnosticMode.SingleSocketSingleLane or
            DirectPathDiagnosticMode.SingleSocketFourLogicalLanes or
            DirectPathDiagnosticMode.FourSocketsFourLanes;
}
