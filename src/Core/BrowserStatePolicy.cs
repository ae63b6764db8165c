/*
 * Serializes an object to JSON directly into a gzip stream and wraps the compressed bytes as an
 * HTTP body marked as UTF-8 JSON with gzip content encoding.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TelsaVex.Core;

public static class BrowserStatePolicy
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The value as gzip-compressed JSON, with Content-Encoding gzip.
    /// </summary>
    public static HttpContent GzipJson(object value)
    {
        using var buffer = new MemoryStream();
        // The gzip stream must be disposed before buffer.ToArray so its final block is flushed;
        // leaveOpen keeps the MemoryStream usable after that.
        using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
        {
            JsonSerializer.Serialize(gzip, value, JsonOptions);
        }
        var content = new ByteArrayContent(buffer.ToArray());
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        content.Headers.ContentEncoding.Add("gzip");
        return content;
    }
}
