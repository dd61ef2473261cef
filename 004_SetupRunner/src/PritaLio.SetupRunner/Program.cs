/*
 * Parses the command line, requires administrator membership, then runs a setup executable inside
 * a job with a timeout, either from a staged copy built by SecureStager or from a hash-verified
 * standalone path. An optional named mutex serializes invocations and is held for the whole
 * Execute call. Exit codes are 64 for bad arguments, 65 for security or access failures, 70 for
 * timeouts and other failures, 75 when the mutex is busy, and otherwise the child's own exit code.
 * The finally block closes the verified executable handle and, outside stage-only mode, tries to
 * remove the staging directory.
 */
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PritaLio.SetupRunner;

internal static class Program
{
    private static int Main(string[] args)
    {
        try
        {
            // A successful parse that still yields a null invocation is treated as a parse
            // failure, so the code below can dereference the invocation without further checks.
            if (!RunnerArguments.TryParse(args, out var invocation, out var parseError)
                || invocation is null)
            {
                Console.Error.WriteLine(parseError);
                WriteUsage();
                return 64;
            }

            // The privilege check runs after parsing, so usage errors are reported even from a
            // non-elevated shell.
            EnsureAdministrator();
            return Execute(invocation);
        }
        catch (SetupSecurityException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 65;
        }
        catch (UnauthorizedAccessException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 65;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("SetupRunner failed: " + ex.Message);
            return 70;
        }
    }

    /// <summary>
    /// The optional commonApplicationData lets a caller choose the root that the staging location
    /// is derived from; when null, the machine's CommonApplicationData folder is used.
    /// </summary>
    internal static int Execute(
        RunnerArguments invocation,
        string? commonApplicationData = null)
    {
        ArgumentNullException.ThrowIfNull(invocation);

        // The lease is null when no mutex name was given, and the using declaration releases an
        // owned mutex only when Execute returns.
        using var mutex = AcquireMutex(invocation.MutexName, invocation.MutexWait);
        if (mutex is not null && !mutex.IsAcquired)
        {
            Console.Error.WriteLine("Another setup operation owns the requested mutex.");
            return 75;
        }

        SecureStagingLease? stage = null;
        // The standalone executable's verified stream stays open until the child process has
        // finished and is disposed in the finally block.
        FileStream? standaloneExecutable = null;
        string? requiredStagingRoot = null;
        try
        {
            string executablePath;
            string workingDirectory;
            if (invocation.SecureStage is not null)
            {
                var effectiveCommonApplicationData = commonApplicationData
                    ?? Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData);
                // The required root is computed before staging so that cleanup can validate the
                // directory against it, even if staging throws later.
                requiredStagingRoot = SecureStager.GetRequiredStagingRoot(
                    effectiveCommonApplicationData);
                stage = SecureStager.Stage(
                    invocation.SecureStage,
                    effectiveCommonApplicationData);
                // Stage-only mode prints the staged directory and returns 0; the finally block
                // then skips deletion, so the directory survives for a later run.
                if (invocation.IsStageOnly)
                {
                    Console.Out.WriteLine(stage.DirectoryPath);
                    return 0;
                }
            }

            if (stage is not null)
            {
                executablePath = stage.GetExecutablePath(invocation.Executable);
                workingDirectory = stage.DirectoryPath;
            }
            else
            {
                executablePath = RequireCanonicalExecutablePath(
                    invocation.Executable);
                standaloneExecutable = SecureStager.OpenAndVerifyStandaloneExecutable(
                    executablePath,
                    invocation.ExpectedSha256!);
                // Without an explicit working directory, the executable's own folder is used, e.g.
                // C:\Tools\setup.exe runs in C:\Tools.
                workingDirectory = invocation.WorkingDirectory is null
                    ? Path.GetDirectoryName(executablePath)!
                    : RequireExistingCanonicalDirectory(invocation.WorkingDirectory);
            }

            var result = WindowsJobRunner.Run(
                executablePath,
                invocation.ChildArguments,
                workingDirectory,
                invocation.Timeout);
            // A timeout maps to 70, the same code as an unexpected failure, but it gets its own
            // message.
            if (result.TimedOut)
            {
                Console.Error.WriteLine("SetupRunner failed: the command timed out and its process tree was ended.");
                return 70;
            }
            return result.ExitCode;
        }
        finally
        {
            standaloneExecutable?.Dispose();
            // The path is captured before the lease is disposed, because deletion happens after
            // disposal.
            var toDelete = stage?.DirectoryPath;
            stage?.Dispose();
            if (!invocation.IsStageOnly)
            {
                if (toDelete is not null && requiredStagingRoot is not null)
                {
                    SecureStager.TryDeleteValidatedNonceDirectory(
                        toDelete,
                        requiredStagingRoot);
                }
            }
        }
    }

    private static MutexLease? AcquireMutex(string? name, TimeSpan wait)
    {
        if (name is null)
        {
            return null;
        }
        // Names longer than 260 characters are rejected before any kernel object is created.
        if (name.Length > 260)
        {
            throw new SetupSecurityException("The setup mutex name is too long.");
        }
        Mutex mutex;
        try
        {
            mutex = new Mutex(initiallyOwned: false, name);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException
            or WaitHandleCannotBeOpenedException)
        {
            throw new SetupSecurityException(
                "The requested setup mutex could not be opened securely.", ex);
        }

        bool acquired = false;
        try
        {
            try
            {
                // If the wait elapses without ownership, the lease is still returned with
                // IsAcquired false, and Execute turns that into exit code 75.
                acquired = mutex.WaitOne(wait);
            }
            catch (AbandonedMutexException)
            {
                // The previous owner exited without releasing; ownership passes to this invocation.
                acquired = true;
            }
            return new MutexLease(mutex, acquired);
        }
        catch
        {
            // Any other failure while waiting disposes the handle here, because no lease exists
            // yet to own it.
            mutex.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The path must already equal its fully resolved form, ignoring case and trailing separators;
    /// C:\Setup\ passes as C:\Setup, while C:\Setup\..\Setup resolves to C:\Setup and is rejected.
    /// </summary>
    private static string RequireExistingCanonicalDirectory(string path)
    {
        if (!Path.IsPathFullyQualified(path))
        {
            throw new SetupSecurityException(
                "The working directory must be canonical and absolute.");
        }
        var fullPath = Path.GetFullPath(path);
        var normalized = fullPath.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        if (!path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Equals(normalized, StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(normalized)
            || (File.GetAttributes(normalized) & FileAttributes.ReparsePoint) != 0)
        {
            throw new SetupSecurityException(
                "The working directory is missing, non-canonical, or a reparse point.");
        }
        EnsureDirectoryAncestorsAreNotReparsePoints(normalized);
        return normalized;
    }

    /// <summary>
    /// Unlike the working-directory check, no trailing separators are trimmed here, so the path
    /// must match GetFullPath exactly, ignoring case.
    /// </summary>
    private static string RequireCanonicalExecutablePath(string path)
    {
        if (!Path.IsPathFullyQualified(path))
        {
            throw new SetupSecurityException(
                "The standalone executable path must be canonical and absolute.");
        }
        var fullPath = Path.GetFullPath(path);
        if (!path.Equals(fullPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new SetupSecurityException(
                "The standalone executable path must be canonical and absolute.");
        }
        return fullPath;
    }

    /// <summary>
    /// Walks from the directory up through each parent to the root, checking every level's
    /// attributes for a reparse point; it stops when the parent is empty or equal to the current
    /// path, as at a drive root.
    /// </summary>
    private static void EnsureDirectoryAncestorsAreNotReparsePoints(string directory)
    {
        for (var current = directory;
            !string.IsNullOrEmpty(current);
            current = Path.GetDirectoryName(current))
        {
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new SetupSecurityException(
                    "The working directory path contains a reparse point.");
            }
            var parent = Path.GetDirectoryName(current);
            if (string.IsNullOrEmpty(parent) ||
                parent.Equals(current, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Membership is tested against the built-in Administrators role of the current process token.
    /// </summary>
    private static void EnsureAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
        {
            throw new UnauthorizedAccessException(
                "CyneLio SetupRunner must run with administrator privileges.");
        }
    }

    private static void WriteUsage()
    {
        Console.Error.WriteLine(
            "Usage:\n" +
            "  CyneLio.SetupRunner.exe --run <absolute-exe> --expected-sha256 <hex> " +
            "[--timeout-seconds N] [--mutex-name name] [--mutex-wait-seconds N] " +
            "[--working-directory dir] -- [arguments...]\n" +
            "  CyneLio.SetupRunner.exe --secure-stage <source-dir> " +
            "<ProgramData\\CyneLio\\SetupStaging> " +
            "<source-dir\\SHA256SUMS.txt> --expected-manifest-sha256 <hex> " +
            "[--run <manifest-listed-exe>] [--timeout-seconds N] " +
            "[--mutex-name name] [--mutex-wait-seconds N] -- [arguments...]");
    }
}

/// <summary>
/// Holds a mutex and whether this invocation owns it; ReleaseMutex is called only when owned,
/// because releasing a mutex the thread does not own throws.
/// </summary>
internal sealed class MutexLease(Mutex mutex, bool isAcquired) : IDisposable
{
    internal bool IsAcquired { get; } = isAcquired;

    public void Dispose()
    {
        if (IsAcquired)
        {
            mutex.ReleaseMutex();
        }
        mutex.Dispose();
    }
}

/// <summary>
/// Carries the secure-stage inputs to SecureStager.Stage: the source directory, the destination
/// root, the checksum manifest path and the expected SHA-256 of that manifest.
/// </summary>
internal sealed record SecureStageArguments(
    string SourceDirectory,
    string DestinationRoot,
    string ManifestPath,
    string ExpectedManifestSha256);
