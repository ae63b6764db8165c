/*
 * Tests an append-only event log. Each Append gets the next sequence number starting at 1, and
 * EventsSince returns the events with a higher sequence, in order. The log keeps only the latest
 * thousand events. WaitEventsAsync stays pending until a newer event is appended, and ends with an
 * empty result when its token is cancelled.
 */
using TelsaVex.Client.Services;

namespace TelsaVex.Client.Tests;

public sealed class AgentEventLogTests
{
    private readonly AgentEventLog _log = new();

    [Fact]
    public void EventsSinceReturnsLaterEventsInOrder()
    {
        foreach (var type in new[] { "a", "b", "c" })
        {
            _log.Append(type, null);
        }

        // Sequences start at 1, so EventsSince(1) skips the first append and returns the second
        // and third, numbered 2 and 3.
        Assert.Equal(new[] { "b", "c" }, _log.EventsSince(1).Select(item => item.Type));
        Assert.Equal(new long[] { 2, 3 }, _log.EventsSince(1).Select(item => item.Seq));
    }

    [Fact]
    public void OnlyTheLastThousandEventsAreKept()
    {
        for (var i = 0; i < 1001; i++)
        {
            _log.Append("tick", i);
        }

        var events = _log.EventsSince(0);
        Assert.Equal(1000, events.Count);
        // After 1001 appends the oldest is dropped, so the first event kept has sequence 2.
        Assert.Equal(2, events[0].Seq);
    }

    [Fact]
    public async Task WaitIsReleasedByNewEvent()
    {
        _log.Append("old", null);
        var wait = _log.WaitEventsAsync(1, CancellationToken.None);
        // No event after sequence 1 exists yet, so the wait must still be pending here.
        Assert.False(wait.IsCompleted);

        _log.Append("navigation", "https://seller.example.com/");

        var events = await wait.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("navigation", Assert.Single(events).Type);
    }

    [Fact]
    public async Task WaitEndsEmptyWhenCancelled()
    {
        using var cancel = new CancellationTokenSource();
        var wait = _log.WaitEventsAsync(0, cancel.Token);

        cancel.Cancel();

        Assert.Empty(await wait.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
