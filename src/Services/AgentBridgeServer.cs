/*
 * Runs a localhost HTTP server that checks a bearer token on every request, dispatches each method
 * and path to a delegate in AgentBridgeHandlers, and writes the result back as camelCase JSON. One
 * accept loop hands each context to a thread-pool task. ServeAsync authenticates, RouteAsync
 * matches path segments and reads bodies through ReadAsync, and any failure becomes a status plus
 * an error/message JSON body. All requests share one CancellationTokenSource, so Dispose ends
 * every running handler. Start must be called after construction before anything is served.
 */
using System.IO;
using System.Net;
using System.Text.Json;
using EzBrowser.Core;

namespace TelsaVex.Client.Services;

/// <summary>
/// The Agent Bridge: a local HTTP API on http://localhost:{port}/ for automation agents, each
/// request needing "Authorization: Bearer {token}" and served on its own task.
/// </summary>
public sealed class AgentBridgeServer : IDisposable
{
    private const string JsonType = "application/json; charset=utf-8";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching for request bodies
    /// and responses alike.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly string _token;
    private readonly AgentBridgeHandlers _handlers;
    private readonly Action<string, Exception> _logError;

    public AgentBridgeServer(int port, string token, AgentBridgeHandlers handlers, Action<string, Exception> logError)
    {
        Port = port;
        _token = token;
        _handlers = handlers;
        _logError = logError;
        // Only the "localhost" host prefix is registered, so requests addressed with another host
        // name do not match this listener.
        _listener.Prefixes.Add($"http://localhost:{port}/");
    }

    public int Port { get; }

    /// <summary>
    /// Throws HttpListenerException when the port cannot be bound.
    /// </summary>
    public void Start()
    {
        _listener.Start();
        // The accept loop runs unawaited; its failures surface only through _logError.
        _ = AcceptAsync();
    }

    /// <summary>
    /// Cancels every handler's token, which ends open event streams, and stops the listener.
    /// </summary>
    public void Dispose()
    {
        // Cancelling before Close lets AcceptAsync see the stop when GetContextAsync then fails,
        // so a normal shutdown is not logged as an error.
        _stop.Cancel();
        _listener.Close();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception)
            {
                if (!_stop.IsCancellationRequested)
                {
                    _logError("Agent Bridge stopped accepting requests", exception);
                }
                return;
            }
            // Each request gets its own task so a long handler, such as an open event stream, does
            // not block accepting the next request.
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            try
            {
                // The header must match exactly, including the "Bearer " prefix and its case; a
                // missing header reads as null and fails too.
                if (request.Headers["Authorization"] != $"Bearer {_token}")
                {
                    throw new AgentBridgeException(401, "unauthorized", "Agent Bridge token 缺失或无效。");
                }
                await RouteAsync(request, response, _stop.Token);
            }
            catch (Exception exception)
            {
                // Arms are tried in order: a refusal keeps its own status, KeyNotFoundException
                // gives 404, service errors 502, InvalidOperationException 409 except
                // ObjectDisposedException (a subclass that falls to 500), and cancellation gives
                // 503 only once the bridge is stopping.
                var (status, code, message) = exception switch
                {
                    AgentBridgeException refusal => (refusal.Status, refusal.Code, refusal.Message),
                    KeyNotFoundException => (404, "not_found", exception.Message),
                    TelsaVexApiException => (502, "service_error", exception.Message),
                    InvalidOperationException when exception is not ObjectDisposedException => (409, "conflict", exception.Message),
                    OperationCanceledException when _stop.IsCancellationRequested => (503, "bridge_stopped", "Agent Bridge 已停止。"),
                    _ => (500, "internal_error", "Agent Bridge 内部错误，请查看客户端日志。")
                };
                // Only unexpected failures are logged, and the agent then gets a generic message
                // instead of the exception text.
                if (status == 500)
                {
                    _logError($"Agent Bridge {request.HttpMethod} {request.Url?.AbsolutePath} failed", exception);
                }
                // If an event stream had already started writing, this write throws and the outer
                // catch aborts the connection.
                await WriteAsync(response, status, JsonSerializer.SerializeToUtf8Bytes(new { error = code, message }, Json), JsonType);
            }
            response.Close();
        }
        catch (Exception exception) when (exception is HttpListenerException or InvalidOperationException or IOException)
        {
            // The agent went away, the listener stopped, or an event stream had already sent its
            // headers when it failed: the connection is dropped.
            response.Abort();
        }
    }

    private async Task RouteAsync(HttpListenerRequest request, HttpListenerResponse response, CancellationToken token)
    {
        var h = _handlers;
        var method = request.HttpMethod;
        // Slashes at both ends are trimmed before splitting, so "/v1/sessions/abc/tabs/" gives
        // ["v1","sessions","abc","tabs"], and each segment is unescaped.
        var path = request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        // Screenshot and events write their own non-JSON responses, so they are matched before the
        // switch that serializes a result.
        if (method == "GET" && path is ["v1", "sessions", var shotSession, "screenshot"])
        {
            var shot = await h.ScreenshotAsync!(shotSession, token);
            await WriteAsync(response, 200, shot.Bytes, shot.ContentType);
            return;
        }
        if (method == "GET" && path is ["v1", "sessions", var eventSession, "events"])
        {
            // A missing or non-numeric "after" value leaves the cursor at 0.
            long.TryParse(request.QueryString["after"], out var after);
            await h.EventsAsync!(eventSession, after, response, token);
            return;
        }
        // A body is read only inside the matched arm. A launch id that is not a uint matches no
        // arm and gets 404. Calling an unset handler through ! throws NullReferenceException,
        // which maps to 500.
        object result = (method, path) switch
        {
            ("GET", ["v1", "manifest"]) => await h.ManifestAsync!(token),
            ("POST", ["v1", "accounts", var id, "launch"]) when uint.TryParse(id, out var accountId) => await LaunchAsync(accountId, await ReadAsync<LaunchBody>(request, token), token),
            ("GET", ["v1", "sessions"]) => await h.SessionsAsync!(token),
            ("GET", ["v1", "sessions", var s]) => await h.SessionAsync!(s, token),
            ("POST", ["v1", "sessions", var s, "egress"]) => await h.EgressAsync!(s, token),
            ("POST", ["v1", "sessions", var s, "close"]) => await h.CloseSessionAsync!(s, token),
            ("POST", ["v1", "sessions", var s, "navigate"]) => await h.NavigateAsync!(s, await ReadAsync<AgentNavigateRequest>(request, token), token),
            ("POST", ["v1", "sessions", var s, "evaluate"]) => await h.EvaluateAsync!(s, await ReadAsync<AgentEvaluateRequest>(request, token), token),
            ("POST", ["v1", "sessions", var s, "click"]) => await h.ClickAsync!(s, await ReadAsync<AgentElementRequest>(request, token), token),
            ("POST", ["v1", "sessions", var s, "type"]) => await h.TypeAsync!(s, await ReadAsync<AgentTypeRequest>(request, token), token),
            ("POST", ["v1", "sessions", var s, "select"]) => await h.SelectAsync!(s, await ReadAsync<AgentSelectRequest>(request, token), token),
            ("POST", ["v1", "sessions", var s, "scroll"]) => await h.ScrollAsync!(s, await ReadAsync<AgentScrollRequest>(request, token), token),
            ("POST", ["v1", "sessions", var s, "wait"]) => await h.WaitAsync!(s, await ReadAsync<AgentWaitRequest>(request, token), token),
            ("POST", ["v1", "sessions", var s, "handoff"]) => await h.HandoffAsync!(s, await ReadAsync<AgentHandoffRequest>(request, token), token),
            ("POST", ["v1", "sessions", var s, "resume"]) => await h.ResumeAsync!(s, await ReadAsync<AgentResumeRequest>(request, token), token),
            ("POST", ["v1", "sessions", var s, "input"]) => await h.InputAsync!(s, await ReadAsync<AgentInputRequest>(request, token), token),
            ("POST", ["v1", "sessions", var s, "upload"]) => await h.UploadAsync!(s, await ReadAsync<AgentUploadRequest>(request, token), token),
            ("POST", ["v1", "sessions", var s, "storage", "export"]) => await h.StorageExportAsync!(s, await ReadAsync<AgentStorageExportRequest>(request, token), token),
            ("POST", ["v1", "sessions", var s, "storage", "import"]) => await h.StorageImportAsync!(s, await ReadAsync<AgentStorageImportRequest>(request, token), token),
            ("GET", ["v1", "sessions", var s, "page"]) => await h.PageAsync!(s, token),
            ("GET", ["v1", "sessions", var s, "snapshot"]) => await h.SnapshotAsync!(s, token),
            ("GET", ["v1", "sessions", var s, "tabs"]) => await h.TabsAsync!(s, token),
            ("DELETE", ["v1", "sessions", var s, "tabs", var tab]) => await h.CloseTabAsync!(s, tab, token),
            ("POST", ["v1", "sessions", var s, "tabs", var tab, "activate"]) => await h.ActivateTabAsync!(s, tab, token),
            _ => throw new AgentBridgeException(404, "unknown_route", "Agent Bridge 没有这个接口。")
        };
        await WriteAsync(response, 200, JsonSerializer.SerializeToUtf8Bytes(result, Json), JsonType);
    }

    /// <summary>
    /// A "scripts" field present in the body, even an empty list, selects the script-aware launch;
    /// an absent or null one uses the plain launch.
    /// </summary>
    private Task<object> LaunchAsync(uint accountId, LaunchBody body, CancellationToken token) => body.Scripts is { } scripts
        ? _handlers.LaunchAccountWithScriptsAsync!(accountId, body.AllowLogin, body.RequireVerifiedEgress, scripts, token)
        : _handlers.LaunchAccountAsync!(accountId, body.AllowLogin, body.RequireVerifiedEgress, token);

    private static async Task<T> ReadAsync<T>(HttpListenerRequest request, CancellationToken token)
    {
        try
        {
            // A request without a body is read as an empty object: its fields keep their defaults.
            var body = request.HasEntityBody ? request.InputStream : new MemoryStream("{}"u8.ToArray());
            // A body that is the JSON literal null deserializes to null and is rethrown as
            // JsonException, so it is reported as invalid JSON.
            return await JsonSerializer.DeserializeAsync<T>(body, Json, token) ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new AgentBridgeException(400, "invalid_json", "请求体不是有效的 JSON。");
        }
    }

    private static async Task WriteAsync(HttpListenerResponse response, int status, byte[] body, string contentType)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        // The length is set before writing so the response goes out with a fixed Content-Length
        // rather than chunked.
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }

    /// <summary>
    /// The body binds through the record's constructor; Web defaults match allowLogin,
    /// requireVerifiedEgress and scripts case-insensitively, and missing booleans stay false.
    /// </summary>
    private sealed record LaunchBody(bool AllowLogin, bool RequireVerifiedEgress, List<string>? Scripts);
}
