using System.Net.Http;
using System.Text.Json;
using CyneLio.Stubs;
using PritaLio.Tray;

namespace System.Windows.Forms
{
    /// <summary>Test helper: the one WinForms member the linked update sources read.</summary>
    internal static class Application
    {
        public static string ExecutablePath => Environment.ProcessPath!;
    }
}

namespace CyneLio.Tests
{
    public class TrayTests
    {
        [Fact]
        public void CommandFormsParseOnlyTheirExactShape()
        {
            // Command forms are matched case-sensitively.
            Assert.True(ServiceControlCommand.TryParse(["--vpn-enable"], out var enable) && enable);
            Assert.True(ServiceControlCommand.TryParse(["--vpn-disable"], out enable) && !enable);
            Assert.False(ServiceControlCommand.TryParse(["--VPN-ENABLE"], out _));
            Assert.True(ServiceControlCommand.TryParseFailoverMode(["--failover-mode", "leak-protection"], out var mode));
            Assert.Equal("leak-protection", mode);
            // Each parser accepts only its own value set, so a traffic mode is refused as a
            // failover mode.
            Assert.False(ServiceControlCommand.TryParseFailoverMode(["--failover-mode", "aion2-only"], out _));
            Assert.True(ServiceControlCommand.TryParseTrafficMode(["--traffic-mode", "aion2-only"], out mode));
            Assert.False(ServiceControlCommand.TryParseTrafficMode(["--traffic-mode"], out _));
            // The form takes two paths and at most the --recover-stale-pair flag; any other
            // trailing argument is refused.
            Assert.True(ServiceControlCommand.TryParseCreateCustomerCode(["--create-customer-code", "r.json", "t.tmp"], out var result, out var token, out var recover));
            Assert.Equal(("r.json", "t.tmp", false), (result, token, recover));
            Assert.True(ServiceControlCommand.TryParseCreateCustomerCode(["--create-customer-code", "r.json", "t.tmp", "--recover-stale-pair"], out _, out _, out recover) && recover);
            Assert.False(ServiceControlCommand.TryParseCreateCustomerCode(["--create-customer-code", "r.json", "t.tmp", "--other"], out _, out _, out _));
            Assert.True(ServiceControlCommand.TryParseRevokeCustomerPair(["--revoke-customer-pair", "t.tmp"], out token));
            Assert.False(ServiceControlCommand.TryParseRevokeCustomerPair(["--revoke-customer-pair"], out _));
            Assert.True(ServiceControlCommand.TryParseEnrollHostCodeFile(["--enroll-host-code-file", "c.txt"], out var code));
            Assert.Equal("c.txt", code);
            Assert.False(ServiceControlCommand.TryParseEnrollHostCodeFile(["--enroll-host-code-file", "c.txt", "x"], out _));
        }

        [Fact]
        public void CommandFilesAreOnlyThisUsersTemporaryFilesOfTheRightShapeAndSize()
        {
            // An accepted file lies directly in the temp path and is named prefix + lowercase
            // 32-hex nonce + suffix. It must not be a link and must be 6 to 128 bytes long.
            var nonce = Guid.NewGuid().ToString("N");
            string Make(string name, int bytes)
            {
                var path = Path.Combine(Path.GetTempPath(), name);
                File.WriteAllBytes(path, new byte[bytes]);
                return path;
            }
            var good = Make($"CyneLioHostCode-{nonce}.txt", 6);
            using (var stream = CommandFileSecurity.Open(good, "CyneLioHostCode-", ".txt", FileAccess.Read, 6, 128))
                Assert.Equal(6, stream.Length);

            var elsewhere = Path.Combine(Directory.CreateTempSubdirectory().FullName, $"CyneLioHostCode-{nonce}.txt");
            File.WriteAllBytes(elsewhere, new byte[6]);
            var link = Path.Combine(Path.GetTempPath(), $"CyneLioHostCode-{Guid.NewGuid():N}.txt");
            // On Windows, creating a symbolic link needs the symlink privilege or Developer Mode.
            File.CreateSymbolicLink(link, good);
            string[] refused =
            [
                Make($"CyneLioHostCode-{nonce.ToUpperInvariant()}.txt", 6),
                Make($"CyneLioHostCode-{nonce[..31]}.txt", 6),
                Make($"RozeVpnHostCode-{nonce}.txt", 6),
                Make($"CyneLioHostCode-{nonce}.json", 6),
                elsewhere,
                link,
                Path.Combine(Path.GetTempPath(), "sub", "..", $"CyneLioHostCode-{nonce}.txt"),
            ];
            foreach (var path in refused)
                Assert.Throws<InvalidDataException>(() => CommandFileSecurity.Open(path, "CyneLioHostCode-", ".txt", FileAccess.Read, 6, 128).Dispose());
            foreach (var size in new[] { 5, 129 })
            {
                // The accepted name is reused so that size is the only thing that differs: 5 and
                // 129 sit just outside the 6..128 bounds.
                File.WriteAllBytes(good, new byte[size]);
                Assert.Throws<InvalidDataException>(() => CommandFileSecurity.Open(good, "CyneLioHostCode-", ".txt", FileAccess.Read, 6, 128));
            }
        }

        [Fact]
        public void HelperFailuresBecomeTaggedMessagesAndTheConfirmedNotFoundIsThePairTag()
        {
            // Only the exact not-found text, apart from trailing whitespace, maps to the pair tag.
            // The same text with a suffix falls back to the server tag.
            Assert.EndsWith("[CODE-PAIR]", CustomerCodeFailure.FromHelper("endpoint agent failed: " + StalePairRecovery.NotFoundMessage + "\r\n"));
            Assert.EndsWith("[CODE-AUTH]", CustomerCodeFailure.FromHelper("endpoint agent failed: The controller refused the game account session or this machine's credential."));
            Assert.EndsWith("[CODE-NETWORK]", CustomerCodeFailure.FromHelper("endpoint agent failed: An error occurred while sending the request."));
            Assert.EndsWith("[CODE-SERVER]", CustomerCodeFailure.FromHelper("endpoint agent failed: The controller answered 500."));
            Assert.EndsWith("[CODE-SERVER]", CustomerCodeFailure.FromHelper("endpoint agent failed: " + StalePairRecovery.NotFoundMessage + " (retry)"));
            // The serialized property name must be "Error" with exactly this casing.
            using var document = JsonDocument.Parse(JsonSerializer.Serialize(new ErrorResult("x [CODE-PAIR]")));
            Assert.Equal("x [CODE-PAIR]", document.RootElement.GetProperty("Error").GetString());
        }

        [Fact]
        public void ModePreferencesRoundTripAndFallBackToTheConservativeDefault()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "prefs", "ui-mode-preferences.json");
            var store = new TrayModePreferenceStore(path);
            // When the file is missing, Load gives the conservative default. TrySave succeeds even
            // though the "prefs" directory does not exist yet.
            Assert.Equal(TrayModePreferences.ConservativeDefault, store.Load());
            Assert.True(store.TrySave(new TrayModePreferences("leak-protection", "aion2-only")));
            Assert.Equal(new TrayModePreferences("leak-protection", "aion2-only"), store.Load());
            // An unknown mode is refused on save, not stored.
            Assert.False(store.TrySave(new TrayModePreferences("off", "aion2-only")));
            // An unknown property or an unknown mode value makes Load fall back to the default
            // instead of throwing.
            File.WriteAllText(path, "{\"failoverMode\":\"leak-protection\",\"trafficMode\":\"aion2-only\",\"extra\":1}");
            Assert.Equal(TrayModePreferences.ConservativeDefault, store.Load());
            File.WriteAllText(path, "{\"failoverMode\":\"sometimes\",\"trafficMode\":\"aion2-only\"}");
            Assert.Equal(TrayModePreferences.ConservativeDefault, store.Load());
        }

        [Fact]
        public void NotMeterSettingsAreSwitchedToAutomaticAdapterSelectionOnceWithABackup()
        {
            var directory = Directory.CreateTempSubdirectory().FullName;
            var path = Path.Combine(directory, "settings.json");
            Assert.Equal(NotMeterCompatibilityResult.NotInstalled, NotMeterCompatibility.EnableAutomaticAdapterSelection(path));
            var original = "{\"Theme\":\"dark\",\"Capture\":{\"VpnMode\":false,\"NetworkDeviceName\":\"Ethernet\"}}";
            File.WriteAllText(path, original);
            Assert.Equal(NotMeterCompatibilityResult.Enabled, NotMeterCompatibility.EnableAutomaticAdapterSelection(path));
            var capture = JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("Capture");
            Assert.True(capture.GetProperty("VpnMode").GetBoolean());
            Assert.Equal(JsonValueKind.Null, capture.GetProperty("NetworkDeviceName").ValueKind);
            // The backup holds the original text unchanged.
            Assert.Equal(original, File.ReadAllText(path + ".selneria-backup"));
            Assert.Equal(NotMeterCompatibilityResult.AlreadyEnabled, NotMeterCompatibility.EnableAutomaticAdapterSelection(path));
            File.WriteAllText(path, "{\"Capture\":");
            // Truncated JSON yields Failed rather than an exception.
            Assert.Equal(NotMeterCompatibilityResult.Failed, NotMeterCompatibility.EnableAutomaticAdapterSelection(path));
        }

        [Fact]
        public void StalePairBackupCopiesAllThreeFilesOrNothing()
        {
            var directory = Directory.CreateTempSubdirectory().FullName;
            string[] names = ["agent-config.dpapi", "controller-config.dpapi", "active-controller-pair.json"];
            // Only two of the three files exist, so Backup must throw the tagged error and leave
            // no backup directory behind.
            foreach (var name in names[..2]) File.WriteAllText(Path.Combine(directory, name), name);
            var missing = Assert.Throws<InvalidDataException>(() => StalePairRecovery.Backup(directory));
            Assert.EndsWith("[CODE-BACKUP]", missing.Message);
            Assert.Empty(Directory.GetDirectories(directory));
            File.WriteAllText(Path.Combine(directory, names[2]), names[2]);
            var backup = StalePairRecovery.Backup(directory);
            Assert.StartsWith("pair-recovery-", Path.GetFileName(backup));
            foreach (var name in names) Assert.Equal(name, File.ReadAllText(Path.Combine(backup, name)));
            // Recovery needs both the flag and the not-found message.
            Assert.True(StalePairRecovery.ShouldRecover(true, "endpoint agent failed: " + StalePairRecovery.NotFoundMessage));
            Assert.False(StalePairRecovery.ShouldRecover(false, "endpoint agent failed: " + StalePairRecovery.NotFoundMessage));
        }
    }
}
