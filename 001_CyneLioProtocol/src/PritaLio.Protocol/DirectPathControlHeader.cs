/*
 * Holds the fields TryAuthenticate returns once a control datagram's tag has matched.
 */
namespace PritaLio.Protocol;

public readonly record struct DirectPathControlHeader(
    DirectPathControlType Type,
    EndpointRole Role,
    Guid PairId,
    Guid SessionId,
    ulong Epoch,
    ulong Sequence);
