/*
 * Locates the game executable, confirms that its Authenticode signature names an NC publisher,
 * finds the running processes started from that exact file, and lists their IPv4 TCP connections.
 * Candidate paths come lazily from running processes, uninstall registry entries and fixed Program
 * Files roots. ResolveTrustedExecutable keeps the candidates that exist, deduplicates them in
 * order and returns the first whose signature passes. FindProcessIds takes that resolved full path
 * and GetConnections takes its process-id set, so callers chain the three public calls in that
 * order. Signature results are cached per path in a lock-guarded dictionary shared by both
 * verification paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PritaLio.WindowsService;

/// <summary>
/// One matched TCP row: the owning process, the remote IPv4 address, the remote port already
/// converted to host order, and the native state cast to TcpState, whose numbering matches
/// MIB_TCP_STATE.
/// </summary>
internal sealed record Aion2TcpConnection(
    int ProcessId,
    IPAddress RemoteAddress,
    ushort RemotePort,
    TcpState State);

internal static class Aion2ConnectionDiscovery
{
    /// <summary>
    /// AF_INET, so only the IPv4 table is requested.
    /// </summary>
    private const int AfInet = 2;
    /// <summary>
    /// ERROR_INSUFFICIENT_BUFFER, the expected result of the sizing call and of a retry after the
    /// table grew.
    /// </summary>
    private const uint ErrorInsufficientBuffer = 122;
    private const uint NoError = 0;

    /// <summary>
    /// Mirrors MIB_TCPROW_OWNER_PID as six 32-bit fields (24 bytes per row); addresses and ports
    /// stay in network byte order, with the port in the low 16 bits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MibTcpRowOwnerPid
    {
        public uint State;
        public uint LocalAddress;
        public uint LocalPort;
        public uint RemoteAddress;
        public uint RemotePort;
        public uint OwningPid;
    }

    /// <summary>
    /// Mirrors TCP_TABLE_CLASS by position (0 to 5); only OwnerPidAll is passed, which returns
    /// listeners and connections with their owning process ids.
    /// </summary>
    private enum TcpTableClass
    {
        BasicListener,
        BasicConnections,
        BasicAll,
        OwnerPidListener,
        OwnerPidConnections,
        OwnerPidAll
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        nint table,
        ref int size,
        [MarshalAs(UnmanagedType.Bool)] bool order,
        int addressFamily,
        TcpTableClass tableClass,
        uint reserved);

    public static string ResolveTrustedExecutable() =>
        ResolveTrustedExecutable(
            EnumerateExecutableCandidates(),
            new AuthenticodeVerifier());

    /// <summary>
    /// Keeps candidates that are non-blank, expand to an existing full path and are named
    /// Aion2.exe. Distinct keeps the first occurrence, so running-process paths are tried before
    /// registry and fixed roots. ToArray runs every source, including the registry scan, before any
    /// signature check. The first path that passes the NC signature check wins. If files existed
    /// but none passed, InvalidDataException separates that case from FileNotFoundException, which
    /// means no file existed at all.
    /// </summary>
    internal static string ResolveTrustedExecutable(
        IEnumerable<string> candidates,
        IAuthenticodeVerifier authenticodeVerifier)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(authenticodeVerifier);

        var resolved = candidates
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => Path.GetFullPath(Environment.ExpandEnvironmentVariables(path)))
            .Where(File.Exists)
            .Where(path => Path.GetFileName(path)
                .Equals("Aion2.exe", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var path in resolved)
        {
            if (VerifyTrustedNcExecutable(path, authenticodeVerifier))
                return path;
        }

        if (resolved.Length > 0)
        {
            throw new InvalidDataException(
                "AION2.exe does not have a trusted NC digital signature.");
        }

        throw new FileNotFoundException(
            "AION2.exe was not found in the registered NC installation paths or running processes.");
    }

    /// <summary>
    /// Yields in priority order: paths of live processes, then layouts under registered install
    /// roots, then layouts under four fixed Program Files roots.
    /// </summary>
    private static IEnumerable<string> EnumerateExecutableCandidates()
    {
        foreach (var path in EnumerateRunningExecutablePaths())
            yield return path;

        foreach (var root in EnumerateRegisteredInstallRoots())
        {
            foreach (var candidate in ExpandInstallRoot(root))
                yield return candidate;
        }

        foreach (var root in new[]
                 {
                     Path.Combine(
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                         "NC",
                         "AION2_KR"),
                     Path.Combine(
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         "NC",
                         "AION2_KR"),
                     Path.Combine(
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                         "NCSOFT",
                         "AION2_KR"),
                     Path.Combine(
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         "NCSOFT",
                         "AION2_KR")
                 })
        {
            foreach (var candidate in ExpandInstallRoot(root))
                yield return candidate;
        }
    }

    private static IEnumerable<string> EnumerateRunningExecutablePaths()
    {
        foreach (var process in Process.GetProcessesByName("Aion2"))
        {
            using (process)
            {
                string? path = null;
                try
                {
                    // MainModule can throw when the process exits or the service lacks access;
                    // such a process is skipped rather than failing the whole search.
                    path = process.MainModule?.FileName;
                }
                catch (Exception exception)
                    when (exception is InvalidOperationException or Win32Exception)
                {
                    // Some Windows services can be restricted from reading the
                    // module path. Registry and known install roots still run.
                }

                if (!string.IsNullOrWhiteSpace(path))
                    yield return path;
            }
        }
    }

    /// <summary>
    /// Scans both hives in both registry views, which is four combinations. The list is built
    /// eagerly so every key is disposed before callers use the roots. Duplicate roots are allowed
    /// here because ResolveTrustedExecutable deduplicates the expanded full paths later.
    /// </summary>
    private static IReadOnlyList<string> EnumerateRegisteredInstallRoots()
    {
        var roots = new List<string>();
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // Operator-specific uninstall keys are not a stable global GUID,
                // so scan DisplayName values while constrained to the AION2 package.
                RegistryKey? uninstallKey = null;
                RegistryKey? key = null;
                try
                {
                    uninstallKey = RegistryKey.OpenBaseKey(hive, view);
                    key = uninstallKey.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    // The continue still runs the finally block, so the base key opened above is
                    // disposed.
                    if (key is null)
                        continue;

                    foreach (var childName in key.GetSubKeyNames())
                    {
                        using var child = key.OpenSubKey(childName);
                        var displayName = child?.GetValue("DisplayName") as string;
                        // A subkey is used only when DisplayName contains one of the two markers;
                        // a missing or non-string DisplayName gives null and is skipped.
                        if ((displayName?.Contains("AION2", StringComparison.OrdinalIgnoreCase) != true) &&
                            (displayName?.Contains("아이온2", StringComparison.OrdinalIgnoreCase) != true))
                        {
                            continue;
                        }

                        if (child?.GetValue("InstallLocation") is string installLocation &&
                            !string.IsNullOrWhiteSpace(installLocation))
                        {
                            roots.Add(installLocation);
                        }

                        // DisplayIcon points at a file, so its directory is added as another root
                        // for ExpandInstallRoot to probe.
                        var displayIcon = ExtractExecutablePath(child?.GetValue("DisplayIcon") as string);
                        if (!string.IsNullOrWhiteSpace(displayIcon))
                        {
                            roots.Add(Path.GetDirectoryName(displayIcon) ?? string.Empty);
                        }
                    }
                }
                catch (Exception exception)
                    when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
                {
                    // A protected uninstall key is skipped.
                }
                finally
                {
                    key?.Dispose();
                    uninstallKey?.Dispose();
                }
            }
        }

        return roots;
    }

    /// <summary>
    /// Strips whitespace and surrounding quotes, expands variables and yields five layouts. For
    /// example, root C:\NC\AION2_KR yields C:\NC\AION2_KR\Aion2\Binaries\Win64\Aion2.exe among the
    /// others. The Aion2 and AION2 variants collapse under the later case-insensitive Distinct.
    /// </summary>
    private static IEnumerable<string> ExpandInstallRoot(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
            yield break;

        var normalized = Environment.ExpandEnvironmentVariables(root.Trim().Trim('"'));
        var candidatePaths = new[]
        {
            Path.Combine("Aion2", "Binaries", "Win64", "Aion2.exe"),
            Path.Combine("AION2", "Binaries", "Win64", "Aion2.exe"),
            Path.Combine(
                "AION2_KR",
                "Aion2",
                "Binaries",
                "Win64",
                "Aion2.exe"),
            Path.Combine("Binaries", "Win64", "Aion2.exe"),
            "Aion2.exe"
        };

        foreach (var candidate in candidatePaths)
            yield return Path.Combine(normalized, candidate);
    }

    private static string? ExtractExecutablePath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // DisplayIcon may contain an icon suffix (e.g. C:\Game\Aion2.exe,0).
        var trimmed = Environment.ExpandEnvironmentVariables(value.Trim());
        // A quoted value returns the text between the quotes: "C:\G\Aion2.exe",0 gives
        // C:\G\Aion2.exe. A missing closing quote (end -1) or an empty pair (end 1) gives null.
        if (trimmed.StartsWith('"'))
        {
            var end = trimmed.IndexOf('"', startIndex: 1);
            return end > 1 ? trimmed[1..end] : null;
        }

        // For an unquoted value, the text after the last comma is dropped: C:\G\Aion2.exe,0 gives
        // C:\G\Aion2.exe. A comma at index 0 or no comma keeps the whole string.
        var comma = trimmed.LastIndexOf(',');
        return (comma > 0 ? trimmed[..comma] : trimmed).Trim().Trim('"');
    }

    /// <summary>
    /// Requires both a trusted chain and a subject containing one of the two corporation names; a
    /// null subject fails.
    /// </summary>
    private static bool IsTrustedNcPublisher(AuthenticodeIdentity identity) =>
        identity.IsTrusted && (identity.Subject?.Contains(
            "NC Corporation",
            StringComparison.OrdinalIgnoreCase) == true ||
            identity.Subject?.Contains("NCSOFT Corporation", StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>
    /// Snapshot of file size and last-write ticks taken when the file was verified; a change in
    /// either forces a new verification.
    /// </summary>
    private sealed record VerificationCacheEntry(
        long Length,
        long LastWriteTicks,
        bool Trusted);

    private static readonly object VerificationCacheSync = new();
    private static readonly Dictionary<string, VerificationCacheEntry> VerificationCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns false for a missing file without touching the cache. The verifier runs outside the
    /// lock, so concurrent callers can verify the same path at once; the last writer's entry stays.
    /// </summary>
    private static bool VerifyTrustedNcExecutable(
        string path,
        IAuthenticodeVerifier authenticodeVerifier)
    {
        var info = new FileInfo(path);
        info.Refresh();
        if (!info.Exists)
            return false;

        var length = info.Length;
        var ticks = info.LastWriteTimeUtc.Ticks;
        lock (VerificationCacheSync)
        {
            if (VerificationCache.TryGetValue(path, out var cached) &&
                cached.Length == length &&
                cached.LastWriteTicks == ticks)
            {
                return cached.Trusted;
            }
        }

        var trusted = IsTrustedNcPublisher(authenticodeVerifier.Verify(path));
        lock (VerificationCacheSync)
        {
            VerificationCache[path] = new VerificationCacheEntry(length, ticks, trusted);
        }

        return trusted;
    }

    /// <summary>
    /// A process counts only when its module path, made full, equals trustedExecutable
    /// case-insensitively and the file still passes the cached signature check. Processes whose
    /// module cannot be read are left out.
    /// </summary>
    public static IReadOnlyCollection<int> FindProcessIds(string trustedExecutable)
    {
        var processIds = new HashSet<int>();
        foreach (var process in Process.GetProcessesByName("Aion2"))
        {
            using (process)
            {
                try
                {
                    if (process.MainModule?.FileName is { } fileName &&
                        Path.GetFullPath(fileName).Equals(
                            trustedExecutable,
                            StringComparison.OrdinalIgnoreCase) &&
                        VerifyTrustedNcExecutable(fileName, new AuthenticodeVerifier()))
                    {
                        processIds.Add(process.Id);
                    }
                }
                catch (Exception exception)
                    when (exception is InvalidOperationException or Win32Exception)
                {
                    // The process exited or is owned by another session/protection context.
                }
            }
        }

        return processIds;
    }

    public static IReadOnlyCollection<Aion2TcpConnection> GetConnections(
        IReadOnlyCollection<int> processIds)
    {
        // An empty set returns at once, so the native table is never read.
        if (processIds.Count == 0)
            return [];

        var size = 0;
        // Sizing call: a null buffer with size 0 must report insufficient buffer and write the
        // required byte count into size.
        var status = GetExtendedTcpTable(
            nint.Zero,
            ref size,
            order: true,
            AfInet,
            TcpTableClass.OwnerPidAll,
            reserved: 0);

        if (status != ErrorInsufficientBuffer)
        {
            throw new InvalidOperationException(
                $"Windows could not size the TCP table ({status}).");
        }

        var table = Marshal.AllocHGlobal(size);
        try
        {
            // The table can grow between calls, so each insufficient-buffer result reallocates to
            // the new size and retries. The finally block frees whichever pointer is current.
            while ((status = GetExtendedTcpTable(
                table,
                ref size,
                order: true,
                AfInet,
                TcpTableClass.OwnerPidAll,
                reserved: 0)) == ErrorInsufficientBuffer)
            {
                // Connections opened since the sizing call; size holds the larger length now.
                table = Marshal.ReAllocHGlobal(table, size);
            }
            if (status != NoError)
                throw new InvalidOperationException(
                    $"Windows could not read the TCP table ({status}).");

            // The buffer holds a 32-bit row count followed by packed rows, so rows start 4 bytes
            // in.
            var rowCount = Marshal.ReadInt32(table);
            var rowSize = Marshal.SizeOf<MibTcpRowOwnerPid>();
            var rows = IntPtr.Add(table, sizeof(int));
            var matches = new List<Aion2TcpConnection>();

            for (var index = 0; index < rowCount; index++)
            {
                var row = Marshal.PtrToStructure<MibTcpRowOwnerPid>(
                    IntPtr.Add(rows, index * rowSize));
                // This is LINQ Contains, which uses HashSet lookup when the caller passes the set
                // from FindProcessIds and a linear scan otherwise.
                if (!processIds.Contains((int)row.OwningPid))
                    continue;

                var remoteAddress = new IPAddress(BitConverter.GetBytes(row.RemoteAddress));
                if (!Aion2EndpointStore.IsRoutablePublicIpv4(remoteAddress))
                    continue;

                matches.Add(new Aion2TcpConnection(
                    (int)row.OwningPid,
                    remoteAddress,
                    DecodeNetworkPort(row.RemotePort),
                    (TcpState)row.State));
            }

            return matches;
        }
        finally
        {
            Marshal.FreeHGlobal(table);
        }
    }

    /// <summary>
    /// The port sits in the low 16 bits in network order. Port 443 arrives as 0xBB01; it is cast to
    /// short and swapped on a little-endian host, giving 0x01BB, which is 443.
    /// </summary>
    internal static ushort DecodeNetworkPort(uint value) =>
        unchecked((ushort)IPAddress.NetworkToHostOrder(unchecked((short)value)));
}
