/*
 * Decoded fields of a diagnostic control datagram, as TryAuthenticate returns them after its tag
 * matches.
 */
namespace PritaLio.Protocol;

public readonly record struct DirectPathDiagnosticControlHeader(
    DirectPathDiagnosticControlType Type,
    EndpointRole Role,
    byte Parameter,
    Guid PairId,
    Guid SessionId,
    Guid RunId,
    ulong Epoch,
    ulong Sequence,
    ulong Value1,
    ulong Value2);
