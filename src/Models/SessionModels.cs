using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TelsaVex.Client.Models;

public sealed class LaunchStore
{
    [JsonPropertyName("id")]
    public uint Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The store's own id on its platform; an identity query key naming another id is blocked.
    /// </summary>
    [JsonPropertyName("external_store_id")]
    public string ExternalStoreId { get; set; } = string.Empty;

    [JsonPropertyName("launch_url")]
    public string LaunchUrl { get; set; } = string.Empty;
}

public sealed class LaunchAccount
{
    [JsonPropertyName("id")]
    public uint Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// The session's upstream node proxy. Scheme is "http" or "socks5".
/// </summary>
public sealed class ProxyConfiguration
{
    [JsonPropertyName("scheme")]
    public string Scheme { get; set; } = "http";

    [JsonPropertyName("host")]
    public string Host { get; set; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// An http:// URL that answers with the caller's address, fetched through the node to check
    /// that traffic leaves from the node's address.
    /// </summary>
    [JsonPropertyName("egress_check_url")]
    public string EgressCheckUrl { get; set; } = string.Empty;
}

public sealed class LoginCredentials
{
    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;
}

public sealed class PolicySnapshot
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("policy")]
    public PolicyDocument Policy { get; set; } = new();
}

/// <summary>
/// Matches a host (or any of its subdomains) and, when set, a path prefix.
/// </summary>
public sealed class AuthNavigationRule
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("host")]
    public string Host { get; set; } = string.Empty;

    [JsonPropertyName("path_prefix")]
    public string PathPrefix { get; set; } = string.Empty;
}

/// <summary>
/// Action is "click" (the selector) or "wait" (DelayMs milliseconds).
/// </summary>
public sealed class LoginStep
{
    [JsonPropertyName("action")]
    public string Action { get; set; } = string.Empty;

    [JsonPropertyName("selector")]
    public string Selector { get; set; } = string.Empty;

    [JsonPropertyName("delay_ms")]
    public int DelayMs { get; set; }
}

/// <summary>
/// A URL and the navigation disposition the policy expects for it.
/// </summary>
public sealed class PolicyFixture
{
    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("expected")]
    public string Expected { get; set; } = string.Empty;
}

public sealed class BrowserStateEnvelope
{
    [JsonPropertyName("revision")]
    public uint Revision { get; set; }

    [JsonPropertyName("state")]
    public EzBrowser.Core.BrowserStateSnapshot? State { get; set; }
}

public sealed class BrowserStateSaveResult
{
    [JsonPropertyName("revision")]
    public uint Revision { get; set; }
}
