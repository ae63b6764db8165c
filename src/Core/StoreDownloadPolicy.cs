namespace TelsaVex.Core;

public static class StoreDownloadPolicy
{
    /// <summary>
    /// "正在下载 客户端 v1.6.0：1.5 MB / 3.0 MB（50%）", or only the received size when the length is
    /// unknown.
    /// </summary>
    public static string ProgressLabel(string label, long received, long? expected)
    {
        static string Megabytes(long bytes) => $"{bytes / 1048576.0:0.0} MB";
        return expected is long total && total > 0
            ? $"正在下载 {label}：{Megabytes(received)} / {Megabytes(total)}（{received * 100 / total}%）"
            : $"正在下载 {label}：{Megabytes(received)}";
    }
}
