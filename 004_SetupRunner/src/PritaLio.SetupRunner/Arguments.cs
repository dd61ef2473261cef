/*
 * Parses the runner's command line into an immutable record, splitting at the first "--" so that
 * everything after it passes untouched to the child process. A loop reads runner options, checking
 * that each has enough values and rejecting repeats of most of them. Cross-option rules then
 * settle the mode: a standalone run needs a canonical absolute path and an expected SHA-256, a
 * secure stage needs a manifest digest and allows only a bare file name for --run, and stage-only
 * mode refuses run and mutex options. Static helpers validate leaf names, hex digests, paths and
 * second counts.
 */
using System.Globalization;
using System.IO;

namespace PritaLio.SetupRunner;

internal sealed record RunnerArguments(
    SecureStageArguments? SecureStage,
    string? Executable,
    string? ExpectedSha256,
    TimeSpan Timeout,
    string? MutexName,
    TimeSpan MutexWait,
    string? WorkingDirectory,
    IReadOnlyList<string> ChildArguments)
{
    private const int DefaultTimeoutSeconds = 900;
    private const int MaximumTimeoutSeconds = 3600;
    private const int MaximumMutexWaitSeconds = 300;

    /// <summary>
    /// True when files are only staged and nothing is launched afterwards.
    /// </summary>
    internal bool IsStageOnly => SecureStage is not null && Executable is null;

    internal static bool TryParse(string[] args, out RunnerArguments? invocation, out string error)
    {
        ArgumentNullException.ThrowIfNull(args);
        invocation = null;
        error = string.Empty;
        // Only the first "--" splits the input, so any later "--" is handed to the child as an
        // ordinary argument.
        var separator = Array.IndexOf(args, "--");
        var runnerEnd = separator >= 0 ? separator : args.Length;
        var child = separator >= 0 ? args[(separator + 1)..] : [];
        SecureStageArguments? stage = null;
        string? executable = null, hash = null, manifestHash = null, mutex = null, directory = null;
        var timeout = TimeSpan.FromSeconds(DefaultTimeoutSeconds);
        // Zero doubles as "not given": the checks below cannot tell an explicit 0 from an absent
        // option.
        var wait = TimeSpan.Zero;
        for (var index = 0; index < runnerEnd; index++)
        {
            switch (args[index])
            {
                case "--secure-stage":
                    // Needs three values before runnerEnd: at index 0 with runnerEnd 4, 3 >= 4 is
                    // false, so it passes. The manifest digest is left empty here and filled in
                    // after validation.
                    if (stage is not null || index + 3 >= runnerEnd) { error = "--secure-stage requires source, destination root, and manifest paths exactly once."; return false; }
                    stage = new SecureStageArguments(args[++index], args[++index], args[++index], string.Empty); break;
                case "--run":
                    if (executable is not null || index + 1 >= runnerEnd) { error = "--run requires one executable path exactly once."; return false; }
                    executable = args[++index]; break;
                case "--expected-sha256":
                    if (hash is not null || index + 1 >= runnerEnd) { error = "--expected-sha256 requires one digest exactly once."; return false; }
                    hash = args[++index]; break;
                case "--expected-manifest-sha256":
                    if (manifestHash is not null || index + 1 >= runnerEnd) { error = "--expected-manifest-sha256 requires one digest exactly once."; return false; }
                    manifestHash = args[++index]; break;
                case "--timeout-seconds":
                    // Unlike the other options, the timeout may be repeated, and the last valid
                    // value wins.
                    if (index + 1 >= runnerEnd || !TrySeconds(args[++index], 1, MaximumTimeoutSeconds, out timeout)) { error = $"--timeout-seconds must be between 1 and {MaximumTimeoutSeconds}."; return false; }
                    break;
                case "--mutex-name":
                    // The value is assigned inside the condition, so the emptiness and NUL checks
                    // test the argument just consumed.
                    if (mutex is not null || index + 1 >= runnerEnd || string.IsNullOrWhiteSpace(mutex = args[++index]) || mutex.IndexOf('\0') >= 0) { error = "--mutex-name requires one non-empty Windows mutex name."; return false; }
                    break;
                case "--mutex-wait-seconds":
                    if (index + 1 >= runnerEnd || !TrySeconds(args[++index], 0, MaximumMutexWaitSeconds, out wait)) { error = $"--mutex-wait-seconds must be between 0 and {MaximumMutexWaitSeconds}."; return false; }
                    break;
                case "--working-directory":
                    if (directory is not null || index + 1 >= runnerEnd || string.IsNullOrWhiteSpace(directory = args[++index])) { error = "--working-directory requires one non-empty path."; return false; }
                    break;
                default: error = "Unknown SetupRunner option: " + args[index]; return false;
            }
        }
        if (separator < 0 && child.Length > 0) { error = "Child arguments must follow --."; return false; }
        if (stage is null && executable is null) { error = "Specify --run, or --secure-stage for a stage-only operation."; return false; }
        // A run without staging has no manifest to authenticate the file, so the caller's digest
        // is mandatory.
        if (stage is null && executable is not null && !IsSha256(hash)) { error = "A standalone --run requires --expected-sha256."; return false; }
        if (stage is null && manifestHash is not null) { error = "--expected-manifest-sha256 requires --secure-stage."; return false; }
        if (stage is not null && !IsSha256(manifestHash)) { error = "A secure stage requires --expected-manifest-sha256."; return false; }
        if (stage is null && executable is not null && !IsCanonicalAbsolutePath(executable)) { error = "A standalone --run executable must use a canonical absolute path."; return false; }
        // In staged mode the manifest covers the executable, so a separate digest is refused.
        if (stage is not null && hash is not null) { error = "A secure staged executable is authenticated by SHA256SUMS; do not also pass --expected-sha256."; return false; }
        if (stage is not null && executable is not null && !IsSafeLeafName(executable)) { error = "A secure staged --run value must be one manifest-listed file name."; return false; }
        if (stage is not null && directory is not null) { error = "A secure staged command always runs from its protected staging directory."; return false; }
        // Stage-only means executable is null, and then any separator, mutex, wait or directory
        // option is an error.
        if (executable is null && (separator >= 0 || mutex is not null || wait != TimeSpan.Zero || directory is not null)) { error = "Stage-only mode does not accept run or mutex options."; return false; }
        if (mutex is null && wait != TimeSpan.Zero) { error = "--mutex-wait-seconds requires --mutex-name."; return false; }
        // The null-forgiving operator relies on the check above, which already guaranteed a valid
        // manifest digest in staged mode.
        if (stage is not null) stage = stage with { ExpectedManifestSha256 = manifestHash! };
        invocation = new RunnerArguments(stage, executable, hash, timeout, mutex, wait, directory, child);
        return true;
    }

    /// <summary>
    /// Accepts only a single file name with no directory part, no trailing space or dot, no invalid
    /// or control characters and at most 240 characters. Reserved device names are rejected by the
    /// part before the first dot: "con.txt" and "COM1.exe" fail, but "COM0" and "COM10" pass.
    /// </summary>
    internal static bool IsSafeLeafName(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 240 || !value.Equals(Path.GetFileName(value), StringComparison.Ordinal) || value is "." or ".." || value.EndsWith(' ') || value.EndsWith('.') || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || value.Any(char.IsControl))
            return false;
        var basicName = value.Split('.', 2)[0];
        return !(basicName.Equals("CON", StringComparison.OrdinalIgnoreCase) || basicName.Equals("PRN", StringComparison.OrdinalIgnoreCase) || basicName.Equals("AUX", StringComparison.OrdinalIgnoreCase) || basicName.Equals("NUL", StringComparison.OrdinalIgnoreCase) || basicName.Length == 4 && (basicName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || basicName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && basicName[3] is >= '1' and <= '9');
    }

    /// <summary>
    /// Exactly 64 hexadecimal characters in either case, with no prefix or separators.
    /// </summary>
    internal static bool IsSha256(string? value) => value is { Length: 64 } && value.All(static character => character is (>= '0' and <= '9') or (>= 'A' and <= 'F') or (>= 'a' and <= 'f'));
    /// <summary>
    /// The path must already be in normalised form, with case ignored: "C:\a\..\b.exe" fails
    /// because GetFullPath returns "C:\b.exe". Path errors count as not canonical.
    /// </summary>
    private static bool IsCanonicalAbsolutePath(string value) { try { return Path.IsPathFullyQualified(value) && Path.GetFullPath(value).Equals(value, StringComparison.OrdinalIgnoreCase); } catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException) { return false; } }
    /// <summary>
    /// NumberStyles.None rejects signs, spaces and thousands separators, so "+5" and " 5" fail.
    /// </summary>
    private static bool TrySeconds(string value, int minimum, int maximum, out TimeSpan result) { result = default; if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) || seconds < minimum || seconds > maximum) return false; result = TimeSpan.FromSeconds(seconds); return true; }
}
