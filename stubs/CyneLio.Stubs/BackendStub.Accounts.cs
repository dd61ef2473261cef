// STAND-IN (part of the HTTPS back-end stand-in): game accounts, the customer-pair controller and enrollment.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using PritaLio.Agent;

namespace CyneLio.Stubs;

public sealed partial class BackendStub
{
    public const string CredentialHeader = "X-CyneLio-Controller-Credential";
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Username, DateTimeOffset Expires, string RefreshToken)> _accessTokens = [];
    private readonly Dictionary<string, string> _refreshTokens = [];
    private readonly Dictionary<Guid, PairRecord> _pairRecords = [];

    /// <summary>The credential a controller machine presents (controller.json).</summary>
    public string ControllerCredential { get; } = Token();

    /// <summary>How long an access token lasts; the client refreshes one that has less than a minute left.</summary>
    public TimeSpan AccessLifetime { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>Hosts older than this are told to update before enrolling.</summary>
    public Version MinimumHostVersion { get; set; } = new(1, 0, 0);

    public Uri AuthenticationUrl => new(BaseUri, "v1/auth");
    public Uri ControllerUrl => new(BaseUri, "v1/controller");
    public Uri EnrollmentUrl => new(BaseUri, "v1/enroll");

    public void AddAccount(string username, string password, bool isAdministrator)
    {
        lock (_gate) _accounts[username] = new Account(username, Hash(username, password), isAdministrator);
    }

    public void DisableAccount(string username)
    {
        lock (_gate) _accounts[username].Disabled = true;
    }

    /// <summary>Ages a pair's current code, as if its lifetime had passed.</summary>
    public void ExpireCode(Guid pairId)
    {
        lock (_gate) _pairRecords[pairId].CodeExpires = DateTimeOffset.UtcNow.AddSeconds(-1);
    }

    private void MapAccounts()
    {
        _app.MapPost("/v1/auth/login", (Credentials body) =>
        {
            lock (_gate)
            {
                if (!_accounts.TryGetValue(body.Username ?? "", out var account) ||
                    !CryptographicOperations.FixedTimeEquals(account.PasswordHash, Hash(account.Username, body.Password ?? "")))
                    return Results.Json(new { error = "The username or password is wrong." }, statusCode: 401);
                return account.Disabled ? Results.Json(new { error = "The account is disabled." }, statusCode: 403) : Issue(account, Token());
            }
        });
        _app.MapPost("/v1/auth/refresh", (RefreshRequest body) =>
        {
            lock (_gate)
            {
                if (body.RefreshToken is null || !_refreshTokens.TryGetValue(body.RefreshToken, out var username) ||
                    !_accounts.TryGetValue(username, out var account))
                    return Results.Json(new { error = "The session has ended." }, statusCode: 401);
                return account.Disabled ? Results.Json(new { error = "The account is disabled." }, statusCode: 403) : Issue(account, body.RefreshToken);
            }
        });
        _app.MapPost("/v1/auth/logout", (RefreshRequest body) =>
        {
            lock (_gate)
            {
                if (body.RefreshToken is not null && _refreshTokens.Remove(body.RefreshToken))
                    foreach (var access in _accessTokens.Where(entry => entry.Value.RefreshToken == body.RefreshToken).Select(entry => entry.Key).ToList())
                        _accessTokens.Remove(access);
            }
            return Results.NoContent();
        });
        _app.MapGet("/v1/auth/session", (HttpRequest request) =>
        {
            lock (_gate)
                return Authenticate(request, out var account, out var failure)
                    ? Results.Json(new { username = account!.Username, isAdministrator = account.IsAdministrator })
                    : failure!;
        });
        _app.MapGet("/v1/auth/accounts", (HttpRequest request) =>
        {
            lock (_gate)
            {
                if (!AuthenticateAdministrator(request, out var failure)) return failure!;
                return Results.Json(_accounts.Values.OrderBy(account => account.Username).Select(account => new
                {
                    username = account.Username,
                    isAdministrator = account.IsAdministrator,
                    disabled = account.Disabled,
                    relayBytes = _pairRecords.Values.Where(pair => pair.Owner == account.Username).Sum(pair => Relay?.RelayedBytes(pair.PairId) ?? 0),
                }).ToList());
            }
        });
        _app.MapPost("/v1/auth/accounts", (HttpRequest request, Credentials body) =>
        {
            lock (_gate)
            {
                if (!AuthenticateAdministrator(request, out var failure)) return failure!;
                if (body.Username is not { Length: >= 3 and <= 32 } || !body.Username.All(char.IsAsciiLetterOrDigit) || body.Password is not { Length: >= 8 })
                    return Results.Json(new { error = "Usernames are 3 to 32 letters or digits; passwords have at least 8 characters." }, statusCode: 400);
                if (_accounts.ContainsKey(body.Username)) return Results.Json(new { error = "The account already exists." }, statusCode: 409);
                AddAccount(body.Username, body.Password, isAdministrator: false);
                return Results.Json(new { username = body.Username }, statusCode: 201);
            }
        });
        _app.MapPost("/v1/auth/accounts/{username}/disable", (HttpRequest request, string username) =>
        {
            lock (_gate)
            {
                if (!AuthenticateAdministrator(request, out var failure)) return failure!;
                if (!_accounts.TryGetValue(username, out var account)) return Results.NotFound();
                account.Disabled = true;
                return Results.NoContent();
            }
        });
    }

    private void MapController()
    {
        _app.MapPost("/v1/controller/pairs", (HttpRequest request) =>
        {
            lock (_gate)
            {
                if (!AuthenticateController(request, out var account, out var failure)) return failure!;
                var pairId = Guid.NewGuid();
                var client = NewAgent("client", pairId, 51821);
                var exit = NewAgent("exit", pairId, 51831);
                Relay?.AddPair(client, exit);
                var record = new PairRecord(pairId, account!.Username, exit);
                _pairRecords[pairId] = record;
                NewCode(record);
                return Results.Json(new { pairId, customerCode = record.Code, expiresUtc = record.CodeExpires, gameConfiguration = client });
            }
        });
        _app.MapPost("/v1/controller/pairs/{pairId:guid}/code", (HttpRequest request, Guid pairId) =>
        {
            lock (_gate)
            {
                if (!AuthenticateController(request, out var account, out var failure)) return failure!;
                if (!_pairRecords.TryGetValue(pairId, out var record) || record.Revoked || record.Owner != account!.Username)
                    return Results.NotFound();
                NewCode(record);
                return Results.Json(new { pairId, customerCode = record.Code, expiresUtc = record.CodeExpires });
            }
        });
        _app.MapDelete("/v1/controller/pairs/{pairId:guid}", (HttpRequest request, Guid pairId) =>
        {
            lock (_gate)
            {
                if (!AuthenticateController(request, out var account, out var failure)) return failure!;
                if (!_pairRecords.TryGetValue(pairId, out var record) || record.Revoked || record.Owner != account!.Username)
                    return Results.NotFound();
                record.Revoked = true;
                record.Code = null;
                Relay?.Revoke(pairId);
                return Results.NoContent();
            }
        });
        _app.MapPost("/v1/enroll", (EnrollRequest body) =>
        {
            lock (_gate)
            {
                if (!Version.TryParse(body.HostVersion, out var hostVersion) || hostVersion < MinimumHostVersion)
                    return Results.Json(new { error = "This host must be updated first." }, statusCode: (int)HttpStatusCode.UpgradeRequired);
                var record = _pairRecords.Values.FirstOrDefault(pair => pair.Code is not null && pair.Code == body.Code);
                if (record is null || record.CodeExpires <= DateTimeOffset.UtcNow)
                    return Results.Json(new { error = "The code is wrong, used or expired." }, statusCode: 404);
                record.Code = null;
                return Results.Json(record.ExitConfiguration);
            }
        });
    }

    private IResult Issue(Account account, string refreshToken)
    {
        var accessToken = Token();
        var expires = DateTimeOffset.UtcNow + AccessLifetime;
        _accessTokens[accessToken] = (account.Username, expires, refreshToken);
        _refreshTokens[refreshToken] = account.Username;
        return Results.Json(new { accessToken, refreshToken, expiresUtc = expires, username = account.Username, isAdministrator = account.IsAdministrator });
    }

    private bool Authenticate(HttpRequest request, out Account? account, out IResult? failure)
    {
        account = null;
        failure = Results.Json(new { error = "The session is not valid." }, statusCode: 401);
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) ||
            !_accessTokens.TryGetValue(header["Bearer ".Length..], out var session) || session.Expires <= DateTimeOffset.UtcNow)
            return false;
        if (!_accounts.TryGetValue(session.Username, out account) || account.Disabled)
        {
            failure = Results.Json(new { error = "The account is disabled or deleted." }, statusCode: 403);
            return false;
        }
        failure = null;
        return true;
    }

    private bool AuthenticateAdministrator(HttpRequest request, out IResult? failure)
    {
        if (!Authenticate(request, out var account, out failure)) return false;
        if (account!.IsAdministrator) return true;
        failure = Results.Json(new { error = "Only administrators manage accounts." }, statusCode: 403);
        return false;
    }

    private bool AuthenticateController(HttpRequest request, out Account? account, out IResult? failure)
    {
        account = null;
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(request.Headers[CredentialHeader].ToString()), Encoding.UTF8.GetBytes(ControllerCredential)))
        {
            failure = Results.Json(new { error = "The controller credential is not valid." }, statusCode: 401);
            return false;
        }
        return Authenticate(request, out account, out failure);
    }

    private void NewCode(PairRecord record)
    {
        string code;
        do code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        while (_pairRecords.Values.Any(pair => pair.Code == code));
        record.Code = code;
        record.CodeExpires = DateTimeOffset.UtcNow + CodeLifetime;
    }

    private AgentOptions NewAgent(string role, Guid pairId, int basePort) => new()
    {
        Role = role,
        PairId = pairId,
        RelayHost = "127.0.0.1",
        RelayPort = Relay?.Port ?? 40000,
        LocalShimPort = basePort,
        WireGuardListenPort = basePort + 1,
        DirectListenPort = basePort + 2,
        EnableDirectPath = true,
        UplinkKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
        DownlinkKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
    };

    private static string Token() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static byte[] Hash(string username, string password) =>
        Rfc2898DeriveBytes.Pbkdf2(password, Encoding.UTF8.GetBytes("CyneLio.Stub." + username.ToLowerInvariant()), 10_000, HashAlgorithmName.SHA256, 32);

    private sealed class Account(string username, byte[] passwordHash, bool isAdministrator)
    {
        public string Username { get; } = username;
        public byte[] PasswordHash { get; } = passwordHash;
        public bool IsAdministrator { get; } = isAdministrator;
        public bool Disabled { get; set; }
    }

    private sealed class PairRecord(Guid pairId, string owner, AgentOptions exitConfiguration)
    {
        public Guid PairId { get; } = pairId;
        public string Owner { get; } = owner;
        public AgentOptions ExitConfiguration { get; } = exitConfiguration;
        public string? Code { get; set; }
        public DateTimeOffset CodeExpires { get; set; }
        public bool Revoked { get; set; }
    }

    private sealed record Credentials(string? Username, string? Password);
    private sealed record RefreshRequest(string? RefreshToken);
    private sealed record EnrollRequest(string? Code, string? HostVersion);
}
