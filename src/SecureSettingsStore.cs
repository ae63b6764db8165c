using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelsaVex.Client.Services;

namespace TelsaVex.Client;

/// <summary>
/// The client's settings. The API key and the SOCKS5 password are stored only in their
/// protected (DPAPI, current user) form; LocalSocks5Password holds the plain password in memory.
/// </summary>
public sealed class ClientSettings
{
    public string DeviceId { get; set; } = string.Empty;

    public bool LocalSocks5Enabled { get; set; }

    public string LocalSocks5Host { get; set; } = "127.0.0.1";

    public int LocalSocks5Port { get; set; } = 7890;

    public string LocalSocks5Username { get; set; } = string.Empty;

    [JsonIgnore]
    public string LocalSocks5Password { get; set; } = string.Empty;

    public string ProtectedApiKey { get; set; } = string.Empty;

    public string ProtectedLocalSocks5Password { get; set; } = string.Empty;
}

/// <summary>
/// Reads and writes %LOCALAPPDATA%\TelsaVex\settings.json.
/// </summary>
public sealed class SecureSettingsStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TelsaVex.Client.Settings");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelsaVex", "settings.json");

    public ClientSettings Load()
    {
        if (File.Exists(_path))
        {
            try
            {
                var stored = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(_path), JsonOptions);
                if (!string.IsNullOrWhiteSpace(stored?.DeviceId))
                {
                    return stored;
                }
            }
            catch (JsonException exception)
            {
                ClientLog.Error("Settings file unreadable, starting with new settings", exception);
            }
        }
        // First run: the new device id is saved at once so it stays the same on the next start.
        var settings = new ClientSettings { DeviceId = NewDeviceId() };
        Save(settings, string.Empty);
        return settings;
    }

    public string ReadApiKey(ClientSettings settings) => Unprotect(settings.ProtectedApiKey);

    public string ReadLocalSocks5Password(ClientSettings settings) => Unprotect(settings.ProtectedLocalSocks5Password);

    /// <summary>
    /// An empty apiKey keeps the key already stored.
    /// </summary>
    public void Save(ClientSettings settings, string apiKey)
    {
        if (!string.IsNullOrEmpty(apiKey))
        {
            settings.ProtectedApiKey = Protect(apiKey);
        }
        settings.ProtectedLocalSocks5Password = Protect(settings.LocalSocks5Password);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, JsonOptions));
    }

    public void ResetDeviceIdentity(ClientSettings settings)
    {
        settings.DeviceId = NewDeviceId();
        Save(settings, string.Empty);
    }

    private static string NewDeviceId() => Guid.NewGuid().ToString("N");

    private static string Protect(string value) => value.Length == 0
        ? string.Empty
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));

    private static string Unprotect(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            // Protected by another Windows user or machine: treated as not stored.
            ClientLog.Error("Stored secret could not be unprotected", exception);
            return string.Empty;
        }
    }
}
