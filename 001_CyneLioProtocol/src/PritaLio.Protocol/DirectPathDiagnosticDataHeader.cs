/*
 * Immutable value holding role, lane, mode, run id, cookie and sequence.
 */
namespace PritaLio.Protocol;

public readonly record struct DirectPathDiagnosticDataHeader(
    EndpointRole Role,
    byte Lane,
    DirectPathDiagnosticMode Mode,
    Guid RunId,
    ulong Cookie,
    ulong Sequence);
