namespace PritaLio.Tray;

/// <summary>Where online updates are staged: %ProgramData%\CyneLio\Updates\Staging\&lt;32 hex&gt;\.</summary>
internal static class StagedUpdatePathPolicy
{
    // Two levels below the product folder, so that every folder SBS checks (from ProgramData's child down)
    // is one the product creates administrator-only.
    internal static string GetRoot(string commonApplicationData) =>
        Path.GetFullPath(Path.Combine(commonApplicationData, "CyneLio", "Updates", "Staging"));

    /// <summary>
    /// True only for a direct child of the staging root named by exactly 32 lowercase hex
    /// characters. Uppercase names, nested folders and folders under another root all fail.
    /// </summary>
    internal static bool IsNonceDirectory(string directory, string commonApplicationData)
    {
        // Trailing separators are trimmed so GetFileName returns the folder name rather than an
        // empty string.
        var full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(full);
        return string.Equals(Path.GetDirectoryName(full), GetRoot(commonApplicationData), StringComparison.OrdinalIgnoreCase) &&
               name.Length == 32 &&
               name.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    }

    internal static bool IsStagedPath(string path, string commonApplicationData)
    {
        // A path counts as staged only when it names a file directly inside a nonce folder. A
        // folder path itself has an empty file name and fails.
        var full = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(full);
        return directory is not null && Path.GetFileName(full).Length > 0 && IsNonceDirectory(directory, commonApplicationData);
    }
}
