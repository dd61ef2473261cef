#if NETFRAMEWORK
namespace System.Security.Cryptography;

/// <summary>net48 lacks this enum; ECDsaCng's VerifyData already takes IEEE P1363 signatures.</summary>
internal enum DSASignatureFormat
{
    IeeeP1363FixedFieldConcatenation,
}

internal static class ECDsaNetFrameworkShims
{
    private static readonly byte[] P256SpkiPrefix = Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE");

    /// <summary>Imports a P-256 SubjectPublicKeyInfo (the only form the update channel pins).</summary>
    public static void ImportSubjectPublicKeyInfo(this ECDsa key, byte[] spki, out int bytesRead)
    {
        if (spki.Length != P256SpkiPrefix.Length + 64 || !spki.AsSpan(0, P256SpkiPrefix.Length).SequenceEqual(P256SpkiPrefix))
            throw new CryptographicException("The pinned key is not a P-256 public key.");
        key.ImportParameters(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = spki.AsSpan(P256SpkiPrefix.Length, 32).ToArray(),
                Y = spki.AsSpan(P256SpkiPrefix.Length + 32, 32).ToArray(),
            },
        });
        bytesRead = spki.Length;
    }

    extension(Convert)
    {
        public static string ToBase64String(ReadOnlySpan<byte> bytes) => Convert.ToBase64String(bytes.ToArray());
    }

    public static bool VerifyData(this ECDsa key, byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat format) =>
        key.VerifyData(data, signature, hashAlgorithm);
}
#endif
