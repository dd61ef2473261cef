/*
 * Decrypted offer giving a peer's session, role, reachable endpoint and key.
 */
using System.Net;

namespace PritaLio.Protocol;

public sealed record DirectPathOffer(
    Guid SessionId,
    EndpointRole PeerRole,
    IPEndPoint PeerEndpoint,
    byte[] AuthenticationKey);
