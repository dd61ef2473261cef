/*
 * Opens a UDP port on a UPnP Internet gateway. An SSDP search to the multicast group finds the
 * device description, whose first WANIPConnection or WANPPPConnection service supplies the control
 * URL. A SOAP AddPortMapping call then maps the same external and internal port to this host's
 * address on the path to the gateway. Discovery, the description fetch and the mapping call share
 * one 4-second budget, and failures other than the caller's cancellation are logged and become
 * null. DisposeAsync sends DeletePortMapping for the stored port with a 3-second HTTP timeout and
 * ignores HTTP errors and timeouts.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace PritaLio.Agent;

/// <summary>A UPnP IGD (WANIPConnection) UDP port mapping, found by SSDP on the local network.</summary>
public sealed class UpnpPortMapping : IAsyncDisposable {
    private static readonly IPEndPoint SsdpEndpoint = new(IPAddress.Parse("239.255.255.250"), 1900);
    private static readonly string[] ServiceTypes = [
        "urn:schemas-upnp-org:service:WANIPConnection:1",
        "urn:schemas-upnp-org:service:WANPPPConnection:1"
    ];
    private readonly Uri _controlUrl;
    private readonly string _serviceType;
    private readonly int _port;

    private UpnpPortMapping(Uri controlUrl, string serviceType, int port) {
        _controlUrl = controlUrl;
        _serviceType = serviceType;
        _port = port;
    }

    public static async Task<UpnpPortMapping?> TryCreateAsync(
        IPEndPoint relayEndpoint,
        int port,
        Action<string> log,
        CancellationToken cancellationToken) {
        // An out-of-range port returns null before any network traffic.
        if (port is < 1 or > 65535) return null;
        try {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked token also bounds DiscoverAsync's wait for an SSDP reply; when it fires,
            // the filter below rethrows only if the caller's own token was cancelled.
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            var location = await DiscoverAsync(timeout.Token).ConfigureAwait(false);
            if (location is null) return null;
            using var http = new HttpClient();
            var description = XDocument.Parse(await http.GetStringAsync(location, timeout.Token).ConfigureAwait(false));
            // Matching on local names ignores the description's XML namespace; the first service
            // of either listed type wins.
            var service = description.Descendants()
                .Where(element => element.Name.LocalName == "service")
                .FirstOrDefault(element => ServiceTypes.Contains(Child(element, "serviceType")));
            if (service is null) return null;
            // A relative controlURL is resolved against the description's location.
            var controlUrl = new Uri(location, Child(service, "controlURL"));
            // Non-null because the service was chosen by matching this very value against
            // ServiceTypes.
            var serviceType = Child(service, "serviceType")!;
            // If the location host is not an IP literal, the relay endpoint is used to pick the
            // local address instead.
            var localAddress = LocalAddressToward(location.Host, relayEndpoint);
            // Lease duration 0 asks the gateway for a mapping with no expiry; a non-success HTTP
            // status throws HttpRequestException, which the filter below turns into null.
            await SoapAsync(http, controlUrl, serviceType, "AddPortMapping",
                $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{port}</NewExternalPort><NewProtocol>UDP</NewProtocol>" +
                $"<NewInternalPort>{port}</NewInternalPort><NewInternalClient>{localAddress}</NewInternalClient>" +
                "<NewEnabled>1</NewEnabled><NewPortMappingDescription>CyneLio direct path</NewPortMappingDescription>" +
                "<NewLeaseDuration>0</NewLeaseDuration>", timeout.Token).ConfigureAwait(false);
            log($"direct-path UPnP mapped UDP {port}");
            return new UpnpPortMapping(controlUrl, serviceType, port);
        } catch (Exception error) when (error is HttpRequestException or SocketException or OperationCanceledException or
                                         System.Xml.XmlException or UriFormatException or InvalidOperationException) {
            // Separates the caller's cancellation, which propagates, from the internal 4-second
            // timeout, which is reported as UPnP being unavailable.
            if (cancellationToken.IsCancellationRequested) throw;
            log("direct-path UPnP unavailable");
            return null;
        }
    }

    public async ValueTask DisposeAsync() {
        // An HttpClient timeout surfaces as OperationCanceledException, which is ignored below
        // along with HTTP errors.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        try {
            await SoapAsync(http, _controlUrl, _serviceType, "DeletePortMapping",
                $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{_port}</NewExternalPort><NewProtocol>UDP</NewProtocol>",
                CancellationToken.None).ConfigureAwait(false);
        } catch (Exception error) when (error is HttpRequestException or OperationCanceledException) {
        }
    }

    private static async Task<Uri?> DiscoverAsync(CancellationToken cancellationToken) {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Binding to an ephemeral port lets the socket receive the unicast replies to the
        // multicast search.
        socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        // MX 2 asks devices to answer within 2 seconds, and ST limits the search to Internet
        // gateway devices.
        var search = Encoding.ASCII.GetBytes(
            "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\n" +
            "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n");
        await socket.SendToAsync(search, SocketFlags.None, SsdpEndpoint, cancellationToken).ConfigureAwait(false);
        var buffer = new byte[2048];
        // Only the first reply is read; if it has no usable LOCATION header, discovery returns
        // null without waiting for other devices.
        var received = await socket.ReceiveAsync(buffer, SocketFlags.None, cancellationToken).ConfigureAwait(false);
        foreach (var line in Encoding.ASCII.GetString(buffer, 0, received).Split("\r\n")) {
            // The header name is matched case-insensitively, and only an absolute http location is
            // accepted.
            if (line.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase) &&
                Uri.TryCreate(line["LOCATION:".Length..].Trim(), UriKind.Absolute, out var location) &&
                location.Scheme == Uri.UriSchemeHttp)
                return location;
        }
        return null;
    }

    private static async Task SoapAsync(HttpClient http, Uri controlUrl, string serviceType, string action, string arguments, CancellationToken cancellationToken) {
        // The action element sits in the service type's namespace, and the arguments are inserted
        // as XML that is already formed.
        var body = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
            "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" +
            $"<u:{action} xmlns:u=\"{serviceType}\">{arguments}</u:{action}></s:Body></s:Envelope>";
        using var request = new HttpRequestMessage(HttpMethod.Post, controlUrl) {
            Content = new StringContent(body, Encoding.UTF8, "text/xml")
        };
        // The header value is the quoted "serviceType#action" pair, added without validation so it
        // is sent exactly as written.
        request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{serviceType}#{action}\"");
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns the trimmed text of the first direct child with that local name, or null when there
    /// is none.
    /// </summary>
    private static string? Child(XElement element, string name) =>
        element.Elements().FirstOrDefault(child => child.Name.LocalName == name)?.Value.Trim();

    private static IPAddress LocalAddressToward(string gatewayHost, IPEndPoint fallback) {
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Port 1900 only fills the endpoint; connecting a UDP socket sends nothing and just fixes
        // the local address the OS would use.
        probe.Connect(IPAddress.TryParse(gatewayHost, out var gateway) ? new IPEndPoint(gateway, 1900) : fallback);
        return ((IPEndPoint)probe.LocalEndPoint!).Address;
    }
}
