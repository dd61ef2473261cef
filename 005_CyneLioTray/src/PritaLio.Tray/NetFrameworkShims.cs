namespace PritaLio.Tray;

/// <summary>What .NET Framework 4.8 lacks and no polyfill package provides.</summary>
internal static class NetFrameworkShims
{
    /// <summary>
    /// An extension block lets call sites use Path.IsPathFullyQualified unchanged on .NET Framework
    /// 4.8.
    /// </summary>
    extension(Path)
    {
        /// <summary>As in .NET: a drive-rooted or UNC path on Windows, a rooted path elsewhere.</summary>
        public static bool IsPathFullyQualified(string path) =>
            Path.DirectorySeparatorChar == '/'
                ? path.StartsWith("/", StringComparison.Ordinal)
                : (path.Length >= 3 && path[1] == Path.VolumeSeparatorChar && IsSeparator(path[2])) ||
                  (path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1]));
    }

    private static bool IsSeparator(char character) =>
        character == Path.DirectorySeparatorChar || character == Path.AltDirectorySeparatorChar;
}
