// Stand-in for the TelsaVex service, not the service itself: an ASP.NET Core minimal API on
// loopback that answers every route TelsaVexApiClient calls. API keys, accounts, nodes, the policy
// document and the update come from data.json beside it; tokens, sessions and browser state live
// in memory, so a restart forgets them. It compiles the client's models so both speak one JSON.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using EzBrowser.Core;
using TelsaVex.Client.Models;
using TelsaVex.Client.Services;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddRequestDecompression();
var app = builder.Build();
app.UseRequestDecompression();

var dataOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
var data = JsonSerializer.Deserialize<StubData>(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data.json")), dataOptions)!;
var installerPath = Path.Combine(AppContext.BaseDirectory, data.Update.Installer);
foreach (var entry in data.Accounts)
{
    entry.Account.Node = data.Nodes.First(node => node.Node.Id == entry.NodeId).Node;
}
var tokens = new ConcurrentDictionary<string, Grant>(StringComparer.Ordinal);
var sessions = new ConcurrentDictionary<string, Session>(StringComparer.Ordinal);
// Browser state is kept per account and policy snapshot, so a later session of the same account
// gets back what an earlier one saved under the same snapshot.
var states = new Dictionary<(uint, string), BrowserStateEnvelope>();

static IResult Error(int status, string message) => Results.Json(new ApiError { Error = message }, statusCode: status);
static string BearerOf(HttpContext context)
{
    var header = context.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : string.Empty;
}
static string Sha256Hex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
static Grant GrantOf(HttpContext context) => (Grant)context.Items[nameof(Grant)]!;
IResult SessionGone() => Error(404, "会话不存在或已关闭。");
Session? OpenSession(HttpContext context, string id)
    => sessions.TryGetValue(id, out var session) && session.ApiKey == GrantOf(context).ApiKey ? session : null;
// Browser state may only be read or written under the snapshot the session acknowledged as applied.
bool AppliedSnapshot(HttpContext context, Session session)
    => context.Request.Query["snapshot_id"].ToString() is { Length: > 0 } id && id == session.AppliedSnapshotId;

app.MapPost("/api/client/v1/token", (HttpContext context, TokenRequest body) =>
{
    var apiKey = BearerOf(context);
    if (!data.ApiKeys.ContainsKey(apiKey))
    {
        return Error(401, "API 密钥无效或已停用。");
    }
    if (string.IsNullOrWhiteSpace(body.DeviceId))
    {
        return Error(400, "缺少设备 ID。");
    }
    var token = new TokenResponse
    {
        AccessToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)),
        ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(data.TokenMinutes)
    };
    tokens[token.AccessToken] = new Grant(apiKey, body.DeviceId, token.ExpiresAt);
    return Results.Json(token);
});

// Answers with the address the request came from; fetched through a node proxy it shows the
// node's egress address.
app.MapGet("/api/client/v1/egress", (HttpContext context) =>
{
    var address = context.Connection.RemoteIpAddress;
    return Results.Json(new { ip = (address is { IsIPv4MappedToIPv6: true } ? address.MapToIPv4() : address)?.ToString() ?? string.Empty });
});

var api = app.MapGroup("/api/client/v1").AddEndpointFilter(async (invocation, next) =>
{
    if (!tokens.TryGetValue(BearerOf(invocation.HttpContext), out var grant) || grant.ExpiresAt <= DateTimeOffset.UtcNow)
    {
        return Error(401, "访问令牌无效或已过期。");
    }
    invocation.HttpContext.Items[nameof(Grant)] = grant;
    return await next(invocation);
});

api.MapGet("/assignments", (HttpContext context) =>
{
    var accounts = data.Accounts.Where(entry => data.ApiKeys[GrantOf(context).ApiKey].Contains(entry.Account.Id)).Select(entry => entry.Account).ToList();
    return Results.Json(new AssignmentResponse
    {
        Accounts = accounts,
        Nodes = accounts.Select(account => account.Node).DistinctBy(node => node.Id).ToList()
    });
});

api.MapGet("/update", async () => Results.Json(new ClientUpdateInfo
{
    LatestVersion = data.Update.LatestVersion,
    DownloadPath = "api/client/v1/update/download",
    Sha256 = Sha256Hex(await File.ReadAllBytesAsync(installerPath))
}));

api.MapGet("/update/download", () => Results.File(installerPath, "application/octet-stream"));

api.MapPost("/accounts/{accountId}/launch", (HttpContext context, uint accountId) =>
{
    var grant = GrantOf(context);
    var entry = data.Accounts.FirstOrDefault(candidate => candidate.Account.Id == accountId);
    if (entry is null || !data.ApiKeys[grant.ApiKey].Contains(accountId))
    {
        return Error(404, "店铺账号不存在或未分配给此设备。");
    }
    if (!entry.Account.Launchable)
    {
        return Error(403, entry.Account.BlockedReason);
    }
    var account = entry.Account;
    var node = data.Nodes.First(candidate => candidate.Node.Id == entry.NodeId);
    var policy = data.Policy.Deserialize<PolicyDocument>()!;
    policy.Platform = account.Platform;
    policy.PlatformName = account.PlatformName;
    policy.Region = account.Region;
    policy.Timezone = account.Timezone;
    policy.LaunchUrl = entry.LaunchUrl;
    var sha256 = Sha256Hex(JsonSerializer.SerializeToUtf8Bytes(policy));
    var snapshot = new PolicySnapshot { Id = "ps-" + sha256[..16], Sha256 = sha256, Policy = policy };
    var session = new Session(Guid.NewGuid().ToString("N"), grant.ApiKey, account.Id, snapshot);
    sessions[session.Id] = session;
    return Results.Json(new LaunchResponse
    {
        SessionId = session.Id,
        Store = new LaunchStore { Id = account.StoreId, Name = account.StoreName, ExternalStoreId = account.ExternalStoreId, LaunchUrl = entry.LaunchUrl },
        Account = new LaunchAccount { Id = account.Id, Name = account.Name },
        Proxy = new ProxyConfiguration
        {
            Scheme = node.Node.Protocol,
            Host = node.Node.Ip,
            Port = node.Port,
            Username = node.Username,
            Password = node.Password,
            EgressCheckUrl = $"{context.Request.Scheme}://{context.Request.Host}/api/client/v1/egress"
        },
        BrowserPolicy = policy.BrowserPolicy,
        Credentials = entry.Credentials,
        PolicySnapshot = snapshot
    });
});

api.MapPost("/sessions/{id}/heartbeat", (HttpContext context, string id) =>
{
    if (OpenSession(context, id) is not { } session)
    {
        return SessionGone();
    }
    lock (session)
    {
        return Results.Json(new PolicyHeartbeat
        {
            Mandatory = session.AppliedSnapshotId != session.Snapshot.Id,
            DesiredSnapshotId = session.Snapshot.Id,
            AppliedSnapshotId = session.AppliedSnapshotId,
            Sha256 = session.Snapshot.Sha256,
            PolicyStatus = session.PolicyStatus
        });
    }
});

api.MapGet("/sessions/{id}/policy", (HttpContext context, string id)
    => OpenSession(context, id) is { } session ? Results.Json(session.Snapshot) : SessionGone());

api.MapPost("/sessions/{id}/policy-ack", (HttpContext context, string id, PolicyAck ack) =>
{
    if (OpenSession(context, id) is not { } session)
    {
        return SessionGone();
    }
    if (ack.SnapshotId != session.Snapshot.Id || !ack.Sha256.Equals(session.Snapshot.Sha256, StringComparison.OrdinalIgnoreCase))
    {
        return Error(409, "确认的策略快照不是本会话的当前快照。");
    }
    if (ack.Status is not ("applied" or "failed"))
    {
        return Error(400, "未知的策略确认状态。");
    }
    lock (session)
    {
        session.PolicyStatus = ack.Status;
        if (ack.Status == "applied")
        {
            session.AppliedSnapshotId = ack.SnapshotId;
        }
    }
    app.Logger.LogInformation("Session {Session} policy {Snapshot}: {Status} {Error}", id, ack.SnapshotId, ack.Status, ack.ErrorCode);
    return Results.NoContent();
});

api.MapPost("/sessions/{id}/navigation-blocks", (HttpContext context, string id, NavigationBlockReport report) =>
{
    if (OpenSession(context, id) is not { } session)
    {
        return SessionGone();
    }
    if (string.IsNullOrWhiteSpace(report.Host))
    {
        return Error(400, "缺少被阻止的主机。");
    }
    lock (session)
    {
        session.NavigationBlocks.Add(report);
    }
    app.Logger.LogInformation("Session {Session} blocked {Host} ({Reason})", id, report.Host, report.Reason);
    return Results.NoContent();
});

api.MapPost("/sessions/{id}/close", (HttpContext context, string id, CloseRequest body) =>
{
    if (OpenSession(context, id) is null || !sessions.TryRemove(id, out _))
    {
        return SessionGone();
    }
    app.Logger.LogInformation("Session {Session} closed: {Reason}", id, body.Reason);
    return Results.NoContent();
});

api.MapGet("/sessions/{id}/browser-state", (HttpContext context, string id) =>
{
    if (OpenSession(context, id) is not { } session)
    {
        return SessionGone();
    }
    if (!AppliedSnapshot(context, session))
    {
        return Error(412, "浏览器状态须对应本会话已应用的策略快照。");
    }
    lock (states)
    {
        return Results.Json(states.GetValueOrDefault((session.AccountId, session.AppliedSnapshotId)) ?? new BrowserStateEnvelope());
    }
});

api.MapPut("/sessions/{id}/browser-state", (HttpContext context, string id, StateSave body) =>
{
    if (OpenSession(context, id) is not { } session)
    {
        return SessionGone();
    }
    if (!AppliedSnapshot(context, session))
    {
        return Error(412, "浏览器状态须对应本会话已应用的策略快照。");
    }
    if (body.State is null)
    {
        return Error(400, "缺少浏览器状态。");
    }
    lock (states)
    {
        var key = (session.AccountId, session.AppliedSnapshotId);
        var current = states.GetValueOrDefault(key)?.Revision ?? 0;
        if (body.BaseRevision != current)
        {
            return Error(409, $"浏览器状态已被其他会话更新（当前版本 {current}）。");
        }
        states[key] = new BrowserStateEnvelope { Revision = current + 1, State = body.State };
        return Results.Json(new BrowserStateSaveResult { Revision = current + 1 });
    }
});

app.Run();

sealed record StubData(Dictionary<string, List<uint>> ApiKeys, int TokenMinutes, UpdateData Update, List<NodeData> Nodes, List<AccountData> Accounts, JsonElement Policy);
sealed record UpdateData(string LatestVersion, string Installer);
sealed record NodeData(NodeAssignment Node, int Port, string Username, string Password);
sealed record AccountData(StoreAccountAssignment Account, uint NodeId, LoginCredentials Credentials, string LaunchUrl);
sealed record Grant(string ApiKey, string DeviceId, DateTimeOffset ExpiresAt);
sealed record TokenRequest([property: JsonPropertyName("device_id")] string DeviceId);
sealed record CloseRequest(string Reason);
sealed record PolicyAck(
    [property: JsonPropertyName("snapshot_id")] string SnapshotId,
    string Sha256,
    string Status,
    [property: JsonPropertyName("error_code")] string? ErrorCode);
sealed record StateSave([property: JsonPropertyName("base_revision")] uint BaseRevision, BrowserStateSnapshot? State);

sealed class Session(string id, string apiKey, uint accountId, PolicySnapshot snapshot)
{
    public string Id { get; } = id;
    public string ApiKey { get; } = apiKey;
    public uint AccountId { get; } = accountId;
    public PolicySnapshot Snapshot { get; } = snapshot;
    public string AppliedSnapshotId { get; set; } = string.Empty;
    public string PolicyStatus { get; set; } = "pending";
    public List<NavigationBlockReport> NavigationBlocks { get; } = new();
}
