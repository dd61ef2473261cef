/*
 * Reads the session evidence endpoint and certificate hash from a bootstrap JSON file, choosing
 * the client or enrollment variant. It validates both values and points the result at the session
 * observations path on the same host.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using PritaLio.Agent;

namespace PritaLio.WindowsService;

/// <summary>
/// Reports session observations to an HTTPS endpoint with a pinned certificate.
/// </summary>
internal static class SessionEvidenceReporter
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal sealed record ReportingBootstrap(
        Uri Endpoint,
        string CertificateSha256)
    {
        /// <summary>
        /// Client installs read game-auth-bootstrap.json and its authenticationUrl; other installs
        /// read enrollment-bootstrap.json and enrollmentUrl. The file is looked up in
        /// installDirectory, or else in the application base directory. A missing file or property
        /// throws from the file or JSON call rather than as InvalidDataException.
        /// </summary>
        public static ReportingBootstrap Load(
            bool isClient,
            string? installDirectory = null)
        {
            byte[] payload = File.ReadAllBytes(Path.Combine(
                installDirectory ?? AppContext.BaseDirectory,
                isClient
                    ? "game-auth-bootstrap.json"
                    : "enrollment-bootstrap.json"));
            using JsonDocument document = JsonDocument.Parse(payload);
            JsonElement root = document.RootElement;
            string rawEndpoint = root.GetProperty(
                isClient ? "authenticationUrl" : "enrollmentUrl")
                .GetString()!;
            string certificateHash = root.GetProperty("certificateSha256")
                .GetString()!;
            string sensitivePath = isClient ? "/v1/auth" : "/v1/enroll";
            // Requires an absolute https URL whose path, ignoring a trailing slash, is exactly the
            // expected auth or enroll path, with no query or fragment. The hash must be exactly 64
            // hex characters. A JSON null in either value also fails here.
            if (!Uri.TryCreate(rawEndpoint, UriKind.Absolute, out Uri? parsed)
                || parsed.Scheme != Uri.UriSchemeHttps
                || parsed.AbsolutePath.TrimEnd('/') != sensitivePath
                || parsed.Query.Length != 0
                || parsed.Fragment.Length != 0
                || certificateHash is not { Length: 64 }
                || !certificateHash.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException(
                    "Session evidence server configuration is invalid.");
            }

            UriBuilder builder = new(parsed)
            {
                Path = "/v1/session-observations"
            };
            return new ReportingBootstrap(builder.Uri, certificateHash);
        }
    }
}
