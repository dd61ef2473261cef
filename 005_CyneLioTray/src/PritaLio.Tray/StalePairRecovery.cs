/*
 * Recognises one exact helper error meaning the customer connection is gone and, when consent is
 * given, copies the three connection files into a new uniquely named subfolder of the data
 * directory. All three files are checked before any folder or copy is made.
 */
using System;
using System.IO;

namespace PritaLio.Tray;

internal static class StalePairRecovery
{
    internal const string NotFoundMessage = "The current customer connection was not found or is no longer active.";
    /// <summary>
    /// Only surrounding whitespace is ignored, and the prefix and message must match
    /// case-sensitively, so any extra detail gives false.
    /// </summary>
    internal static bool IsConfirmedNotFound(string helperError) => helperError.Trim().Equals("endpoint agent failed: " + NotFoundMessage, StringComparison.Ordinal);
    internal static bool ShouldRecover(bool consent, string helperError) => consent && IsConfirmedNotFound(helperError);
    internal static string Backup(string dataDirectory)
    {
        var root = Path.GetFullPath(dataDirectory);
        var files = new[] { "agent-config.dpapi", "controller-config.dpapi", "active-controller-pair.json" };
        foreach (var name in files)
        {
            var path = Path.Combine(root, name);
            // Throws when any file is missing or its path crosses a reparse point, before the
            // backup folder exists.
            if (!File.Exists(path) || ApplyOnlineUpdateCommand.HasReparsePointInPath(path, Path.GetPathRoot(root))) throw new InvalidDataException("연결 설정을 안전하게 백업할 수 없습니다. 기존 연결은 변경하지 않았습니다. [CODE-BACKUP]");
        }
        var backup = Path.Combine(root, "pair-recovery-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(backup);
        foreach (var name in files)
        {
            using var source = new FileStream(Path.Combine(root, name), FileMode.Open, FileAccess.Read, FileShare.Read);
            // CreateNew never overwrites, and flushing to disk makes each copy durable before the
            // folder path is returned.
            using var target = new FileStream(Path.Combine(backup, name), FileMode.CreateNew, FileAccess.Write, FileShare.None);
            source.CopyTo(target);
            target.Flush(flushToDisk: true);
        }
        return backup;
    }
}
