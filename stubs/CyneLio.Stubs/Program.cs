// STAND-IN program: the servers CyneLio talks to that are not in this repository, on loopback only.
//   --relay-port N                 UDP relay (default 40000)
//   --https-port N                 HTTPS back end: sign-in, controller, enrollment, update channel (default 8443)
//   --data DIR                     where the bootstrap files and the update signing key go (default stub-data)
//   --pair client.json exit.json   a pair the relay knows from the two agents' plain configurations (repeatable)
//   --admin NAME PASSWORD | --user NAME PASSWORD    game accounts (repeatable)
//   --update EDITION VERSION SEQUENCE INSTALLER     offer INSTALLER as EDITION (client|host) VERSION
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using CyneLio.Stubs;
using PritaLio.Agent;
using PritaLio.Updater;

var relayPort = 40000;
var httpsPort = 8443;
var data = "stub-data";
var pairs = new List<(string, string)>();
var accounts = new List<(string, string, bool)>();
var updates = new List<(string, string, ulong, string)>();
for (var index = 0; index < args.Length; index++)
{
    switch (args[index])
    {
        case "--relay-port": relayPort = int.Parse(args[++index]); break;
        case "--https-port": httpsPort = int.Parse(args[++index]); break;
        case "--data": data = args[++index]; break;
        case "--pair": pairs.Add((args[++index], args[++index])); break;
        case "--admin" or "--user": accounts.Add((args[index + 1], args[index + 2], args[index] == "--admin")); index += 2; break;
        case "--update": updates.Add((args[index + 1], args[index + 2], ulong.Parse(args[index + 3]), args[index + 4])); index += 4; break;
        default: Console.Error.WriteLine($"unknown option {args[index]}"); return 2;
    }
}

Directory.CreateDirectory(data);
var keyPath = Path.Combine(data, "update-signing-key.pem");
var signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
if (File.Exists(keyPath)) signingKey.ImportFromPem(File.ReadAllText(keyPath));
else File.WriteAllText(keyPath, signingKey.ExportECPrivateKeyPem());

await using var relay = new RelayStub(relayPort, Console.WriteLine);
foreach (var (first, second) in pairs)
    relay.AddPair(AgentOptions.Parse(File.ReadAllBytes(first)), AgentOptions.Parse(File.ReadAllBytes(second)));
await using var backend = await BackendStub.StartAsync(httpsPort, signingKey, relay);
foreach (var (name, password, admin) in accounts) backend.AddAccount(name, password, admin);
foreach (var (edition, version, sequence, installer) in updates)
    backend.PublishUpdate(edition, version, sequence,
        edition == "client" ? UpdateProductIdentity.ClientAppId : UpdateProductIdentity.HostAppId, File.ReadAllBytes(installer));

void Write(string name, object value) => File.WriteAllText(Path.Combine(data, name), JsonSerializer.Serialize(value));
Write("enrollment-bootstrap.json", new { enrollmentUrl = backend.EnrollmentUrl, certificateSha256 = backend.CertificateSha256 });
Write("game-auth-bootstrap.json", new { authenticationUrl = backend.AuthenticationUrl, certificateSha256 = backend.CertificateSha256 });
Write("controller.json", new { controllerUrl = backend.ControllerUrl, certificateSha256 = backend.CertificateSha256, credential = backend.ControllerCredential });
Console.WriteLine($"relay stand-in on 127.0.0.1:{relay.Port} with {pairs.Count} pair(s)");
Console.WriteLine($"HTTPS stand-in on {backend.BaseUri} (certificate SHA-256 {backend.CertificateSha256})");
Console.WriteLine($"bootstrap files in {Path.GetFullPath(data)}");
Console.WriteLine($"update channel build settings: -p:CyneLioUpdateChannel={backend.BaseUri.ToString().TrimEnd('/')} -p:CyneLioUpdatePublicKey={backend.SigningKeySpki}");
Console.WriteLine("Ctrl+C or SIGTERM stops");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
using var terminated = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; stop.TrySetResult(); });
await stop.Task;
return 0;
