/*
 * Byte codes for the roles carried in frame and offer headers.
 */
namespace PritaLio.Protocol;

public enum EndpointRole : byte
{
    Client = 0x01,
    Exit = 0x02,
    Relay = 0x03
}
