/*
 * Tests a reporter that turns block reasons and diagnostics into reports handed to a send
 * callback. FromReason takes the host after the last reason marker and lowercases it. It refuses
 * numeric addresses, text in another format, and a version containing a space. Record sends a
 * given host at most once per minute, and RecordDiagnostic sends only after UpdatePolicy has
 * supplied a snapshot id. Each test builds its reporter with a channel-backed sender and a
 * hand-driven clock, so reports can be read back in order and time can be moved.
 */
using System.Threading.Channels;
using TelsaVex.Client.Services;

namespace TelsaVex.Client.Tests;

public sealed class NavigationBlockReporterTests
{
    private readonly Channel<NavigationBlockReport> _sent = Channel.CreateUnbounded<NavigationBlockReport>();
    private DateTimeOffset _now = DateTimeOffset.UnixEpoch;

    /// <summary>
    /// The sender writes each report into the unbounded channel, and the clock returns _now, which
    /// tests advance by hand.
    /// </summary>
    private NavigationBlockReporter Reporter() => new("v1", (report, _) => _sent.Writer.WriteAsync(report).AsTask(), () => _now);

    /// <summary>
    /// Waits at most five seconds, so a report that never comes fails the test instead of hanging
    /// it.
    /// </summary>
    private Task<NavigationBlockReport> NextAsync() => _sent.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));

    [Theory]
    [InlineData("已阻止离开 示例店 的页面：Seller.Example.COM", "v1", "seller.example.com")]
    [InlineData("已阻止离开 店 的页面：x 的页面：evil.example.com", "v1", "evil.example.com")]
    [InlineData("已阻止离开 示例店 的页面：127.0.0.1", "v1", null)]
    [InlineData("页面已阻止：seller.example.com", "v1", null)]
    [InlineData("已阻止离开 示例店 的页面：seller.example.com", "v 1", null)]
    public void FromReason_ParsesTheHostOrRefuses(string reason, string version, string? host)
        => Assert.Equal(host, NavigationBlockReporter.FromReason(reason, version)?.Host);

    [Fact]
    public async Task Record_ReportsAHostAtMostOnceAMinute()
    {
        await using var reporter = Reporter();
        foreach (var host in new[] { "a.example.com", "a.example.com", "b.example.com" })
        {
            reporter.Record($"已阻止离开 示例店 的页面：{host}");
        }
        // Moving the clock forward a full minute lets the same host be reported again.
        _now += TimeSpan.FromMinutes(1);
        reporter.Record("已阻止离开 示例店 的页面：a.example.com");
        // Reports go out in order, so a queued duplicate would show up second.
        Assert.Equal(["a.example.com", "b.example.com", "a.example.com"], [(await NextAsync()).Host, (await NextAsync()).Host, (await NextAsync()).Host]);
    }

    [Fact]
    public async Task RecordDiagnostic_WaitsForASnapshotId()
    {
        await using var reporter = Reporter();
        reporter.RecordDiagnostic("a.example.com", "identity_mismatch", "rule-1");
        // Only the diagnostic recorded after a snapshot id is set is expected first, carrying the
        // new version and snapshot id.
        reporter.UpdatePolicy("v2", "ps-1");
        reporter.RecordDiagnostic("a.example.com", "identity_mismatch", "rule-1");
        Assert.Equal(new NavigationBlockReport("a.example.com", "v2", "ps-1", "rule-1", "identity_mismatch"), await NextAsync());
    }
}
