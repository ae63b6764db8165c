/*
 * Shapes the service's token, error, assignment and client update responses, mapping snake_case
 * JSON names through JsonPropertyName. Each store account carries its own node object alongside
 * the top-level node list. Three computed account properties give display text and are left out of
 * serialization.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TelsaVex.Client.Models;

public sealed class TokenResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = string.Empty;

    /// <summary>
    /// ExpiresAt must arrive in a form System.Text.Json accepts for DateTimeOffset, such as ISO
    /// 8601, or deserialization throws JsonException.
    /// </summary>
    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; set; }
}

public sealed class ApiError
{
    [JsonPropertyName("error")]
    public string Error { get; set; } = string.Empty;
}

/// <summary>
/// Both lists start empty, so a response missing "accounts" or "nodes" still yields an empty
/// collection rather than null.
/// </summary>
public sealed class AssignmentResponse
{
    [JsonPropertyName("accounts")]
    public List<StoreAccountAssignment> Accounts { get; set; } = new();

    [JsonPropertyName("nodes")]
    public List<NodeAssignment> Nodes { get; set; } = new();
}

/// <summary>
/// DisplayName joins StoreName and Name with a middle dot, so store "A" and account "B" give "A ·
/// B", while a blank StoreName gives just "B".
/// </summary>
public sealed class StoreAccountAssignment
{
    /// <summary>
    /// The property is uint, so a negative or fractional id in the JSON fails deserialization.
    /// </summary>
    [JsonPropertyName("id")]
    public uint Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("store_id")]
    public uint StoreId { get; set; }

    [JsonPropertyName("store_name")]
    public string StoreName { get; set; } = string.Empty;

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = string.Empty;

    [JsonPropertyName("platform_name")]
    public string PlatformName { get; set; } = string.Empty;

    [JsonPropertyName("region")]
    public string Region { get; set; } = string.Empty;

    [JsonPropertyName("timezone")]
    public string Timezone { get; set; } = string.Empty;

    [JsonPropertyName("external_store_id")]
    public string ExternalStoreId { get; set; } = string.Empty;

    [JsonPropertyName("login_username_masked")]
    public string LoginUsernameMasked { get; set; } = string.Empty;

    [JsonPropertyName("launchable")]
    public bool Launchable { get; set; }

    [JsonPropertyName("blocked_reason")]
    public string BlockedReason { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to an empty NodeAssignment, so a missing "node" key leaves Id 0 and empty strings
    /// rather than null.
    /// </summary>
    [JsonPropertyName("node")]
    public NodeAssignment Node { get; set; } = new();

    /// <summary>
    /// The list's bindings; JsonIgnore keeps them off the wire.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(StoreName) ? Name : $"{StoreName} · {Name}";

    /// <summary>
    /// Falls back to the raw Platform value when PlatformName is blank or whitespace.
    /// </summary>
    [JsonIgnore]
    public string PlatformLabel => string.IsNullOrWhiteSpace(PlatformName) ? Platform : PlatformName;

    /// <summary>
    /// A blank masked username shows the fixed placeholder text instead.
    /// </summary>
    [JsonIgnore]
    public string LoginAccountDisplay => string.IsNullOrWhiteSpace(LoginUsernameMasked) ? "未设置登录账号" : LoginUsernameMasked;
}

public sealed class NodeAssignment
{
    [JsonPropertyName("id")]
    public uint Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("ip")]
    public string Ip { get; set; } = string.Empty;

    [JsonPropertyName("region")]
    public string Region { get; set; } = string.Empty;

    [JsonPropertyName("protocol")]
    public string Protocol { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;
}

public sealed class ClientUpdateInfo
{
    [JsonPropertyName("latest_version")]
    public string LatestVersion { get; set; } = string.Empty;

    [JsonPropertyName("download_path")]
    public string DownloadPath { get; set; } = string.Empty;

    /// <summary>
    /// Kept as the string exactly as sent; its format is not checked on deserialization.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;
}
