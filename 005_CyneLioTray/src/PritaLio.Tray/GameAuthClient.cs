/*
 * Reads the sign-in server's address and certificate pin from a JSON file, then exchanges JSON
 * over HTTPS with that server for login, token refresh, logout, session checks and account
 * administration. Every request goes through one HttpClient whose certificate callback accepts
 * only a certificate whose SHA-256 matches the pin. The current session lives in _session and is
 * mirrored to a per-user file protected with DPAPI. StoreAsync writes both after a login or
 * refresh, and InvalidateSessionAsync clears both. Authorized calls first get a token from
 * GetFreshAccessTokenAsync, which refreshes within a minute of expiry, so a refused refresh can
 * end the session in the middle of any call.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PritaLio.Tray;

/// <summary>game-auth-bootstrap.json: the sign-in address and the pin of its certificate.</summary>
internal sealed record GameAuthBootstrap(Uri AuthenticationUrl, string CertificateSha256)
{
    public static GameAuthBootstrap Load(string path)
    {
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        var root = document.RootElement;
        var url = root.GetProperty("authenticationUrl").GetString();
        var pin = root.GetProperty("certificateSha256").GetString();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            || parsed.Scheme != Uri.UriSchemeHttps
            || parsed.AbsolutePath.TrimEnd('/') != "/v1/auth"
            || parsed.Query.Length != 0
            || parsed.Fragment.Length != 0
            || pin is not { Length: 64 }
            || !pin.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Game account server configuration is invalid.");
        }
        return new GameAuthBootstrap(parsed, pin);
    }
}

/// <summary>The administrator disabled or deleted the signed-in game account.</summary>
internal sealed class GameAccountInvalidException(string message) : InvalidOperationException(message);

/// <summary>
/// Shape of one account as the accounts calls return it; it is read with web JSON defaults, so the
/// server's camelCase names match these properties.
/// </summary>
internal sealed record GameAccountSummary(string Username, bool IsAdministrator, bool Disabled, long RelayBytes);

/// <summary>
/// Signs the player in to the game-account server (HTTPS pinned to the bootstrap's certificate) and keeps the
/// session for this Windows user with DPAPI, so the tray restores it at the next start.
/// </summary>
internal sealed class GameAuthClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The same options write
    /// request bodies, read answers and write the session file, so the saved file reads back with
    /// them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Extra DPAPI entropy. Protect and unprotect must pass the same bytes, so changing this string
    /// makes existing session files unreadable, which RestoreSessionAsync treats as having no
    /// session.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PritaLioVpn.GameSession.v1");
    private readonly Uri _baseUri;
    private readonly HttpClient _http;
    private readonly string _sessionPath;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;
    private Session? _session;

    /// <summary>
    /// The session file sits under the user's local application data and is protected in the
    /// CurrentUser scope, so only the same Windows user can read it back.
    /// </summary>
    public GameAuthClient(GameAuthBootstrap bootstrap)
        : this(bootstrap,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyneLio", "game-session.dpapi"),
            plain => ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser),
            stored => ProtectedData.Unprotect(stored, Entropy, DataProtectionScope.CurrentUser))
    {
    }

    /// <summary>
    /// The file path and the protect and unprotect functions come in as parameters, so another
    /// location or protection can be supplied without DPAPI.
    /// </summary>
    internal GameAuthClient(GameAuthBootstrap bootstrap, string sessionPath, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        _baseUri = new Uri(bootstrap.AuthenticationUrl.ToString().TrimEnd('/') + "/");
        _sessionPath = sessionPath;
        _protect = protect;
        _unprotect = unprotect;
        var pin = bootstrap.CertificateSha256;
        // With redirects off, a 3xx answer comes back as it is and fails in EnsureSuccessAsync
        // instead of being followed. With cookies off, the bearer token and request bodies carry
        // all session state.
        _http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
            {
                if (certificate is null) return false;
                using var sha = SHA256.Create();
                // The pin is the hex SHA-256 of the whole DER certificate, compared
                // case-insensitively; this callback's result alone decides whether the connection
                // is accepted.
                return string.Equals(Convert.ToHexString(sha.ComputeHash(certificate.RawData)), pin, StringComparison.OrdinalIgnoreCase);
            }
        })
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    public string? Username => _session?.Username;
    public bool IsAdministrator => _session?.IsAdministrator == true;

    /// <summary>Restores the saved session with a refresh; false when there is none or the server ended it.</summary>
    public async Task<bool> RestoreSessionAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A missing file, one that fails to decrypt or parse, or one without a refresh token
            // all mean no session. The catch list also covers GameAccountInvalidException, which
            // derives from InvalidOperationException, so a disabled account here also returns
            // false with _session cleared.
            if (!File.Exists(_sessionPath)) return false;
            var saved = JsonSerializer.Deserialize<Session>(
                _unprotect(File.ReadAllBytes(_sessionPath)), Json);
            if (saved?.RefreshToken is null) return false;
            // This is set before refreshing because RefreshAsync reads the refresh token from
            // _session.
            _session = saved;
            await RefreshAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException or
                                              TaskCanceledException or CryptographicException or JsonException or IOException)
        {
            _session = null;
            return false;
        }
    }

    public async Task LoginAsync(string username, string password, CancellationToken cancellationToken)
    {
        // 401 and 403 get their own user-facing messages; any other failure reaches
        // EnsureSuccessAsync inside StoreAsync.
        using var response = await _http.PostAsync(new Uri(_baseUri, "login"), Body(new { username, password }), cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new InvalidOperationException("아이디 또는 비밀번호가 올바르지 않습니다.");
        if (response.StatusCode == HttpStatusCode.Forbidden)
            throw new InvalidOperationException("비활성화된 계정입니다. 관리자에게 문의해 주세요.");
        await StoreAsync(response).ConfigureAwait(false);
    }

    public async Task LogoutAsync(CancellationToken cancellationToken)
    {
        var refreshToken = _session?.RefreshToken;
        // The token is captured first because InvalidateSessionAsync clears _session and deletes
        // the file before the server is told. A network failure afterwards still leaves this PC
        // signed out.
        await InvalidateSessionAsync().ConfigureAwait(false);
        if (refreshToken is null) return;
        try
        {
            using var _ = await _http.PostAsync(new Uri(_baseUri, "logout"), Body(new { refreshToken }), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // The local session is gone either way; the server's copy expires on its own.
        }
    }

    /// <summary>Forgets the session on this PC.</summary>
    public Task InvalidateSessionAsync()
    {
        _session = null;
        // File.Delete does not throw when the file is already gone, so this can run when no
        // session was ever saved.
        File.Delete(_sessionPath);
        return Task.CompletedTask;
    }

    /// <summary>False when the session has ended; GameAccountInvalidException when the account was disabled or deleted.</summary>
    public async Task<bool> ValidateCurrentAccountAsync(CancellationToken cancellationToken)
    {
        if (_session is null) return false;
        HttpResponseMessage response;
        try
        {
            // SendAuthorizedAsync may refresh first, and a refused refresh clears _session and
            // throws. The filter tells the two cases apart: a plain InvalidOperationException with
            // _session now null means the session ended, while GameAccountInvalidException
            // propagates.
            response = await SendAuthorizedAsync(HttpMethod.Get, "session", null, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException refused) when (_session is null && refused is not GameAccountInvalidException)
        {
            return false; // the server refused to refresh the session: it has ended
        }
        using (response)
        {
            if (response.StatusCode == HttpStatusCode.Forbidden)
                throw new GameAccountInvalidException("The game account was disabled or deleted.");
            // A 403 from the session check means the account was refused. Any other failure
            // status, including 401, returns false without clearing _session.
            return response.IsSuccessStatusCode;
        }
    }

    public async Task<string> GetFreshAccessTokenAsync(CancellationToken cancellationToken)
    {
        if (_session is null) throw new InvalidOperationException("게임 계정 로그인이 필요합니다.");
        // Refreshes when less than a minute remains. For example, 40 seconds left or an already
        // negative span both refresh, while 5 minutes left uses the stored token.
        if (_session.ExpiresUtc - DateTimeOffset.UtcNow < TimeSpan.FromMinutes(1))
            await RefreshAsync(cancellationToken).ConfigureAwait(false);
        var token = _session.AccessToken;
        // The token goes into a Bearer header, so only 32 to 256 characters with no whitespace are
        // returned; a missing token also fails here.
        if (token is not { Length: >= 32 and <= 256 } || token.Any(char.IsWhiteSpace))
            throw new InvalidDataException("The game account server returned an invalid session token.");
        return token;
    }

    public async Task<string> CreateAccountAsync(string username, string password, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(HttpMethod.Post, "accounts", new { username, password }, cancellationToken).ConfigureAwait(false);
        // A 409 means the name is taken. The returned name comes from the server's answer, not
        // from the argument.
        if (response.StatusCode == HttpStatusCode.Conflict) throw new InvalidOperationException("이미 있는 계정 이름입니다.");
        await EnsureSuccessAsync(response).ConfigureAwait(false);
        return (await ReadAsync<GameAccountSummary>(response).ConfigureAwait(false)).Username;
    }

    public async Task<IReadOnlyList<GameAccountSummary>> ListAccountsAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedAsync(HttpMethod.Get, "accounts", null, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response).ConfigureAwait(false);
        return await ReadAsync<List<GameAccountSummary>>(response).ConfigureAwait(false);
    }

    public async Task DisableAccountAsync(string username, CancellationToken cancellationToken)
    {
        // The name is escaped so characters such as '/' or '?' stay inside one path segment.
        using var response = await SendAuthorizedAsync(HttpMethod.Post, "accounts/" + Uri.EscapeDataString(username) + "/disable", null, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response).ConfigureAwait(false);
    }

    public void Dispose() => _http.Dispose();

    private async Task<HttpResponseMessage> SendAuthorizedAsync(HttpMethod method, string relative, object? body, CancellationToken cancellationToken)
    {
        var token = await GetFreshAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        // Requests with no body send no content at all. The request is disposed on return, but the
        // response goes to the caller, who must dispose it.
        using var request = new HttpRequestMessage(method, new Uri(_baseUri, relative)) { Content = body is null ? null : Body(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsync(new Uri(_baseUri, "refresh"), Body(new { refreshToken = _session!.RefreshToken }), cancellationToken).ConfigureAwait(false);
        // A 401 or 403 ends the local session before throwing, so callers then see _session as
        // null. A 403 means the account was disabled or deleted; a 401 means the refresh token is
        // no longer accepted.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            await InvalidateSessionAsync().ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Forbidden)
                throw new GameAccountInvalidException("The game account was disabled or deleted.");
            throw new InvalidOperationException("로그인이 만료되었습니다. 다시 로그인해 주세요.");
        }
        await StoreAsync(response).ConfigureAwait(false);
    }

    private async Task StoreAsync(HttpResponseMessage response)
    {
        await EnsureSuccessAsync(response).ConfigureAwait(false);
        var session = await ReadAsync<Session>(response).ConfigureAwait(false);
        // A session is kept only if it has both a refresh token and a username; the access token
        // is checked later, in GetFreshAccessTokenAsync.
        if (session.RefreshToken is null || session.Username is null)
            throw new InvalidDataException("The game account server returned an incomplete session.");
        _session = session;
        Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath)!);
        // Memory and file are updated together. The file is overwritten in full with the protected
        // JSON of the whole session, tokens included.
        File.WriteAllBytes(_sessionPath, _protect(JsonSerializer.SerializeToUtf8Bytes(session, Json)));
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        var detail = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Client errors become InvalidOperationException carrying the server's "error" text, and
        // an empty body gives a generic message. Other statuses become HttpRequestException, which
        // callers handle like a network failure.
        if ((int)response.StatusCode is >= 400 and < 500)
        {
            using var document = JsonDocument.Parse(detail.Length == 0 ? "{}" : detail);
            throw new InvalidOperationException(document.RootElement.TryGetProperty("error", out var error) ? error.GetString() : "The request was refused.");
        }
        throw new HttpRequestException($"The game account server answered {(int)response.StatusCode}.");
    }

    /// <summary>
    /// An answer that is the JSON literal null throws instead of returning null.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response) =>
        JsonSerializer.Deserialize<T>(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false), Json)
        ?? throw new InvalidDataException("The game account server returned an empty answer.");

    private static StringContent Body(object value) => new(JsonSerializer.Serialize(value, Json), Encoding.UTF8, "application/json");

    private sealed record Session(string? AccessToken, string? RefreshToken, DateTimeOffset ExpiresUtc, string? Username, bool IsAdministrator);
}
