/*
 * Wraps the client HTTP API. An API key buys a bearer token, and SendAuthorizedAsync attaches it
 * to each typed call, refreshing it when less than a minute remains and retrying once after a 401.
 * ReadResponseAsync turns failures into the API exception type, using the server's error text when
 * it is there. Installer downloads use a second HttpClient with no overall timeout, bounded
 * instead by header and stall timeouts, and are checked against the expected SHA-256.
 * AckPolicyAsync remembers each session's applied snapshot id, which the browser-state calls then
 * send as a query parameter.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using TelsaVex.Client.Models;
using System.Collections.Concurrent;
using System.Text.Json;
using TelsaVex.Core;
using System.IO;
using System.IO.Compression;

namespace TelsaVex.Client.Services;

public sealed class TelsaVexApiClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    private static readonly TimeSpan DownloadHeaderTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan DownloadStallTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan StaleInstallerAge = TimeSpan.FromHours(24);

    public const string ServiceBaseUrl = "https://telsavex.example/";

    private readonly HttpClient _httpClient;
    private readonly HttpClient _downloadClient;
    private readonly string _apiKey;
    private readonly string _deviceId;
    private readonly string _deviceName;
    private readonly string _clientVersion;
    private readonly SemaphoreSlim _authenticationLock = new(1, 1);
    private readonly ConcurrentDictionary<string, string> _policySnapshots = new();
    private string _accessToken = string.Empty;
    private DateTimeOffset _tokenExpiresAt = DateTimeOffset.MinValue;

    public TelsaVexApiClient(string apiKey, string deviceId)
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };
        // Uses gzip/deflate decompression and a 30-second overall timeout. The base address comes
        // from an environment variable when it is set and non-empty, and from the built-in
        // constant otherwise.
        _httpClient = new HttpClient(handler)
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("TELSAVEX_SERVICE_URL") is { Length: > 0 } url ? url : ServiceBaseUrl, UriKind.Absolute),
            Timeout = TimeSpan.FromSeconds(30)
        };
        // Has no overall timeout because a large installer can outlast any fixed limit.
        // DownloadUpdateAsync bounds the wait for headers, and WriteInstallerAsync bounds the gaps
        // between data.
        _downloadClient = new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("TELSAVEX_SERVICE_URL") is { Length: > 0 } downloadUrl ? downloadUrl : ServiceBaseUrl, UriKind.Absolute),
            Timeout = Timeout.InfiniteTimeSpan
        };
        _apiKey = apiKey.Trim();
        _deviceId = deviceId;
        _deviceName = Environment.MachineName;
        _clientVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.5.9";
    }

    public async Task AuthenticateAsync(CancellationToken cancellationToken = default)
    {
        // Serializes token requests so two refreshes cannot interleave their writes of the token
        // and its expiry.
        await _authenticationLock.WaitAsync(cancellationToken);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/client/v1/token");
            request.Content = JsonContent.Create(new { device_id = _deviceId, device_name = _deviceName, client_version = _clientVersion });
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // A failed response throws here, which leaves the previous token and expiry unchanged.
            var token = await ReadResponseAsync<TokenResponse>(response, cancellationToken);
            _accessToken = token.AccessToken;
            _tokenExpiresAt = token.ExpiresAt;
        }
        finally
        {
            // Dispose may already have disposed the semaphore while a request was pending.
            // Ignoring that exception keeps the request's own result or error from being replaced.
            try
            {
                _authenticationLock.Release();
            }
            catch (ObjectDisposedException) { }
        }
    }

    public Task<AssignmentResponse> GetAssignmentsAsync(CancellationToken cancellationToken = default)
        => SendAuthorizedAsync<AssignmentResponse>(HttpMethod.Get, "api/client/v1/assignments", null, cancellationToken);

    public Task<ClientUpdateInfo> GetUpdateAsync(CancellationToken cancellationToken = default)
        => SendAuthorizedAsync<ClientUpdateInfo>(HttpMethod.Get, "api/client/v1/update", null, cancellationToken);

    public async Task<string> DownloadUpdateAsync(
        ClientUpdateInfo update,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(update.DownloadPath))
        {
            throw new ArgumentException("更新下载地址为空。", nameof(update));
        }
        if (string.IsNullOrWhiteSpace(update.Sha256))
        {
            throw new ArgumentException("更新校验值为空。", nameof(update));
        }
        // Applies the same one-minute refresh margin as SendAuthorizedAsync, because the download
        // runs its own request loop.
        if (string.IsNullOrWhiteSpace(_accessToken) || _tokenExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(1))
        {
            await AuthenticateAsync(cancellationToken);
        }

        // Runs before each download so temp installers left by earlier runs do not pile up.
        CleanupStaleInstallers();
        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, update.DownloadPath);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            using var headerCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 30-second limit covers only sending the request and receiving headers, since
            // ResponseHeadersRead returns before the body is read.
            headerCancellation.CancelAfter(DownloadHeaderTimeout);
            HttpResponseMessage response;
            try
            {
                response = await _downloadClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    headerCancellation.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter separates a timeout from caller cancellation: when the caller's own
                // token fired, the OperationCanceledException passes through unchanged.
                throw new TelsaVexApiException("下载服务器在 30 秒内没有响应。", HttpStatusCode.RequestTimeout);
            }
            using (response)
            {
                // A first 401 refreshes the token and repeats the request. A second 401 falls
                // through to the non-success error below.
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    await AuthenticateAsync(cancellationToken);
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                {
                    throw new TelsaVexApiException($"客户端下载失败 {(int)response.StatusCode}。", response.StatusCode);
                }

                // Format N gives 32 hex digits, and WriteInstallerAsync opens with CreateNew,
                // which refuses an existing file, so each download gets a fresh file.
                var path = Path.Combine(
                    Path.GetTempPath(),
                    $"TelsaVex-StoreWorkspace-Setup-{Guid.NewGuid():N}.exe");
                var label = $"客户端 v{update.LatestVersion}";
                try
                {
                    await WriteInstallerAsync(response, path, label, progress, cancellationToken);
                    progress?.Report($"正在校验 {label}...");
                    // The file is reopened only after WriteInstallerAsync has returned and closed
                    // its stream, so the hash covers everything written.
                    await using (var stream = new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        131072,
                        useAsync: true))
                    {
                        var digest = await SHA256.HashDataAsync(stream, cancellationToken);
                        // The expected value is trimmed and compared case-insensitively, so an
                        // uppercase or padded digest from the server still matches.
                        var actual = Convert.ToHexString(digest).ToLowerInvariant();
                        if (!actual.Equals(update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException("客户端安装包校验失败，已取消更新。");
                        }
                    }
                }
                catch
                {
                    // Handles write failures, cancellation and a hash mismatch alike: the partial
                    // or rejected file is removed before the exception continues.
                    TryDelete(path);
                    throw;
                }
                // The caller owns the verified file. It stays in the temp folder until someone
                // removes it or CleanupStaleInstallers finds it older than 24 hours.
                return path;
            }
        }
        throw new TelsaVexApiException("客户端下载认证失败。", HttpStatusCode.Unauthorized);
    }

    private static async Task WriteInstallerAsync(
        HttpResponseMessage response,
        string path,
        string label,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // ContentLength is null when the server sends no length, and it is passed on as is.
        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // A bufferSize of 131072 is 128 KiB.
        await using var output = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            131072,
            useAsync: true);
        try
        {
            await ProgressiveDownload.CopyAsync(
                source,
                output,
                total,
                DownloadStallTimeout,
                (received, expected) =>
                    progress?.Report(StoreDownloadPolicy.ProgressLabel(label, received, expected)),
                524288L,
                cancellationToken: cancellationToken);
        }
        catch (TimeoutException exception)
        {
            // A stall surfaces as 408 and truncated content as 206, so callers see a
            // TelsaVexApiException either way.
            throw new TelsaVexApiException(exception.Message, HttpStatusCode.RequestTimeout);
        }
        catch (InvalidDataException exception)
        {
            throw new TelsaVexApiException(exception.Message, HttpStatusCode.PartialContent);
        }
    }

    private static void CleanupStaleInstallers()
    {
        try
        {
            var temp = Path.GetTempPath();
            foreach (var path in Directory.EnumerateFiles(
                temp,
                "TelsaVex-StoreWorkspace-Setup-*.exe"))
            {
                // Age is judged by last write time: a file written 25 hours ago is deleted, while
                // one written 23 hours ago is kept.
                if (File.GetLastWriteTimeUtc(path) < DateTime.UtcNow - StaleInstallerAge)
                {
                    TryDelete(path);
                }
            }
        }
        catch (Exception exception)
        {
            // Errors are logged instead of thrown, so a failed cleanup does not stop the download.
            ClientLog.Error("Stale installer cleanup failed", exception);
        }
    }

    /// <summary>
    /// Deletion failures, such as a file still held open, are logged and swallowed, so the caller
    /// sees the exception that triggered the cleanup.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception)
        {
            // 临时目录清理失败不影响下载结果。
            ClientLog.Error("Installer cleanup failed", exception);
        }
    }

    /// <summary>
    /// An empty anonymous object serializes to {}, so the POST carries a JSON body instead of none.
    /// </summary>
    public Task<LaunchResponse> LaunchStoreAccountAsync(uint accountId, CancellationToken cancellationToken = default)
        => SendAuthorizedAsync<LaunchResponse>(
            HttpMethod.Post,
            $"api/client/v1/accounts/{accountId}/launch",
            new { },
            cancellationToken);

    /// <summary>
    /// EscapeDataString keeps characters such as / or ? in the session id from changing the request
    /// path.
    /// </summary>
    public Task<PolicyHeartbeat> HeartbeatAsync(string sessionId, CancellationToken cancellationToken = default)
        => SendAuthorizedAsync<PolicyHeartbeat>(
            HttpMethod.Post,
            "api/client/v1/sessions/" + Uri.EscapeDataString(sessionId) + "/heartbeat",
            new { },
            cancellationToken);

    public Task<PolicySnapshot> GetPolicyAsync(string sessionId, CancellationToken cancellationToken = default)
        => SendAuthorizedAsync<PolicySnapshot>(
            HttpMethod.Get,
            "api/client/v1/sessions/" + Uri.EscapeDataString(sessionId) + "/policy",
            null,
            cancellationToken);

    public async Task AckPolicyAsync(
        string sessionId,
        PolicySnapshot snapshot,
        bool applied,
        CancellationToken cancellationToken = default)
    {
        await SendAuthorizedAsync<object>(
            HttpMethod.Post,
            "api/client/v1/sessions/" + Uri.EscapeDataString(sessionId) + "/policy-ack",
            new
            {
                snapshot_id = snapshot.Id,
                sha256 = snapshot.Sha256,
                status = applied ? "applied" : "failed",
                error_code = applied ? "" : "install_failed"
            },
            cancellationToken);
        // Only an applied snapshot is recorded, and only after the server accepts the ack. A
        // failed ack throws before this point and leaves the earlier id in place.
        if (applied)
        {
            _policySnapshots[sessionId] = snapshot.Id;
        }
    }

    /// <summary>
    /// Sends an empty snapshot_id when no applied snapshot has been acknowledged for the session.
    /// </summary>
    private string StatePath(string sessionId)
        => "api/client/v1/sessions/" + Uri.EscapeDataString(sessionId)
            + "/browser-state?snapshot_id="
            + Uri.EscapeDataString(_policySnapshots.GetValueOrDefault(sessionId, ""));

    public Task ReportNavigationBlockAsync(
        string sessionId,
        NavigationBlockReport report,
        CancellationToken cancellationToken = default)
        => SendAuthorizedAsync<object>(
            HttpMethod.Post,
            "api/client/v1/sessions/" + Uri.EscapeDataString(sessionId) + "/navigation-blocks",
            report,
            cancellationToken);

    public Task CloseSessionAsync(
        string sessionId,
        string reason,
        CancellationToken cancellationToken = default)
        => SendAuthorizedAsync<object>(
            HttpMethod.Post,
            "api/client/v1/sessions/" + Uri.EscapeDataString(sessionId) + "/close",
            new { reason },
            cancellationToken);

    public Task<BrowserStateEnvelope> GetBrowserStateAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
        => SendAuthorizedAsync<BrowserStateEnvelope>(
            HttpMethod.Get,
            StatePath(sessionId),
            null,
            cancellationToken);

    public Task<BrowserStateSaveResult> SaveBrowserStateAsync(
        string sessionId,
        uint baseRevision,
        EzBrowser.Core.BrowserStateSnapshot state,
        CancellationToken cancellationToken = default)
        => SendAuthorizedAsync<BrowserStateSaveResult>(
            HttpMethod.Put,
            StatePath(sessionId),
            () => BrowserStatePolicy.GzipJson(new
            {
                base_revision = baseRevision,
                state
            }),
            cancellationToken);

    private async Task<T> SendAuthorizedAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken cancellationToken)
    {
        // For example, with the token expiring at 12:00:30 and the clock at 11:59:45, only 45
        // seconds remain. That is inside the one-minute margin, so a new token is fetched first.
        if (string.IsNullOrWhiteSpace(_accessToken) || _tokenExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(1))
        {
            await AuthenticateAsync(cancellationToken);
        }

        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            if (body is not null)
            {
                // A null body sends no content, as GETs do. Any other object that is not a factory
                // is serialized to JSON.
                request.Content = body is Func<HttpContent> factory ? factory() : JsonContent.Create(body);
            }

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                await AuthenticateAsync(cancellationToken);
                continue;
            }
            // On the second attempt a 401 is not retried; it reaches ReadResponseAsync, which
            // throws it.
            return await ReadResponseAsync<T>(response, cancellationToken);
        }
        throw new TelsaVexApiException("客户端认证失败。", HttpStatusCode.Unauthorized);
    }

    private static async Task<T> ReadResponseAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            string message = $"TelsaVex API 返回错误 {(int)response.StatusCode}。";
            try
            {
                // The error body is parsed best-effort. Its error field replaces the generic
                // status message only when it is not blank.
                var error = await response.Content.ReadFromJsonAsync<ApiError>(JsonOptions, cancellationToken);
                if (!string.IsNullOrWhiteSpace(error?.Error))
                {
                    message = error.Error;
                }
            }
            catch
            {
                // 保留 HTTP 状态作为兜底错误，避免响应体协议不一致掩盖真实状态码。
            }
            throw new TelsaVexApiException(message, response.StatusCode);
        }

        // Calls typed as object skip the response body, so an empty success response such as 204
        // does not fail deserialization.
        if (typeof(T) == typeof(object))
        {
            return (T)new object();
        }
        var value = await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken);
        // A body of JSON null deserializes to null and is reported as an error carrying the
        // success status code.
        return value ?? throw new TelsaVexApiException("TelsaVex API 返回了空响应。", response.StatusCode);
    }

    /// <summary>
    /// Disposes the semaphore and both HTTP clients. Nothing here cancels requests that are still
    /// in flight.
    /// </summary>
    public void Dispose()
    {
        _authenticationLock.Dispose();
        _httpClient.Dispose();
        _downloadClient.Dispose();
    }
}
