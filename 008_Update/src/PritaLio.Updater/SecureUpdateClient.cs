/*
 * Checks for signed updates and fetches them. SecureUpdateClient downloads the manifest from the
 * configured URI and rejects a response whose final URI leaves the pinned origin or that failed.
 * It reads at most the verifier's compact JWS size limit and verifies the manifest against the
 * configuration, the product identity, the current UTC time and the stored sequence value. It
 * reports an update only when the offered version is greater than the installed one.
 * SecureUpdateDownloader takes a verified manifest, checks the artifact URL's origin and caches
 * the installer, reusing a matching cached file or streaming into a unique partial file that
 * replaces the entry only after it is verified.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace PritaLio.Updater;

/// <summary>Fetches and verifies the signed manifest; an update is available only for a newer version.</summary>
public sealed class SecureUpdateClient
{
    private readonly HttpClient _httpClient;
    private readonly UpdateConfiguration _configuration;
    private readonly UpdateProductIdentity _product;
    private readonly IUpdateSequenceStore _sequenceStore;
    private readonly IUpdateLog _log;
    private readonly SignedUpdateManifestVerifier _verifier = new();

    public SecureUpdateClient(
        HttpClient httpClient,
        UpdateConfiguration configuration,
        UpdateProductIdentity product,
        IUpdateSequenceStore sequenceStore,
        IUpdateLog log)
    {
        _httpClient = httpClient;
        _configuration = configuration;
        _product = product;
        _sequenceStore = sequenceStore;
        _log = log;
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Completing on headers leaves the body unread, so ReadBoundedAsync can enforce the
            // size cap while streaming.
            using var response = await _httpClient.GetAsync(
                _configuration.ManifestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            SecureUpdateDownloader.EnsurePinnedResponse(response, _configuration);
            var bytes = await SecureUpdateDownloader.ReadBoundedAsync(
                response, SignedUpdateManifestVerifier.MaximumCompactJwsBytes, cancellationToken).ConfigureAwait(false);
            // ASCII decoding and trimming strip any trailing newline from the compact JWS text
            // before verification.
            var manifest = _verifier.Verify(
                Encoding.ASCII.GetString(bytes).Trim(),
                _configuration,
                _product,
                DateTimeOffset.UtcNow,
                _sequenceStore.Read());
            // Equal versions are not reported as available; installed 1.2.0 with offered
            // 1.2.0-rc.1 also gives false, because a prerelease ranks below its release.
            var available = manifest.Version > _product.InstalledVersion;
            _log.Information("update-check", $"installed={_product.InstalledVersion} offered={manifest.Version} available={available}");
            return new UpdateCheckResult(available, available ? manifest : null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures are logged and rethrown, while cancellation passes through without logging.
            _log.Error("update-check", ex);
            throw;
        }
    }
}

/// <summary>Downloads the manifest's installer into a cache, checking its length and SHA-256; a verified cache is reused.</summary>
public sealed class SecureUpdateDownloader
{
    private readonly HttpClient _httpClient;
    private readonly UpdateConfiguration _configuration;
    private readonly string _cacheDirectory;
    private readonly IUpdateLog _log;

    public SecureUpdateDownloader(HttpClient httpClient, UpdateConfiguration configuration, string cacheDirectory, IUpdateLog log)
    {
        _httpClient = httpClient;
        _configuration = configuration;
        _cacheDirectory = cacheDirectory;
        _log = log;
    }

    public async Task<DownloadedUpdate> DownloadAsync(
        VerifiedUpdateManifest manifest,
        IProgress<double> progress,
        CancellationToken cancellationToken)
    {
        var artifact = manifest.Artifact;
        if (!_configuration.IsAllowedOrigin(artifact.Url))
            throw new UpdateValidationException("The update artifact origin is not pinned.");
        Directory.CreateDirectory(_cacheDirectory);
        // The name includes the first 16 hex characters of the expected SHA-256, so a manifest
        // with a different hash never reuses the same cache file.
        var name = $"CyneLio-{manifest.Edition.ToString().ToLowerInvariant()}-{manifest.Version}-{artifact.Sha256.Substring(0, 16)}";
        var installerPath = Path.Combine(_cacheDirectory, name + ".exe");
        var manifestPath = Path.Combine(_cacheDirectory, name + ".jws");
        // A cached installer is reused only after its full length and hash are checked again.
        if (File.Exists(installerPath) && HasExpectedContent(installerPath, artifact))
        {
            _log.Information("update-download", "reused verified cache " + installerPath);
        }
        else
        {
            // A GUID for each attempt keeps parallel downloads from colliding, since
            // DownloadToAsync creates the file with FileMode.CreateNew.
            var partialPath = installerPath + $".{Guid.NewGuid():N}.partial";
            try
            {
                await DownloadToAsync(artifact, partialPath, progress, cancellationToken).ConfigureAwait(false);
                // File.Move without overwrite fails when the target exists, so any stale installer
                // is deleted first; deleting a missing file does not throw.
                File.Delete(installerPath);
                File.Move(partialPath, installerPath);
                _log.Information("update-download", $"downloaded {artifact.Length} bytes to {installerPath}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.Error("update-download", ex);
                throw;
            }
            finally
            {
                // Removes the partial file after a failure or cancellation; after a successful
                // move it no longer exists and the delete does nothing.
                File.Delete(partialPath);
            }
        }
        // The manifest JWS is written next to the installer on every call, cache hit or not, and
        // its path is returned with the installer's.
        File.WriteAllText(manifestPath, manifest.CompactJws, Encoding.ASCII);
        // Reports completion even on a cache hit, where no progress was sent before.
        progress.Report(1.0);
        return new DownloadedUpdate(manifestPath, installerPath);
    }

    private async Task DownloadToAsync(UpdateArtifact artifact, string path, IProgress<double> progress, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(artifact.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        EnsurePinnedResponse(response, _configuration);
        // A declared length is checked early, but bytes are still counted below because the header
        // may be absent.
        if (response.Content.Headers.ContentLength is long declared && declared != artifact.Length)
            throw new UpdateValidationException("The update artifact length does not match the manifest.");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        using (var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920))
        {
            var buffer = new byte[81920];
            long total = 0;
            int count;
            while ((count = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
            {
                total += count;
                // Stops as soon as the stream runs past the manifest length instead of writing the
                // excess; with an artifact length of 0 any byte throws here, so the progress
                // division never divides by zero.
                if (total > artifact.Length)
                    throw new UpdateValidationException("The update artifact is longer than the manifest allows.");
                hash.AppendData(buffer, 0, count);
                await target.WriteAsync(buffer, 0, count, cancellationToken).ConfigureAwait(false);
                // Fraction done, for example 40,960 of 163,840 bytes reports 0.25.
                progress.Report((double)total / artifact.Length);
            }
            if (total != artifact.Length)
                throw new UpdateValidationException("The update artifact length does not match the manifest.");
            // Flushes to disk before the hash check, so a verified partial file is fully written
            // before it is moved into place.
            target.Flush(flushToDisk: true);
        }
        // The hash is compared after the file is closed; on a mismatch the caller's finally block
        // removes the partial file.
        if (!HashEquals(hash.GetHashAndReset(), artifact.Sha256))
            throw new UpdateValidationException("The update artifact SHA-256 does not match the manifest.");
    }

    private static bool HasExpectedContent(string path, UpdateArtifact artifact)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A length mismatch skips hashing a file that cannot match.
        if (stream.Length != artifact.Length) return false;
        using var sha = SHA256.Create();
        return HashEquals(sha.ComputeHash(stream), artifact.Sha256);
    }

    /// <summary>
    /// FixedTimeEquals returns false for arrays of different length, so a hash of the wrong size
    /// simply fails to match.
    /// </summary>
    private static bool HashEquals(byte[] actual, string expectedHex) =>
        CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(expectedHex));

    internal static void EnsurePinnedResponse(HttpResponseMessage response, UpdateConfiguration configuration)
    {
        // After redirects, RequestMessage.RequestUri is the URI the response actually came from,
        // so this checks where the bytes originate.
        var finalUri = response.RequestMessage?.RequestUri;
        if (finalUri is null || !configuration.IsAllowedOrigin(finalUri))
            throw new UpdateValidationException("The update server redirected outside the pinned origin.");
        // The origin check runs first, so a redirect outside the origin is reported as such even
        // when the status is an error.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"The update server answered {(int)response.StatusCode}.");
    }

    internal static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maximumBytes, CancellationToken cancellationToken)
    {
        using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int count;
        while ((count = await source.ReadAsync(chunk, 0, chunk.Length, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // The check comes before the write, so exactly maximumBytes is allowed: with a limit
            // of 8192, 8192 bytes pass and one more byte throws.
            if (buffer.Length + count > maximumBytes)
                throw new UpdateValidationException("The update server response is too large.");
            buffer.Write(chunk, 0, count);
        }
        return buffer.ToArray();
    }
}
