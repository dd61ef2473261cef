/*
 * Header fields of a relay frame, as parsed by RelayFrameCodec.
 */
namespace PritaLio.Protocol;

public readonly record struct RelayRoutingHeader(
    RelayFrameType Type,
    EndpointRole Role,
    Guid PairId,
    ulong Epoch,
    ulong Sequence,
    ushort PayloadLength);
