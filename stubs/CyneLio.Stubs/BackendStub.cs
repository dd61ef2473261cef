// STAND-IN: the CyneLio HTTPS back end is not in this repository. This loopback-only replacement makes a
// self-signed certificate at start (its SHA-256 pin goes into the bootstrap files it writes) and serves
// the update channel (a compact ES256 JWS manifest signed with a stand-in key, and the installer it names),
// game-account sign-in (/v1/auth), the customer-pair controller (/v1/controller) and host enrollment (/v1/enroll).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace CyneLio.Stubs;

public sealed partial class BackendStub : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly Dictionary<string, PublishedUpdate> _updates = [];

    private BackendStub(WebApplication app, X509Certificate2 certificate, ECDsa signingKey)
    {
        _app = app;
        Certificate = certificate;
        SigningKey = signingKey;
    }

    public Uri BaseUri { get; private set; } = null!;
    public X509Certificate2 Certificate { get; }
    public string CertificateSha256 => Convert.ToHexString(SHA256.HashData(Certificate.RawData)).ToLowerInvariant();
    public ECDsa SigningKey { get; }
    public string SigningKeySpki => Convert.ToBase64String(SigningKey.ExportSubjectPublicKeyInfo());
    public RelayStub? Relay { get; init; }

    public static async Task<BackendStub> StartAsync(int port = 0, ECDsa? signingKey = null, RelayStub? relay = null)
    {
        var certificate = CreateCertificate();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen =>
            {
                listen.Protocols = HttpProtocols.Http1AndHttp2;
                listen.UseHttps(certificate);
            }));
        var app = builder.Build();
        var stub = new BackendStub(app, certificate, signingKey ?? ECDsa.Create(ECCurve.NamedCurves.nistP256)) { Relay = relay };
        stub.MapUpdateChannel();
        stub.MapAccounts();
        stub.MapController();
        await app.StartAsync();
        var address = app.Urls.First();
        stub.BaseUri = new Uri(address.Replace("[::]", "127.0.0.1").TrimEnd('/') + "/");
        return stub;
    }

    /// <summary>Offers an installer on the channel of one edition ("client" or "host").</summary>
    public void PublishUpdate(string edition, string version, ulong releaseSequence, string appId, byte[] installer)
    {
        lock (_updates) _updates[edition] = new PublishedUpdate(version, releaseSequence, appId, installer);
    }

    private void MapUpdateChannel()
    {
        _app.MapGet("/v1/updates/{edition}/manifest.jws", (string edition) =>
        {
            PublishedUpdate? update;
            lock (_updates) _updates.TryGetValue(edition, out update);
            return update is null ? Results.NotFound() : Results.Text(SignManifest(edition, update), "application/jose");
        });
        _app.MapGet("/v1/updates/{edition}/{version}/CyneLio-Setup.exe", (string edition, string version) =>
        {
            PublishedUpdate? update;
            lock (_updates) _updates.TryGetValue(edition, out update);
            return update is null || update.Version != version
                ? Results.NotFound()
                : Results.Bytes(update.Installer, "application/octet-stream");
        });
    }

    internal string SignManifest(string edition, PublishedUpdate update)
    {
        var now = DateTimeOffset.UtcNow;
        var kid = Convert.ToHexString(SHA256.HashData(SigningKey.ExportSubjectPublicKeyInfo()).AsSpan(0, 8)).ToLowerInvariant();
        var header = JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", kid, typ = "selneria-release+jws" });
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1,
            channel = "stable",
            edition,
            releaseSequence = update.ReleaseSequence,
            version = update.Version,
            publishedAt = now.AddMinutes(-1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            expiresAt = now.AddDays(7).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            artifact = new
            {
                appId = update.AppId,
                url = new Uri(BaseUri, $"v1/updates/{edition}/{update.Version}/CyneLio-Setup.exe").ToString(),
                length = update.Installer.LongLength,
                sha256 = Convert.ToHexString(SHA256.HashData(update.Installer)).ToLowerInvariant(),
            },
        });
        var signingInput = Base64Url(header) + "." + Base64Url(payload);
        var signature = SigningKey.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return signingInput + "." + Base64Url(signature);
    }

    public static string Base64Url(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static X509Certificate2 CreateCertificate()
    {
        // RSA, so that Mono's TLS (the tray under Mono) negotiates with it too.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=CyneLio stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    internal sealed record PublishedUpdate(string Version, ulong ReleaseSequence, string AppId, byte[] Installer);
}
