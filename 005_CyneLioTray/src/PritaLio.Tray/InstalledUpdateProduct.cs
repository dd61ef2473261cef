/*
 * Prepares and protects in-place updates of the installed product, and adjusts one external tool's
 * settings file on request. InstalledUpdateProduct reads the pre-update identity from the 64-bit
 * HKLM registry view and checks it against the running executable. OnlineUpdateCoordinator builds
 * on that identity, wiring a shared HttpClient, per-edition cache and log folders, and a daily
 * schedule file into the client and downloader. After an installer runs,
 * CompletedInstalledUpdateProduct re-reads the registry marker and the version of each installed
 * binary while holding read locks on them. Commit then validates that snapshot and only afterwards
 * advances the release sequence that RegistryUpdateSequenceStore keeps in HKLM under a global
 * mutex.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security;
using PritaLio.Updater;
using Microsoft.Win32;

namespace PritaLio.Tray;

/// <summary>
/// Edits a per-user JSON settings file so that its Capture section uses VPN mode with no fixed
/// network device, and reports the outcome as a result value rather than throwing for expected I/O
/// or format problems.
/// </summary>
internal static class NotMeterCompatibility
{
    private const string SettingsDirectoryName = "Not4You-Meter";
    private const string SettingsFileName = "settings.json";
    /// <summary>
    /// Appended to the settings path to form a one-time backup copy that is taken before the first
    /// modification.
    /// </summary>
    private const string BackupSuffix = ".selneria-backup";

    /// <summary>
    /// Resolves the settings file under the per-user local application data folder and delegates to
    /// the path-taking overload.
    /// </summary>
    public static NotMeterCompatibilityResult EnableAutomaticAdapterSelection()
    {
        return EnableAutomaticAdapterSelection(GetSettingsPath());
    }

    internal static NotMeterCompatibilityResult EnableAutomaticAdapterSelection(string settingsPath)
    {
        // An empty or whitespace path throws instead of returning a result, so only a real
        // argument mistake escapes as an exception.
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsPath);
        string path = Path.GetFullPath(settingsPath);
        // A missing file is reported as NotInstalled rather than Failed, so callers can tell an
        // absent tool from a broken configuration.
        if (!File.Exists(path))
            return NotMeterCompatibilityResult.NotInstalled;

        try
        {
            string json = File.ReadAllText(path);
            // Property names are matched case-insensitively, so a "capture" or "vpnmode" key
            // written in different casing is found as well; a root that is not a JSON object
            // yields null and falls into the Failed branch.
            var root = System.Text.Json.Nodes.JsonNode.Parse(
                json,
                new System.Text.Json.Nodes.JsonNodeOptions { PropertyNameCaseInsensitive = true })
                as System.Text.Json.Nodes.JsonObject;
            if (root?["Capture"] is not System.Text.Json.Nodes.JsonObject capture)
                return NotMeterCompatibilityResult.Failed;

            // A missing VpnMode counts as false; a non-boolean value makes GetValue throw
            // InvalidOperationException, which the filter below turns into Failed.
            bool vpnMode = capture["VpnMode"]?.GetValue<bool>() ?? false;
            // The indexer returns null both when the property is absent and when it holds JSON
            // null, so either form counts as automatic adapter selection.
            bool automaticAdapterSelection = capture["NetworkDeviceName"] is null;
            // When both settings already hold the wanted values, nothing is written and no backup
            // is created.
            if (vpnMode && automaticAdapterSelection)
                return NotMeterCompatibilityResult.AlreadyEnabled;

            // Setting NetworkDeviceName to null writes an explicit JSON null instead of removing
            // the property; both forms pass the check above on the next call.
            capture["VpnMode"] = true;
            capture["NetworkDeviceName"] = null;

            string backupPath = path + BackupSuffix;
            // The backup is taken only if none exists yet, so it keeps the state from before the
            // first modification and later runs never overwrite it.
            if (!File.Exists(backupPath))
                File.Copy(path, backupPath, overwrite: false);

            // A GUID in the temporary name keeps concurrent writers from sharing a scratch file.
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(
                    temporaryPath,
                    root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                // Writing the full text to a temporary file and then moving it over the original
                // means readers see either the old or the new file, never a partly written one.
                File.Move(temporaryPath, path, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file no longer exists and File.Delete does
                // nothing; after a failed write it removes the leftover.
                File.Delete(temporaryPath);
            }

            return NotMeterCompatibilityResult.Enabled;
        }
        catch (Exception ex) when (
            ex is IOException or
            UnauthorizedAccessException or
            System.Text.Json.JsonException or
            InvalidOperationException or
            FormatException)
        {
            // Only these exception types become Failed; any other exception propagates to the
            // caller.
            return NotMeterCompatibilityResult.Failed;
        }
    }

    internal static string GetSettingsPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            SettingsDirectoryName,
            SettingsFileName);
    }
}

/// <summary>
/// Reads the identity of the currently installed product and refuses it unless the registry marker,
/// the expected AppId and the running executable's version all agree.
/// </summary>
internal static class InstalledUpdateProduct
{
    private const string ProductRegistryPath = @"SOFTWARE\CyneLio";

    /// <summary>
    /// On success product is non-null and reason is empty; on every failure product is null and
    /// reason holds a user-facing message.
    /// </summary>
    public static bool TryLoad(out UpdateProductIdentity? product, out string reason)
    {
        product = null;
        reason = string.Empty;

        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                RegistryView.Registry64);
            using RegistryKey? key = baseKey.OpenSubKey(ProductRegistryPath, writable: false);
            // Values that are absent or not strings (for example a DWORD) become null and fail the
            // checks below; a missing key behaves the same way.
            string? appId = key?.GetValue("AppId") as string;
            string? edition = key?.GetValue("Edition") as string;
            string? displayVersion = key?.GetValue("DisplayVersion") as string;
            if (string.IsNullOrWhiteSpace(appId) ||
                string.IsNullOrWhiteSpace(edition) ||
                !SemanticVersion.TryParse(displayVersion, out SemanticVersion installed))
            {
                reason = "설치 정보가 없는 이전 버전입니다. 다음 설치 파일로 한 번만 업데이트해 주세요.";
                return false;
            }

            // Edition text is matched case-insensitively against exactly two names, so "client"
            // maps to Client and anything else except Host is rejected.
            UpdateEdition? parsedEdition =
                edition.Equals("Client", StringComparison.OrdinalIgnoreCase) ? UpdateEdition.Client
                : edition.Equals("Host", StringComparison.OrdinalIgnoreCase) ? UpdateEdition.Host
                : null;
            if (parsedEdition is null)
            {
                reason = "설치 제품 종류를 확인할 수 없습니다.";
                return false;
            }

            product = new UpdateProductIdentity(parsedEdition.Value, appId, installed);
            // The identity is built first so its own HasExpectedAppId rule decides, and product is
            // cleared again so a rejected identity never reaches the caller.
            if (!product.HasExpectedAppId)
            {
                product = null;
                reason = "설치 제품 식별값이 올바르지 않습니다.";
                return false;
            }

            // Build metadata after '+' is dropped before parsing, for example "1.4.0+abc123"
            // becomes "1.4.0"; a missing ProductVersion becomes an empty string, which fails to
            // parse.
            string executableVersion = FileVersionInfo.GetVersionInfo(System.Windows.Forms.Application.ExecutablePath)
                .ProductVersion?.Split('+', 2)[0] ?? string.Empty;
            // The check stops when the registry says one version but the running executable is
            // another, for example a marker of 1.4.0 with an executable of 1.3.9.
            if (!SemanticVersion.TryParse(executableVersion, out SemanticVersion executable) ||
                executable != installed)
            {
                product = null;
                reason = "설치 정보와 실행 파일 버전이 일치하지 않아 안전을 위해 업데이트를 중단했습니다.";
                return false;
            }

            return true;
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or IOException or SecurityException)
        {
            // Registry or file-version access failures become a failure reason; other exception
            // types propagate.
            reason = "Windows 설치 정보를 읽을 수 없습니다.";
            return false;
        }
    }
}

/// <summary>
/// Snapshot of the product marker plus the parsed version of each packaged binary, keyed by file
/// name.
/// </summary>
internal sealed record InstalledUpdatePackage(
    UpdateProductIdentity Product,
    IReadOnlyDictionary<string, SemanticVersion> BinaryVersions);

/// <summary>
/// Keeps the read-locking file streams open for as long as the snapshot is in use, so the checked
/// binaries cannot be replaced between validation and commit.
/// </summary>
internal sealed class LockedInstalledUpdatePackage : IDisposable
{
    private readonly IReadOnlyList<FileStream> _locks;

    public LockedInstalledUpdatePackage(InstalledUpdatePackage snapshot, IReadOnlyList<FileStream> locks)
    {
        Snapshot = snapshot;
        _locks = locks;
    }

    public InstalledUpdatePackage Snapshot { get; }

    public void Dispose()
    {
        // Streams are closed in the reverse of the order they were opened.
        foreach (FileStream stream in _locks.Reverse())
            stream.Dispose();
    }
}

/// <summary>
/// Verifies the installation after an installer reports success, then commits the new release
/// sequence only if the installed state matches the expected version.
/// </summary>
internal static class CompletedInstalledUpdateProduct
{
    private const string ProductRegistryPath = @"SOFTWARE\CyneLio";
    /// <summary>
    /// The three binaries whose versions must all equal the expected release; TryValidate checks
    /// the same list.
    /// </summary>
    private static readonly string[] PackageBinaryNames =
    [
        "CyneLio.exe",
        "CyneLio.Service.exe",
        "CyneLio.UpdateBootstrap.exe"
    ];

    /// <summary>
    /// On success the caller owns package and must dispose it to release the file locks; on failure
    /// package is null and no locks remain open.
    /// </summary>
    public static bool TryLoad(
        out LockedInstalledUpdatePackage? package,
        out string reason)
    {
        package = null;
        reason = string.Empty;
        // Collects opened streams so the finally block can close them on any early return or
        // exception.
        List<FileStream> locks = [];
        try
        {
            if (!TryReadProductMarker(out UpdateProductIdentity? product, out reason) || product is null)
                return false;

            // Trailing separators are trimmed so that the prefix and equality checks in
            // ValidateProtectedPath compare like with like.
            string programFiles = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string installRoot = Path.GetFullPath(Path.Combine(programFiles, "CyneLio"));
            // The install directory is checked first, and each binary path is checked again inside
            // the loop.
            if (!ValidateProtectedPath(installRoot, programFiles, out reason))
                return false;

            // Case-insensitive keys let lookups by the names in PackageBinaryNames match
            // regardless of casing.
            Dictionary<string, SemanticVersion> versions = new(StringComparer.OrdinalIgnoreCase);
            foreach (string name in PackageBinaryNames)
            {
                string path = Path.GetFullPath(Path.Combine(installRoot, name));
                if (!ValidateProtectedPath(path, programFiles, out reason))
                    return false;
                // The stream is opened before the version is read; FileShare.Read stops other
                // handles from writing, deleting or renaming the file while it is held, so the
                // version read next belongs to the file that stays locked.
                FileStream stream = new(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 4096,
                    FileOptions.RandomAccess);
                // Added before reading the version so a failure right after still gets the stream
                // closed in finally.
                locks.Add(stream);
                if (!TryReadBinaryVersion(path, out SemanticVersion version))
                {
                    reason = $"The installed {name} product version is invalid.";
                    return false;
                }
                versions.Add(name, version);
            }

            package = new LockedInstalledUpdatePackage(
                new InstalledUpdatePackage(product, versions),
                locks);
            // Ownership of the streams moves to the package; emptying the local list keeps the
            // finally block from closing locks the caller now holds.
            locks = [];
            return true;
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or IOException or SecurityException or System.ComponentModel.Win32Exception)
        {
            reason = "The completed CyneLio installation could not be verified from Program Files.";
            return false;
        }
        finally
        {
            // Runs on every exit and closes only streams that were not handed over.
            foreach (FileStream stream in locks)
                stream.Dispose();
        }
    }

    /// <summary>
    /// Pure check of a snapshot against the pre-update identity; it reads no registry or files, and
    /// returns the first mismatch as the reason.
    /// </summary>
    internal static bool TryValidate(
        UpdateProductIdentity previousProduct,
        SemanticVersion expectedVersion,
        InstalledUpdatePackage installedPackage,
        out string reason)
    {
        ArgumentNullException.ThrowIfNull(previousProduct);
        ArgumentNullException.ThrowIfNull(installedPackage);
        reason = string.Empty;

        // The target must be strictly newer; for example a previous 1.4.0 with an expected 1.4.0
        // is rejected as well as a downgrade to 1.3.9.
        if (expectedVersion <= previousProduct.InstalledVersion)
        {
            reason = "The completed update version is not newer than the original installation.";
            return false;
        }

        if (installedPackage.Product.Edition != previousProduct.Edition)
        {
            reason = "The installer reported success, but the installed product edition changed.";
            return false;
        }

        // The AppId must both satisfy the identity's own rule and equal the previous AppId,
        // ignoring case.
        if (!installedPackage.Product.HasExpectedAppId ||
            !string.Equals(
                installedPackage.Product.AppId,
                previousProduct.AppId,
                StringComparison.OrdinalIgnoreCase))
        {
            reason = "The installer reported success, but the installed product AppId changed.";
            return false;
        }

        // The registry marker must name exactly the expected version, not just any newer one.
        if (installedPackage.Product.InstalledVersion != expectedVersion)
        {
            reason = $"The installer reported success, but the installed product marker is not version {expectedVersion}.";
            return false;
        }

        // Every listed binary must be present in the snapshot and carry the expected version; a
        // binary left at an older version fails even when the marker is correct.
        foreach (string name in PackageBinaryNames)
        {
            if (!installedPackage.BinaryVersions.TryGetValue(name, out SemanticVersion version) ||
                version != expectedVersion)
            {
                reason =
                    $"The installer reported success, but {name} is missing or is not version {expectedVersion}.";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Validates and then records the release sequence, so the store is only advanced for an
    /// installation that passed every check.
    /// </summary>
    internal static void Commit(
        UpdateProductIdentity previousProduct,
        SemanticVersion expectedVersion,
        InstalledUpdatePackage installedPackage,
        IUpdateSequenceStore sequenceStore,
        ulong releaseSequence)
    {
        ArgumentNullException.ThrowIfNull(sequenceStore);
        // Throwing before Record means a failed validation leaves the stored sequence unchanged.
        if (!TryValidate(previousProduct, expectedVersion, installedPackage, out string reason))
            throw new UpdateValidationException(reason + " The protected release sequence was not changed.");
        // Record can still refuse the value on its own terms, such as an attempt to roll back or a
        // caller without administrator rights.
        sequenceStore.Record(releaseSequence);
    }

    /// <summary>
    /// Reads the same registry values as InstalledUpdateProduct.TryLoad but skips the executable
    /// version check, because the running process may still be the previous version.
    /// </summary>
    private static bool TryReadProductMarker(out UpdateProductIdentity? product, out string reason)
    {
        product = null;
        reason = string.Empty;
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);
        using RegistryKey? key = baseKey.OpenSubKey(ProductRegistryPath, writable: false);
        string? appId = key?.GetValue("AppId") as string;
        string? edition = key?.GetValue("Edition") as string;
        string? displayVersion = key?.GetValue("DisplayVersion") as string;
        if (string.IsNullOrWhiteSpace(appId) ||
            string.IsNullOrWhiteSpace(edition) ||
            !SemanticVersion.TryParse(displayVersion, out SemanticVersion installed))
        {
            reason = "Windows product identity is missing or invalid after the installer completed.";
            return false;
        }

        UpdateEdition? parsedEdition =
            edition.Equals("Client", StringComparison.OrdinalIgnoreCase) ? UpdateEdition.Client
            : edition.Equals("Host", StringComparison.OrdinalIgnoreCase) ? UpdateEdition.Host
            : null;
        if (parsedEdition is null)
        {
            reason = "The installed product edition is invalid after the installer completed.";
            return false;
        }

        // HasExpectedAppId is not checked here; TryValidate applies it to the loaded snapshot.
        product = new UpdateProductIdentity(parsedEdition.Value, appId, installed);
        return true;
    }

    private static bool TryReadBinaryVersion(string path, out SemanticVersion version)
    {
        // Same '+' trimming as for the running executable, so "2.0.1+build" compares equal to
        // 2.0.1.
        string? productVersion = FileVersionInfo.GetVersionInfo(path).ProductVersion?.Split('+', 2)[0];
        return SemanticVersion.TryParse(productVersion, out version);
    }

    /// <summary>
    /// Every component from the path up to Program Files must exist and must not be a reparse point.
    /// </summary>
    private static bool ValidateProtectedPath(string path, string programFiles, out string reason)
    {
        reason = string.Empty;
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The trailing separator in the prefix rejects both Program Files itself and sibling
        // folders that only share its name, such as "Program Files (x86)".
        if (!full.StartsWith(programFiles + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            reason = "The installed package path escaped Program Files.";
            return false;
        }
        // Walks upward one directory at a time; for "...\Program Files\CyneLio\CyneLio.exe" it
        // checks the file, then the CyneLio folder, then Program Files itself, and returns true at
        // that last step.
        while (full.Length >= programFiles.Length)
        {
            if (!File.Exists(full) && !Directory.Exists(full))
            {
                reason = "The installed package is missing a required path.";
                return false;
            }
            FileAttributes attributes = File.GetAttributes(full);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                reason = "The installed package path contains a reparse point.";
                return false;
            }
            // Program Files itself is also checked for a reparse point before the walk stops.
            if (full.Equals(programFiles, StringComparison.OrdinalIgnoreCase))
                return true;
            // A root path has no parent, which yields an empty string; that ends the loop and
            // falls through to the failure below.
            full = Path.GetDirectoryName(full) ?? string.Empty;
        }
        reason = "The installed package path escaped Program Files.";
        return false;
    }
}

/// <summary>
/// Stores the highest committed release sequence for one edition as an 8-byte big-endian binary
/// value in the 64-bit HKLM registry view.
/// </summary>
internal sealed class RegistryUpdateSequenceStore : IUpdateSequenceStore
{
    private const string UpdateRegistryPath = @"SOFTWARE\CyneLio\Updates";
    private const string MutexName = @"Global\CyneLio.UpdateSequence.v1";
    /// <summary>
    /// Client and Host each keep their own value; any edition other than Client uses the Host value
    /// name.
    /// </summary>
    private readonly string _valueName;

    public RegistryUpdateSequenceStore(UpdateEdition edition)
    {
        _valueName = edition == UpdateEdition.Client
            ? "ClientReleaseSequence"
            : "HostReleaseSequence";
    }

    /// <summary>
    /// Returns 0 when the key or value is absent, meaning nothing has been committed yet; a stored
    /// value is never 0.
    /// </summary>
    public ulong Read()
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);
        using RegistryKey? key = baseKey.OpenSubKey(UpdateRegistryPath, writable: false);
        object? value = key?.GetValue(
            _valueName,
            defaultValue: null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (value is null)
            return 0;
        // Anything other than exactly eight bytes of binary data, such as a string or DWORD, is
        // treated as tampered state rather than defaulted.
        if (value is not byte[] bytes || bytes.Length != sizeof(ulong))
            throw new UpdateValidationException("The protected release-sequence state is invalid.");
        // Big-endian order must match the write in Record; for example the bytes 00 00 00 00 00 00
        // 00 2A read as 42.
        ulong sequence = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(bytes);
        if (sequence == 0)
            throw new UpdateValidationException("The protected release-sequence state is invalid.");
        return sequence;
    }

    public void Record(ulong releaseSequence)
    {
        // Zero is reserved for "never recorded", so it cannot be stored as a real sequence.
        if (releaseSequence == 0)
            throw new ArgumentOutOfRangeException(nameof(releaseSequence));
        using System.Security.Principal.WindowsIdentity identity =
            System.Security.Principal.WindowsIdentity.GetCurrent();
        var principal = new System.Security.Principal.WindowsPrincipal(identity);
        // The role check runs before the mutex and registry work, so a non-elevated caller fails
        // fast with UnauthorizedAccessException.
        if (!principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("Only the elevated updater may change the release-sequence state.");

        // The named Global mutex serializes commits across sessions and processes, so the
        // read-compare-write below is not interleaved with another updater.
        using var mutex = new Mutex(initiallyOwned: false, MutexName);
        bool acquired;
        try
        {
            acquired = mutex.WaitOne(TimeSpan.FromSeconds(30));
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex still grants ownership, so the commit proceeds after another
            // holder exited without releasing it.
            acquired = true;
        }
        if (!acquired)
            throw new UpdateValidationException("Another update is committing its release sequence.");

        try
        {
            // The current value is read inside the mutex, so the rollback check and the write see
            // the same state.
            ulong current = Read();
            if (releaseSequence < current) throw new UpdateValidationException("The protected release sequence cannot be rolled back.");
            if (releaseSequence == current) return; // Retrying an already-committed update is deliberately a no-op.
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey key = baseKey.CreateSubKey(UpdateRegistryPath, writable: true)
                ?? throw new UnauthorizedAccessException("The protected update registry key could not be opened.");
            // Encoded with the same big-endian layout that Read expects.
            var bytes = new byte[sizeof(ulong)];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(bytes, releaseSequence);
            key.SetValue(_valueName, bytes, RegistryValueKind.Binary);
            // Flush asks the registry to write the key out before the mutex is released.
            key.Flush();
        }
        finally
        {
            // Released only on paths where the mutex was acquired, because a failed wait throws
            // before this try block is entered.
            mutex.ReleaseMutex();
        }
    }
}

/// <summary>
/// Owns the HTTP stack, update client, downloader and daily schedule file for the installed
/// edition, and exposes check and download operations over them.
/// </summary>
internal sealed class OnlineUpdateCoordinator : IDisposable
{
    /// <summary>
    /// Minimum gap between automatic checks; TryBeginAutomaticCheck compares the last stored check
    /// time against it.
    /// </summary>
    private static readonly TimeSpan AutomaticInterval = TimeSpan.FromDays(1);

    public UpdateProductIdentity Product { get; }
    public UpdateConfiguration Configuration { get; }
    private readonly HttpClient _httpClient;
    private readonly SecureUpdateClient _client;
    private readonly SecureUpdateDownloader _downloader;
    private readonly string _schedulePath;
    /// <summary>
    /// Makes Dispose idempotent.
    /// </summary>
    private bool _disposed;

    private OnlineUpdateCoordinator(
        UpdateProductIdentity product,
        UpdateConfiguration configuration,
        HttpClient httpClient,
        SecureUpdateClient client,
        SecureUpdateDownloader downloader,
        string schedulePath)
    {
        Product = product;
        Configuration = configuration;
        _httpClient = httpClient;
        _client = client;
        _downloader = downloader;
        _schedulePath = schedulePath;
    }

    public static bool TryCreate(out OnlineUpdateCoordinator? coordinator, out string reason)
    {
        coordinator = null;
        // Stops when the installed identity cannot be trusted, keeping the user-facing reason that
        // TryLoad produced.
        if (!InstalledUpdateProduct.TryLoad(out UpdateProductIdentity? product, out reason) || product is null)
            return false;
        if (!UpdateBuildConfiguration.TryLoad(product, out UpdateConfiguration? configuration, out string configurationReason) ||
            configuration is null)
        {
            // Only the exact "no channel configured" reason maps to the first message; every other
            // configuration failure maps to the generic security-settings message.
            reason = configurationReason == "This build does not have an online update channel configured."
                ? "이 설치본에는 아직 온라인 업데이트 주소가 설정되지 않았습니다."
                : "온라인 업데이트 보안 설정이 올바르지 않습니다.";
            return false;
        }

        // Each edition gets its own log, cache and schedule files under the per-user local
        // application data folder.
        string name = product.Edition == UpdateEdition.Client ? "client" : "host";
        string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CyneLio",
            "Updates",
            name);
        Directory.CreateDirectory(directory);
        var log = new FileUpdateLog(Path.Combine(directory, "update.log"));
        // Redirects are capped at three, responses are not decompressed automatically, certificate
        // revocation is checked and cookies are off.
        var httpClient = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 3,
            AutomaticDecompression = DecompressionMethods.None,
            CheckCertificateRevocationList = true,
            UseCookies = false
        })
        {
            // The HttpClient itself never times out; CheckAsync and DownloadAsync take
            // cancellation tokens instead.
            Timeout = Timeout.InfiniteTimeSpan
        };
        // The User-Agent carries the edition and installed version, for example
        // "CyneLio-client/1.4.0".
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"CyneLio-{name}/{product.InstalledVersion}");
        // The client receives the edition's sequence store so checks can read the committed
        // release sequence.
        var sequenceStore = new RegistryUpdateSequenceStore(product.Edition);
        var client = new SecureUpdateClient(httpClient, configuration, product, sequenceStore, log);
        var downloader = new SecureUpdateDownloader(httpClient, configuration, Path.Combine(directory, "Cache"), log);
        coordinator = new OnlineUpdateCoordinator(
            product,
            configuration,
            httpClient,
            client,
            downloader,
            Path.Combine(directory, "last-automatic-check.txt"));
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Returns true when an automatic check should run now and, in that case, first stores now as
    /// the new last-check time.
    /// </summary>
    public bool TryBeginAutomaticCheck(DateTimeOffset now)
    {
        try
        {
            // A missing or unparsable schedule file lets the check run and rewrites the file.
            if (File.Exists(_schedulePath) &&
                long.TryParse(File.ReadAllText(_schedulePath, System.Text.Encoding.ASCII), out long seconds))
            {
                var previous = DateTimeOffset.FromUnixTimeSeconds(seconds);
                // A stored time later than now, as after the clock moved back, also suppresses the
                // check; with a 1-day interval, a check at 09:00 blocks every call until 09:00 the
                // next day.
                if (previous > now || now - previous < AutomaticInterval)
                    return false;
            }

            // The directory is recreated in case it was removed after construction.
            Directory.CreateDirectory(Path.GetDirectoryName(_schedulePath)!);
            string temporaryPath = _schedulePath + $".{Guid.NewGuid():N}.partial";
            try
            {
                File.WriteAllText(
                    temporaryPath,
                    now.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture),
                    System.Text.Encoding.ASCII);
                // The temporary-then-move write keeps a crash from leaving a truncated timestamp,
                // which would fail to parse and trigger an early check.
                File.Move(temporaryPath, _schedulePath, overwrite: true);
            }
            finally
            {
                // Does nothing after a successful move and removes the leftover after a failed
                // write.
                File.Delete(temporaryPath);
            }
            return true;
        }
        catch
        {
            // Any failure reading or writing the schedule still permits the check, so a broken
            // schedule file cannot stop automatic updates.
            return true;
        }
    }

    /// <summary>
    /// Delegates to the secure client, which was built with the product identity and sequence
    /// store.
    /// </summary>
    public Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken) =>
        _client.CheckAsync(cancellationToken);

    public Task<DownloadedUpdate> DownloadAsync(
        VerifiedUpdateManifest manifest,
        IProgress<double> progress,
        CancellationToken cancellationToken) =>
        _downloader.DownloadAsync(manifest, progress, cancellationToken);

    /// <summary>
    /// Only the HttpClient is disposed here; the client and downloader share it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _httpClient.Dispose();
    }
}

/// <summary>
/// Decides whether an update must wait because related software is still running; null means the
/// update may proceed.
/// </summary>
internal static class UpdateActivityGuard
{
    public static string? GetBlockReason(UpdateEdition edition)
    {
        // Host installs are never blocked here.
        if (edition == UpdateEdition.Host)
            return null;

        // Each returned Process is disposed, including the one that triggers an early return.
        foreach (Process process in Process.GetProcessesByName("Aion2"))
        {
            using (process)
            {
                try
                {
                    // A process that has already exited, or that throws InvalidOperationException
                    // while being checked, does not block the update.
                    if (!process.HasExited)
                        return "아이온2가 실행 중입니다. 게임을 완전히 종료한 뒤 업데이트해 주세요.";
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        try
        {
            // The service status is read fresh through Refresh before it is checked.
            using var service = new System.ServiceProcess.ServiceController("PritaLioAgent");
            service.Refresh();
            // Every state other than Stopped blocks, including StartPending, StopPending and
            // Paused.
            if (service.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                return "Selneria VPN이 실행 중입니다. 먼저 VPN 끄기를 눌러 서비스가 종료된 뒤 업데이트해 주세요.";
        }
        catch (InvalidOperationException)
        {
            // A missing or inaccessible service blocks the update instead of being treated as
            // stopped.
            return "CyneLio Windows 서비스를 확인할 수 없어 업데이트를 시작하지 않았습니다.";
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A failure to read the service status also blocks rather than allowing the update.
            return "CyneLio Windows 서비스 상태를 읽을 수 없어 업데이트를 시작하지 않았습니다.";
        }

        return null;
    }
}
