/*
 * Decrypts a 102-byte direct-path offer made of a 4-byte magic, a 12-byte AES-GCM nonce, 70 bytes
 * of ciphertext and a 16-byte tag. The AES key is an HMAC-SHA256 of a fixed label, keyed by the
 * recipient's downlink key. The pair ID plus the recipient role form the associated data, so an
 * offer opens only for the pair and role it was sealed for. The plaintext, the derived key and the
 * associated-data buffers are zeroed in the finally block, whether decryption succeeds or fails.
 */
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;

namespace PritaLio.Protocol;

public static class DirectPathOfferCodec
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// Plaintext layout: version, address family, peer role, a zero byte, a 16-byte session ID, a
    /// 2-byte port, a 16-byte address field, then a 32-byte peer key.
    /// </summary>
    private const int PlaintextSize = 70;
    public const int EncodedSize = 4 + NonceSize + PlaintextSize + TagSize;
    private static ReadOnlySpan<byte> Magic => "DPO1"u8;
    private static ReadOnlySpan<byte> KeyLabel => "PritaLio.DirectPathOffer.AesGcm.v1"u8;

    public static bool TryDecrypt(
        Guid pairId,
        EndpointRole recipientRole,
        ReadOnlySpan<byte> encoded,
        ReadOnlySpan<byte> recipientDownlinkKey,
        out DirectPathOffer offer)
    {
        offer = null!;
        if (pairId == Guid.Empty || !IsEndpoint(recipientRole) ||
            encoded.Length != EncodedSize ||
            recipientDownlinkKey.Length < 32 ||
            !encoded[..4].SequenceEqual(Magic))
            return false;

        Span<byte> plaintext = stackalloc byte[PlaintextSize];
        Span<byte> encryptionKey = stackalloc byte[32];
        Span<byte> associatedData = stackalloc byte[TagSize + 1];
        byte[]? peerKey = null;
        try
        {
            DeriveEncryptionKey(recipientDownlinkKey, encryptionKey);
            WriteAssociatedData(pairId, recipientRole, associatedData);
            var nonce = encoded.Slice(4, NonceSize);
            var ciphertext = encoded.Slice(4 + NonceSize, PlaintextSize);
            var tag = encoded.Slice(4 + NonceSize + PlaintextSize, TagSize);
            using var aesGcm = new AesGcm(encryptionKey, TagSize);
            // A wrong key, wrong associated data or a bad tag makes Decrypt throw a
            // CryptographicException, which the catch block turns into false.
            aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);

            var version = plaintext[0];
            var addressFamily = plaintext[1];
            var peerRole = (EndpointRole)plaintext[2];
            // The peer must be the opposite endpoint from the recipient, so a Client recipient
            // accepts only an Exit offer.
            if (version != 1 || plaintext[3] != 0 || !IsEndpoint(peerRole) ||
                peerRole == recipientRole || addressFamily is not (4 or 6))
                return false;
            var peerSessionId = new Guid(plaintext.Slice(4, TagSize), bigEndian: true);
            var peerPort = BinaryPrimitives.ReadUInt16BigEndian(plaintext.Slice(20, 2));
            if (peerSessionId == Guid.Empty || peerPort == 0) return false;
            // An IPv4 address uses only the first 4 of the 16 address bytes, and the rest are
            // ignored.
            var addressLength = addressFamily == 4 ? 4 : TagSize;
            var address = new IPAddress(plaintext.Slice(22, addressLength));
            peerKey = plaintext.Slice(38, 32).ToArray();
            offer = new DirectPathOffer(peerSessionId, peerRole, new IPEndPoint(address, peerPort), peerKey);
            // Cleared so that the finally block does not zero the key, which the returned offer
            // now holds.
            peerKey = null;
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
        finally
        {
            if (peerKey is not null) CryptographicOperations.ZeroMemory(peerKey);
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(encryptionKey);
            CryptographicOperations.ZeroMemory(associatedData);
        }
    }

    private static void DeriveEncryptionKey(ReadOnlySpan<byte> downlinkKey, Span<byte> destination) =>
        HMACSHA256.HashData(downlinkKey, KeyLabel, destination);

    private static void WriteAssociatedData(Guid pairId, EndpointRole recipientRole, Span<byte> destination)
    {
        if (!pairId.TryWriteBytes(destination[..TagSize], bigEndian: true, out var written) || written != TagSize)
            throw new InvalidOperationException("Could not encode the direct-path pair ID.");
        destination[TagSize] = (byte)recipientRole;
    }

    private static bool IsEndpoint(EndpointRole role) => role is EndpointRole.Client or EndpointRole.Exit;
}
