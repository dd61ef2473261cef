/*
 * Byte codes for the three direct-path control message types.
 */
namespace PritaLio.Protocol;

public enum DirectPathControlType : byte
{
    Probe = 0x01,
    Acknowledgement = 0x02,
    DataAcknowledgement = 0x03
}
