/*
 * Tests AgentBridgeServer, the token-guarded local HTTP bridge that hands each request to a
 * delegate in AgentBridgeHandlers, along with AgentBridgeCredentialStore, which loads or creates
 * the bridge's port and token file. Each server test first calls Start with only the handlers it
 * needs; Start picks a free loopback port, starts the server and points the shared HttpClient at
 * it with the bearer token. The test then calls routes with plain HttpClient requests and checks
 * the JSON the server writes back. Dispose stops the server and the client and removes the
 * temporary folder.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using EzBrowser.Core;
using TelsaVex.Client.Services;

namespace TelsaVex.Client.Tests;

/// <summary>
/// xUnit makes a new instance for each test, so every test gets its own server, client, log list
/// and folder.
/// </summary>
public sealed class AgentBridgeServerTests : IDisposable
{
    private const string Token = "test-token";
    private readonly HttpClient _client = new();
    /// <summary>
    /// Collects every message the server passes to its log callback; the handler-error test expects
    /// this list to stay empty.
    /// </summary>
    private readonly List<string> _logged = new();
    /// <summary>
    /// A unique folder per test instance; only the credential tests write into it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "bridge-tests-" + Guid.NewGuid().ToString("N"));
    private AgentBridgeServer? _server;

    public void Dispose()
    {
        _server?.Dispose();
        _client.Dispose();
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, true);
        }
    }

    [Fact]
    public async Task RequestWithoutTheTokenIsRefused()
    {
        var called = false;
        Start(new AgentBridgeHandlers { ManifestAsync = _ => { called = true; return Task.FromResult<object>(new { }); } });
        // Removes the header Start set, so the request carries no bearer token.
        _client.DefaultRequestHeaders.Authorization = null;

        var response = await _client.GetAsync("v1/manifest");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.False(called);
    }

    [Fact]
    public async Task ManifestIsWrittenAsCamelCaseJson()
    {
        Start(new AgentBridgeHandlers
        {
            ManifestAsync = _ => Task.FromResult<object>(new { SchemaVersion = "1", Accounts = new[] { new { Id = 7u, LaunchUrl = "/v1/accounts/7/launch" } } })
        });

        var body = await _client.GetStringAsync("v1/manifest");

        // Anonymous-object property names come out in camelCase, and the uint 7 is written as a
        // plain JSON number.
        Assert.Equal("""{"schemaVersion":"1","accounts":[{"id":7,"launchUrl":"/v1/accounts/7/launch"}]}""", body);
    }

    /// <summary>
    /// A body with a scripts array must go to the script handler; a body without it, or no body at
    /// all, goes to the plain handler, and flags missing from the body are false.
    /// </summary>
    [Theory]
    [InlineData("""{"allowLogin":true,"requireVerifiedEgress":false,"scripts":["ab12","cd34"]}""", "scripts 12 True False ab12,cd34")]
    [InlineData("""{"allowLogin":false,"requireVerifiedEgress":true}""", "plain 12 False True")]
    [InlineData(null, "plain 12 False False")]
    public async Task LaunchUsesTheScriptHandlerOnlyWhenScriptsAreSent(string? body, string expected)
    {
        var calls = new List<string>();
        Task<object> Record(string call)
        {
            calls.Add(call);
            return Task.FromResult<object>(new { SessionId = "s-1" });
        }
        Start(new AgentBridgeHandlers
        {
            LaunchAccountAsync = (id, login, egress, _) => Record($"plain {id} {login} {egress}"),
            LaunchAccountWithScriptsAsync = (id, login, egress, scripts, _) => Record($"scripts {id} {login} {egress} {string.Join(",", scripts)}")
        });

        // A null body sends the POST with no content, which is the third case.
        var response = await _client.PostAsync("v1/accounts/12/launch", body is null ? null : new StringContent(body));

        Assert.Equal("""{"sessionId":"s-1"}""", await response.Content.ReadAsStringAsync());
        // Exactly one handler ran, and it got account id 12 from the route.
        Assert.Equal([expected], calls);
    }

    [Fact]
    public async Task SessionOperationGetsItsBody()
    {
        string? session = null;
        AgentTypeRequest? received = null;
        Start(new AgentBridgeHandlers
        {
            TypeAsync = (sessionId, request, _) =>
            {
                (session, received) = (sessionId, request);
                return Task.FromResult<object>(new { Typed = true });
            }
        });

        var response = await _client.PostAsync("v1/sessions/s-1/type", new StringContent("""{"selector":"#q","text":"运动鞋","clear":false}"""));

        Assert.Equal("""{"typed":true}""", await response.Content.ReadAsStringAsync());
        // Checks that the route's session id reached the handler and that the JSON fields were
        // bound to AgentTypeRequest, non-ASCII text included.
        Assert.Equal(("s-1", "#q", "运动鞋", false), (session, received!.Selector, received.Text, received.Clear));
    }

    [Theory]
    [InlineData("bridge", 403, "script_not_allowed", "脚本未获授权")]
    [InlineData("missing", 404, "not_found", "店铺会话不存在或已经关闭。")]
    [InlineData("state", 409, "conflict", "会话正在交接中。")]
    [InlineData("service", 502, "service_error", "店铺已暂停。")]
    public async Task HandlerErrorsReachTheAgentWithTheirStatusAndMessage(string kind, int status, string code, string message)
    {
        // The cases show how exceptions map to responses: AgentBridgeException keeps its own
        // status and code, KeyNotFoundException gives 404 not_found, TelsaVexApiException gives
        // 502 service_error even though it carries Forbidden, and InvalidOperationException gives
        // 409 conflict.
        Exception error = kind switch
        {
            "bridge" => new AgentBridgeException(403, "script_not_allowed", message),
            "missing" => new KeyNotFoundException(message),
            "service" => new TelsaVexApiException(message, HttpStatusCode.Forbidden),
            _ => new InvalidOperationException(message)
        };
        // Like MainWindow's events handler, it sets the stream's headers before its session lookup fails.
        Start(new AgentBridgeHandlers
        {
            EventsAsync = async (_, _, response, _) =>
            {
                response.ContentType = "text/event-stream";
                response.SendChunked = true;
                // Yielding first makes the exception come out of the awaited task rather than
                // being thrown synchronously.
                await Task.Yield();
                throw error;
            }
        });

        var response = await _client.GetAsync("v1/sessions/s-1/events");

        Assert.Equal(status, (int)response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal(code, body.RootElement.GetProperty("error").GetString());
        Assert.Equal(message, body.RootElement.GetProperty("message").GetString());
        // These mapped errors are answered without writing anything to the log.
        Assert.Empty(_logged);
    }

    [Fact]
    public async Task EventsStreamWhatTheirHandlerWritesUntilTheServerStops()
    {
        // Captures the token the server passes in, so the test can check later that disposing the
        // server cancels it.
        var handlerToken = CancellationToken.None;
        Start(new AgentBridgeHandlers
        {
            EventsAsync = async (sessionId, after, response, token) =>
            {
                handlerToken = token;
                response.ContentType = "text/event-stream";
                response.SendChunked = true;
                await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($"id: {after + 1}\ndata: {sessionId}\n\n"), token);
                await response.OutputStream.FlushAsync(token);
                // Holds the stream open until the token is cancelled.
                await Task.Delay(Timeout.Infinite, token);
            }
        });

        // ResponseHeadersRead returns as soon as the headers arrive, so the open stream can be
        // read line by line; buffering the whole body would wait forever.
        using var response = await _client.GetAsync("v1/sessions/s-1/events?after=4", HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
        // With after=4 the handler writes event id 5.
        Assert.Equal("id: 5", await reader.ReadLineAsync());
        Assert.Equal("data: s-1", await reader.ReadLineAsync());
        _server!.Dispose();
        var rest = reader.ReadToEndAsync();

        Assert.True(handlerToken.IsCancellationRequested);
        // Disposing must both cancel the handler and end the response stream within five seconds.
        Assert.Same(rest, await Task.WhenAny(rest, Task.Delay(5000)));
    }

    [Fact]
    public void SecondServerOnATakenPortThrows()
    {
        Start(new AgentBridgeHandlers());
        // Uses the port the first server already holds; the using statement disposes this second
        // server.
        using var second = new AgentBridgeServer(_server!.Port, Token, new AgentBridgeHandlers(), (message, _) => _logged.Add(message));

        // Constructing the server does not claim the port; Start does, and it fails there.
        Assert.Throws<HttpListenerException>(second.Start);
    }

    [Fact]
    public void CredentialStoreReadsBackASavedFile()
    {
        var path = Path.Combine(_folder, "agent-bridge.json");
        var saved = new AgentBridgeCredentials { Port = 18767, Token = "abc123", UpdatedAt = DateTimeOffset.UtcNow };

        AgentBridgeCredentialStore.Save(saved, path);
        var loaded = AgentBridgeCredentialStore.LoadOrCreate(18765, path);

        // The port, the token and the exact UpdatedAt all survive the save and load.
        Assert.Equal((saved.Port, saved.Token, saved.UpdatedAt), (loaded.Port, loaded.Token, loaded.UpdatedAt));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void MissingOrBrokenCredentialFileGivesNewCredentials(string? content)
    {
        var path = Path.Combine(_folder, "agent-bridge.json");
        Directory.CreateDirectory(_folder);
        // The null case leaves no file at the path at all.
        if (content is not null)
        {
            File.WriteAllText(path, content);
        }

        var first = AgentBridgeCredentialStore.LoadOrCreate(18765, path);
        var second = AgentBridgeCredentialStore.LoadOrCreate(18765, path);

        Assert.Equal(18765, first.Port);
        Assert.Equal(64, first.Token.Length);
        // The two calls give different tokens, so the second call did not read back credentials
        // that the first one created.
        Assert.NotEqual(first.Token, second.Token);
    }

    private void Start(AgentBridgeHandlers handlers)
    {
        // Binding to port 0 lets the system choose a free port, and stopping the probe releases
        // that port for the server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new AgentBridgeServer(port, Token, handlers, (message, _) => _logged.Add(message));
        _server.Start();
        // The trailing slash lets relative paths such as v1/manifest resolve under the root.
        _client.BaseAddress = new Uri($"http://localhost:{port}/");
        _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
    }
}
