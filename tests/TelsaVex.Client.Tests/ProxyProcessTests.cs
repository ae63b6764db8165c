/*
 * Runs real upstream proxy nodes and an echo target on loopback, then drives the local
 * ProxyProcess with raw HTTP over TCP. ProxyNodes starts two SOCKS5 nodes and two HTTP nodes with
 * basic credentials, waits until each port accepts connections, and kills them all on dispose. The
 * target replies with the request line and any Proxy-* headers it received, so a test sees exactly
 * what came out of the chain. The tests cover plain requests and CONNECT tunnels through each node
 * type, chaining through a local SOCKS5 proxy, bad node credentials, the egress check, and
 * disposal.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TelsaVex.Client.Models;
using TelsaVex.Client.Services;

namespace TelsaVex.Client.Tests;

/// <summary>
/// Upstream nodes (microsocks, tinyproxy) and an HTTP target on loopback, shared by the tests.
/// </summary>
public sealed class ProxyNodes : IAsyncLifetime
{
    /// <summary>
    /// Every node process started, each one killed, awaited and disposed in DisposeAsync.
    /// </summary>
    private readonly List<Process> _processes = new();
    /// <summary>
    /// Port 0 lets the system pick a free port, which Target reads back after Start.
    /// </summary>
    private readonly TcpListener _target = new(IPAddress.Loopback, 0);

    public int Socks { get; private set; }
    public int Http { get; private set; }
    // Sends from 127.0.0.2: the only address the Http2 node allows, not the address it listens on.
    public int BoundSocks { get; private set; }
    public int Http2 { get; private set; }
    public int Target => ((IPEndPoint)_target.LocalEndpoint).Port;

    public async Task InitializeAsync()
    {
        _target.Start();
        // The accept loop runs in the background for the fixture's lifetime and is deliberately
        // not awaited.
        _ = ServeAsync();
        Socks = await StartAsync("microsocks", "-i 127.0.0.1 -p {0} -u node -P secret");
        // Same credentials as the first SOCKS node, but its outgoing connections are bound to the
        // second loopback address.
        BoundSocks = await StartAsync("microsocks", "-i 127.0.0.1 -p {0} -u node -P secret -b 127.0.0.2");
        Http = await StartTinyproxyAsync("127.0.0.1");
        Http2 = await StartTinyproxyAsync("127.0.0.2");
    }

    public Task DisposeAsync()
    {
        _target.Stop();
        foreach (var process in _processes)
        {
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
        return Task.CompletedTask;
    }

    private async Task<int> StartTinyproxyAsync(string allow)
    {
        var config = Path.GetTempFileName();
        var port = FreePort();
        await File.WriteAllTextAsync(config, $"Port {port}\nListen 127.0.0.1\nTimeout 30\nLogLevel Error\nBasicAuth node secret\nAllow {allow}\n");
        return await StartAsync("tinyproxy", $"-d -c {config}", port);
    }

    private async Task<int> StartAsync(string program, string arguments, int port = 0)
    {
        // Callers that already wrote a port into a config file pass it in; otherwise a fresh free
        // port is substituted for {0}.
        port = port == 0 ? FreePort() : port;
        var info = new ProcessStartInfo(program, string.Format(arguments, port)) { RedirectStandardOutput = true, RedirectStandardError = true };
        var process = Process.Start(info)!;
        _processes.Add(process);
        // Both redirected outputs are read and discarded, so a full pipe cannot stall the child
        // process.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Polls every 50 ms until the port accepts a connection. After 100 refused attempts, about
        // five seconds, the SocketException propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync(IPAddress.Loopback, port);
                return port;
            }
            catch (SocketException) when (attempt < 100)
            {
                await Task.Delay(50);
            }
        }
    }

    private static int FreePort()
    {
        // Binding to port 0 and closing again gives a port number that was free a moment ago.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Answers every request with the request line and the Proxy-* headers it received.
    private async Task ServeAsync()
    {
        // Loops until the listener is stopped, when the pending accept throws and the discarded
        // task ends.
        while (true)
        {
            var client = await _target.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream);
                    // The first line is the request line; header lines follow until the blank line
                    // that ends the headers.
                    var seen = await reader.ReadLineAsync();
                    for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                    {
                        if (line.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)) seen += " | " + line;
                    }
                    var body = Encoding.UTF8.GetBytes($"target saw {seen}");
                    // Connection: close together with an exact Content-Length lets callers simply
                    // read to the end of the stream.
                    await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n").Concat(body).ToArray());
                }
            });
        }
    }
}

[Collection(StubService.Collection)]
public sealed class ProxyProcessTests(ProxyNodes nodes) : IClassFixture<ProxyNodes>
{
    /// <summary>
    /// Credentials match the fixture's nodes unless a test passes another password.
    /// </summary>
    private static ProxyConfiguration Node(string scheme, int port, string password = "secret") =>
        new() { Scheme = scheme, Host = "127.0.0.1", Port = port, Username = "node", Password = password };

    /// <summary>
    /// A default LocalSocks5ProxySettings is used when the test supplies none.
    /// </summary>
    private static Task<ProxyProcess> StartAsync(ProxyConfiguration node, LocalSocks5ProxySettings? local = null) =>
        ProxyProcess.StartAsync(node, "test-session", local ?? new(), null, CancellationToken.None);

    /// <summary>
    /// The returned reader owns the network stream; disposing the reader closes that stream.
    /// </summary>
    private static async Task<StreamReader> SendAsync(ProxyProcess proxy, string request)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, proxy.Port);
        await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(request));
        return new StreamReader(client.GetStream());
    }

    /// <summary>
    /// An absolute-form request, as a browser sends to a proxy, carrying its own Proxy-* headers.
    /// </summary>
    private string Get(string path) =>
        $"GET http://127.0.0.1:{nodes.Target}{path} HTTP/1.1\r\nHost: 127.0.0.1\r\nProxy-Authorization: Basic eA==\r\nProxy-Connection: keep-alive\r\n\r\n";

    [Theory]
    [InlineData("http")]
    [InlineData("socks5")]
    public async Task RequestsReachTheTargetThroughTheNode(string scheme)
    {
        await using var proxy = await StartAsync(Node(scheme, scheme == "http" ? nodes.Http : nodes.Socks));

        using var plain = await SendAsync(proxy, Get("/plain?q=1"));
        // The echo holds only the origin-form request line. The proxy therefore rewrote the
        // absolute URL and removed both Proxy-* headers before forwarding.
        Assert.EndsWith("\r\n\r\ntarget saw GET /plain?q=1 HTTP/1.1", await plain.ReadToEndAsync());

        // Bytes sent right after CONNECT travel through the tunnel once it is up.
        using var tunnel = await SendAsync(proxy, $"CONNECT 127.0.0.1:{nodes.Target} HTTP/1.1\r\n\r\nGET /tunnel HTTP/1.1\r\nHost: x\r\n\r\n");
        var answer = await tunnel.ReadToEndAsync();
        // The tunnel confirmation line comes first, followed by the target's reply to the
        // tunnelled GET.
        Assert.StartsWith("HTTP/1.1 200 Connection Established\r\n\r\nHTTP/1.1 200 OK", answer);
        Assert.EndsWith("target saw GET /tunnel HTTP/1.1", answer);
    }

    [Fact]
    public async Task LocalSocks5CarriesTheConnectionToTheNode()
    {
        // The local SOCKS5 proxy is the bound node, so only traffic routed through it can reach
        // the HTTP node that admits the second loopback address.
        var local = new LocalSocks5ProxySettings { Enabled = true, Host = "127.0.0.1", Port = nodes.BoundSocks, Username = "node", Password = "secret" };
        await using var proxy = await StartAsync(Node("http", nodes.Http2), local);

        using var response = await SendAsync(proxy, Get("/via-local"));

        Assert.EndsWith("target saw GET /via-local HTTP/1.1", await response.ReadToEndAsync());
    }

    [Theory]
    [InlineData("http")]
    [InlineData("socks5")]
    public async Task WrongNodeCredentialsAnswerBadGateway(string scheme)
    {
        await using var proxy = await StartAsync(Node(scheme, scheme == "http" ? nodes.Http : nodes.Socks, "wrong"));

        using var response = await SendAsync(proxy, Get("/"));

        // A failed handshake with the node reaches the client as a 502 response.
        Assert.StartsWith("HTTP/1.1 502 Bad Gateway", await response.ReadToEndAsync());
    }

    [Theory]
    [InlineData(false, "127.0.0.1")]
    [InlineData(true, "127.0.0.2")]
    public async Task EgressCheckComparesTheEchoedAddressWithTheNode(bool sendsFromElsewhere, string egress)
    {
        await using var stub = await StubService.StartAsync();
        // The bound node sends from the second loopback address, so the echoed egress differs from
        // the node address.
        var node = Node("socks5", sendsFromElsewhere ? nodes.BoundSocks : nodes.Socks);
        node.EgressCheckUrl = new Uri(stub.BaseUrl, "api/client/v1/egress").ToString();
        await using var proxy = await StartAsync(node);

        var check = await proxy.VerifyEgressAsync(CancellationToken.None);

        // The check is verified only when the echoed address equals the node address; a mismatch
        // also fills Error.
        Assert.Equal((!sendsFromElsewhere, "127.0.0.1", egress), (check.Verified, check.NodeAddress, check.EgressAddress));
        Assert.Equal(sendsFromElsewhere, check.Error.Length > 0);
    }

    [Fact]
    public async Task DisposeAsyncClosesOpenTunnelsAndStopsListening()
    {
        var proxy = await StartAsync(Node("socks5", nodes.Socks));
        // Opens a tunnel and confirms it is established before disposing the proxy.
        using var tunnel = await SendAsync(proxy, $"CONNECT 127.0.0.1:{nodes.Target} HTTP/1.1\r\n\r\n");
        Assert.Equal("HTTP/1.1 200 Connection Established", await tunnel.ReadLineAsync());

        await proxy.DisposeAsync();

        // Closed by an end of stream or a reset, either way.
        var read = await Record.ExceptionAsync(async () => Assert.Equal(string.Empty, await tunnel.ReadToEndAsync(new CancellationTokenSource(5000).Token)));
        Assert.True(read is null or IOException, read?.ToString());
        using var client = new TcpClient();
        // Connecting after disposal must fail, because the listening port is closed.
        await Assert.ThrowsAsync<SocketException>(() => client.ConnectAsync(IPAddress.Loopback, proxy.Port));
    }
}
