/*
 * Checks a signed release manifest in compact JWS form before an update is accepted. The token is
 * size- and character-checked, split into three base64url segments that must re-encode exactly,
 * and its header must match fixed values plus a key id derived from the pinned key. The ES256
 * signature is verified over the raw header and payload text before the payload is parsed at all.
 * Each JSON object must carry exactly its listed fields, and the payload's edition, sequence,
 * validity window and artifact are checked against the product and configuration. Every rejection
 * surfaces as UpdateValidationException.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PritaLio.Updater;

/// <summary>
/// Every rejection in the verifier is raised as this type; the second constructor carries the
/// underlying JSON, decoding or cryptographic failure.
/// </summary>
public sealed class UpdateValidationException : Exception
{
    public UpdateValidationException(string message) : base(message)
    {
    }

    public UpdateValidationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class SignedUpdateManifestVerifier
{
    /// <summary>
    /// Checked on the whole token before splitting; because only ASCII passes, the byte count
    /// equals the character count.
    /// </summary>
    public const int MaximumCompactJwsBytes = 32 * 1024;
    /// <summary>
    /// minimumReleaseSequence is inclusive, so a manifest whose sequence equals the stored minimum
    /// still verifies; now comes from the caller rather than the clock.
    /// </summary>
    public VerifiedUpdateManifest Verify(
        string compactJws,
        UpdateConfiguration configuration,
        UpdateProductIdentity product,
        DateTimeOffset now,
        ulong minimumReleaseSequence)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(compactJws);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(product);
        if (!product.HasExpectedAppId)
            throw new UpdateValidationException("The installed product AppId is invalid.");
        // Limiting the token to non-whitespace ASCII makes the later ASCII encoding of the signing
        // input lossless.
        if (Encoding.UTF8.GetByteCount(compactJws) > MaximumCompactJwsBytes ||
            compactJws.Any(character => character > 127 || char.IsWhiteSpace(character)))
            throw new UpdateValidationException("The signed update manifest has an invalid encoding or size.");

        var parts = compactJws.Split('.');
        if (parts.Length != 3 || parts.Any(string.IsNullOrEmpty))
            throw new UpdateValidationException("The update manifest is not a compact JWS.");
        // Caps per segment: header 1 KiB, payload 24 KiB, signature 64 bytes; a shorter signature
        // still decodes, hence the exact length check below.
        var header = DecodeCanonicalBase64Url(parts[0], 1024);
        var payloadBytes = DecodeCanonicalBase64Url(parts[1], 24 * 1024);
        var signature = DecodeCanonicalBase64Url(parts[2], 64);
        // IEEE P1363 ES256 signatures are r and s as two 32-byte integers, 64 bytes in total.
        if (signature.Length != 64)
            throw new UpdateValidationException("The ES256 signature has an invalid length.");

        // The header is read before verification only to match fixed strings; no payload field is
        // read until the signature passes.
        using var headerDocument = ParseStrictJson(header, "JWS header");
        var headerRoot = headerDocument.RootElement;
        EnsureExactObject(headerRoot, HeaderProperties, "JWS header");
        RequireString(headerRoot, "alg", "ES256");
        RequireString(headerRoot, "typ", "selneria-release+jws");
        // First 8 bytes of SHA-256 over the pinned SPKI, as 16 lowercase hex characters; a header
        // naming any other key fails before any crypto call.
        var expectedKid = Convert.ToHexString(
            SHA256.HashData(configuration.PinnedPublicKeySpki).AsSpan(0, 8))
            .ToLowerInvariant();
        RequireString(headerRoot, "kid", expectedKid);

        // The signature covers the transmitted base64url text rather than the decoded bytes, which
        // is why canonical encoding is enforced first.
        var signedBytes = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        try
        {
            using var publicKey = ECDsa.Create();
            publicKey.ImportSubjectPublicKeyInfo(configuration.PinnedPublicKeySpki, out var bytesRead);
            // bytesRead must equal the array length so trailing bytes after the key structure
            // fail, and KeySize 256 ties the key to the 256-bit curve ES256 needs.
            if (bytesRead != configuration.PinnedPublicKeySpki.Length ||
                publicKey.KeySize != 256 ||
                !publicKey.VerifyData(
                    signedBytes,
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                throw new UpdateValidationException("The update manifest signature is invalid.");
            }
        }
        catch (CryptographicException ex)
        {
            // Key import or verification errors from the platform are rethrown as the single
            // validation exception type.
            throw new UpdateValidationException("The update manifest key or signature is invalid.", ex);
        }

        using var document = ParseStrictJson(payloadBytes, "JWS payload");
        var root = document.RootElement;
        EnsureExactObject(root, PayloadProperties, "JWS payload");
        RequireInt32(root, "schemaVersion", 1);
        RequireString(root, "channel", "stable");
        RequireString(root, "edition", product.EditionName);
        var releaseSequence = RequireUInt64(root, "releaseSequence");
        // Zero is never valid, and a properly signed but older manifest is still refused.
        if (releaseSequence == 0 || releaseSequence < minimumReleaseSequence)
            throw new UpdateValidationException("The update manifest is a release-sequence rollback.");
        var version = SemanticVersion.Parse(RequireString(root, "version"));
        var publishedAt = RequireUtcTimestamp(root, "publishedAt");
        var expiresAt = RequireUtcTimestamp(root, "expiresAt");
        // publishedAt may lead now by up to 5 minutes of skew, e.g. now 12:00 accepts up to 12:05;
        // the window must be positive and at most 14 days, so a manifest stops verifying no later
        // than 14 days after publication.
        if (publishedAt > now.AddMinutes(5) ||
            expiresAt <= now ||
            expiresAt <= publishedAt ||
            expiresAt - publishedAt > TimeSpan.FromDays(14))
        {
            throw new UpdateValidationException("The update manifest is expired or has an unsafe validity period.");
        }
        // EnsureExactObject on the root already required this property, so GetProperty finds it.
        var artifactElement = root.GetProperty("artifact");
        EnsureExactObject(artifactElement, ArtifactProperties, "artifact");
        var appId = RequireString(artifactElement, "appId");
        // The only case-insensitive string comparison in the verifier.
        if (!string.Equals(appId, product.AppId, StringComparison.OrdinalIgnoreCase))
            throw new UpdateValidationException("The update artifact AppId does not match this product.");
        if (!Uri.TryCreate(RequireString(artifactElement, "url"), UriKind.Absolute, out var artifactUri))
            throw new UpdateValidationException("The update artifact URL is invalid.");
        UpdateConfiguration.ValidateHttpsUri(artifactUri, "artifact");
        if (!configuration.IsAllowedOrigin(artifactUri))
            throw new UpdateValidationException("The update artifact origin is not pinned.");
        // With no query allowed, the URL path alone names the artifact whose length and digest are
        // pinned below.
        if (!string.IsNullOrEmpty(artifactUri.Query))
            throw new UpdateValidationException("The immutable update artifact URL must not contain a query.");
        var length = RequireInt64(artifactElement, "length");
        // Upper bound is 2 GiB, 2,147,483,648 bytes; zero and negative lengths fail.
        if (length <= 0 || length > 2L * 1024 * 1024 * 1024)
            throw new UpdateValidationException("The update artifact length is invalid.");
        var sha256 = RequireString(artifactElement, "sha256");
        // Exactly 64 lowercase hex digits, a 32-byte digest; uppercase fails so each digest has
        // one spelling.
        if (sha256.Length != 64 ||
            sha256.Any(character => !((character is >= '0' and <= '9') || character is >= 'a' and <= 'f')))
        {
            throw new UpdateValidationException("The update artifact SHA-256 is not canonical lowercase hex.");
        }
        return new VerifiedUpdateManifest(
            compactJws,
            expectedKid,
            product.Edition,
            releaseSequence,
            version,
            publishedAt,
            expiresAt,
            new UpdateArtifact(appId, artifactUri, length, sha256));
    }

    /// <summary>
    /// throwOnInvalidBytes makes malformed UTF-8 raise DecoderFallbackException instead of being
    /// replaced, which ParseStrictJson turns into a validation failure.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Exact, case-sensitive field sets for EnsureExactObject; their order is irrelevant.
    /// </summary>
    private static readonly string[] HeaderProperties = ["alg", "kid", "typ"];
    private static readonly string[] PayloadProperties =
    [
        "schemaVersion",
        "channel",
        "edition",
        "releaseSequence",
        "version",
        "publishedAt",
        "expiresAt",
        "artifact",
    ];
    private static readonly string[] ArtifactProperties = ["appId", "url", "length", "sha256"];

    private static JsonDocument ParseStrictJson(byte[] bytes, string kind)
    {
        try
        {
            // Nesting deeper than 5 fails as JsonException; the payload needs only the root and
            // the artifact object.
            return JsonDocument.Parse(
                StrictUtf8.GetString(bytes),
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 5,
                });
        }
        catch (Exception ex) when (ex is JsonException or DecoderFallbackException)
        {
            throw new UpdateValidationException($"The {kind} is not strict UTF-8 JSON.", ex);
        }
    }

    /// <summary>
    /// Accepts only the unpadded URL alphabet, restores padding, decodes, then re-encodes and
    /// compares, so any other spelling of the same bytes fails.
    /// </summary>
    private static byte[] DecodeCanonicalBase64Url(string value, int maximumBytes)
    {
        if (value.Any(character => !((character is >= 'A' and <= 'Z') ||
                                     (character is >= 'a' and <= 'z') ||
                                     (character is >= '0' and <= '9') ||
                                     character is '-' or '_')))
        {
            throw new UpdateValidationException("The compact JWS contains non-base64url characters.");
        }
        try
        {
            var base64 = value.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of 4: length 22 gets two '=', length 20 none; length 1 mod 4 gets
            // three and then fails in FromBase64String as a FormatException.
            base64 += new string('=', (4 - base64.Length % 4) % 4);
            var decoded = Convert.FromBase64String(base64);
            // The round trip rejects non-zero unused bits: "AB" and "AA" both decode to one zero
            // byte, but only "AA" re-encodes to itself.
            if (decoded.Length > maximumBytes || EncodeBase64Url(decoded) != value)
                throw new UpdateValidationException("The compact JWS contains non-canonical or oversized data.");
            return decoded;
        }
        catch (FormatException ex)
        {
            throw new UpdateValidationException("The compact JWS contains invalid base64url data.", ex);
        }
    }

    /// <summary>
    /// Standard base64 with padding stripped and '+' and '/' replaced by '-' and '_', the JWS
    /// base64url form.
    /// </summary>
    internal static string EncodeBase64Url(ReadOnlySpan<byte> value)
    {
        return Convert.ToBase64String(value)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static void EnsureExactObject(JsonElement element, string[] names, string kind)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new UpdateValidationException($"The {kind} must be a JSON object.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // JsonDocument keeps repeated names, so the seen set is what catches duplicates; names are
        // compared ordinally.
        foreach (var property in element.EnumerateObject())
        {
            if (!seen.Add(property.Name) || !names.Contains(property.Name, StringComparer.Ordinal))
                throw new UpdateValidationException($"The {kind} contains duplicate or unknown fields.");
        }
        // After every present name has been checked as known and unique, this rejects any listed
        // name that is absent.
        if (seen.Count != names.Length || names.Any(name => !seen.Contains(name)))
            throw new UpdateValidationException($"The {kind} is missing required fields.");
    }

    private static string RequireString(JsonElement element, string name)
    {
        // Callers only ask for names EnsureExactObject has already required, so the property
        // exists.
        var value = element.GetProperty(name);
        if (value.ValueKind != JsonValueKind.String)
            throw new UpdateValidationException($"The {name} field must be a string.");
        return value.GetString()!;
    }

    private static void RequireString(JsonElement element, string name, string expected)
    {
        // Ordinal comparison: case and every character must match exactly.
        if (!string.Equals(RequireString(element, name), expected, StringComparison.Ordinal))
            throw new UpdateValidationException($"The {name} field has an unexpected value.");
    }

    private static void RequireInt32(JsonElement element, string name, int expected)
    {
        // Passes only for a JSON number that fits Int32 and equals the expected value.
        if (!element.GetProperty(name).TryGetInt32(out var value) || value != expected)
            throw new UpdateValidationException($"The {name} field has an unexpected value.");
    }

    private static ulong RequireUInt64(JsonElement element, string name)
    {
        // Accepts integers from 0 to 18446744073709551615; negative or fractional numbers fail.
        if (!element.GetProperty(name).TryGetUInt64(out var value))
            throw new UpdateValidationException($"The {name} field must be an unsigned integer.");
        return value;
    }

    private static long RequireInt64(JsonElement element, string name)
    {
        if (!element.GetProperty(name).TryGetInt64(out var value))
            throw new UpdateValidationException($"The {name} field must be an integer.");
        return value;
    }

    private static DateTimeOffset RequireUtcTimestamp(JsonElement element, string name)
    {
        // Only second-precision text ending in a literal Z parses; fractional seconds and numeric
        // offsets fail, and the result is UTC.
        if (!DateTimeOffset.TryParseExact(
                RequireString(element, name),
                "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var value))
        {
            throw new UpdateValidationException($"The {name} field must be canonical UTC time.");
        }
        return value;
    }
}
