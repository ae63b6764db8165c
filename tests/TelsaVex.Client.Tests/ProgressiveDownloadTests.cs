/*
 * Checks two failure paths of the progressive copy. A source that never yields data must end in a
 * TimeoutException within the stall limit given to the helper, and a body of five bytes must be
 * rejected as invalid data.
 */
using TelsaVex.Core;

namespace TelsaVex.Client.Tests;

public sealed class ProgressiveDownloadTests
{
    private static Task CopyAsync(Stream source)
        => ProgressiveDownload.CopyAsync(source, Stream.Null, 10, TimeSpan.FromMilliseconds(200), (_, _) => { }, 524288);

    [Fact]
    public Task StalledBody_TimesOut() => Assert.ThrowsAsync<TimeoutException>(() => CopyAsync(new StalledStream()));

    [Fact]
    public Task ShortBody_IsRejected() => Assert.ThrowsAsync<InvalidDataException>(() => CopyAsync(new MemoryStream(new byte[5])));

    private sealed class StalledStream : MemoryStream
    {
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        {
            // Waits until the copy cancels it, so only the copy's own time limit can end this
            // read.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return 0;
        }
    }
}
