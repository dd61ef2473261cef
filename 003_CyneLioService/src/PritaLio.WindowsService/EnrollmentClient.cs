using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PritaLio.Agent;
using PritaLio.Protocol;

namespace PritaLio.WindowsService;

/// <summary>enrollment-bootstrap.json: the enrollment address and the pin of its certificate.</summary>
internal sealed record EnrollmentBootstrapOptions(Uri EnrollmentUrl, string CertificateSha256)
{
    public static EnrollmentBootstrapOptions Load(string path)
    {
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        var root = document.RootElement;
        var url = root.GetProperty("enrollmentUrl").GetString();
        var pin = root.GetProperty("certificateSha256").GetString();
        // The accepted URL is absolute https with path "/v1/enroll" (trailing slashes ignored) and
        // no query or fragment. A missing property throws from GetProperty before this check.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            || parsed.Scheme != Uri.UriSchemeHttps
            || parsed.AbsolutePath.TrimEnd('/') != "/v1/enroll"
            || parsed.Query.Length != 0
            || parsed.Fragment.Length != 0
            || !PinnedHttp.IsPin(pin))
        {
            throw new InvalidDataException("Enrollment server configuration is invalid.");
        }
        // IsPin has already rejected null, so pin is non-null here.
        return new EnrollmentBootstrapOptions(parsed, pin!);
    }
}

/// <summary>HTTPS clients that accept exactly the pinned certificate (SHA-256 of its DER bytes).</summary>
internal static class PinnedHttp
{
    /// <summary>
    /// A pin is exactly 64 hex digits in either case, the hex form of a 32-byte SHA-256 hash; null
    /// fails.
    /// </summary>
    public static bool IsPin(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    public static HttpClient Create(string certificateSha256)
    {
        var pin = Convert.FromHexString(certificateSha256);
        // The validation callback ignores chain and host-name errors. A connection is accepted
        // only when the SHA-256 of the server certificate's DER bytes equals the pin, compared in
        // fixed time. Redirects are not followed, so a 3xx answer reaches the caller as a
        // non-success status instead of leading to another address.
        return new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            SslOptions =
            {
                RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                    certificate is not null &&
                    CryptographicOperations.FixedTimeEquals(SHA256.HashData(certificate.GetRawCertData()), pin)
            }
        })
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    public static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // This header check rejects a declared oversize body before reading it. The length check
        // below still applies because the header may be absent or wrong. The limit is 64 * 1024 =
        // 65,536 bytes.
        if (response.Content.Headers.ContentLength > 64 * 1024)
            throw new InvalidDataException("The server response is too large.");
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        if (bytes.Length > 64 * 1024) throw new InvalidDataException("The server response is too large.");
        return bytes;
    }
}

/// <summary>Redeems a one-time connection code for the exit's agent configuration.</summary>
internal static class EnrollmentClient
{
    public static async Task EnrollAsync(EnrollmentBootstrapOptions bootstrap, string code, string plainOutputPath, CancellationToken cancellationToken)
    {
        var json = await RedeemAsync(bootstrap, code, cancellationToken).ConfigureAwait(false);
        try
        {
            // Parsing first means a malformed answer throws before anything is written. The
            // finally zeroes the buffer whether or not the write succeeds.
            AgentOptions.Parse(json);
            Program.WriteAtomic(plainOutputPath, json);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }
    }

    public static async Task EnrollAndProtectHostAsync(EnrollmentBootstrapOptions bootstrap, string code, string protectedOutputPath, CancellationToken cancellationToken)
    {
        var json = await RedeemAsync(bootstrap, code, cancellationToken).ConfigureAwait(false);
        try
        {
            // Only an exit-role configuration may be protected by this path; any other role throws
            // before a file is written.
            if (AgentOptions.Parse(json).ParsedRole != EndpointRole.Exit)
                throw new InvalidDataException("The enrollment server returned a configuration that is not for a host.");
            ProtectedAgentConfig.ProtectJson(json, protectedOutputPath);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }
    }

    private static async Task<byte[]> RedeemAsync(EnrollmentBootstrapOptions bootstrap, string code, CancellationToken cancellationToken)
    {
        // The code is checked before trimming: it must be non-blank, at most 128 characters, with
        // no control characters. The trimmed form is what gets sent.
        if (string.IsNullOrWhiteSpace(code) || code.Length > 128 || code.Any(char.IsControl))
            throw new InvalidDataException("The installation code is invalid.");
        using var http = PinnedHttp.Create(bootstrap.CertificateSha256);
        using var response = await http.PostAsJsonAsync(
            bootstrap.EnrollmentUrl,
            new { code = code.Trim(), hostVersion = typeof(EnrollmentClient).Assembly.GetName().Version?.ToString(3) },
            cancellationToken).ConfigureAwait(false);
        // 426 Upgrade Required is tested before the general failure so that it surfaces as
        // HostUpdateRequiredException, which Main reports with exit code 42.
        if (response.StatusCode == HttpStatusCode.UpgradeRequired) throw new HostUpdateRequiredException();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("The installation code was not accepted; it may be wrong, already used or expired.");
        return await PinnedHttp.ReadBoundedAsync(response, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>The customer-pair controller: its address, certificate pin and this machine's credential.</summary>
internal sealed record ControllerConfig(Uri ControllerUrl, string CertificateSha256, string Credential)
{
    public static ControllerConfig Parse(ReadOnlySpan<byte> json)
    {
        ControllerConfig? config;
        try
        {
            config = JsonSerializer.Deserialize<ControllerConfig>(json, JsonSerializerOptions.Web);
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("The controller configuration is not valid JSON.", error);
        }
        // The URL must be absolute https with no query or fragment, the pin must be valid, and the
        // credential must be 32 to 512 characters with no whitespace. A missing member
        // deserializes to null and fails here.
        if (config?.ControllerUrl is not { IsAbsoluteUri: true } url || url.Scheme != Uri.UriSchemeHttps ||
            url.Query.Length != 0 || url.Fragment.Length != 0 || !PinnedHttp.IsPin(config.CertificateSha256) ||
            config.Credential is not { Length: >= 32 and <= 512 } || config.Credential.Any(char.IsWhiteSpace))
            throw new InvalidDataException("The controller configuration is invalid.");
        return config;
    }
}

/// <summary>The controller configuration protected with DPAPI for this machine, like ProtectedAgentConfig.</summary>
internal static class ProtectedControllerConfig
{
    private const byte Version = 1;
    private const int HeaderSize = 9;
    private static ReadOnlySpan<byte> Magic => "XNK1"u8;
    /// <summary>
    /// The entropy is derived from a fixed label; changing the label or Version makes existing
    /// protected files unreadable.
    /// </summary>
    private static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes("PritaLioVpn.ControllerConfig.v1"));

    public static void ProtectFile(string inputPath, string outputPath)
    {
        var plaintext = File.ReadAllBytes(inputPath);
        try
        {
            Protect(plaintext, outputPath);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public static ControllerConfig Load(string path)
    {
        var envelope = File.ReadAllBytes(path);
        byte[]? plaintext = null;
        try
        {
            // Envelope layout is 4-byte magic, 1 version byte, a 4-byte little-endian ciphertext
            // length, then the ciphertext, so HeaderSize is 4 + 1 + 4 = 9. The length must equal
            // the bytes that follow exactly: a 200-byte ciphertext gives a 209-byte file.
            if (envelope.Length < HeaderSize || !envelope.AsSpan(0, 4).SequenceEqual(Magic) || envelope[4] != Version ||
                BinaryPrimitives.ReadInt32LittleEndian(envelope.AsSpan(5, 4)) != envelope.Length - HeaderSize)
                throw new InvalidDataException("Protected controller configuration header is invalid.");
            // LocalMachine scope lets the file be opened on this machine only. The entropy differs
            // from the agent configuration's, so each kind of file decrypts only with its own
            // label.
            plaintext = ProtectedData.Unprotect(envelope[HeaderSize..], Entropy, DataProtectionScope.LocalMachine);
            return ControllerConfig.Parse(plaintext);
        }
        catch (CryptographicException error)
        {
            throw new InvalidDataException("Protected controller configuration cannot be opened on this machine.", error);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(envelope);
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>Moves the controller to another host; the pin and credential are kept.</summary>
    public static void UpdateRelayHost(string path, string relayHost)
    {
        if (string.IsNullOrWhiteSpace(relayHost) || relayHost.Length > 253 || relayHost != relayHost.Trim() ||
            Uri.CheckHostName(relayHost) == UriHostNameType.Unknown)
            throw new ArgumentException("Relay host must be a valid IP address or DNS name.", nameof(relayHost));
        var current = Load(path);
        var updated = current with { ControllerUrl = new UriBuilder(current.ControllerUrl) { Host = relayHost }.Uri };
        var json = JsonSerializer.SerializeToUtf8Bytes(updated, JsonSerializerOptions.Web);
        try
        {
            Protect(json, path);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }
    }

    private static void Protect(byte[] plaintext, string outputPath)
    {
        // Validating before encryption means an invalid configuration is never written; both
        // ProtectFile and UpdateRelayHost pass through here.
        ControllerConfig.Parse(plaintext);
        var ciphertext = ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.LocalMachine);
        var envelope = new byte[HeaderSize + ciphertext.Length];
        try
        {
            Magic.CopyTo(envelope);
            envelope[4] = Version;
            BinaryPrimitives.WriteInt32LittleEndian(envelope.AsSpan(5, 4), ciphertext.Length);
            ciphertext.CopyTo(envelope, HeaderSize);
            Program.WriteAtomic(outputPath, envelope);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(envelope);
        }
    }
}

/// <summary>Creates, reissues and revokes customer pairs for the signed-in game account.</summary>
internal static class ControllerEnrollmentClient
{
    internal const string PairNotFoundMessage = "The current customer connection was not found or is no longer active.";
    internal const string CredentialHeader = "X-CyneLio-Controller-Credential";

    public static async Task<CustomerPairResult> CreatePairAsync(ControllerConfig controller, string accessToken, CancellationToken cancellationToken)
    {
        var result = await SendAsync<CustomerPairResult>(controller, HttpMethod.Post, "pairs", accessToken, cancellationToken).ConfigureAwait(false);
        result.GameConfiguration.Validate();
        // The returned game configuration must be a client-role configuration for the same pair as
        // the answer.
        if (result.GameConfiguration.ParsedRole != EndpointRole.Client || result.GameConfiguration.PairId != result.PairId)
            throw new InvalidDataException("The controller returned a configuration for another connection.");
        return RequireCode(result, result.CustomerCode);
    }

    public static async Task<CustomerCodeResult> ReissueCodeAsync(ControllerConfig controller, Guid pairId, string accessToken, CancellationToken cancellationToken)
    {
        var result = await SendAsync<CustomerCodeResult>(controller, HttpMethod.Post, $"pairs/{pairId:D}/code", accessToken, cancellationToken).ConfigureAwait(false);
        if (result.PairId != pairId) throw new InvalidDataException("The controller returned a code for another connection.");
        return RequireCode(result, result.CustomerCode);
    }

    public static Task RevokePairAsync(ControllerConfig controller, Guid pairId, string accessToken, CancellationToken cancellationToken) =>
        SendAsync<JsonElement?>(controller, HttpMethod.Delete, $"pairs/{pairId:D}", accessToken, cancellationToken);

    /// <summary>
    /// Exactly six ASCII digits; anything else, including null, throws.
    /// </summary>
    private static T RequireCode<T>(T result, string code) =>
        code is { Length: 6 } && code.All(char.IsAsciiDigit)
            ? result
            : throw new InvalidDataException("The controller did not return a six-digit customer code.");

    private static async Task<T> SendAsync<T>(ControllerConfig controller, HttpMethod method, string relative, string accessToken, CancellationToken cancellationToken)
    {
        using var http = PinnedHttp.Create(controller.CertificateSha256);
        using var request = new HttpRequestMessage(method, new Uri(new Uri(controller.ControllerUrl.ToString().TrimEnd('/') + "/"), relative));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add(CredentialHeader, controller.Credential);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound) throw new InvalidOperationException(PairNotFoundMessage);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new InvalidOperationException("The controller refused the game account session or this machine's credential.");
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"The controller answered {(int)response.StatusCode}.");
        // A 204 answer has no body and yields default. RevokePairAsync asks for JsonElement?, so
        // its default is null. A body of literal JSON null is still rejected below.
        if (response.StatusCode == HttpStatusCode.NoContent) return default!;
        return JsonSerializer.Deserialize<T>(await PinnedHttp.ReadBoundedAsync(response, cancellationToken).ConfigureAwait(false), JsonSerializerOptions.Web)
            ?? throw new InvalidDataException("The controller returned an empty answer.");
    }
}
