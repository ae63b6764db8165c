using System.IO;

namespace TelsaVex.Core;

public static class ProgressiveDownload
{
    /// <summary>
    /// Copies source to destination, reporting (received, expected) every reportEvery bytes and at
    /// the end. Each read gets stallTimeout: a read that brings no byte in that time throws
    /// TimeoutException, and a body that ends short of expectedLength throws InvalidDataException.
    /// </summary>
    public static async Task CopyAsync(
        Stream source,
        Stream destination,
        long? expectedLength,
        TimeSpan stallTimeout,
        Action<long, long?> progress,
        long reportEvery,
        CancellationToken cancellationToken = default)
    {
        var buffer = new byte[81920];
        long received = 0;
        long nextReport = reportEvery;
        while (true)
        {
            int read;
            using (var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                stall.CancelAfter(stallTimeout);
                try
                {
                    read = await source.ReadAsync(buffer, stall.Token);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException($"下载在 {stallTimeout.TotalSeconds:0} 秒内没有收到数据。");
                }
            }
            if (read == 0)
            {
                break;
            }
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            received += read;
            if (received >= nextReport)
            {
                progress(received, expectedLength);
                nextReport = received - received % reportEvery + reportEvery;
            }
        }
        if (expectedLength is long expected && received < expected)
        {
            throw new InvalidDataException($"下载不完整：收到 {received} 字节，应为 {expected} 字节。");
        }
        progress(received, expectedLength);
    }
}
