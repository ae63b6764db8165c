namespace TelsaVex.Client.Services;

public sealed record AgentEvent(long Seq, DateTimeOffset Ts, string Type, object? Data);

/// <summary>
/// Thread-safe; keeps the last 1000 events, so a cursor further behind resumes at the oldest kept.
/// </summary>
public sealed class AgentEventLog
{
    private const int Capacity = 1000;
    private readonly Queue<AgentEvent> _events = new();
    /// <summary>
    /// Completed and replaced by each Append, releasing every wait taken before it.
    /// </summary>
    private TaskCompletionSource _appended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _seq;

    public AgentEvent Append(string type, object? data)
    {
        TaskCompletionSource appended;
        AgentEvent item;
        lock (_events)
        {
            item = new AgentEvent(++_seq, DateTimeOffset.UtcNow, type, data);
            _events.Enqueue(item);
            if (_events.Count > Capacity)
            {
                _events.Dequeue();
            }
            appended = _appended;
            _appended = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        appended.TrySetResult();
        return item;
    }

    public IReadOnlyList<AgentEvent> EventsSince(long cursor)
    {
        lock (_events)
        {
            return _events.Where(item => item.Seq > cursor).ToArray();
        }
    }

    public async Task<IReadOnlyList<AgentEvent>> WaitEventsAsync(long cursor, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            Task appended;
            // The check and taking the signal share the lock, so an Append between them can't be missed.
            lock (_events)
            {
                var events = EventsSince(cursor);
                if (events.Count > 0)
                {
                    return events;
                }
                appended = _appended.Task;
            }
            await appended.WaitAsync(token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
        return Array.Empty<AgentEvent>();
    }
}
