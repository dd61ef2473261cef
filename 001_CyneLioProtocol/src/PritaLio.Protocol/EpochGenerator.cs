/*
 * Creates a random nonzero 64-bit epoch, drawing again on zero because the replay windows and the
 * relay codec reject an epoch of 0.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace PritaLio.Protocol;

public static class EpochGenerator
{
    public static ulong Create()
    {
        Span<byte> bytes = stackalloc byte[sizeof(ulong)];
        ulong epoch;
        do
        {
            RandomNumberGenerator.Fill(bytes);
            epoch = BinaryPrimitives.ReadUInt64BigEndian(bytes);
        }
        while (epoch == 0);
        CryptographicOperations.ZeroMemory(bytes);
        return epoch;
    }
}
