/*
 * Command-line entry point that picks a subcommand by its first argument and its exact argument
 * count, and turns each outcome into a process exit code. The subcommands cover encrypting and
 * editing agent configuration, enrolling with an installation code, creating, reissuing or
 * revoking customer pairs through a controller, saving runtime modes, preparing a client adapter,
 * probing the relay, and running the agent in a console or as a Windows service.
 * ProtectedAgentConfig stores agent options encrypted with machine-scope DPAPI behind a 9-byte
 * header, and Program both reads and writes it. Codes, tokens, keys and serialized secrets are
 * held in byte arrays that are zeroed in finally blocks. Output files are replaced through a
 * temporary file and a rename.
 */
using System.Text;
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Net.Sockets;
using System.Text.Json;
using PritaLio.Agent;

namespace PritaLio.WindowsService;

/// <summary>
/// Holds no state of its own; each method works only from its arguments and the files they name.
/// </summary>
internal static class Program {
    /// <summary>
    /// A known verb with the wrong argument count matches no branch and falls through to the usage
    /// text with exit code 2. Exit codes: 0 for success, 1 for a non-Windows host or any other
    /// exception, 2 for usage, and 42 for HostUpdateRequiredException. The specific catch sits
    /// before the general one so that case keeps its own code.
    /// </summary>
    public static async Task<int> Main(string[] args) {
        // Checked before any argument is looked at, because DPAPI and service hosting are Windows
        // APIs.
        if (!OperatingSystem.IsWindows()) {
            Console.Error.WriteLine("CyneLio.Service is supported only on Windows.");
            return 1;
        }

        try {
            if (args.Length == 3 && args[0].Equals("protect-config", StringComparison.OrdinalIgnoreCase)) {
                ProtectedAgentConfig.ProtectFile(args[1], args[2]);
                Console.WriteLine("Protected configuration created for this Windows machine.");
                return 0;
            }
            if (args.Length == 3 && args[0].Equals("migrate-relay-host", StringComparison.OrdinalIgnoreCase)) {
                ProtectedAgentConfig.UpdateRelayHost(args[1], args[2]);
                Console.WriteLine("Protected configuration relay host migrated.");
                return 0;
            }
            if (args.Length == 3 && args[0].Equals("migrate-controller-host", StringComparison.OrdinalIgnoreCase)) {
                ProtectedControllerConfig.UpdateRelayHost(args[1], args[2]);
                Console.WriteLine("Protected controller endpoint migrated.");
                return 0;
            }
            if (args.Length == 2 && args[0].Equals("configuration-role", StringComparison.OrdinalIgnoreCase)) {
                return WriteConfigurationRole(args[1], Console.Out);
            }
            if (args.Length == 2 && args[0].Equals("configuration-summary", StringComparison.OrdinalIgnoreCase)) {
                return WriteConfigurationSummary(args[1], Console.Out);
            }
            if (args.Length == 3 && args[0].Equals("enroll", StringComparison.OrdinalIgnoreCase)) {
                var bootstrap = EnrollmentBootstrapOptions.Load(args[1]);
                // The code is typed without echo. With redirected input it is read as one line
                // instead (see ReadSecret).
                var code = ReadSecret("CyneLio installation code: ");
                // Each network call gets its own 30-second budget. Any exception it raises,
                // including one caused by cancellation, reaches the general catch and gives exit
                // code 1.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await EnrollmentClient.EnrollAsync(bootstrap, code, args[2], timeout.Token).ConfigureAwait(false);
                Console.WriteLine("One-time installation code accepted.");
                return 0;
            }
            if (args.Length == 4 && args[0].Equals("enroll-code-file", StringComparison.OrdinalIgnoreCase)) {
                var bootstrap = EnrollmentBootstrapOptions.Load(args[1]);
                // This variant reads the whole file and only trims it. The host-code variant below
                // limits the size and checks the encoding and characters first.
                var codeBytes = File.ReadAllBytes(args[2]);
                try {
                    var code = Encoding.UTF8.GetString(codeBytes).Trim();
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    await EnrollmentClient.EnrollAsync(bootstrap, code, args[3], timeout.Token).ConfigureAwait(false);
                    Console.WriteLine("One-time installation code accepted.");
                    return 0;
                } finally {
                    CryptographicOperations.ZeroMemory(codeBytes);
                }
            }
            if (args.Length == 4 && args[0].Equals("enroll-and-protect-host-code-file", StringComparison.OrdinalIgnoreCase)) {
                var bootstrap = EnrollmentBootstrapOptions.Load(args[1]);
                // The file is limited to 1–512 bytes and must be strict UTF-8 without control
                // characters before any network call is made.
                var codeBytes = ReadEnrollmentCodeFile(args[2]);
                try {
                    var code = DecodeEnrollmentCode(codeBytes);
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    await EnrollmentClient.EnrollAndProtectHostAsync(bootstrap, code, args[3], timeout.Token).ConfigureAwait(false);
                    Console.WriteLine("Host connection code accepted and configuration protected.");
                    return 0;
                } finally {
                    CryptographicOperations.ZeroMemory(codeBytes);
                }
            }
            if (args.Length == 3 && args[0].Equals("protect-controller", StringComparison.OrdinalIgnoreCase)) {
                ProtectedControllerConfig.ProtectFile(args[1], args[2]);
                Console.WriteLine("Game controller credential protected for this Windows machine.");
                return 0;
            }
            if (args.Length == 5 && args[0].Equals("create-customer-code", StringComparison.OrdinalIgnoreCase)) {
                return await CreateCustomerCodeAsync(args[1], args[2], args[3], args[4]).ConfigureAwait(false);
            }
            if (args.Length == 5 && args[0].Equals("reissue-customer-code", StringComparison.OrdinalIgnoreCase)) {
                return await ReissueCustomerCodeAsync(args[1], args[2], args[3], args[4]).ConfigureAwait(false);
            }
            if (args.Length == 4 && args[0].Equals("revoke-customer-pair", StringComparison.OrdinalIgnoreCase)) {
                // A malformed pair id makes Guid.Parse throw inside the try, so the general catch
                // reports it with exit code 1.
                var controller = ProtectedControllerConfig.Load(args[1]);
                var accessToken = ReadAccessTokenFile(args[3]);
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                try {
                    await ControllerEnrollmentClient.RevokePairAsync(controller, Guid.Parse(args[2]), accessToken, timeout.Token).ConfigureAwait(false);
                } finally {
                    CryptographicOperations.ZeroMemory(Encoding.UTF8.GetBytes(accessToken));
                }
                Console.WriteLine("Customer connection revoked.");
                return 0;
            }
            if (args.Length == 3 && args[0].Equals("set-failover-mode", StringComparison.OrdinalIgnoreCase)) {
                // The mode text is parsed before anything is saved, so an unknown mode throws and
                // the stored setting stays as it was.
                AgentRuntimeSettings.Save(args[1], AgentRuntimeSettings.ParseMode(args[2]));
                Console.WriteLine("CyneLio failover mode updated.");
                return 0;
            }
            if (args.Length == 3 && args[0].Equals("set-traffic-mode", StringComparison.OrdinalIgnoreCase)) {
                AgentRuntimeSettings.SaveTrafficMode(args[1], AgentRuntimeSettings.ParseTrafficMode(args[2]));
                Console.WriteLine("CyneLio traffic mode updated.");
                return 0;
            }
            if (args.Length == 3 && args[0].Equals("prepare-client-standby", StringComparison.OrdinalIgnoreCase)) {
                return await PrepareClientStandbyAsync(args[1], args[2]).ConfigureAwait(false);
            }
            if (args.Length == 2 && args[0].Equals("probe", StringComparison.OrdinalIgnoreCase)) {
                return await ProbeAsync(args[1]).ConfigureAwait(false);
            }
            if (args.Length == 2 && args[0].Equals("run", StringComparison.OrdinalIgnoreCase)) {
                return await RunConsoleAsync(args[1]).ConfigureAwait(false);
            }
            if (args.Length == 2 && args[0].Equals("service", StringComparison.OrdinalIgnoreCase)) {
                // Blocks until the service stops.
                ServiceBase.Run(new AgentWindowsService(args[1]));
                return 0;
            }
            // Usage goes to standard error, as failure messages do.
            WriteUsage();
            return 2;
        } catch (HostUpdateRequiredException error) {
            Console.Error.WriteLine($"endpoint agent failed: {error.Message}");
            return 42;
        } catch (Exception error) {
            Console.Error.WriteLine($"endpoint agent failed: {error.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Passes once the client has received at least one acknowledgement. TimeSpan.MaxValue is the
    /// value that still means "none yet". Polls every 50 ms under a 10-second budget. If no
    /// acknowledgement arrives, Task.Delay throws and Main returns 1.
    /// </summary>
    private static async Task<int> ProbeAsync(string configPath) {
        var options = ProtectedAgentConfig.Load(configPath);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Passes a no-op callback where RunConsoleAsync passes null.
        await using var client = await OpaqueRelayClient.CreateAsync(options, _ => { }, timeout.Token).ConfigureAwait(false);
        var runTask = client.RunAsync(timeout.Token);
        try {
            while (client.TimeSinceLastAcknowledgement == TimeSpan.MaxValue) {
                await Task.Delay(50, timeout.Token).ConfigureAwait(false);
            }
            Console.WriteLine("Relay authentication probe succeeded.");
            return 0;
        } finally {
            // Cancels the shared token so RunAsync winds down, then awaits it. The client is
            // disposed by its await using only after this finally block, so it is never disposed
            // while RunAsync is still running.
            timeout.Cancel();
            await runTask.ConfigureAwait(false);
        }
    }

    private static async Task<int> RunConsoleAsync(string configPath) {
        var options = ProtectedAgentConfig.Load(configPath);
        using var shutdown = new CancellationTokenSource();
        // Setting Cancel keeps the process alive after Ctrl+C. Shutdown then goes through the
        // token, RunAsync returns, and the client is disposed normally.
        Console.CancelKeyPress += (_, eventArgs) => { eventArgs.Cancel = true; shutdown.Cancel(); };
        await using var client = await OpaqueRelayClient.CreateAsync(options, null, shutdown.Token).ConfigureAwait(false);
        await client.RunAsync(shutdown.Token).ConfigureAwait(false);
        return 0;
    }

    private static async Task<int> PrepareClientStandbyAsync(string dataDirectory, string listenPortText) {
        // NumberStyles.None rejects signs, whitespace and separators, so "51820" passes while
        // "+51820", " 51820" and "0" all throw.
        if (!int.TryParse(listenPortText, NumberStyles.None, CultureInfo.InvariantCulture, out var listenPort)
            || listenPort is < 1 or > 65535) {
            throw new ArgumentOutOfRangeException(nameof(listenPortText), "The WireGuard listen port is invalid.");
        }

        var controller = new WireGuardController(Path.GetFullPath(dataDirectory));
        // Runs before the identity store is touched, so a failed check leaves nothing created.
        controller.ValidateInstallation();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // One 30-second budget covers both loading or creating the identity and preparing the
        // adapter. The identity is disposed when the method returns.
        using var identity = await WireGuardIdentityStore.LoadOrCreateAsync(
            controller.IdentityPath,
            controller.WgExecutable,
            timeout.Token).ConfigureAwait(false);
        await controller.PrepareClientStandbyAdapterAsync(identity, listenPort, timeout.Token).ConfigureAwait(false);
        Console.WriteLine("Persistent route-free CyneLio client adapter is ready.");
        return 0;
    }

    private static void WriteUsage() {
        Console.Error.WriteLine("Usage:");
        Console.Error.WriteLine("  CyneLio.Service enroll <bootstrap.json> <plain-output.json>");
        Console.Error.WriteLine("  CyneLio.Service enroll-code-file <bootstrap.json> <code.txt> <plain-output.json>");
        Console.Error.WriteLine("  CyneLio.Service enroll-and-protect-host-code-file <bootstrap.json> <code.txt> <protected-output.bin>");
        Console.Error.WriteLine("  CyneLio.Service protect-controller <plain.json> <protected.bin>");
        Console.Error.WriteLine("  CyneLio.Service create-customer-code <controller.bin> <protected-agent.bin> <result.json> <access-token-file>");
        Console.Error.WriteLine("  CyneLio.Service reissue-customer-code <controller.bin> <pair-id> <result.json> <access-token-file>");
        Console.Error.WriteLine("  CyneLio.Service revoke-customer-pair <controller.bin> <pair-id> <access-token-file>");
        Console.Error.WriteLine("  CyneLio.Service protect-config <plain.json> <protected.bin>");
        Console.Error.WriteLine("  CyneLio.Service migrate-relay-host <protected-agent.bin> <relay-host>");
        Console.Error.WriteLine("  CyneLio.Service migrate-controller-host <protected-controller.bin> <relay-host>");
        Console.Error.WriteLine("  CyneLio.Service configuration-role <protected-agent.bin>");
        Console.Error.WriteLine("  CyneLio.Service configuration-summary <protected-agent.bin>");
        Console.Error.WriteLine("  CyneLio.Service set-failover-mode <data-directory> <auto-fallback|leak-protection>");
        Console.Error.WriteLine("  CyneLio.Service set-traffic-mode <data-directory> <whole-device|aion2-only>");
        Console.Error.WriteLine("  CyneLio.Service prepare-client-standby <data-directory> <wireguard-listen-port>");
        Console.Error.WriteLine("  CyneLio.Service probe <protected.bin>");
        Console.Error.WriteLine("  CyneLio.Service run <protected.bin>");
        Console.Error.WriteLine("  CyneLio.Service service <protected.bin>");
    }

    /// <summary>
    /// Rejects empty input and input over 512 bytes before decoding. After trimming, the code must
    /// be 1–128 characters with no control characters, so embedded tabs or newlines fail.
    /// </summary>
    internal static string DecodeEnrollmentCode(ReadOnlySpan<byte> codeBytes) {
        if (codeBytes.IsEmpty || codeBytes.Length > 512) {
            throw new InvalidDataException("The connection code file is empty or too large.");
        }

        string decoded;
        try {
            decoded = new UTF8Encoding(false, true)
                .GetString(codeBytes)
                .Trim()
                .TrimStart('\uFEFF');
        } catch (DecoderFallbackException error) {
            throw new InvalidDataException("The connection code file is not valid UTF-8.", error);
        }
        if (string.IsNullOrWhiteSpace(decoded) || decoded.Length > 128 || decoded.Any(char.IsControl)) {
            throw new InvalidDataException("The connection code file does not contain a valid code.");
        }
        return decoded;
    }

    /// <summary>
    /// Returns a buffer the caller must zero, as Main does in its finally block. FileShare.Read
    /// keeps writers out while the file is read.
    /// </summary>
    private static byte[] ReadEnrollmentCodeFile(string path) {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream = new FileStream(
            Path.GetFullPath(path),
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 512,
            FileOptions.SequentialScan);
        var length = stream.Length;
        // The size is checked before allocating, so the checked cast below cannot overflow. The
        // uninitialized array is safe to use because ReadExactly fills every byte or throws.
        if (length is < 1 or > 512) {
            throw new InvalidDataException("The connection code file is empty or too large.");
        }
        var buffer = GC.AllocateUninitializedArray<byte>(checked((int)stream.Length));
        try {
            stream.ReadExactly(buffer);
            return buffer;
        } catch {
            // A partly filled buffer is wiped before the exception is rethrown.
            CryptographicOperations.ZeroMemory(buffer);
            throw;
        }
    }

    internal static int WriteConfigurationRole(string configPath, TextWriter output) {
        ArgumentNullException.ThrowIfNull(output);
        var options = ProtectedAgentConfig.Load(configPath);
        // Any role other than Client prints "exit".
        var role = options.ParsedRole == Protocol.EndpointRole.Client ? "client" : "exit";
        output.WriteLine(role);
        return 0;
    }

    /// <summary>
    /// Prints the role, pair, relay endpoint and a short fingerprint of each key instead of the key
    /// itself. The default serializer options keep the PascalCase property names.
    /// </summary>
    internal static int WriteConfigurationSummary(string configPath, TextWriter output) {
        ArgumentNullException.ThrowIfNull(output);
        var options = ProtectedAgentConfig.Load(configPath);
        var uplinkKey = options.ParsedUplinkKey;
        var downlinkKey = options.ParsedDownlinkKey;
        string uplinkFingerprint;
        string downlinkFingerprint;
        try {
            // Fingerprint = the first 8 bytes of the SHA-256 of the key, as 16 uppercase hex
            // characters. Matching fingerprints on two machines show they hold the same key
            // without revealing it.
            uplinkFingerprint = Convert.ToHexString(SHA256.HashData(uplinkKey)[..8]);
            downlinkFingerprint = Convert.ToHexString(SHA256.HashData(downlinkKey)[..8]);
        } finally {
            // Runs even if hashing throws.
            CryptographicOperations.ZeroMemory(uplinkKey);
            CryptographicOperations.ZeroMemory(downlinkKey);
        }

        var summary = new {
            Role = options.Role,
            options.PairId,
            options.RelayHost,
            options.RelayPort,
            UplinkFingerprint = uplinkFingerprint,
            DownlinkFingerprint = downlinkFingerprint
        };
        output.WriteLine(JsonSerializer.Serialize(summary));
        return 0;
    }

    /// <summary>
    /// Order matters: the controller call first, then the encrypted agent configuration, then the
    /// public result file. A failure while protecting the configuration therefore leaves no result
    /// file.
    /// </summary>
    private static async Task<int> CreateCustomerCodeAsync(
        string controllerConfigPath,
        string protectedAgentOutputPath,
        string resultOutputPath,
        string accessTokenPath) {
        var controller = ProtectedControllerConfig.Load(controllerConfigPath);
        var accessToken = ReadAccessTokenFile(accessTokenPath);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        CustomerPairResult result;
        try {
            result = await ControllerEnrollmentClient.CreatePairAsync(controller, accessToken, timeout.Token)
                .ConfigureAwait(false);
        } finally {
            CryptographicOperations.ZeroMemory(Encoding.UTF8.GetBytes(accessToken));
        }

        // Web options give camelCase names. ProtectJson parses these bytes again before
        // encrypting, so a configuration that does not parse is never written.
        var agentJson = JsonSerializer.SerializeToUtf8Bytes(result.GameConfiguration, JsonSerializerOptions.Web);
        try {
            ProtectedAgentConfig.ProtectJson(agentJson, protectedAgentOutputPath);
        } finally {
            CryptographicOperations.ZeroMemory(agentJson);
        }

        // Only the pair id, the customer code and the expiry go into the plain output. The game
        // configuration goes only into the encrypted file.
        var publicResult = JsonSerializer.SerializeToUtf8Bytes(new {
            PairId = result.PairId,
            CustomerCode = result.CustomerCode,
            ExpiresUtc = result.ExpiresUtc
        }, JsonSerializerOptions.Web);
        try {
            WriteAtomic(resultOutputPath, publicResult);
        } finally {
            CryptographicOperations.ZeroMemory(publicResult);
        }

        Console.WriteLine("Customer connection code created.");
        return 0;
    }

    /// <summary>
    /// Writes only the result file; no agent configuration is produced. The pair id is parsed
    /// before the token file is read, so a malformed id fails first.
    /// </summary>
    private static async Task<int> ReissueCustomerCodeAsync(
        string controllerConfigPath,
        string pairIdText,
        string resultOutputPath,
        string accessTokenPath) {
        var controller = ProtectedControllerConfig.Load(controllerConfigPath);
        var pairId = Guid.Parse(pairIdText);
        var accessToken = ReadAccessTokenFile(accessTokenPath);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        CustomerCodeResult result;
        try {
            result = await ControllerEnrollmentClient.ReissueCodeAsync(
                    controller,
                    pairId,
                    accessToken,
                    timeout.Token)
                .ConfigureAwait(false);
        } finally {
            CryptographicOperations.ZeroMemory(Encoding.UTF8.GetBytes(accessToken));
        }

        var publicResult = JsonSerializer.SerializeToUtf8Bytes(new {
            PairId = result.PairId,
            CustomerCode = result.CustomerCode,
            ExpiresUtc = result.ExpiresUtc
        }, JsonSerializerOptions.Web);
        try {
            WriteAtomic(resultOutputPath, publicResult);
        } finally {
            CryptographicOperations.ZeroMemory(publicResult);
        }
        Console.WriteLine("Customer connection code reissued without rotating the pair.");
        return 0;
    }

    /// <summary>
    /// Two limits apply: the file must be 32–512 bytes, and the trimmed token must be 32–256
    /// characters with no inner whitespace. A 40-byte file of 38 ASCII characters plus CRLF is
    /// accepted as 38 characters. A 300-character single-line file passes the byte check but fails
    /// the length check.
    /// </summary>
    private static string ReadAccessTokenFile(string path) {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length is < 32 or > 512) {
            throw new InvalidDataException("The game account session file is invalid.");
        }
        var bytes = File.ReadAllBytes(path);
        try {
            var token = Encoding.UTF8.GetString(bytes).Trim();
            if (token is not { Length: >= 32 and <= 256 }
                || token.Any(char.IsWhiteSpace)) {
                throw new InvalidDataException("The game account session token is invalid.");
            }
            return token;
        } finally {
            // The raw file bytes are wiped whether or not validation passed.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Replaces the target in one rename, so readers see the old file or the new one, never a
    /// partial write. Example: "out/result.json" is written first as "out/.result.json.&lt;32
    /// hex&gt;.tmp".
    /// </summary>
    internal static void WriteAtomic(string path, ReadOnlySpan<byte> contents) {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)
                        ?? throw new InvalidOperationException("Output path has no parent directory.");
        Directory.CreateDirectory(directory);
        // The temporary file sits in the target directory, so the move is a rename on the same
        // volume. The GUID together with CreateNew means an existing file is never reused.
        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try {
            using (var stream = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       bufferSize: 4096,
                       FileOptions.WriteThrough)) {
                stream.Write(contents);
                // WriteThrough plus Flush(true) puts the bytes on disk before the rename makes
                // them visible under the real name.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, fullPath, overwrite: true);
        } finally {
            // After a successful move the temporary path no longer exists, and File.Delete does
            // not throw for a missing file. After a failure this removes the partial file.
            File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Redirected input returns one line, or an empty string at end of input. Interactive input is
    /// read key by key without echo. Backspace removes the last character, other control keys are
    /// ignored, and characters past 128 are silently dropped.
    /// </summary>
    private static string ReadSecret(string prompt) {
        Console.Write(prompt);
        if (Console.IsInputRedirected) {
            return Console.ReadLine() ?? string.Empty;
        }

        var chars = new List<char>();
        while (true) {
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter) {
                Console.WriteLine();
                return new string(chars.ToArray());
            }
            if (key.Key == ConsoleKey.Backspace) {
                if (chars.Count > 0) {
                    chars.RemoveAt(chars.Count - 1);
                }
                continue;
            }
            if (char.IsControl(key.KeyChar)) {
                continue;
            }
            if (chars.Count < 128) {
                chars.Add(key.KeyChar);
            }
        }
    }
}

/// <summary>
/// File layout: 4-byte magic, 1-byte version, 4-byte little-endian ciphertext length, then DPAPI
/// ciphertext. LocalMachine scope ties the file to the machine that wrote it rather than to one
/// user.
/// </summary>
internal static class ProtectedAgentConfig {
    private const byte Version = 1;
    /// <summary>
    /// 4 magic bytes + 1 version byte + 4 length bytes.
    /// </summary>
    private const int HeaderSize = 9;
    /// <summary>
    /// Files larger than 1 MiB are refused by Load before any length parsing.
    /// </summary>
    private const int MaximumFileSize = 1024 * 1024;
    private static ReadOnlySpan<byte> Magic => "XNC1"u8;
    /// <summary>
    /// The same 32-byte value must be passed to both Protect and Unprotect. Changing the label
    /// makes every existing protected file unreadable.
    /// </summary>
    private static readonly byte[] Entropy =
        SHA256.HashData(Encoding.UTF8.GetBytes("PritaLioVpn.AgentConfig.v1"));
    /// <summary>
    /// Used only when UpdateRelayHost serializes rebuilt options.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads the whole plain file and zeroes that array after delegating. ProtectJson zeroes its
    /// own copy as well.
    /// </summary>
    public static void ProtectFile(string inputPath, string outputPath) {
        ArgumentException.ThrowIfNullOrWhiteSpace(inputPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        var plaintext = File.ReadAllBytes(inputPath);
        try {
            ProtectJson(plaintext, outputPath);
        } finally {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Validates and protects an exact already-parsed agent configuration without
    /// re-reading a plaintext file. Callers remain responsible for zeroing the input.
    /// </summary>
    public static void ProtectJson(ReadOnlySpan<byte> plaintextJson, string outputPath) {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        // Copied because ProtectedData takes arrays. The copy is wiped in the finally block, but
        // the caller's span is left untouched.
        var plaintext = plaintextJson.ToArray();
        byte[]? ciphertext = null;
        byte[]? output = null;
        string? temporaryPath = null;
        try {
            // The parse result is discarded. The call only makes malformed configuration throw
            // before anything is encrypted or written.
            PritaLio.Agent.AgentOptions.Parse(plaintext);
            ciphertext = ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.LocalMachine);
            // With 230 ciphertext bytes the output is 239 bytes: magic at 0–3, version at 4, and
            // E6 00 00 00 at 5–8.
            output = GC.AllocateUninitializedArray<byte>(HeaderSize + ciphertext.Length);
            Magic.CopyTo(output);
            output[4] = Version;
            BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(5, 4), ciphertext.Length);
            ciphertext.CopyTo(output, HeaderSize);

            var fullPath = Path.GetFullPath(outputPath);
            var directory = Path.GetDirectoryName(fullPath)
                            ?? throw new InvalidOperationException("Protected configuration path has no parent directory.");
            Directory.CreateDirectory(directory);
            // Same temporary-file and rename scheme as WriteAtomic, so a failed write leaves the
            // previous file intact.
            temporaryPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
            using (var stream = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       bufferSize: 4096,
                       FileOptions.WriteThrough)) {
                stream.Write(output);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, fullPath, overwrite: true);
            // Cleared after the rename so the finally block does not delete the path. On any
            // earlier exception the partial temporary file is removed.
            temporaryPath = null;
        } finally {
            CryptographicOperations.ZeroMemory(plaintext);
            if (ciphertext is not null) CryptographicOperations.ZeroMemory(ciphertext);
            if (output is not null) CryptographicOperations.ZeroMemory(output);
            if (temporaryPath is not null) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Replaces only the relay endpoint in a protected configuration. Pair keys are
    /// loaded and re-encrypted unchanged.
    /// </summary>
    public static void UpdateRelayHost(string path, string relayHost) {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(relayHost);
        if (relayHost.Length > 253 || !relayHost.Equals(relayHost.Trim(), StringComparison.Ordinal)
            || Uri.CheckHostName(relayHost) == UriHostNameType.Unknown) {
            throw new ArgumentException("Relay host must be a valid IP address or DNS name.", nameof(relayHost));
        }

        var current = Load(path);
        // Only the properties listed here carry over. Any other property of AgentOptions gets
        // whatever its declaration initializes it to.
        var updated = new PritaLio.Agent.AgentOptions {
            Role = current.Role,
            PairId = current.PairId,
            RelayHost = relayHost,
            RelayPort = current.RelayPort,
            LocalShimPort = current.LocalShimPort,
            WireGuardListenPort = current.WireGuardListenPort,
            DirectListenPort = current.DirectListenPort,
            KeepAliveSeconds = current.KeepAliveSeconds,
            DataWorkerCount = current.DataWorkerCount,
            LatencySensitiveQueueCapacity = current.LatencySensitiveQueueCapacity,
            BulkQueueCapacity = current.BulkQueueCapacity,
            LatencySensitivePayloadBytes = current.LatencySensitivePayloadBytes,
            LatencySensitiveBurstLimit = current.LatencySensitiveBurstLimit,
            SocketReceiveBufferBytes = current.SocketReceiveBufferBytes,
            SocketSendBufferBytes = current.SocketSendBufferBytes,
            EnableDirectPath = current.EnableDirectPath,
            EnableNatPmp = current.EnableNatPmp,
            EnableUpnp = current.EnableUpnp,
            AutoConfigureWireGuard = current.AutoConfigureWireGuard,
            AutoConfigureApplicationRouting = current.AutoConfigureApplicationRouting,
            UplinkKey = current.UplinkKey,
            DownlinkKey = current.DownlinkKey
        };

        var json = JsonSerializer.SerializeToUtf8Bytes(updated, SerializerOptions);
        try {
            // Writes back to the same path through ProtectJson, which validates again and replaces
            // the file by rename.
            ProtectJson(json, path);
        } finally {
            CryptographicOperations.ZeroMemory(json);
        }
    }

    /// <summary>
    /// The declared length must equal the bytes after the header exactly. A 239-byte file must
    /// declare 230, and a bare 9-byte header fails the positive-length check.
    /// </summary>
    public static PritaLio.Agent.AgentOptions Load(string path) {
        var protectedFile = File.ReadAllBytes(path);
        byte[]? ciphertext = null;
        byte[]? plaintext = null;
        try {
            if (protectedFile.Length is < HeaderSize or > MaximumFileSize
                || !protectedFile.AsSpan(0, 4).SequenceEqual(Magic)
                || protectedFile[4] != Version) {
                throw new InvalidDataException("Protected agent configuration header is invalid.");
            }
            var length = BinaryPrimitives.ReadInt32LittleEndian(protectedFile.AsSpan(5, 4));
            if (length <= 0 || length != protectedFile.Length - HeaderSize) {
                throw new InvalidDataException("Protected agent configuration length is invalid.");
            }
            ciphertext = protectedFile.AsSpan(HeaderSize, length).ToArray();
            plaintext = ProtectedData.Unprotect(ciphertext, Entropy, DataProtectionScope.LocalMachine);
            return PritaLio.Agent.AgentOptions.Parse(plaintext);
        } catch (CryptographicException error) {
            throw new InvalidDataException("Protected agent configuration cannot be opened on this machine.", error);
        } finally {
            // The file bytes, the ciphertext copy and the decrypted JSON are all wiped, whether or
            // not parsing succeeds.
            CryptographicOperations.ZeroMemory(protectedFile);
            if (ciphertext is not null) CryptographicOperations.ZeroMemory(ciphertext);
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
        }
    }
}
