namespace PritaLio.Tray;

/// <summary>
/// Opens a file the unelevated tray handed to its elevated self: only a canonical, non-reparse file directly in
/// this user's temporary folder, named prefix + 32 lowercase hex digits + extension, with a size in bounds.
/// </summary>
internal static class CommandFileSecurity
{
    public static FileStream Open(
        string path,
        string prefix,
        string extension,
        FileAccess access,
        long minimumBytes,
        long maximumBytes)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
            throw new InvalidDataException("The command file path is not absolute.");
        var fullPath = Path.GetFullPath(path);
        var temporaryDirectory = Path.GetFullPath(Path.GetTempPath())
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(fullPath);
        var nonce = name.Length == prefix.Length + 32 + extension.Length ? name.Substring(prefix.Length, 32) : string.Empty;
        if (!fullPath.Equals(path, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetDirectoryName(fullPath), temporaryDirectory, StringComparison.OrdinalIgnoreCase) ||
            !name.StartsWith(prefix, StringComparison.Ordinal) ||
            !name.EndsWith(extension, StringComparison.Ordinal) ||
            !nonce.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f')) ||
            nonce.Length != 32 ||
            ApplyOnlineUpdateCommand.HasReparsePointInPath(fullPath, Path.GetPathRoot(fullPath)))
        {
            throw new InvalidDataException("The command file is not a CyneLio temporary file of this user.");
        }

        var stream = new FileStream(fullPath, FileMode.Open, access, access == FileAccess.Read ? FileShare.Read : FileShare.None);
        try
        {
            if (stream.Length < minimumBytes || stream.Length > maximumBytes)
                throw new InvalidDataException("The command file size is out of bounds.");
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }
}

internal static class ApplyOnlineUpdateCommand
{
    /// <summary>True when the path, or any existing folder above it up to <paramref name="stopAtRoot"/>, is a reparse point.</summary>
    internal static bool HasReparsePointInPath(string path, string? stopAtRoot)
    {
        var root = stopAtRoot?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                return true;
            if (root is not null && current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    .Equals(root, StringComparison.OrdinalIgnoreCase))
                break;
        }
        return false;
    }
}

/// <summary>What the elevated helper writes into the caller's result file when it fails.</summary>
internal sealed record ErrorResult(string Error);

internal static class CustomerCodeFailure
{
    /// <summary>Turns CyneLio.Service's error output into a message for the user ending in a [CODE-...] tag.</summary>
    internal static string FromHelper(string helperError)
    {
        if (StalePairRecovery.IsConfirmedNotFound(helperError))
            return "서버에서 현재 고객 연결을 찾을 수 없습니다. [CODE-PAIR]";
        if (helperError.IndexOf("session", StringComparison.OrdinalIgnoreCase) >= 0 ||
            helperError.IndexOf("credential", StringComparison.OrdinalIgnoreCase) >= 0)
            return "게임 계정 인증이 거부되었습니다. 다시 로그인한 뒤 시도해 주세요. [CODE-AUTH]";
        if (helperError.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0 ||
            helperError.IndexOf("sending the request", StringComparison.OrdinalIgnoreCase) >= 0 ||
            helperError.IndexOf("canceled", StringComparison.OrdinalIgnoreCase) >= 0)
            return "발급 서버에 연결하지 못했습니다. 인터넷 연결을 확인해 주세요. [CODE-NETWORK]";
        return "발급 서버가 연결 코드를 발급하지 못했습니다. 잠시 후 다시 시도해 주세요. [CODE-SERVER]";
    }
}
