using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace TelsaVex.Client.Services;

public sealed class AgentBridgeCredentials
{
    public int Port { get; set; }

    public string Token { get; set; } = string.Empty;

    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// The token file that agents read to reach the Agent Bridge, as camelCase JSON.
/// </summary>
public static class AgentBridgeCredentialStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelsaVex", "agent-bridge.json");

    public static AgentBridgeCredentials LoadOrCreate(int preferredPort) => LoadOrCreate(preferredPort, FilePath);

    public static void Save(AgentBridgeCredentials credentials) => Save(credentials, FilePath);

    /// <summary>
    /// The stored credentials, or a new random token with the preferred port when the file is
    /// missing, unreadable or holds no usable port and token. Nothing is written here.
    /// </summary>
    internal static AgentBridgeCredentials LoadOrCreate(int preferredPort, string path)
    {
        try
        {
            var stored = JsonSerializer.Deserialize<AgentBridgeCredentials>(File.ReadAllText(path), Json);
            if (stored is { Port: > 0 and <= 65535 } && !string.IsNullOrWhiteSpace(stored.Token))
            {
                return stored;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Falls through to new credentials.
        }
        return new AgentBridgeCredentials
        {
            Port = preferredPort,
            Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)),
            UpdatedAt = DateTimeOffset.UtcNow
        };
    }

    internal static void Save(AgentBridgeCredentials credentials, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(credentials, Json));
    }
}
