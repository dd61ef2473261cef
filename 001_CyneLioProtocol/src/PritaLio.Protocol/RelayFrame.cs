/*
 * An authenticated relay frame's header paired with a copy of its payload.
 */
namespace PritaLio.Protocol;

public sealed record RelayFrame(RelayRoutingHeader Header, byte[] Payload);
