/*
 * Keeps the staging directory path and manifest entries together with open handles on the staged
 * files and the directory. A command name resolves to a path inside that directory only if it is
 * manifest-listed and ends in ".exe". Disposing closes every handle.
 */
using System.IO;

namespace PritaLio.SetupRunner;

internal sealed class SecureStagingLease(
    string directoryPath,
    IReadOnlyDictionary<string, string> manifestEntries,
    Dictionary<string, FileStream> lockedFiles,
    Microsoft.Win32.SafeHandles.SafeFileHandle lockedDirectory) : IDisposable
{
    internal string DirectoryPath { get; } = directoryPath;
    internal IReadOnlyDictionary<string, string> ManifestEntries { get; } = manifestEntries;

    internal string GetExecutablePath(string fileName)
    {
        // The extension is compared without regard to case, so "setup.EXE" is accepted when
        // listed.
        if (!ManifestEntries.ContainsKey(fileName) || Path.GetExtension(fileName) is not { } extension || !extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
            throw new SetupSecurityException("The staged command must be an executable listed by SHA256SUMS.txt.");
        return Path.Combine(DirectoryPath, fileName);
    }

    public void Dispose()
    {
        foreach (var stream in lockedFiles.Values)
            stream.Dispose();
        lockedFiles.Clear();
        lockedDirectory.Dispose();
    }
}
