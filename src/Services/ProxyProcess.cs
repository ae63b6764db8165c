/*
 * Runs a small HTTP proxy on a loopback port for one session and sends every browser connection
 * through the session's upstream node. StartAsync binds the port and starts an accept loop. Each
 * accepted connection goes to HandleAsync, which reads the request head and opens a tunnel with
 * OpenTunnelAsync: an HTTP CONNECT or SOCKS5 handshake with the node, optionally after a SOCKS5
 * hop through the user's local proxy. It then pumps bytes both ways. Every socket, browser side
 * and node side, is recorded in _open, which DisposeAsync sweeps after cancelling _stop.
 * VerifyEgressAsync sends a request through the proxy itself and compares the address it reports
 * with the node's host.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using TelsaVex.Client.Models;

namespace TelsaVex.Client.Services;

/// <summary>
/// The user's own SOCKS5 proxy; when enabled, the node is reached through it.
/// </summary>
public sealed class LocalSocks5ProxySettings
{
    /// <summary>
    /// When false, OpenTunnelAsync dials the node directly and ignores Host, Port, Username and
    /// Password.
    /// </summary>
    public bool Enabled { get; set; }
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

/// <summary>
/// Verified is true only when the reported address equals the node's host text, ignoring case;
/// Error is empty in exactly that case.
/// </summary>
public sealed record ProxyEgressCheck(bool Verified, string NodeAddress, string EgressAddress, string Error, DateTimeOffset CheckedAt);

/// <summary>
/// A store window's HTTP proxy on 127.0.0.1; every connection goes through the session's node.
/// </summary>
public sealed class ProxyProcess : IAsyncDisposable
{
    private readonly ProxyConfiguration _upstream;
    private readonly string _sessionId;
    private readonly LocalSocks5ProxySettings _localSocks5;
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Used as a concurrent set in which only the keys matter, so DisposeAsync can close
    /// connections that are still in use.
    /// </summary>
    private readonly ConcurrentDictionary<Socket, byte> _open = new();
    private Task _acceptLoop = Task.CompletedTask;

    private ProxyProcess(ProxyConfiguration upstream, string sessionId, LocalSocks5ProxySettings localSocks5)
    {
        _upstream = upstream;
        _sessionId = sessionId;
        _localSocks5 = localSocks5;
    }

    public int Port { get; private set; }

    public string ProxyServer => $"http://127.0.0.1:{Port}";

    public static Task<ProxyProcess> StartAsync(
        ProxyConfiguration upstream,
        string sessionId,
        LocalSocks5ProxySettings localSocks5,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only "http" and "socks5" pass, compared exactly, so "HTTP" or "https" throws before any
        // socket opens.
        if (upstream.Scheme is not ("http" or "socks5"))
        {
            throw new InvalidOperationException($"不支持的代理节点协议：{upstream.Scheme}");
        }
        progress?.Report("正在启动本地代理…");
        var proxy = new ProxyProcess(upstream, sessionId, localSocks5);
        proxy._listener.Start();
        proxy.Port = ((IPEndPoint)proxy._listener.LocalEndpoint).Port;
        proxy._acceptLoop = proxy.AcceptLoopAsync();
        ClientLog.Info("Local proxy started", $"session {sessionId}: {proxy.ProxyServer} -> {upstream.Scheme}://{upstream.Host}:{upstream.Port}");
        progress?.Report($"本地代理已就绪：127.0.0.1:{proxy.Port}");
        return Task.FromResult(proxy);
    }

    /// <summary>
    /// Fetches EgressCheckUrl through this proxy, so the request takes the browser's path, and
    /// expects JSON whose "ip" property names the egress address. The comparison with the node host
    /// is plain text, with no name lookup.
    /// </summary>
    public async Task<ProxyEgressCheck> VerifyEgressAsync(CancellationToken cancellationToken)
    {
        var node = _upstream.Host;
        try
        {
            using var http = new HttpClient(new HttpClientHandler { Proxy = new WebProxy(ProxyServer) }) { Timeout = TimeSpan.FromSeconds(30) };
            using var document = JsonDocument.Parse(await http.GetStringAsync(_upstream.EgressCheckUrl, cancellationToken));
            var egress = document.RootElement.GetProperty("ip").GetString() ?? string.Empty;
            var verified = string.Equals(egress, node, StringComparison.OrdinalIgnoreCase);
            ClientLog.Info("Proxy egress checked", $"session {_sessionId}: node {node}, egress {egress}");
            return new(verified, node, egress, verified ? string.Empty : $"出口地址 {egress} 与节点地址 {node} 不一致", DateTimeOffset.UtcNow);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Any failure except the caller's cancellation becomes an unverified result: the
            // 30-second HttpClient timeout, a non-success status, or a reply without "ip". The
            // caller's cancellation propagates.
            ClientLog.Info("Proxy egress check failed", $"session {_sessionId}: {exception.Message}");
            return new(false, node, string.Empty, $"出口检测失败：{exception.Message}", DateTimeOffset.UtcNow);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_stop.IsCancellationRequested) return;
        // Order matters. Cancelling first makes Track close any socket added from now on, and
        // stopping the listener ends the pending accept. Disposing the tracked sockets then breaks
        // the reads and writes that handlers wait on, so those handlers reach their finally
        // blocks.
        _stop.Cancel();
        _listener.Stop();
        foreach (var socket in _open.Keys) socket.Dispose();
        await _acceptLoop;
        ClientLog.Info("Local proxy stopped", $"session {_sessionId}");
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            Socket socket;
            try
            {
                // Throws when stopping; any other accept error also ends the loop, after logging,
                // and no further connection is accepted.
                socket = await _listener.AcceptSocketAsync(_stop.Token);
            }
            catch (Exception exception)
            {
                if (!_stop.IsCancellationRequested) ClientLog.Error($"Local proxy stopped accepting (session {_sessionId})", exception);
                return;
            }
            Track(socket);
            _ = HandleAsync(socket);
        }
    }

    // A socket opened after DisposeAsync began is closed at once, so none outlives it.
    private void Track(Socket socket)
    {
        // Adding before checking closes a race with DisposeAsync: if the stop isn't seen here, the
        // socket was added before cancellation and so before the sweep began.
        _open[socket] = 0;
        if (_stop.IsCancellationRequested) socket.Dispose();
    }

    private void Close(Socket? socket)
    {
        if (socket is null) return;
        _open.TryRemove(socket, out _);
        socket.Dispose();
    }

    private async Task HandleAsync(Socket socket)
    {
        NetworkStream? node = null;
        try
        {
            using var browser = new NetworkStream(socket, ownsSocket: true);
            var head = await ReadHeadAsync(browser, _stop.Token);
            var lines = head?.Split("\r\n");
            var request = lines?[0].Split(' ');
            // A connection is dropped without a reply in three cases: it closes before a blank
            // line, its head doesn't end within 65,536 bytes, or its request line doesn't have
            // exactly three space-separated parts.
            if (lines is null || request is not { Length: 3 }) return;
            var connect = request[0] == "CONNECT";
            if (!Uri.TryCreate(connect ? $"tcp://{request[1]}" : request[1], UriKind.Absolute, out var target)
                || target.Port < 1 || !connect && target.Scheme != "http")
            {
                await ReplyAsync(browser, "400 Bad Request", "只支持 CONNECT 或 http:// 请求");
                return;
            }
            // Any brackets are trimmed so an IPv6 literal is passed bare; HttpConnectAsync adds
            // them back, while SOCKS5 sends the text as a name.
            var (host, port) = (target.IdnHost.Trim('[', ']'), target.Port);
            try
            {
                node = await OpenTunnelAsync(host, port);
            }
            catch (Exception exception) when (!_stop.IsCancellationRequested)
            {
                // OpenTunnelAsync's 15-second limit surfaces as OperationCanceledException. While
                // stopping, the filter skips this reply and the outer catch ends the handler.
                var reason = exception is OperationCanceledException ? "连接代理节点超时" : exception.Message;
                ClientLog.Info("Proxy tunnel failed", $"session {_sessionId}: {host}:{port}: {reason}");
                await ReplyAsync(browser, "502 Bad Gateway", $"无法通过代理节点连接 {host}:{port}：{reason}");
                return;
            }
            if (connect)
            {
                await browser.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray(), _stop.Token);
            }
            else
            {
                // Connection: close keeps a reused browser connection from reaching this target
                // with a request meant for another host.
                var slash = request[1].IndexOf('/', "http://".Length);
                var text = new StringBuilder($"{request[0]} {(slash < 0 ? "/" : request[1][slash..])} {request[2]}\r\n");
                // Proxy-* headers such as Proxy-Authorization never reach the target, and any
                // Connection header gives way to the one appended below.
                foreach (var line in lines.Skip(1).Where(line => !line.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)
                    && !line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase)))
                {
                    text.Append(line).Append("\r\n");
                }
                // Latin-1 maps each char back to the byte it was read from, so the header bytes
                // reach the node unchanged.
                await node.WriteAsync(Encoding.Latin1.GetBytes(text.Append("Connection: close\r\n\r\n").ToString()), _stop.Token);
            }
            await Task.WhenAll(PumpAsync(browser, node), PumpAsync(node, browser));
        }
        catch
        {
            // The browser or the node closed the connection, or the proxy is stopping.
        }
        finally
        {
            Close(node?.Socket);
            Close(socket);
        }
    }

    // One direction of a tunnel: the end of input is passed on as a half close; an error closes both.
    private static async Task PumpAsync(NetworkStream from, NetworkStream to)
    {
        try
        {
            await from.CopyToAsync(to);
            // Half close: the peer sees end of input while the other direction keeps flowing.
            to.Socket.Shutdown(SocketShutdown.Send);
        }
        catch
        {
            // Disposing both streams makes the opposite pump fail too, so one error ends the whole
            // tunnel.
            from.Dispose();
            to.Dispose();
        }
    }

    private async Task<NetworkStream> OpenTunnelAsync(string host, int port)
    {
        // One 15-second limit, also ended by DisposeAsync, covers the connect and every handshake
        // below.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        var token = timeout.Token;
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        Track(socket);
        try
        {
            var local = _localSocks5;
            // With the local proxy enabled, the chain is local proxy, then node, then target. The
            // local proxy is asked for the node's host and port, and the node handshake runs
            // inside that tunnel.
            await socket.ConnectAsync(local.Enabled ? local.Host : _upstream.Host, local.Enabled ? local.Port : _upstream.Port, token);
            var stream = new NetworkStream(socket, ownsSocket: true);
            if (local.Enabled)
            {
                await Socks5ConnectAsync(stream, _upstream.Host, _upstream.Port, local.Username, local.Password, token);
            }
            await (_upstream.Scheme == "socks5"
                ? Socks5ConnectAsync(stream, host, port, _upstream.Username, _upstream.Password, token)
                : HttpConnectAsync(stream, host, port, token));
            return stream;
        }
        catch
        {
            // The half-built connection is closed and removed from _open before the error reaches
            // HandleAsync.
            Close(socket);
            throw;
        }
    }

    private async Task HttpConnectAsync(NetworkStream stream, string host, int port, CancellationToken token)
    {
        // A host containing ':' is an IPv6 literal and is bracketed: 2001:db8::1 with 443 gives
        // "[2001:db8::1]:443".
        var target = host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}";
        var request = $"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\n";
        if (_upstream.Username.Length > 0)
        {
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_upstream.Username}:{_upstream.Password}"));
            request += $"Proxy-Authorization: Basic {credentials}\r\n";
        }
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request + "\r\n"), token);
        var status = (await ReadHeadAsync(stream, token) ?? throw new IOException("HTTP 代理节点关闭了连接")).Split("\r\n")[0];
        // Passes when the status line's second token starts with '2', as in "HTTP/1.1 200
        // Connection established"; a 407 reply throws.
        if (status.Split(' ') is not [_, ['2', ..], ..])
        {
            throw new IOException($"HTTP 代理节点拒绝连接：{status}");
        }
    }

    private static async Task Socks5ConnectAsync(NetworkStream stream, string host, int port, string username, string password, CancellationToken token)
    {
        // The greeting offers exactly one method, 2 (username/password) or 0 (none), and the reply
        // must choose that same one.
        byte method = username.Length > 0 ? (byte)2 : (byte)0;
        await stream.WriteAsync(new byte[] { 5, 1, method }, token);
        var choice = await ReadExactAsync(stream, 2, token);
        if (choice[0] != 5 || choice[1] != method) throw new IOException("SOCKS5 代理不接受该认证方式");
        if (method == 2)
        {
            var user = Encoding.UTF8.GetBytes(username);
            var pass = Encoding.UTF8.GetBytes(password);
            await stream.WriteAsync((byte[])[1, (byte)user.Length, .. user, (byte)pass.Length, .. pass], token);
            if ((await ReadExactAsync(stream, 2, token))[1] != 0) throw new IOException("SOCKS5 代理认证失败");
        }
        var name = Encoding.ASCII.GetBytes(host);
        // Always uses address type 3, a domain name, even for an IP literal; the port is
        // big-endian, so 443 is sent as 0x01 0xBB.
        await stream.WriteAsync((byte[])[5, 1, 0, 3, (byte)name.Length, .. name, (byte)(port >> 8), (byte)port], token);
        var reply = await ReadExactAsync(stream, 4, token);
        if (reply[1] != 0) throw new IOException($"SOCKS5 代理拒绝连接 {host}:{port}（代码 {reply[1]}）");
        // The bound address that follows (IPv4, name or IPv6) and its port are skipped.
        var length = reply[3] == 3 ? (await ReadExactAsync(stream, 1, token))[0] : reply[3] == 4 ? 16 : 4;
        // An IPv4 reply (type 1) reads 4 + 2 more bytes, IPv6 (type 4) 16 + 2, and a name its
        // length byte then length + 2. Any other type is read as IPv4.
        await ReadExactAsync(stream, length + 2, token);
    }

    private static async Task<byte[]> ReadExactAsync(Stream stream, int count, CancellationToken token)
    {
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer, token);
        return buffer;
    }

    // Byte by byte, so what follows the head stays in the socket for the relay.
    private static async Task<string?> ReadHeadAsync(Stream stream, CancellationToken token)
    {
        // The returned text excludes the closing blank line: "A\r\n\r\n" ends at index 4 and
        // yields "A".
        var head = new byte[65536];
        for (var length = 0; length < head.Length; length++)
        {
            if (await stream.ReadAsync(head.AsMemory(length, 1), token) == 0) return null;
            if (head.AsSpan(0, length + 1).EndsWith("\r\n\r\n"u8)) return Encoding.Latin1.GetString(head, 0, length - 3);
        }
        return null;
    }

    private static async Task ReplyAsync(Stream stream, string status, string message)
    {
        var body = Encoding.UTF8.GetBytes(message);
        await stream.WriteAsync(Encoding.UTF8.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{message}"));
    }
}
