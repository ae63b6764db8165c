/*
 * Queues navigation-block and diagnostic reports and delivers them one at a time through the
 * caller's send delegate, on a background loop the constructor starts. Record and RecordDiagnostic
 * check their input, drop repeats seen within the last minute, and write to a bounded channel that
 * holds 32 reports. The loop then sends each report with a five-second limit. UpdatePolicy changes
 * the version and snapshot stamped on later reports, under the same lock that guards the repeat
 * dictionary. DisposeAsync stops intake and ends the loop.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace TelsaVex.Client.Services;

public sealed record NavigationBlockReport(
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("policy_version")] string PolicyVersion,
    [property: JsonPropertyName("snapshot_id")] string SnapshotId = "",
    [property: JsonPropertyName("rule_id")] string RuleId = "",
    [property: JsonPropertyName("reason")] string Reason = "host_denied");

public sealed class NavigationBlockReporter : IAsyncDisposable
{
    private static readonly Regex HostPattern = new(
        @"\A(?=.{1,253}\z)(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z](?:[a-z0-9-]{0,61}[a-z0-9])?\z",
        RegexOptions.CultureInvariant);
    private static readonly Regex VersionPattern = new(
        @"\A[a-zA-Z0-9._-]{1,40}\z",
        RegexOptions.CultureInvariant);
    private readonly Func<NavigationBlockReport, CancellationToken, Task> _send;
    private readonly Func<DateTimeOffset> _now;
    private readonly Channel<NavigationBlockReport> _queue = Channel.CreateBounded<NavigationBlockReport>(32);
    /// <summary>
    /// Holds both host keys and diagnostic host:reason:ruleId keys, each mapped to when it was
    /// queued. It also serves as the lock for all mutable policy state.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _recent = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _worker;
    private string _version;
    private string _snapshotId = "";
    private int _disposed;

    public NavigationBlockReporter(
        string version,
        Func<NavigationBlockReport, CancellationToken, Task> send,
        Func<DateTimeOffset>? now = null)
    {
        _version = version;
        _send = send;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _worker = RunAsync();
    }

    public void UpdatePolicy(string version, string snapshotId)
    {
        lock (_recent)
        {
            _version = version;
            _snapshotId = snapshotId;
            // Clearing lets hosts already reported under the old policy be reported again straight
            // away under the new one.
            _recent.Clear();
        }
    }

    public static NavigationBlockReport? FromReason(string? reason, string version)
    {
        const string prefix = "已阻止离开 ";
        const string marker = "的页面：";
        if (reason is null || !reason.StartsWith(prefix, StringComparison.Ordinal) ||
            !VersionPattern.IsMatch(version))
        {
            return null;
        }
        var markerIndex = reason.LastIndexOf(marker, StringComparison.Ordinal);
        if (markerIndex < 0)
        {
            return null;
        }
        var target = reason[(markerIndex + marker.Length)..].ToLowerInvariant();
        if (!HostPattern.IsMatch(target))
        {
            return null;
        }
        return new NavigationBlockReport(target, version);
    }

    public void Record(string? reason)
    {
        lock (_recent)
        {
            var report = FromReason(reason, _version);
            if (report is null || Volatile.Read(ref _disposed) != 0)
            {
                return;
            }
            report = report with { SnapshotId = _snapshotId };
            var now = _now();
            // Entries one minute old or more are dropped first, so a host queued at 10:00:00 is
            // ignored again at 10:00:30 but accepted at 10:01:00.
            foreach (var key in _recent
                .Where(pair => now - pair.Value >= TimeSpan.FromMinutes(1))
                .Select(pair => pair.Key)
                .ToArray())
            {
                _recent.Remove(key);
            }
            if (_recent.ContainsKey(report.Host) || _recent.Count >= 100)
            {
                return;
            }
            // TryWrite fails while 32 reports are waiting. The host is only remembered when the
            // write succeeds, so a dropped host can still be queued the next time it occurs.
            if (_queue.Writer.TryWrite(report))
            {
                _recent[report.Host] = now;
            }
        }
    }

    public void RecordDiagnostic(string host, string reason, string ruleId)
    {
        if (!HostPattern.IsMatch(host) ||
            (reason != "credential_ambiguous" && reason != "identity_mismatch") ||
            !VersionPattern.IsMatch(ruleId))
        {
            return;
        }
        lock (_recent)
        {
            var key = host + ":" + reason + ":" + ruleId;
            var now = _now();
            foreach (var staleKey in _recent.Where(p => now - p.Value >= TimeSpan.FromMinutes(1)).Select(p => p.Key).ToArray())
                _recent.Remove(staleKey);
            // No diagnostics are queued until UpdatePolicy has set a non-empty snapshot id.
            if (Volatile.Read(ref _disposed) != 0 || _snapshotId == "" || _recent.ContainsKey(key) || _recent.Count >= 100)
                return;
            if (_queue.Writer.TryWrite(new NavigationBlockReport(host, _version, _snapshotId, ruleId, reason)))
                _recent[key] = now;
        }
    }

    private async Task RunAsync()
    {
        try
        {
            // The loop ends normally when the writer is completed and drained, or throws once
            // _stop is cancelled. After DisposeAsync cancels, reports still waiting may go unsent.
            await foreach (var report in _queue.Reader.ReadAllAsync(_stop.Token))
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                deadline.CancelAfter(TimeSpan.FromSeconds(5));
                try
                {
                    await _send(report, deadline.Token).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // 诊断为尽力投递，HTTP/序列化错误被隔离在队列之外。
                }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            // DisposeAsync 已停止消费。
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller completes the writer, cancels and disposes the token source. Later
        // callers just wait for the same worker.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            await _worker.ConfigureAwait(false);
            return;
        }
        _queue.Writer.TryComplete();
        _stop.Cancel();
        await _worker.ConfigureAwait(false);
        _stop.Dispose();
    }
}
