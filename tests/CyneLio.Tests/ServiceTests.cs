using System.IO.Pipes;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CyneLio.Stubs;
using PritaLio.Agent;
using PritaLio.Protocol;
using PritaLio.Tray;
using PritaLio.WindowsService;

namespace CyneLio.Tests;

public class ServiceTests
{
    /// <summary>
    /// This goes through the pinned client and fails on any non-success status. It returns the
    /// accessToken field of the login answer.
    /// </summary>
    internal static async Task<string> LoginAsync(BackendStub stub, string username, string password)
    {
        using var http = UpdaterTests.PinnedClient(stub);
        using var response = await http.PostAsJsonAsync(new Uri(stub.BaseUri, "v1/auth/login"), new { username, password });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString()!;
    }

    /// <summary>
    /// The caller owns the returned stub and must dispose it.
    /// </summary>
    private static async Task<(BackendStub Stub, ControllerConfig Controller, string Token)> StartAsync()
    {
        var stub = await BackendStub.StartAsync();
        stub.AddAccount("player", "password1", isAdministrator: false);
        var controller = new ControllerConfig(stub.ControllerUrl, stub.CertificateSha256, stub.ControllerCredential);
        return (stub, controller, await LoginAsync(stub, "player", "password1"));
    }

    [Fact]
    public async Task AHostCodeEnrollsOnceBeforeItExpires()
    {
        var (stub, controller, token) = await StartAsync();
        await using var _ = stub;
        var bootstrap = new EnrollmentBootstrapOptions(stub.EnrollmentUrl, stub.CertificateSha256);
        var pair = await ControllerEnrollmentClient.CreatePairAsync(controller, token, CancellationToken.None);
        // The account that creates a pair is its Client side, and whoever enrolls with the
        // customer code becomes the Exit of the same pair.
        Assert.Equal(EndpointRole.Client, pair.GameConfiguration.ParsedRole);
        var output = Path.Combine(Directory.CreateTempSubdirectory().FullName, "exit.json");
        await EnrollmentClient.EnrollAsync(bootstrap, pair.CustomerCode, output, CancellationToken.None);
        var exit = AgentOptions.Parse(File.ReadAllBytes(output));
        Assert.Equal((EndpointRole.Exit, pair.PairId), (exit.ParsedRole, exit.PairId));
        // A customer code enrolls only once; using it a second time throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => EnrollmentClient.EnrollAsync(bootstrap, pair.CustomerCode, output, CancellationToken.None));

        // Reissuing keeps the PairId and only replaces the code.
        var reissued = await ControllerEnrollmentClient.ReissueCodeAsync(controller, pair.PairId, token, CancellationToken.None);
        Assert.Equal(pair.PairId, reissued.PairId);
        // After ExpireCode, the reissued code is refused like a used one.
        stub.ExpireCode(pair.PairId);
        await Assert.ThrowsAsync<InvalidOperationException>(() => EnrollmentClient.EnrollAsync(bootstrap, reissued.CustomerCode, output, CancellationToken.None));

        var fresh = await ControllerEnrollmentClient.ReissueCodeAsync(controller, pair.PairId, token, CancellationToken.None);
        // A minimum host version above this build turns enrollment into
        // HostUpdateRequiredException, which is a different type from the refused-code case.
        stub.MinimumHostVersion = new Version(99, 0, 0);
        await Assert.ThrowsAsync<HostUpdateRequiredException>(() => EnrollmentClient.EnrollAsync(bootstrap, fresh.CustomerCode, output, CancellationToken.None));
        // With a pin that does not match the stub's certificate, the call fails at the HTTP layer
        // before any enrollment answer is read.
        var wrongPin = bootstrap with { CertificateSha256 = new string('0', 64) };
        await Assert.ThrowsAsync<HttpRequestException>(() => EnrollmentClient.EnrollAsync(wrongPin, fresh.CustomerCode, output, CancellationToken.None));
    }

    [Fact]
    public async Task ARevokedOrUnknownPairFailsWithTheNotFoundMessage()
    {
        var (stub, controller, token) = await StartAsync();
        await using var _ = stub;
        var pair = await ControllerEnrollmentClient.CreatePairAsync(controller, token, CancellationToken.None);
        await ControllerEnrollmentClient.RevokePairAsync(controller, pair.PairId, token, CancellationToken.None);
        // A revoked pair and a pair that never existed must produce the identical message, for
        // reissue and for a second revoke alike.
        foreach (var call in new Func<Task>[]
                 {
                     () => ControllerEnrollmentClient.ReissueCodeAsync(controller, pair.PairId, token, CancellationToken.None),
                     () => ControllerEnrollmentClient.RevokePairAsync(controller, pair.PairId, token, CancellationToken.None),
                     () => ControllerEnrollmentClient.ReissueCodeAsync(controller, Guid.NewGuid(), token, CancellationToken.None),
                 })
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(call);
            Assert.Equal("The current customer connection was not found or is no longer active.", error.Message);
        }
        // A bad controller credential must fail with some other message, so an authentication
        // failure is never reported as "not found".
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ControllerEnrollmentClient.CreatePairAsync(controller with { Credential = new string('x', 43) }, token, CancellationToken.None));
        Assert.NotEqual(ControllerEnrollmentClient.PairNotFoundMessage, refused.Message);
    }

    [Fact]
    public void BootstrapAndEnrollmentCodeFilesAreChecked()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var pin = new string('a', 64);
        // Each call rewrites the same file, so every case is loaded on its own.
        EnrollmentBootstrapOptions Load(string url, string certificate)
        {
            var path = Path.Combine(directory, "enrollment-bootstrap.json");
            File.WriteAllText(path, JsonSerializer.Serialize(new { enrollmentUrl = url, certificateSha256 = certificate }));
            return EnrollmentBootstrapOptions.Load(path);
        }
        Assert.Equal("/v1/enroll", Load("https://127.0.0.1:8443/v1/enroll", pin).EnrollmentUrl.AbsolutePath);
        // These are refused, in order: plain http, a path other than /v1/enroll, a query string,
        // and a pin that is not 64 characters long.
        foreach (var (url, certificate) in new[] { ("http://127.0.0.1/v1/enroll", pin), ("https://127.0.0.1/v1/other", pin), ("https://127.0.0.1/v1/enroll?x=1", pin), ("https://127.0.0.1/v1/enroll", "abc") })
            Assert.Throws<InvalidDataException>(() => Load(url, certificate));

        // A leading BOM and a trailing CRLF are stripped from the code.
        Assert.Equal("123456", PritaLio.WindowsService.Program.DecodeEnrollmentCode(Encoding.UTF8.GetBytes("\uFEFF123456\r\n")));
        // These are refused, in order: empty, 513 bytes, whitespace only, a control character,
        // invalid UTF-8, and 129 digits.
        foreach (var bad in new[] { Array.Empty<byte>(), new byte[513], Encoding.UTF8.GetBytes("   "), Encoding.UTF8.GetBytes("12\u000734"), new byte[] { 0xC3, 0x28 }, Encoding.UTF8.GetBytes(new string('1', 129)) })
            Assert.Throws<InvalidDataException>(() => PritaLio.WindowsService.Program.DecodeEnrollmentCode(bad));
    }

    [Fact]
    public void FailoverAndTrafficModesKeepEachOther()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        // With nothing saved, the defaults are AutoFallback and WholeDevice.
        Assert.Equal((ClientFailoverMode.AutoFallback, ClientTrafficMode.WholeDevice), AgentRuntimeSettings.Load(directory));
        AgentRuntimeSettings.Save(directory, AgentRuntimeSettings.ParseMode("leak-protection"));
        AgentRuntimeSettings.SaveTrafficMode(directory, AgentRuntimeSettings.ParseTrafficMode("aion2-only"));
        Assert.Equal((ClientFailoverMode.LeakProtection, ClientTrafficMode.Aion2Only), AgentRuntimeSettings.Load(directory));
        // Saving only the failover mode must leave the saved traffic mode alone.
        AgentRuntimeSettings.Save(directory, ClientFailoverMode.AutoFallback);
        Assert.Equal((ClientFailoverMode.AutoFallback, ClientTrafficMode.Aion2Only), AgentRuntimeSettings.Load(directory));
        Assert.Throws<ArgumentException>(() => AgentRuntimeSettings.ParseMode("off"));
        Assert.Throws<ArgumentException>(() => AgentRuntimeSettings.ParseTrafficMode("game"));
    }

    [Fact]
    public void PressureWindowReportsDepthActivityAndDropDeltas()
    {
        // The fourth sample pushes the first one out, so the figures cover only the last three
        // samples. Average depth is (4+2+0)/3 = 2 and peak is max(6,2,1) = 6. The last two
        // arguments are cumulative counters reported as deltas across the window: 20-12 = 8
        // transport drops and 3-1 = 2 queue drops.
        var window = new TransportPressureWindow(capacity: 3);
        window.Observe(0, 0, 10, 1);
        window.Observe(4, 6, 12, 1);
        window.Observe(2, 2, 15, 3);
        var last = window.Observe(0, 1, 20, 3);
        Assert.Equal(3, last.SampleCount);
        Assert.Equal(2.0, last.AverageDepth);
        Assert.Equal(100.0, last.ActivePercent);
        Assert.Equal(6, last.PeakDepth);
        Assert.Equal(3, last.ConsecutiveActiveSeconds);
        Assert.Equal(8, last.TransportDroppedPackets);
        Assert.Equal(2, last.QueueDroppedPackets);
        // A sample with zero in both of its first two arguments resets the consecutive active
        // count to 0.
        Assert.Equal(0, window.Observe(0, 0, 5, 0).ConsecutiveActiveSeconds);
    }

    [Fact]
    public async Task MonitorReportsTheRelayClientsCountersIntoTheStatusThePipeAnswers()
    {
        await using var pair = await RunningPair.StartAsync();
        var client = pair.Client;
        await client.WaitForAcknowledgementAsync(pair.Token);
        await pair.Exit.WaitForAcknowledgementAsync(pair.Token);
        // One packet is sent through the exit shim and received on the client side before
        // monitoring starts, so the forwarded counter is already at least 1.
        await pair.ExitWg.SendToAsync(new byte[1000], SocketFlags.None, new IPEndPoint(IPAddress.Loopback, pair.ExitOptions.LocalShimPort));
        await TestPairs.ReceiveAsync(pair.ClientWg);
        using var stop = new CancellationTokenSource();

        var state = new ServiceStatusState();
        state.SetContext("client", ClientFailoverMode.LeakProtection, ClientTrafficMode.WholeDevice);
        state.Update("Protected", true, true);
        var reported = new TaskCompletionSource<TransportTelemetry>();
        // The callback runs for every sample, so TrySetResult keeps the later calls from throwing.
        // The state is still updated on every sample.
        var monitor = TransportTelemetryMonitor.RunAsync(client, sample => { state.UpdateTransport(sample); reported.TrySetResult(sample); }, stop.Token);
        // The timeout turns a monitor that never reports into a test failure instead of a hang.
        var telemetry = await reported.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(telemetry.ForwardedPackets >= 1);
        Assert.Equal("disabled", telemetry.DirectPathStatus);

        // A unique pipe name keeps parallel or leftover test runs from connecting to each other.
        var pipeName = "CyneLio.Test." + Guid.NewGuid().ToString("N");
        await using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Both ends must connect concurrently, since each call waits for the other.
        await Task.WhenAll(server.WaitForConnectionAsync(), pipe.ConnectAsync());
        var answer = StatusPipe.AnswerAsync(server, state, CancellationToken.None);
        // A UTF8Encoding without a preamble keeps a BOM from being prepended to the "status"
        // request line.
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
        await writer.WriteLineAsync("status");
        var status = JsonSerializer.Deserialize<TrayStatus>((await reader.ReadLineAsync())!, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        await answer;
        // The modes come back as the same kebab-case names the parsers accept.
        Assert.Equal(("Protected", "client", "leak-protection", "whole-device", "idle"), (status.Phase, status.Role, status.FailoverMode, status.TrafficMode, status.PathDiagnosticState));
        Assert.True(status.TunnelConnected && status.WholeDeviceProtected);
        // This compares against the state rather than the first sample, because the monitor may
        // have updated the state again since then.
        Assert.Equal(state.Read().ForwardedPackets, status.ForwardedPackets);
        Assert.NotNull(status.LastTransportCheckUtc);

        stop.Cancel();
        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => monitor);
    }

    [Fact]
    public void TunnelRoutesEverythingButTheRelayAndTheGameFilterKeepsPublicAddresses()
    {
        var blocks = WireGuardController.AllIpv4Except([IPAddress.Parse("203.0.113.7")]);
        Assert.Equal(32, blocks.Count);
        Assert.Contains("0.0.0.0/1", blocks);
        Assert.Contains("203.0.113.6/32", blocks);
        Assert.DoesNotContain(blocks, block => block.StartsWith("203.0.113.7/", StringComparison.Ordinal));
        // With nothing excluded, the whole range stays one /0 block.
        Assert.Equal(["0.0.0.0/0"], WireGuardController.AllIpv4Except([]));

        using var identity = new WireGuardIdentity(new byte[32], new byte[32]);
        // With no peer key or endpoint, the configuration has no [Peer] section. "Table = off"
        // keeps WireGuard from installing routes itself.
        var standby = WireGuardController.BuildConfiguration(identity, EndpointRole.Client, 51822, null, null, []);
        Assert.Contains("Table = off", standby);
        Assert.Contains("MTU = 1360", standby);
        Assert.DoesNotContain("[Peer]", standby);
        var exit = WireGuardController.BuildConfiguration(identity, EndpointRole.Exit, 51832, new byte[32], new IPEndPoint(IPAddress.Loopback, 51831), ["0.0.0.0/0"]);
        Assert.Contains("Endpoint = 127.0.0.1:51831", exit);
        Assert.Contains("AllowedIPs = 10.77.0.2/32", exit);

        foreach (var address in new[] { "8.8.8.8", "203.0.114.1" })
            Assert.True(Aion2EndpointStore.IsRoutablePublicIpv4(IPAddress.Parse(address)), address);
        foreach (var address in new[] { "10.1.2.3", "172.16.0.1", "192.168.1.1", "127.0.0.1", "100.64.0.1", "169.254.1.1", "224.0.0.1", "0.0.0.0", "203.0.113.5", "::1" })
            Assert.False(Aion2EndpointStore.IsRoutablePublicIpv4(IPAddress.Parse(address)), address);
    }
}
