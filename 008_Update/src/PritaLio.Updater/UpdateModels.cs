/*
 * Holds the values an update check works with: the installed product's edition, app ID and
 * version, the channel's manifest URL with its pinned signing key, and records for a verified
 * manifest, its artifact, a check result and downloaded files. UpdateBuildConfiguration reads the
 * channel base URL and a base64 public key from the assembly's metadata attributes and turns them
 * into an UpdateConfiguration whose manifest path depends on the edition. The UpdateConfiguration
 * constructor rejects bad input, and IsAllowedOrigin limits later downloads to the manifest's
 * scheme, host and port. FileUpdateLog appends one-line entries to a text file under a lock and
 * drops I/O failures.
 */
namespace PritaLio.Updater;

/// <summary>The installed product as the update channel must match it.</summary>
public sealed class UpdateProductIdentity
{
    public const string ClientAppId = "{3F6A1C52-8B9E-4D2A-A7C1-5E0B9D4F2C61}";
    public const string HostAppId = "{9B2E7D14-6C3A-4F85-B1D9-0A7E5C3F8D42}";

    public UpdateProductIdentity(UpdateEdition edition, string appId, SemanticVersion installedVersion)
    {
        Edition = edition;
        AppId = appId;
        InstalledVersion = installedVersion;
    }

    public UpdateEdition Edition { get; }
    public string AppId { get; }
    public SemanticVersion InstalledVersion { get; }
    /// <summary>
    /// Any edition other than Client maps to "host"; this name becomes a segment of the manifest
    /// path built in TryLoad.
    /// </summary>
    public string EditionName => Edition == UpdateEdition.Client ? "client" : "host";

    /// <summary>
    /// The comparison ignores case, so an app ID written in lower case still matches the constant
    /// for its edition.
    /// </summary>
    public bool HasExpectedAppId => string.Equals(
        AppId,
        Edition == UpdateEdition.Client ? ClientAppId : HostAppId,
        StringComparison.OrdinalIgnoreCase);
}

public sealed record UpdateArtifact(string AppId, Uri Url, long Length, string Sha256);

public sealed record VerifiedUpdateManifest(
    string CompactJws,
    string KeyId,
    UpdateEdition Edition,
    ulong ReleaseSequence,
    SemanticVersion Version,
    DateTimeOffset PublishedAt,
    DateTimeOffset ExpiresAt,
    UpdateArtifact Artifact);

public sealed record UpdateCheckResult(bool IsUpdateAvailable, VerifiedUpdateManifest? Manifest);

public sealed record DownloadedUpdate(string ManifestPath, string InstallerPath);

/// <summary>The update channel: where the signed manifest is, which key signs it, which origin may serve files.</summary>
public sealed class UpdateConfiguration
{
    public UpdateConfiguration(Uri manifestUri, byte[] pinnedPublicKeySpki)
    {
        ValidateHttpsUri(manifestUri, "manifest");
        // The pattern rejects both a null array and an empty one.
        if (pinnedPublicKeySpki is not { Length: > 0 })
            throw new UpdateValidationException("The pinned update key is missing.");
        ManifestUri = manifestUri;
        PinnedPublicKeySpki = pinnedPublicKeySpki;
    }

    public Uri ManifestUri { get; }
    public byte[] PinnedPublicKeySpki { get; }

    /// <summary>
    /// Only scheme, host and port are compared, ignoring case, path and query, so a file on the
    /// same host over plain HTTP or on another port is refused.
    /// </summary>
    public bool IsAllowedOrigin(Uri uri) =>
        Uri.Compare(uri, ManifestUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

    public static void ValidateHttpsUri(Uri uri, string kind)
    {
        // The checks are ordered so that null and relative URIs fail before Scheme is read. Uri
        // reports the scheme in lower case, so an upper-case HTTPS input still passes.
        if (uri is null || !uri.IsAbsoluteUri || uri.Scheme != "https" ||
            uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || uri.Host.Length == 0)
            throw new UpdateValidationException($"The update {kind} address must be a plain absolute HTTPS URL.");
    }
}

/// <summary>The channel this build was made for (MSBuild properties CyneLioUpdateChannel and CyneLioUpdatePublicKey).</summary>
public static class UpdateBuildConfiguration
{
    public const string NotConfiguredReason = "This build does not have an online update channel configured.";

    public static bool TryLoad(UpdateProductIdentity product, out UpdateConfiguration? configuration, out string reason)
    {
        // Cleared first so that every false return leaves the configuration null.
        configuration = null;
        // ToDictionary throws on a repeated key, so each metadata key must be unique in the
        // assembly.
        var metadata = typeof(UpdateBuildConfiguration).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .Cast<System.Reflection.AssemblyMetadataAttribute>()
            .ToDictionary(attribute => attribute.Key, attribute => attribute.Value);
        metadata.TryGetValue("CyneLio.UpdateChannel", out var channel);
        metadata.TryGetValue("CyneLio.UpdatePublicKey", out var key);
        // Missing or blank values mean "not configured", which is reported apart from values that
        // are present but invalid.
        if (string.IsNullOrWhiteSpace(channel) || string.IsNullOrWhiteSpace(key))
        {
            reason = NotConfiguredReason;
            return false;
        }
        try
        {
            // Trimming and re-adding the slash makes a base path such as /cdn or /cdn/ resolve to
            // /cdn/v1/updates/client/manifest.jws; without the slash, the relative path would
            // replace the last segment.
            configuration = new UpdateConfiguration(
                new Uri(new Uri(channel!.TrimEnd('/') + "/"), $"v1/updates/{product.EditionName}/manifest.jws"),
                Convert.FromBase64String(key!));
            reason = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is UriFormatException or FormatException or UpdateValidationException)
        {
            // Bad URI syntax, bad base64 and a failed HTTPS check all collapse into this one
            // reason, and configuration stays null.
            reason = "The build's online update channel configuration is invalid.";
            return false;
        }
    }
}

public sealed class FileUpdateLog : IUpdateLog
{
    private readonly string _path;
    /// <summary>
    /// Serializes appends from concurrent callers on this instance so that their lines do not
    /// interleave.
    /// </summary>
    private readonly object _gate = new();

    public FileUpdateLog(string path) => _path = path;

    public void Information(string eventName, string detail) => Write("INFO", eventName, detail);

    /// <summary>
    /// Only the exception's type name and message are written; no stack trace or inner exceptions.
    /// </summary>
    public void Error(string eventName, Exception exception) =>
        Write("ERROR", eventName, exception.GetType().Name + ": " + exception.Message);

    private void Write(string level, string eventName, string detail)
    {
        // CR and LF become spaces, so a detail of "a\r\nb" is written as "a  b" and each entry
        // stays on one line.
        var line = $"{DateTimeOffset.UtcNow:yyyy-MM-dd'T'HH:mm:ss'Z'} {level} {eventName} {detail.Replace('\r', ' ').Replace('\n', ' ')}{Environment.NewLine}";
        lock (_gate)
        {
            // A failed write is dropped so that logging never raises I/O or access errors; other
            // exception types still propagate.
            try { File.AppendAllText(_path, line); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
