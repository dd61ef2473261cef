/*
 * Validates and enforces the on-disk layout and access control for staged update files before they
 * are applied. HasCanonicalPathShape checks only path strings: three fully qualified, canonical,
 * distinct paths with the expected name and extensions, sharing one directory that the staging
 * path policy accepts. ValidateApplyEnvironment builds on that check. It then walks from the
 * common application data root down to each file, rejecting missing entries and reparse points
 * before checking every owner and ACL. CreateAdministratorOnlyDirectory and ProtectFile write a
 * protected ACL for Administrators and SYSTEM, then read it back through the same check that
 * validation uses.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using PritaLio.Updater;

namespace PritaLio.UpdateBootstrap;

/// <summary>
/// Administrator and SYSTEM own staged update files. The staged bootstrap, manifest
/// and installer must share one canonical staging directory, no directory or file on
/// the way may be a reparse point, and only the trusted principals may hold access.
/// </summary>
internal static class StagedBootstrapSecurity
{
    /// <summary>
    /// Required file name of the executable path; compared case-insensitively.
    /// </summary>
    internal const string BootstrapFileName = "CyneLio.UpdateBootstrap.exe";

    /// <summary>
    /// Well-known SIDs that need no domain SID; these two are the only principals allowed as owner
    /// or in any access rule.
    /// </summary>
    private static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);

    /// <summary>
    /// Returns true only when every check passes. An ArgumentException, IOException or
    /// NotSupportedException from path handling yields false instead of propagating.
    /// </summary>
    internal static bool HasCanonicalPathShape(
        string executablePath,
        string manifestPath,
        string installerPath,
        string commonApplicationData)
    {
        try
        {
            // Example: a manifest ending in .JWS passes because extension comparison ignores case,
            // while update.json fails; an installer path equal to the manifest path also fails.
            if (!TryGetCanonicalFullPath(executablePath, out string currentExecutablePath)
                || !TryGetCanonicalFullPath(manifestPath, out string currentManifestPath)
                || !TryGetCanonicalFullPath(installerPath, out string currentInstallerPath)
                || !Path.GetFileName(currentExecutablePath).Equals(BootstrapFileName, StringComparison.OrdinalIgnoreCase)
                || !Path.GetExtension(currentManifestPath).Equals(".jws", StringComparison.OrdinalIgnoreCase)
                || !Path.GetExtension(currentInstallerPath).Equals(".exe", StringComparison.OrdinalIgnoreCase)
                || currentExecutablePath.Equals(currentManifestPath, StringComparison.OrdinalIgnoreCase)
                || currentExecutablePath.Equals(currentInstallerPath, StringComparison.OrdinalIgnoreCase)
                || currentManifestPath.Equals(currentInstallerPath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string? executableDirectory = Path.GetDirectoryName(currentExecutablePath);
            string? manifestDirectory = Path.GetDirectoryName(currentManifestPath);
            string? installerDirectory = Path.GetDirectoryName(currentInstallerPath);
            // All three files must sit in the same directory, compared case-insensitively. That
            // directory must be a nonce directory, and each file must be a staged path under the
            // policy for commonApplicationData.
            return executableDirectory is not null
                && executableDirectory.Equals(manifestDirectory, StringComparison.OrdinalIgnoreCase)
                && executableDirectory.Equals(installerDirectory, StringComparison.OrdinalIgnoreCase)
                && PritaLio.Tray.StagedUpdatePathPolicy.IsNonceDirectory(executableDirectory, commonApplicationData)
                && PritaLio.Tray.StagedUpdatePathPolicy.IsStagedPath(currentExecutablePath, commonApplicationData)
                && PritaLio.Tray.StagedUpdatePathPolicy.IsStagedPath(currentManifestPath, commonApplicationData)
                && PritaLio.Tray.StagedUpdatePathPolicy.IsStagedPath(currentInstallerPath, commonApplicationData);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }
    }

    internal static ValidatedStagingLayout ValidateApplyEnvironment(
        string executablePath,
        string manifestPath,
        string installerPath,
        string commonApplicationData)
    {
        // The shape check guarantees a non-null directory for the executable, which the ! below
        // relies on.
        if (!HasCanonicalPathShape(executablePath, manifestPath, installerPath, commonApplicationData))
        {
            throw new InvalidOperationException(
                "The protected update apply paths are not in one canonical ProgramData staging directory.");
        }

        string currentExecutablePath = Path.GetFullPath(executablePath);
        string currentManifestPath = Path.GetFullPath(manifestPath);
        string currentInstallerPath = Path.GetFullPath(installerPath);
        string stagingDirectory = Path.GetDirectoryName(currentExecutablePath)!;
        string stagingRoot = PritaLio.Tray.StagedUpdatePathPolicy.GetRoot(commonApplicationData);
        // Walks up two levels from the staging root. Example: root D\P\S gives product directory
        // D\P and data root D.
        string productDirectory = Path.GetDirectoryName(stagingRoot)
            ?? throw new InvalidOperationException("The protected update staging root is invalid.");
        string commonApplicationDataRoot = Path.GetDirectoryName(productDirectory)
            ?? throw new InvalidOperationException("The protected update product root is invalid.");

        // Reparse checks run top-down from the data root to the files, and all of them finish
        // before any ACL is read. Each throws InvalidOperationException if the entry is missing or
        // carries the reparse-point attribute.
        EnsureExistingDirectoryIsNotReparsePoint(commonApplicationDataRoot);
        EnsureExistingDirectoryIsNotReparsePoint(productDirectory);
        EnsureExistingDirectoryIsNotReparsePoint(stagingRoot);
        EnsureExistingDirectoryIsNotReparsePoint(stagingDirectory);
        EnsureExistingFileIsNotReparsePoint(currentExecutablePath);
        EnsureExistingFileIsNotReparsePoint(currentManifestPath);
        EnsureExistingFileIsNotReparsePoint(currentInstallerPath);

        // Every level, not only the files, must pass the owner and ACL rules; the first failure
        // throws.
        EnsureAdministratorOnlySecurity(new DirectoryInfo(commonApplicationDataRoot).GetAccessControl());
        EnsureAdministratorOnlySecurity(new DirectoryInfo(productDirectory).GetAccessControl());
        EnsureAdministratorOnlySecurity(new DirectoryInfo(stagingRoot).GetAccessControl());
        EnsureAdministratorOnlySecurity(new DirectoryInfo(stagingDirectory).GetAccessControl());
        EnsureAdministratorOnlySecurity(new FileInfo(currentExecutablePath).GetAccessControl());
        EnsureAdministratorOnlySecurity(new FileInfo(currentManifestPath).GetAccessControl());
        EnsureAdministratorOnlySecurity(new FileInfo(currentInstallerPath).GetAccessControl());

        // Returns the full paths recomputed here, not the caller's original strings.
        return new ValidatedStagingLayout(
            stagingDirectory,
            currentExecutablePath,
            currentManifestPath,
            currentInstallerPath);
    }

    /// <summary>
    /// Creates the directory, also succeeding if it already exists, and rejects it if it is a
    /// reparse point. It then replaces its owner and ACL and re-reads them, throwing if the written
    /// security does not verify.
    /// </summary>
    internal static void CreateAdministratorOnlyDirectory(string path)
    {
        var directory = Directory.CreateDirectory(path);
        if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException("The protected update directory is a reparse point.");
        }

        var security = CreateAdministratorOnlySecurity<DirectorySecurity>();
        directory.SetAccessControl(security);
        EnsureAdministratorOnlySecurity(directory.GetAccessControl());
    }

    /// <summary>
    /// The file must already exist and not be a reparse point; its ACL is then replaced and
    /// verified as for directories.
    /// </summary>
    internal static void ProtectFile(string path)
    {
        EnsureExistingFileIsNotReparsePoint(path);
        var file = new FileInfo(path);
        var security = CreateAdministratorOnlySecurity<FileSecurity>();
        file.SetAccessControl(security);
        EnsureAdministratorOnlySecurity(file.GetAccessControl());
    }

    /// <summary>
    /// Builds a descriptor with inheritance blocked, owned by Administrators, with full-control
    /// Allow rules for Administrators and SYSTEM. For DirectorySecurity the rules carry container
    /// and object inheritance so new children receive the same grants; FileSecurity gets no
    /// inheritance flags.
    /// </summary>
    private static T CreateAdministratorOnlySecurity<T>()
        where T : FileSystemSecurity, new()
    {
        var security = new T();
        var inheritance = typeof(T) == typeof(DirectorySecurity)
            ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
            : InheritanceFlags.None;

        // Built-in Administrators and SYSTEM are the only trusted principals.
        // Inherited ACEs and untrusted principals are not acceptable.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(Administrators);
        security.AddAccessRule(new FileSystemAccessRule(
            Administrators,
            FileSystemRights.FullControl,
            inheritance,
            PropagationFlags.None,
            AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            LocalSystem,
            FileSystemRights.FullControl,
            inheritance,
            PropagationFlags.None,
            AccessControlType.Allow));

        return security;
    }

    /// <summary>
    /// Throws InvalidOperationException when HasAdministratorOnlySecurity returns false.
    /// </summary>
    private static void EnsureAdministratorOnlySecurity(FileSystemSecurity security)
    {
        if (!HasAdministratorOnlySecurity(security))
        {
            throw new InvalidOperationException("The protected update staging owner or ACL is unsafe.");
        }
    }

    /// <summary>
    /// Accepts a descriptor only when inheritance is blocked and the owner is Administrators or
    /// SYSTEM. Every explicit or inherited rule must be an Allow rule for one of those two, and
    /// each must hold at least one full-control rule. Example: an extra read rule for Users, or any
    /// Deny rule, returns false.
    /// </summary>
    internal static bool HasAdministratorOnlySecurity(FileSystemSecurity security)
    {
        ArgumentNullException.ThrowIfNull(security);
        // A missing owner fails the type pattern and returns false.
        if (!security.AreAccessRulesProtected
            || security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner
            || !IsTrustedPrincipal(owner))
        {
            return false;
        }

        bool administratorFullControl = false;
        bool localSystemFullControl = false;
        foreach (FileSystemAccessRule rule in security.GetAccessRules(
            includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier)))
        {
            if (rule.IdentityReference is not SecurityIdentifier identity
                || !IsTrustedPrincipal(identity)
                || rule.AccessControlType != AccessControlType.Allow)
            {
                return false;
            }

            // Full control is tested as a complete bit set: a rule with extra bits still counts,
            // but Modify alone does not. So Administrators with only Modify fails even if SYSTEM
            // has full control.
            bool fullControl = (rule.FileSystemRights & FileSystemRights.FullControl)
                == FileSystemRights.FullControl;
            administratorFullControl |= identity.Equals(Administrators) && fullControl;
            localSystemFullControl |= identity.Equals(LocalSystem) && fullControl;
        }

        // An empty rule list leaves both flags false, so the descriptor is rejected.
        return administratorFullControl && localSystemFullControl;
    }

    private static bool IsTrustedPrincipal(SecurityIdentifier identity)
    {
        return identity.Equals(Administrators) || identity.Equals(LocalSystem);
    }

    private static void EnsureExistingDirectoryIsNotReparsePoint(string path)
    {
        // The existence test comes first, so a missing path throws InvalidOperationException
        // before GetAttributes runs; GetAttributes also reads directory attributes.
        if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException(
                "The protected update staging directory is missing or is a reparse point.");
        }
    }

    private static void EnsureExistingFileIsNotReparsePoint(string path)
    {
        // File.Exists is false for a directory, so a directory at a file path is rejected here.
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException(
                "A protected update staging file is missing or is a reparse point.");
        }
    }

    /// <summary>
    /// Accepts only fully qualified paths that are already canonical. After trailing separators are
    /// trimmed, the input must equal its GetFullPath result, ignoring case. Example:
    /// C:\a\..\b\x.exe normalizes to C:\b\x.exe and fails; a relative path fails before
    /// normalization.
    /// </summary>
    private static bool TryGetCanonicalFullPath(string path, out string fullPath)
    {
        // fullPath stays empty only on the early return; a failed comparison still leaves the
        // normalized path set.
        fullPath = string.Empty;
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            return false;
        }

        fullPath = Path.GetFullPath(path);
        string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return trimmed.Equals(fullPath, StringComparison.OrdinalIgnoreCase);
    }
}
