using PritaLio.SetupRunner;

namespace CyneLio.Tests;

public class SetupRunnerTests
{
    /// <summary>
    /// Run mode needs an absolute executable path and a 64-character hex hash.
    /// </summary>
    private static readonly string Hash = new('a', 64);
    private static readonly string Exe = Path.Combine(Path.GetTempPath(), "setup.exe");

    [Fact]
    public void ArgumentsAcceptBothFormsAndRefuseMixtures()
    {
        // Everything after "--" goes to the child verbatim, including arguments that look like
        // runner options.
        Assert.True(RunnerArguments.TryParse(["--run", Exe, "--expected-sha256", Hash, "--timeout-seconds", "30", "--mutex-name", "m", "--mutex-wait-seconds", "5", "--", "/S", "--x"], out var run, out _));
        Assert.Equal((Exe, TimeSpan.FromSeconds(30), "m", TimeSpan.FromSeconds(5)), (run!.Executable, run.Timeout, run.MutexName, run.MutexWait));
        Assert.Equal(["/S", "--x"], run.ChildArguments);
        Assert.True(RunnerArguments.TryParse(["--secure-stage", "/src", "/dst", "/src/SHA256SUMS.txt", "--expected-manifest-sha256", Hash], out var stage, out _));
        Assert.True(stage!.IsStageOnly);
        // In staged mode --run takes a bare file name inside the stage and no per-file hash of its
        // own.
        Assert.True(RunnerArguments.TryParse(["--secure-stage", "/src", "/dst", "/src/SHA256SUMS.txt", "--expected-manifest-sha256", Hash, "--run", "setup.exe", "--", "/quiet"], out var staged, out _));
        Assert.Equal("setup.exe", staged!.Executable);

        // These are refused, in order: no arguments; missing hash; relative path; non-hex hash;
        // stray argument; timeout outside 1..3600; mutex wait without a mutex name; manifest hash
        // in run mode; stage without manifest hash; subpath, per-file hash or mutex in stage mode;
        // reserved device name; unknown option.
        string[][] refused =
        [
            [],
            ["--run", Exe],
            ["--run", "relative.exe", "--expected-sha256", Hash],
            ["--run", Exe, "--expected-sha256", "xyz"],
            ["--run", Exe, "--expected-sha256", Hash, "extra"],
            ["--run", Exe, "--expected-sha256", Hash, "--timeout-seconds", "0"],
            ["--run", Exe, "--expected-sha256", Hash, "--timeout-seconds", "3601"],
            ["--run", Exe, "--expected-sha256", Hash, "--mutex-wait-seconds", "5"],
            ["--run", Exe, "--expected-sha256", Hash, "--expected-manifest-sha256", Hash],
            ["--secure-stage", "/src", "/dst", "/src/SHA256SUMS.txt"],
            ["--secure-stage", "/src", "/dst", "/src/SHA256SUMS.txt", "--expected-manifest-sha256", Hash, "--run", "sub/setup.exe"],
            ["--secure-stage", "/src", "/dst", "/src/SHA256SUMS.txt", "--expected-manifest-sha256", Hash, "--run", "setup.exe", "--expected-sha256", Hash],
            ["--secure-stage", "/src", "/dst", "/src/SHA256SUMS.txt", "--expected-manifest-sha256", Hash, "--mutex-name", "m"],
            ["--secure-stage", "/src", "/dst", "/src/SHA256SUMS.txt", "--expected-manifest-sha256", Hash, "--run", "CON.exe"],
            ["--bogus"],
        ];
        foreach (var args in refused)
            Assert.False(RunnerArguments.TryParse(args, out _, out var error), string.Join(' ', args) + " -> " + error);
    }

    [Fact]
    public void ABusyMutexEndsWithExitCode75()
    {
        var name = "CyneLio.Test." + Guid.NewGuid().ToString("N");
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The mutex is held on another thread because a named Mutex is reentrant for its owning
        // thread, so the runner would acquire it on this thread. ReleaseMutex must also run on the
        // owning thread.
        var owner = new Thread(() =>
        {
            using var mutex = new Mutex(true, name);
            held.Set();
            release.Wait();
            mutex.ReleaseMutex();
        });
        owner.Start();
        held.Wait();
        try
        {
            Assert.True(RunnerArguments.TryParse(["--run", Exe, "--expected-sha256", Hash, "--mutex-name", name], out var invocation, out _));
            // The runner returns 75 when the mutex is held by someone else.
            Assert.Equal(75, PritaLio.SetupRunner.Program.Execute(invocation!));
        }
        finally
        {
            // This runs in finally so the owner thread always exits and Join cannot hang, even
            // when an assertion fails.
            release.Set();
            owner.Join();
        }
    }

    [Fact]
    public void OnlyAFlatNonceDirectoryDirectlyUnderTheRootIsDeleted()
    {
        // Only a directory whose name is a lowercase 32-hex nonce, that sits directly under root
        // and has no subdirectory, is deleted. Each refused case breaks exactly one of these
        // rules.
        var root = Directory.CreateTempSubdirectory().FullName;
        string Make(string relative, bool withSubdirectory = false)
        {
            var path = Path.Combine(root, relative);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "file.txt"), "x");
            if (withSubdirectory) Directory.CreateDirectory(Path.Combine(path, "sub"));
            return path;
        }
        var nonce = Guid.NewGuid().ToString("N");
        var upper = Make(Guid.NewGuid().ToString("N").ToUpperInvariant());
        var named = Make("not-a-nonce");
        var nested = Make(Path.Combine(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N")));
        var withSubdirectory = Make(Guid.NewGuid().ToString("N"), withSubdirectory: true);
        var outside = Directory.CreateTempSubdirectory().FullName;
        foreach (var refused in new[] { upper, named, nested, withSubdirectory, Path.Combine(outside, nonce) })
        {
            // The case outside the root is not made by Make, so it is created here.
            Directory.CreateDirectory(refused);
            SecureStager.TryDeleteValidatedNonceDirectory(refused, root);
            Assert.True(Directory.Exists(refused), refused);
        }
        var valid = Make(nonce);
        SecureStager.TryDeleteValidatedNonceDirectory(valid, root);
        Assert.False(Directory.Exists(valid));
    }

    [Fact]
    public void StagedCommandMustBeAListedExecutable()
    {
        var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["setup.exe"] = Hash, ["data.bin"] = Hash };
        // ownsHandle is false, so disposing the lease does not close the handle.
        using var lease = new SecureStagingLease("/stage", entries, [], new Microsoft.Win32.SafeHandles.SafeFileHandle(IntPtr.Zero, false));
        Assert.Equal(Path.Combine("/stage", "setup.exe"), lease.GetExecutablePath("setup.exe"));
        // A listed file that is not an .exe is refused, and so is an unlisted .exe.
        Assert.Throws<SetupSecurityException>(() => lease.GetExecutablePath("data.bin"));
        Assert.Throws<SetupSecurityException>(() => lease.GetExecutablePath("other.exe"));
    }
}
