/*
 * Copies a flat set of setup files from a source directory into a new directory under ProgramData
 * that only Administrators and SYSTEM can access, checking each file against a SHA-256 manifest
 * whose own hash the caller supplies. Stage first canonicalises and cross-checks every path,
 * rejects reparse-point ancestors, locks, hashes and parses the manifest, and confirms the source
 * holds exactly the listed files. It then creates the protected parent directories and a random
 * nonce directory whose DACL is set at creation. Each file is copied while it is hashed,
 * protected, reopened under a read-only share lock and hashed again. The open handles pass to a
 * SecureStagingLease; on any failure they are released and the nonce directory is removed.
 */
using System.Buffers;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace PritaLio.SetupRunner;

/// <summary>
/// Stateless apart from two read-only SIDs; rejections are raised as SetupSecurityException, apart
/// from Win32Exception when directory creation fails.
/// </summary>
internal static class SecureStager
{
    internal const string ManifestFileName = "SHA256SUMS.txt";
    /// <summary>
    /// Checked after each parsed line, so a manifest with 4097 valid entries fails on its 4097th
    /// line.
    /// </summary>
    internal const int MaximumManifestEntries = 4096;
    /// <summary>
    /// A 1 MiB limit, checked from the stream length before any hashing or parsing.
    /// </summary>
    private const long MaximumManifestBytes = 1024 * 1024;
    /// <summary>
    /// Win32 ERROR_ALREADY_EXISTS, tolerated only when a shared parent directory appears between
    /// the existence check and the create call.
    /// </summary>
    private const int ErrorAlreadyExists = 183;
    private const uint GenericRead = 0x80000000;
    /// <summary>
    /// Share mode for every handle opened here: other opens may read, but any open that asks for
    /// write or delete access fails while the handle is alive, which keeps staged files unchanged.
    /// </summary>
    private const uint FileShareRead = 0x00000001;
    private const uint OpenExisting = 3;
    /// <summary>
    /// CreateFile needs this flag to return a handle to a directory.
    /// </summary>
    private const uint FileFlagBackupSemantics = 0x02000000;
    /// <summary>
    /// Opens a reparse point itself instead of its target, so the attribute check after opening
    /// sees the reparse flag.
    /// </summary>
    private const uint FileFlagOpenReparsePoint = 0x00200000;
    private const uint FileFlagSequentialScan = 0x08000000;
    private const uint AllowedSourceFlags = FileFlagSequentialScan | FileFlagOpenReparsePoint;
    private const uint AllowedDirectoryFlags = FileFlagBackupSemantics | FileFlagOpenReparsePoint;
    private const uint FileAttributeDirectory = 0x00000010;
    private const uint FileAttributeReparsePoint = 0x00000400;
    /// <summary>
    /// Only these two identities may own, or appear in the DACL of, staged files and directories.
    /// </summary>
    private static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);

    /// <summary>
    /// Fixed location under the given ProgramData path; Stage demands that the caller's destination
    /// equal it exactly, ignoring case.
    /// </summary>
    internal static string GetRequiredStagingRoot(string commonApplicationData)
    {
        return Path.GetFullPath(Path.Combine(commonApplicationData, "CyneLio", "SetupStaging"));
    }

    /// <summary>
    /// Returns a lease holding open read handles to every staged file and to the nonce directory,
    /// so the caller owns them and must dispose the lease.
    /// </summary>
    internal static SecureStagingLease Stage(SecureStageArguments arguments, string commonApplicationData)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        // ProgramData must already exist and is checked before anything is derived from it,
        // because the required staging root is built from it.
        var normalizedCommonApplicationData = RequireCanonicalAbsolutePath(commonApplicationData, "The ProgramData path is not canonical.", isDirectory: true);
        EnsureExistingAncestorsAreNotReparsePoints(normalizedCommonApplicationData);
        var normalizedSource = RequireCanonicalAbsolutePath(arguments.SourceDirectory, "The setup source path must be canonical and absolute.", isDirectory: true);
        var normalizedManifest = RequireCanonicalAbsolutePath(arguments.ManifestPath, "The SHA256SUMS manifest path must be canonical and absolute.", isDirectory: false);
        var requiredRoot = GetRequiredStagingRoot(normalizedCommonApplicationData);
        // isDirectory null: the staging root may not exist yet, so only its form is checked here.
        var normalizedRoot = RequireCanonicalAbsolutePath(arguments.DestinationRoot, "The setup staging destination must be canonical and absolute.", isDirectory: null);
        if (!normalizedRoot.Equals(requiredRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new SetupSecurityException("The setup staging destination must be exactly " + requiredRoot + ".");
        }

        // The manifest was required to exist as a file, so it always has a parent here.
        var manifestParent = Path.GetDirectoryName(normalizedManifest);
        if (!manifestParent!.Equals(normalizedSource, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(normalizedManifest).Equals(ManifestFileName, StringComparison.OrdinalIgnoreCase))
        {
            throw new SetupSecurityException("SHA256SUMS.txt must be a direct child of the setup source directory.");
        }

        // Checked both ways: a source inside the root, or a root inside the source, would let
        // staged output and the source share a tree.
        if (IsPathWithin(normalizedSource, requiredRoot) || IsPathWithin(requiredRoot, normalizedSource))
        {
            throw new SetupSecurityException("The setup source and protected staging destination must not overlap.");
        }

        EnsureExistingAncestorsAreNotReparsePoints(normalizedSource);
        EnsureExistingAncestorsAreNotReparsePoints(normalizedManifest);
        EnsureDirectoryIsRegular(normalizedSource);

        // The manifest stays locked from here to the end of the method, so the bytes that are
        // hashed, parsed and finally copied are the same bytes.
        using var sourceManifest = OpenLockedRegularFile(normalizedManifest);
        if (sourceManifest.Length > MaximumManifestBytes)
        {
            throw new SetupSecurityException("SHA256SUMS.txt is unreasonably large.");
        }

        // The caller-supplied hash anchors everything: the per-file hashes are trusted only
        // because the manifest holding them matched it.
        VerifyHash(sourceManifest, arguments.ExpectedManifestSha256, "source SHA256SUMS.txt");
        var manifestEntries = ParseManifest(sourceManifest);
        ValidateFlatSourceLayout(normalizedSource, normalizedManifest, manifestEntries);

        // Creates or checks the product folder and then the staging root, each of which must
        // already carry, or be given, the administrator-only DACL.
        CreateOrValidateProtectedDirectory(Path.GetDirectoryName(requiredRoot) ?? throw new SetupSecurityException("The protected product path is invalid."));
        CreateOrValidateProtectedDirectory(requiredRoot);
        // Checked again after creation, in case an ancestor became a reparse point while the
        // directories were being made.
        EnsureExistingAncestorsAreNotReparsePoints(requiredRoot);
        // The "N" format gives 32 lowercase hex digits, the exact shape
        // TryDeleteValidatedNonceDirectory demands before it deletes anything.
        var stagingDirectory = Path.Combine(requiredRoot, Guid.NewGuid().ToString("N"));
        CreateNewProtectedDirectory(stagingDirectory);
        // Keyed case-insensitively like the manifest; every handle added here is either handed to
        // the lease or disposed in the catch block.
        var handles = new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var entry in manifestEntries)
            {
                var sourcePath = Path.Combine(normalizedSource, entry.Key);
                var destinationPath = Path.Combine(stagingDirectory, entry.Key);
                // The source file stays locked while it is copied and hashed, then is released at
                // the end of each iteration.
                using var locked = OpenLockedRegularFile(sourcePath);
                CopyAndVerify(locked, destinationPath, entry.Value);
                ProtectFile(destinationPath);
                // The destination is reopened and stored before its second hash, so a failed
                // verification still reaches the catch block with the handle recorded for
                // disposal.
                var destinationHandle = OpenLockedRegularFile(destinationPath);
                handles.Add(entry.Key, destinationHandle);
                // Hashes the bytes actually on disk under the lock, not the bytes that were
                // written.
                VerifyHash(destinationHandle, entry.Value, entry.Key);
            }

            // The manifest is copied last, after every listed file has been verified.
            sourceManifest.Position = 0;
            var destinationManifest = Path.Combine(stagingDirectory, ManifestFileName);
            CopyAndVerify(sourceManifest, destinationManifest, arguments.ExpectedManifestSha256);
            ProtectFile(destinationManifest);
            var manifestHandle = OpenLockedRegularFile(destinationManifest);
            handles.Add(ManifestFileName, manifestHandle);
            VerifyHash(manifestHandle, arguments.ExpectedManifestSha256, ManifestFileName);

            // The directory must hold exactly the listed files plus the manifest, nothing more or
            // less.
            ValidateFlatDestinationLayout(stagingDirectory, manifestEntries);
            EnsureAdministratorOnlySecurity(new DirectoryInfo(stagingDirectory).GetAccessControl());
            // The directory handle blocks other opens that ask for write or delete access, so the
            // nonce directory cannot be renamed or removed while the lease holds it.
            var directoryHandle = OpenLockedRegularDirectory(stagingDirectory);
            return new SecureStagingLease(stagingDirectory, manifestEntries, handles, directoryHandle);
        }
        catch
        {
            // Only handles opened so far are released; the directory cleanup below swallows its
            // own errors, so the original exception is rethrown unchanged.
            foreach (var handle in handles.Values)
            {
                handle.Dispose();
            }

            TryDeleteValidatedNonceDirectory(stagingDirectory, requiredRoot);
            throw;
        }
    }

    /// <summary>
    /// Returns the open, locked stream positioned at 0 so the caller can run or read the exact
    /// bytes that were hashed; the caller must dispose it.
    /// </summary>
    internal static FileStream OpenAndVerifyStandaloneExecutable(string executablePath, string expectedSha256)
    {
        if (!RunnerArguments.IsSha256(expectedSha256))
        {
            throw new SetupSecurityException("The expected executable SHA256 is invalid.");
        }

        var normalized = RequireCanonicalAbsolutePath(executablePath, "The standalone executable path must be canonical and absolute.", isDirectory: false);
        EnsureExistingAncestorsAreNotReparsePoints(normalized);
        // Hard links are allowed here, unlike staged files, but directories and reparse points are
        // still refused.
        var stream = OpenLockedRegularFile(normalized, rejectHardLinks: false);
        try
        {
            VerifyHash(stream, expectedSha256, Path.GetFileName(normalized));
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Deletes a nonce directory only when its canonical form is a direct child of the root named
    /// by exactly 32 lowercase hex digits, is not a reparse point, and holds only plain files; any
    /// other shape makes it return without deleting, and every exception is swallowed so cleanup
    /// never hides the caller's error.
    /// </summary>
    internal static void TryDeleteValidatedNonceDirectory(string stagingDirectory, string stagingRoot)
    {
        try
        {
            var fullDirectory = Path.GetFullPath(stagingDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullRoot = Path.GetFullPath(stagingRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Example: root ...\SetupStaging and directory ...\SetupStaging\<32 hex> give a
            // 32-character relative name; a nested "a\b" or a ".." result fails the length or hex
            // test.
            var relative = Path.GetRelativePath(fullRoot, fullDirectory);
            if (relative.Length != 32 ||
                relative.Any(character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) ||
                !fullDirectory.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(fullDirectory) ||
                (File.GetAttributes(fullDirectory) & FileAttributes.ReparsePoint) != 0)
            {
                return;
            }

            foreach (var entry in Directory.EnumerateFileSystemEntries(fullDirectory, "*", SearchOption.TopDirectoryOnly))
            {
                // Stops at the first subdirectory or reparse point, leaving the files deleted so
                // far gone and the directory in place.
                if ((File.GetAttributes(entry) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                {
                    return;
                }

                File.Delete(entry);
            }

            Directory.Delete(fullDirectory, false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Parses lines of the form "&lt;64 hex digits&gt;&lt;two spaces&gt;&lt;name&gt;" into a
    /// case-insensitive map from name to lowercase hash, rewinding the stream before and after.
    /// </summary>
    private static Dictionary<string, string> ParseManifest(FileStream manifest)
    {
        manifest.Position = 0;
        Dictionary<string, string> entries = new(StringComparer.OrdinalIgnoreCase);
        // Invalid UTF-8 throws instead of being replaced, and leaveOpen keeps the FileStream
        // usable after the reader is disposed.
        using var reader = new StreamReader(manifest, new UTF8Encoding(false, throwOnInvalidBytes: true), true, 4096, true);
        while (reader.ReadLine() is { } line)
        {
            // 67 is the shortest valid line: 64 hash characters, two spaces and a one-character
            // name.
            if (line.Length < 67 || line[64] != ' ' || line[65] != ' ')
            {
                throw new SetupSecurityException("SHA256SUMS.txt contains an invalid line.");
            }

            var hash = line[..64];
            var name = line[66..];
            // TryAdd fails on names equal apart from case, so "A.dll" and "a.dll" count as
            // duplicates; the manifest may not list itself.
            if (!RunnerArguments.IsSha256(hash) || !RunnerArguments.IsSafeLeafName(name) || name.Equals(ManifestFileName, StringComparison.OrdinalIgnoreCase) || !entries.TryAdd(name, hash.ToLowerInvariant()))
            {
                throw new SetupSecurityException("SHA256SUMS.txt contains an unsafe or duplicate file entry.");
            }

            if (entries.Count > MaximumManifestEntries)
            {
                throw new SetupSecurityException("SHA256SUMS.txt contains too many entries.");
            }
        }

        // An empty manifest is refused, so a lease always holds at least one staged file.
        if (entries.Count == 0)
        {
            throw new SetupSecurityException("SHA256SUMS.txt does not contain any files.");
        }
        manifest.Position = 0;
        return entries;
    }

    /// <summary>
    /// Every top-level entry except the manifest must be listed and must open as a regular,
    /// single-link file; afterwards every listed name and the manifest must have been seen.
    /// </summary>
    private static void ValidateFlatSourceLayout(string sourceDirectory, string manifestPath, IReadOnlyDictionary<string, string> entries)
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.EnumerateFileSystemEntries(sourceDirectory, "*", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(path);
            // The manifest is matched by full path, since both paths come from the same canonical
            // source directory.
            if (path.Equals(manifestPath, StringComparison.OrdinalIgnoreCase))
            {
                seen.Add(ManifestFileName);
                continue;
            }

            if (!entries.ContainsKey(name))
            {
                throw new SetupSecurityException("The setup source contains an unlisted or non-regular entry: " + name);
            }

            // Opened only to run the regular-file checks, which throw for directories, reparse
            // points and hard links; the handle is closed at once and the copy loop reopens the
            // file.
            using var ignored = OpenLockedRegularFile(path);
            seen.Add(name);
        }

        if (!seen.Contains(ManifestFileName) || entries.Keys.Any(name => !seen.Contains(name)))
        {
            throw new SetupSecurityException("The setup source does not exactly match SHA256SUMS.txt.");
        }
    }

    private static void ValidateFlatDestinationLayout(string destinationDirectory, IReadOnlyDictionary<string, string> entries)
    {
        // Expected set is the manifest entries plus the manifest itself; set equality fails on a
        // missing file as well as on an extra one.
        HashSet<string> expected = new(entries.Keys, StringComparer.OrdinalIgnoreCase) { ManifestFileName };
        var seen = Directory.EnumerateFileSystemEntries(destinationDirectory, "*", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!expected.SetEquals(seen))
        {
            throw new SetupSecurityException("The protected staging directory contains an unexpected entry.");
        }
    }

    /// <summary>
    /// Opens read-only with writes and deletes denied to other opens, then checks the opened object
    /// itself, so a swap between the path check and the open cannot slip through.
    /// </summary>
    private static FileStream OpenLockedRegularFile(string path, bool rejectHardLinks = true)
    {
        var handle = NativeMethods.CreateFile(path, GenericRead, FileShareRead, IntPtr.Zero, OpenExisting, AllowedSourceFlags, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            handle.Dispose();
            throw new SetupSecurityException("The setup file could not be opened safely: " + Path.GetFileName(path), NativeMethods.LastError("CreateFile failed."));
        }

        try
        {
            if (!NativeMethods.GetFileInformationByHandle(handle, out var info))
            {
                throw NativeMethods.LastError("GetFileInformationByHandle failed.");
            }

            // NumberOfLinks above 1 means another path reaches the same data and could change it
            // outside this lock.
            if ((info.FileAttributes & (FileAttributeDirectory | FileAttributeReparsePoint)) != 0 ||
                (rejectHardLinks && info.NumberOfLinks != 1))
            {
                throw new SetupSecurityException("The setup source is not an allowed regular file: " + Path.GetFileName(path));
            }

            // Ownership of the handle passes to the FileStream; 128 KiB matches the copy buffer.
            return new FileStream(handle, FileAccess.Read, 128 * 1024);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Same open-then-inspect order as for files, but the object must be a directory and not a
    /// reparse point; the caller owns the returned handle.
    /// </summary>
    private static SafeFileHandle OpenLockedRegularDirectory(string path)
    {
        var handle = NativeMethods.CreateFile(path, GenericRead, FileShareRead, IntPtr.Zero, OpenExisting, AllowedDirectoryFlags, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            handle.Dispose();
            throw new SetupSecurityException("The protected staging directory could not be locked.", NativeMethods.LastError("CreateFile for directory failed."));
        }

        try
        {
            if (!NativeMethods.GetFileInformationByHandle(handle, out var info))
            {
                throw NativeMethods.LastError("GetFileInformationByHandle for directory failed.");
            }

            if ((info.FileAttributes & FileAttributeDirectory) == 0 ||
                (info.FileAttributes & FileAttributeReparsePoint) != 0)
            {
                throw new SetupSecurityException("The protected staging path is not a regular directory.");
            }

            return handle;
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Writes and hashes the same buffer in one pass, then compares against the manifest hash only
    /// after the data has been flushed.
    /// </summary>
    private static void CopyAndVerify(FileStream source, string destinationPath, string expectedSha256)
    {
        source.Position = 0;
        // CreateNew throws if a file already exists at the destination, so a file placed there
        // earlier is never overwritten or reused.
        using var destination = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.WriteThrough | FileOptions.SequentialScan);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[128 * 1024];
        int count;
        while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            hash.AppendData(buffer.AsSpan(0, count));
            destination.Write(buffer, 0, count);
        }
        // Flush(true) pushes the data past the OS cache before the hash result is used.
        destination.Flush(true);
        // ToHexString produces uppercase digits, hence the case-insensitive comparison with the
        // lowercase manifest hash.
        var actual = Convert.ToHexString(hash.GetHashAndReset());
        if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new SetupSecurityException("The setup source hash does not match SHA256SUMS.txt: " + Path.GetFileName(destinationPath));
        }
        source.Position = 0;
    }

    /// <summary>
    /// Rewinds before and after hashing so the same stream can be hashed, parsed or copied again.
    /// </summary>
    private static void VerifyHash(FileStream stream, string expectedSha256, string displayName)
    {
        stream.Position = 0;
        var actual = SHA256.HashData(stream);
        stream.Position = 0;
        var expected = Convert.FromHexString(expectedSha256);
        // FixedTimeEquals returns false when the lengths differ, so a shorter expected value also
        // fails.
        if (!CryptographicOperations.FixedTimeEquals(actual, expected))
        {
            throw new SetupSecurityException("The setup hash verification failed: " + displayName);
        }
    }

    /// <summary>
    /// An existing directory must already have the administrator-only DACL and is never altered; a
    /// missing one is created, its missing ancestors first, through recursion.
    /// </summary>
    private static void CreateOrValidateProtectedDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            ValidateProtectedDirectory(path);
            return;
        }

        var parent = Path.GetDirectoryName(path) ?? throw new SetupSecurityException("The protected setup directory has no parent.");
        if (!Directory.Exists(parent))
        {
            CreateOrValidateProtectedDirectory(parent);
        }

        // ERROR_ALREADY_EXISTS is tolerated because the validation below still rejects a directory
        // that another process created with a different DACL.
        if (!CreateProtectedDirectoryAtomically(path, out var error) && error != ErrorAlreadyExists)
        {
            throw new Win32Exception(error, "The protected setup directory could not be created atomically.");
        }
        ValidateProtectedDirectory(path);
    }

    /// <summary>
    /// Unlike the method above, any failure, including an existing directory, throws, because the
    /// nonce directory must be brand new.
    /// </summary>
    private static void CreateNewProtectedDirectory(string path)
    {
        if (!CreateProtectedDirectoryAtomically(path, out var error))
        {
            throw new Win32Exception(error, "The protected nonce staging directory could not be created atomically.");
        }

        try
        {
            ValidateProtectedDirectory(path);
        }
        catch
        {
            TryDeleteValidatedNonceDirectory(path, Path.GetDirectoryName(path)!);
            throw;
        }
    }

    /// <summary>
    /// Creates the directory with its DACL already in place, so it never exists with inherited
    /// permissions.
    /// </summary>
    private static bool CreateProtectedDirectoryAtomically(string path, out int error)
    {
        var descriptorBytes = CreateAdministratorOnlySecurity<DirectorySecurity>().GetSecurityDescriptorBinaryForm();
        // The descriptor lives in unmanaged memory only for the create call, and the finally block
        // frees it on every path.
        var descriptor = Marshal.AllocHGlobal(descriptorBytes.Length);
        try
        {
            Marshal.Copy(descriptorBytes, 0, descriptor, descriptorBytes.Length);
            var attributes = new NativeMethods.SecurityAttributes
            {
                Length = (uint)Marshal.SizeOf<NativeMethods.SecurityAttributes>(),
                SecurityDescriptor = descriptor,
                InheritHandle = false
            };
            var success = NativeMethods.CreateDirectoryWithSecurity(path, ref attributes);
            // Last error is read immediately after the native call, before any other call can
            // overwrite it.
            error = success ? 0 : Marshal.GetLastWin32Error();
            return success;
        }
        finally
        {
            Marshal.FreeHGlobal(descriptor);
        }
    }

    private static void ValidateProtectedDirectory(string path)
    {
        EnsureDirectoryIsRegular(path);
        EnsureAdministratorOnlySecurity(new DirectoryInfo(path).GetAccessControl());
    }

    private static void ProtectFile(string path)
    {
        var info = new FileInfo(path);
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new SetupSecurityException("A protected setup file is a reparse point.");
        }

        info.SetAccessControl(CreateAdministratorOnlySecurity<FileSecurity>());
        EnsureAdministratorOnlySecurity(info.GetAccessControl());
    }

    /// <summary>
    /// Builds a descriptor with inheritance disabled and inherited rules dropped, Administrators as
    /// owner, and FullControl allow rules for Administrators and SYSTEM.
    /// </summary>
    private static T CreateAdministratorOnlySecurity<T>() where T : FileSystemSecurity, new()
    {
        // Directory rules propagate to files and subdirectories created inside them; file rules
        // have nothing to inherit into.
        var inheritance = typeof(T) == typeof(DirectorySecurity)
            ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
            : InheritanceFlags.None;
        T security = new();
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(Administrators);
        security.AddAccessRule(new FileSystemAccessRule(Administrators, FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// True only when the DACL is protected, the owner is Administrators or SYSTEM, every rule is
    /// an allow rule for one of those two, and each of them has a FullControl rule.
    /// </summary>
    internal static bool HasAdministratorOnlySecurity(FileSystemSecurity security)
    {
        ArgumentNullException.ThrowIfNull(security);
        if (!security.AreAccessRulesProtected ||
            security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner ||
            (!owner.Equals(Administrators) && !owner.Equals(LocalSystem)))
        {
            return false;
        }

        var administratorAccess = false;
        var systemAccess = false;
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Example: an extra read rule for Users, or a deny rule even for Administrators, makes
            // the result false.
            if (rule.IdentityReference is not SecurityIdentifier identity ||
                ((!identity.Equals(Administrators) && !identity.Equals(LocalSystem)) ||
                  rule.AccessControlType != AccessControlType.Allow))
            {
                return false;
            }

            var fullControl = (rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl;
            administratorAccess |= identity.Equals(Administrators) && fullControl;
            systemAccess |= identity.Equals(LocalSystem) && fullControl;
        }

        return administratorAccess && systemAccess;
    }

    private static void EnsureAdministratorOnlySecurity(FileSystemSecurity security)
    {
        if (!HasAdministratorOnlySecurity(security))
        {
            throw new SetupSecurityException("The protected setup staging owner or DACL is unsafe.");
        }
    }

    /// <summary>
    /// Accepts a fully qualified path only if it already equals its normalised form apart from case
    /// and trailing separators, or is an existing 8.3 alias of it; true or false for isDirectory
    /// also demands an existing directory or file.
    /// </summary>
    private static string RequireCanonicalAbsolutePath(string path, string error, bool? isDirectory)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            throw new SetupSecurityException(error);
        }

        string canonical;
        try
        {
            canonical = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException)
        {
            throw new SetupSecurityException(error, exception);
        }

        // Example: "C:\Src\" canonicalises to "C:\Src" and passes, while "C:\Src\..\Other" becomes
        // "C:\Other", no longer matches, and is refused.
        var supplied = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!supplied.Equals(canonical, StringComparison.OrdinalIgnoreCase) &&
            !IsExistingDosShortPathAlias(supplied, canonical, isDirectory))
        {
            throw new SetupSecurityException(error);
        }

        if ((isDirectory == true && !Directory.Exists(canonical)) ||
            (isDirectory == false && !File.Exists(canonical)))
        {
            throw new SetupSecurityException(error);
        }

        return canonical;
    }

    /// <summary>
    /// Resolves the only permitted difference between an interactive path and
    /// Windows Installer's path: an existing DOS 8.3 short-name component.
    /// </summary>
    private static bool IsExistingDosShortPathAlias(string suppliedPath, string canonicalPath, bool? isDirectory)
    {
        // With isDirectory set, the supplied path must exist, so the walk below never runs for it.
        if ((isDirectory == true && !Directory.Exists(suppliedPath)) ||
            (isDirectory == false && !File.Exists(suppliedPath)) ||
            ContainsDotPathSegment(suppliedPath))
        {
            return false;
        }

        var existingPrefix = suppliedPath;
        Stack<string> missingSuffix = [];
        // Only a path of unknown kind may have missing trailing components; they are collected so
        // the existing prefix can be expanded alone.
        while (!Directory.Exists(existingPrefix) && !File.Exists(existingPrefix))
        {
            if (isDirectory is not null)
            {
                return false;
            }

            var leaf = Path.GetFileName(existingPrefix);
            var parent = Path.GetDirectoryName(existingPrefix);
            if (string.IsNullOrEmpty(leaf) || string.IsNullOrEmpty(parent))
            {
                return false;
            }

            missingSuffix.Push(leaf);
            existingPrefix = parent;
        }

        // Missing components can only hang below a directory, never below a file.
        if (missingSuffix.Count > 0 && !Directory.Exists(existingPrefix))
        {
            return false;
        }

        EnsureExistingAncestorsAreNotReparsePoints(existingPrefix);
        if ((File.GetAttributes(existingPrefix) & FileAttributes.ReparsePoint) != 0)
        {
            return false;
        }

        // 32768 characters is the extended path limit; a result at or above the capacity means it
        // did not fit.
        var builder = new StringBuilder(32768);
        var length = NativeMethods.GetLongPathName(existingPrefix, builder, (uint)builder.Capacity);
        if (length == 0 || length >= builder.Capacity)
        {
            return false;
        }

        var candidate = builder.ToString().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A stack enumerates from the last push, the shallowest missing leaf, so the leaves are
        // appended in path order: "C:\LONGDI~1\Stage" with Stage missing expands to "<long name of
        // C:\LONGDI~1>\Stage".
        foreach (var leaf in missingSuffix)
        {
            candidate = Path.Combine(candidate, leaf);
        }

        return candidate.Equals(canonicalPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: "C:\a\..\b" contains "..", so it cannot count as a short-name alias even if it
    /// resolves to an existing path.
    /// </summary>
    private static bool ContainsDotPathSegment(string path)
    {
        var rootLength = Path.GetPathRoot(path)?.Length ?? 0;
        var relative = path[rootLength..];
        return relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries)
            .Any(component => component is "." or "..");
    }

    /// <summary>
    /// Starts at the path itself unless it is an existing file, then walks up to the root, checking
    /// each existing directory; nonexistent levels are skipped.
    /// </summary>
    private static void EnsureExistingAncestorsAreNotReparsePoints(string path)
    {
        var current = File.Exists(path) ? Path.GetDirectoryName(path) : path;
        while (!string.IsNullOrEmpty(current))
        {
            if (Directory.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new SetupSecurityException("A setup path ancestor is a reparse point: " + current);
            }

            var parent = Path.GetDirectoryName(current);
            // Stops at the root, where the parent is empty or equal to the current path.
            if (string.IsNullOrEmpty(parent) || parent.Equals(current, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            current = parent;
        }
    }

    private static void EnsureDirectoryIsRegular(string path)
    {
        if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new SetupSecurityException("A protected setup directory is missing or is a reparse point.");
        }
    }

    /// <summary>
    /// Appending a separator before the prefix test keeps "C:\Stage2" from counting as inside
    /// "C:\Stage".
    /// </summary>
    private static bool IsPathWithin(string path, string parent)
    {
        var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullParent = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return fullPath.Equals(fullParent, StringComparison.OrdinalIgnoreCase) ||
               fullPath.StartsWith(fullParent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Positional record pairing a timed-out flag with an exit code; instances compare by value.
/// </summary>
internal sealed record JobRunResult(bool TimedOut, int ExitCode);
