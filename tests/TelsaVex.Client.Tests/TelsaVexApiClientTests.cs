using System.Net;
using EzBrowser.Core;
using TelsaVex.Client.Services;

namespace TelsaVex.Client.Tests;

[Collection(StubService.Collection)]
public sealed class TelsaVexApiClientTests : IAsyncLifetime
{
    private StubService _stub = null!;

    /// <summary>
    /// The test framework makes a new instance per test, so each test gets its own service process.
    /// </summary>
    public async Task InitializeAsync() => _stub = await StubService.StartAsync();

    public async Task DisposeAsync() => await _stub.DisposeAsync();

    private TelsaVexApiClient Connect(string apiKey = "tvx-demo-key")
    {
        // The variable is process-wide, which is one reason these tests must not run side by side.
        Environment.SetEnvironmentVariable("TELSAVEX_SERVICE_URL", _stub.BaseUrl.ToString());
        return new TelsaVexApiClient(apiKey, "device-test");
    }

    /// <summary>
    /// Returns the status code of the TelsaVexApiException the call must throw; any other outcome
    /// fails the test.
    /// </summary>
    private static async Task<HttpStatusCode> FailureOf(Func<Task> call)
        => (await Assert.ThrowsAsync<TelsaVexApiException>(call)).StatusCode;

    /// <summary>
    /// Sorted installer files in the temp folder, compared before and after a rejected download.
    /// </summary>
    private static string[] Installers()
        => Directory.GetFiles(Path.GetTempPath(), "TelsaVex-StoreWorkspace-Setup-*.exe").Order().ToArray();

    [Fact]
    public async Task Connect_FetchesTheKeysAccountsAndNodes()
    {
        using var client = Connect();
        var assignments = await client.GetAssignmentsAsync();
        Assert.Equal(new uint[] { 101, 102, 103 }, assignments.Accounts.Select(account => account.Id));
        Assert.Equal("127.0.0.1", assignments.Accounts[0].Node.Ip);
        // The third account is listed but cannot be launched.
        Assert.False(assignments.Accounts[2].Launchable);
        Assert.Equal(2, assignments.Nodes.Count);
    }

    [Fact]
    public async Task WrongApiKey_GivesTheServicesMessage()
    {
        using var client = Connect("tvx-wrong-key");
        var error = await Assert.ThrowsAsync<TelsaVexApiException>(() => client.GetAssignmentsAsync());
        // Both the 401 status and the message text come from the service's refusal.
        Assert.Equal((HttpStatusCode.Unauthorized, "API 密钥无效或已停用。"), (error.StatusCode, error.Message));
    }

    [Fact]
    public async Task Update_DownloadsTheCheckedInstaller_AndRemovesOneWithAnotherHash()
    {
        using var client = Connect();
        var update = await client.GetUpdateAsync();
        Assert.Equal("1.6.0", update.LatestVersion);
        // The good download is deleted at once, so any installer left behind could only come from
        // the failing download.
        File.Delete(await client.DownloadUpdateAsync(update));
        var before = Installers();
        // Replacing the expected hash makes the next download fail its check.
        update.Sha256 = new string('0', 64);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.DownloadUpdateAsync(update));
        Assert.Equal("客户端安装包校验失败，已取消更新。", error.Message);
        // The installer list is unchanged, so the rejected file was not kept.
        Assert.Equal(before, Installers());
    }

    [Fact]
    public async Task Session_RunsFromLaunchThroughPolicyAndBrowserStateToClose()
    {
        using var client = Connect();
        var launch = await client.LaunchStoreAccountAsync(101);
        var id = launch.SessionId;
        Assert.Equal(new Uri(_stub.BaseUrl, "api/client/v1/egress").ToString(), launch.Proxy.EgressCheckUrl);
        var heartbeat = await client.HeartbeatAsync(id);
        // Right after launch, the heartbeat asks for the launch snapshot and reports none applied.
        Assert.Equal((launch.PolicySnapshot!.Id, launch.PolicySnapshot.Sha256, string.Empty), (heartbeat.DesiredSnapshotId, heartbeat.Sha256, heartbeat.AppliedSnapshotId));
        // Before an applied acknowledgement the client asks with an empty snapshot id, which the service refuses.
        Assert.Equal(HttpStatusCode.PreconditionFailed, await FailureOf(() => client.GetBrowserStateAsync(id)));
        var policy = await client.GetPolicyAsync(id);
        await client.AckPolicyAsync(id, policy, applied: true);
        // Acknowledging the policy as applied makes the heartbeat report its id as the applied
        // snapshot.
        Assert.Equal(policy.Id, (await client.HeartbeatAsync(id)).AppliedSnapshotId);
        Assert.Equal(0u, (await client.GetBrowserStateAsync(id)).Revision);
        var state = new BrowserStateSnapshot
        {
            Cookies = { new BrowserCookie { Name = "session-id", Value = "s1", Domain = "seller.shopmall.example" } },
            LocalStorage = { ["https://seller.shopmall.example"] = new() { ["tab"] = "orders" } }
        };
        // Saving against revision 0 moves the state to revision 1; a second save with the stale 0
        // then conflicts.
        Assert.Equal(1u, (await client.SaveBrowserStateAsync(id, 0, state)).Revision);
        var saved = await client.GetBrowserStateAsync(id);
        Assert.Equal((1u, "s1", "orders"), (saved.Revision, saved.State!.Cookies.Single().Value, saved.State.LocalStorage["https://seller.shopmall.example"]["tab"]));
        Assert.Equal(HttpStatusCode.Conflict, await FailureOf(() => client.SaveBrowserStateAsync(id, 0, state)));
        await client.CloseSessionAsync(id, "window_closed");
        // After close the session no longer exists, so a heartbeat gets 404.
        Assert.Equal(HttpStatusCode.NotFound, await FailureOf(() => client.HeartbeatAsync(id)));
    }

    [Fact]
    public async Task TokenTheServiceForgot_IsReissuedAndTheCallSucceeds()
    {
        using var client = Connect();
        var update = await client.GetUpdateAsync();
        // Restarts happen between calls on the same port, and each call made afterwards must still
        // succeed.
        await _stub.RestartAsync();
        Assert.Equal(3, (await client.GetAssignmentsAsync()).Accounts.Count);
        await _stub.RestartAsync();
        File.Delete(await client.DownloadUpdateAsync(update));
    }
}
