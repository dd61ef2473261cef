/*
 * Runs an update in two administrator-only passes chosen by the first argument, and both passes
 * share Verify. Stage checks the download, copies its own executable, its DLLs, the manifest and
 * the installer into a fresh staging folder, then relaunches that copy with the apply argument and
 * the same tray id. Apply repeats the checks on the staged files, waits for the tray, and runs the
 * installer under a machine-wide mutex. Malformed arguments return 2, any failure is logged and
 * shown and returns 1, and success returns 0.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using PritaLio.Tray;
using PritaLio.Updater;

namespace PritaLio.UpdateBootstrap;

/// <summary>
/// Stage (started elevated by the tray): verifies the downloaded manifest and installer, copies itself and both
/// files into a new administrator-only folder and starts that copy in Apply mode. Apply: checks the staged layout,
/// verifies again, waits for the tray to exit, runs the installer under the online-update mutex and records the
/// release sequence once the installed package is the promised version.
/// </summary>
internal static class Program
{
    private const string StageArgument = "--stage-online-update";
    private const string ApplyArgument = "--apply-online-update";
    /// <summary>
    /// The Global\ prefix makes the mutex visible across all sessions, so other processes using
    /// this name exclude each other.
    /// </summary>
    private const string OnlineUpdateMutexName = @"Global\CyneLio.OnlineUpdate.v1";
    private const string Title = "Roze VPN 업데이트";

    [STAThread]
    private static int Main(string[] args)
    {
        // The expected arguments are the mode, the manifest path, the installer path and the tray
        // process id; NumberStyles.None accepts "1234" but rejects " 1234" or "-5", and such input
        // returns 2 with no log or message box.
        if (args.Length != 4 ||
            !int.TryParse(args[3], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var trayProcessId))
            return 2;
        BootstrapMode mode;
        if (args[0] == StageArgument) mode = BootstrapMode.Stage;
        else if (args[0] == ApplyArgument) mode = BootstrapMode.Apply;
        else return 2;

        var commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // The log is created before the try block so the catch below can always write to it.
        IUpdateLog log = new FileUpdateLog(Path.Combine(commonApplicationData, "CyneLio", "Updates", "update-bootstrap.log"));
        try
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                    throw new UnauthorizedAccessException("The update bootstrap must run as an administrator.");
            }
            if (mode == BootstrapMode.Stage) Stage(args[1], args[2], trayProcessId, commonApplicationData, log);
            else Apply(args[1], args[2], trayProcessId, commonApplicationData, log);
            return 0;
        }
        catch (Exception exception)
        {
            // Any exception from the admin check, Stage or Apply ends here, so the caller sees
            // only exit code 1.
            log.Error(mode == BootstrapMode.Stage ? "bootstrap-stage" : "bootstrap-apply", exception);
            System.Windows.Forms.MessageBox.Show(
                "업데이트를 적용하지 못했습니다. 기존 버전은 그대로 유지됩니다.\n\n" + exception.Message,
                Title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void Stage(string manifestPath, string installerPath, int trayProcessId, string commonApplicationData, IUpdateLog log)
    {
        // Verification runs before any folder is created, so a bad download leaves nothing staged;
        // only the manifest is kept, for the log line.
        var (_, manifest, _) = Verify(manifestPath, installerPath);
        var root = StagedUpdatePathPolicy.GetRoot(commonApplicationData);
        // The folders are ordered from outermost to root so each parent exists before its child;
        // folders that already exist are left as they are.
        foreach (var directory in new[] { Path.GetDirectoryName(Path.GetDirectoryName(root))!, Path.GetDirectoryName(root)!, root })
        {
            if (!Directory.Exists(directory)) StagedBootstrapSecurity.CreateAdministratorOnlyDirectory(directory);
        }
        // A new GUID in "N" format gives every run its own empty folder, which CopyProtected needs
        // because it refuses to overwrite.
        var staging = Path.Combine(root, Guid.NewGuid().ToString("N"));
        StagedBootstrapSecurity.CreateAdministratorOnlyDirectory(staging);

        // The bootstrap's own folder holds its dependencies; all of them run from the protected copy.
        var self = Path.GetFullPath(Process.GetCurrentProcess().MainModule!.FileName);
        var ownDirectory = Path.GetDirectoryName(self)!;
        // Copies every DLL beside the running executable, plus its .config file when one exists,
        // so the relaunched copy loads nothing from the original folder.
        foreach (var dependency in Directory.GetFiles(ownDirectory, "*.dll").Append(self + ".config").Where(File.Exists))
            CopyProtected(dependency, Path.Combine(staging, Path.GetFileName(dependency)));
        var stagedExecutable = Path.Combine(staging, StagedBootstrapSecurity.BootstrapFileName);
        var stagedManifest = Path.Combine(staging, "update.jws");
        var stagedInstaller = Path.Combine(staging, "CyneLio-Setup.exe");
        CopyProtected(self, stagedExecutable);
        CopyProtected(manifestPath, stagedManifest);
        CopyProtected(installerPath, stagedInstaller);
        log.Information("bootstrap-stage", $"version {manifest.Version} staged in {staging}");

        var startInfo = new ProcessStartInfo(stagedExecutable) { UseShellExecute = false, WorkingDirectory = staging };
        foreach (var argument in new[] { ApplyArgument, stagedManifest, stagedInstaller, trayProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) })
            startInfo.ArgumentList.Add(argument);
        // The started process is disposed at once and not awaited, so Stage returns 0 while the
        // staged copy carries on alone.
        using var _ = Process.Start(startInfo) ?? throw new InvalidOperationException("The staged update bootstrap did not start.");
    }

    private static void Apply(string manifestPath, string installerPath, int trayProcessId, string commonApplicationData, IUpdateLog log)
    {
        var self = Path.GetFullPath(Process.GetCurrentProcess().MainModule!.FileName);
        // From here on only the paths in the returned layout are used, not the raw arguments.
        var layout = StagedBootstrapSecurity.ValidateApplyEnvironment(self, manifestPath, installerPath, commonApplicationData);
        // The hashes are checked again on the staged files, which are the ones actually run, and
        // the sequence store is kept for the final commit.
        var (product, manifest, sequenceStore) = Verify(layout.ManifestPath, layout.InstallerPath);
        WaitForTrayExit(trayProcessId);

        using var mutex = new Mutex(false, OnlineUpdateMutexName);
        bool held;
        try
        {
            // An AbandonedMutexException means the previous owner exited without releasing; the
            // wait still grants ownership, so held is set to true.
            held = mutex.WaitOne(TimeSpan.FromMinutes(2));
        }
        catch (AbandonedMutexException)
        {
            held = true;
        }
        if (!held) throw new InvalidOperationException("Another CyneLio update, installation or VPN change is still running.");
        try
        {
            log.Information("bootstrap-apply", $"running the installer for version {manifest.Version}");
            var startInfo = new ProcessStartInfo(layout.InstallerPath) { UseShellExecute = false, WorkingDirectory = layout.StagingDirectory };
            foreach (var argument in new[] { "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/SP-" })
                startInfo.ArgumentList.Add(argument);
            using (var installer = Process.Start(startInfo) ?? throw new InvalidOperationException("The installer did not start."))
            {
                installer.WaitForExit();
                // A nonzero exit code throws before Commit, so no release sequence is recorded for
                // a failed install.
                if (installer.ExitCode != 0)
                    throw new InvalidOperationException($"The installer ended with exit code {installer.ExitCode}.");
            }
            if (!CompletedInstalledUpdateProduct.TryLoad(out var package, out var reason) || package is null)
                throw new UpdateValidationException(reason);
            using (package)
            {
                // Commit receives the promised manifest version and release sequence together with
                // the snapshot of the package that was actually installed.
                CompletedInstalledUpdateProduct.Commit(product, manifest.Version, package.Snapshot, sequenceStore, manifest.ReleaseSequence);
            }
            log.Information("bootstrap-apply", $"version {manifest.Version} installed; release sequence {manifest.ReleaseSequence} recorded");
        }
        finally
        {
            // Runs only once the mutex is held; the staged installer is deleted whether or not the
            // install succeeded.
            mutex.ReleaseMutex();
            File.Delete(layout.InstallerPath);
        }
    }

    /// <summary>The signed manifest for this installed product and an installer of exactly its length and SHA-256.</summary>
    private static (UpdateProductIdentity Product, VerifiedUpdateManifest Manifest, IUpdateSequenceStore SequenceStore) Verify(
        string manifestPath, string installerPath)
    {
        // The checks run in order: installed product, build configuration, a size limit applied
        // before the manifest is read, signature verification, then the version, length and hash.
        if (!InstalledUpdateProduct.TryLoad(out var product, out var reason) || product is null)
            throw new UpdateValidationException(reason);
        if (!UpdateBuildConfiguration.TryLoad(product, out var configuration, out reason) || configuration is null)
            throw new UpdateValidationException(reason);
        if (new FileInfo(manifestPath).Length > SignedUpdateManifestVerifier.MaximumCompactJwsBytes)
            throw new UpdateValidationException("The update manifest is too large.");
        var sequenceStore = new RegistryUpdateSequenceStore(product.Edition);
        var manifest = new SignedUpdateManifestVerifier().Verify(
            File.ReadAllText(manifestPath, Encoding.ASCII).Trim(), configuration, product, DateTimeOffset.UtcNow, sequenceStore.Read());
        // The version must be strictly newer, so a manifest for the installed version is rejected.
        if (manifest.Version <= product.InstalledVersion)
            throw new UpdateValidationException("The update is not newer than the installed version.");
        // FileShare.Read blocks writers while the hash is computed, and the length check
        // short-circuits before any hashing.
        using var installer = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha = SHA256.Create();
        if (installer.Length != manifest.Artifact.Length ||
            !Convert.ToHexString(sha.ComputeHash(installer)).Equals(manifest.Artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new UpdateValidationException("The installer does not match the signed update manifest.");
        return (product, manifest, sequenceStore);
    }

    private static void CopyProtected(string source, string destination)
    {
        // An existing destination makes the copy throw instead of replacing the file.
        File.Copy(source, destination, overwrite: false);
        StagedBootstrapSecurity.ProtectFile(destination);
    }

    private static void WaitForTrayExit(int trayProcessId)
    {
        Process tray;
        try
        {
            // GetProcessById throws ArgumentException when no process has this id, which means the
            // tray has already exited.
            tray = Process.GetProcessById(trayProcessId);
        }
        catch (ArgumentException)
        {
            return; // Already gone.
        }
        using (tray)
        {
            // Waits at most 120000 ms; a tray that is still running aborts the update before the
            // mutex is taken.
            if (!tray.WaitForExit((int)TimeSpan.FromMinutes(2).TotalMilliseconds))
                throw new InvalidOperationException("The Roze VPN window did not close, so the update was not installed.");
        }
    }
}
