/*
 * Byte codes for relay frame types, written at header offset 5.
 */
namespace PritaLio.Protocol;

public enum RelayFrameType : byte
{
    Register = 0x01,
    RegisterAck = 0x02,
    Data = 0x03,
    KeepAlive = 0x04,
    Error = 0x05,
    PeerPublicKey = 0x06,
    DirectPathCapability = 0x07,
    DirectPathOffer = 0x08
}
