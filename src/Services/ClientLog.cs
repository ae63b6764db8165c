/*
 * Appends one line per entry to a single client log file under the local application data folder,
 * and creates the folder on every write. A lock orders writers within the process, and I/O or
 * access errors are dropped.
 */
using System.IO;

namespace TelsaVex.Client.Services;

/// <summary>
/// The client log: %LOCALAPPDATA%\TelsaVex\logs\client.log. Logging never throws.
/// </summary>
public static class ClientLog
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelsaVex", "logs", "client.log");
    private static readonly object Gate = new();

    /// <summary>
    /// The detail is the exception's full ToString, stack trace included, so one entry can span
    /// several lines.
    /// </summary>
    public static void Error(string message, Exception exception) => Write("ERROR", message, exception.ToString());

    public static void Info(string message, string detail) => Write("INFO", message, detail);

    private static void Write(string level, string message, string detail)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTimeOffset.Now:O} [{level}] {message}: {detail}{Environment.NewLine}");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
