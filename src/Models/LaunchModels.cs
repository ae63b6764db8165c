/*
 * Defines the JSON shapes of a launch reply, a browser policy with its login automation settings,
 * a policy document and a policy heartbeat, mapping each property to a snake_case key through
 * System.Text.Json attributes. LaunchResponse holds a BrowserPolicy, which in turn holds a
 * LoginAutomationPolicy; PolicyDocument carries its own BrowserPolicy alongside its fixtures.
 * Lists and nested objects start out initialized, so a key missing from the JSON leaves an empty
 * list or a default object rather than null. PolicySnapshot is the one nested value that stays
 * null when absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TelsaVex.Client.Models;

public sealed class LaunchResponse
{
    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = string.Empty;

    [JsonPropertyName("heartbeat_interval_seconds")]
    public int HeartbeatIntervalSeconds { get; set; } = 20;

    [JsonPropertyName("store")]
    public LaunchStore Store { get; set; } = new();

    [JsonPropertyName("account")]
    public LaunchAccount Account { get; set; } = new();

    [JsonPropertyName("proxy")]
    public ProxyConfiguration Proxy { get; set; } = new();

    [JsonPropertyName("browser_policy")]
    public BrowserPolicy BrowserPolicy { get; set; } = new();

    [JsonPropertyName("credentials")]
    public LoginCredentials Credentials { get; set; } = new();

    [JsonPropertyName("policy_snapshot")]
    public PolicySnapshot? PolicySnapshot { get; set; }

    /// <summary>
    /// Stays an empty list when the key is absent, so callers see no entries rather than null.
    /// </summary>
    [JsonPropertyName("allowed_script_sha256")]
    public List<string> AllowedScriptSha256 { get; set; } = new();

    /// <summary>
    /// JsonIgnore keeps this flag out of both reading and writing, so it starts false after
    /// deserialization and changes only when code in memory sets it.
    /// </summary>
    [JsonIgnore]
    public bool PolicyUpdating { get; set; }

    /// <summary>
    /// Also excluded from JSON, so it is false after every deserialization until code sets it.
    /// </summary>
    [JsonIgnore]
    public bool PolicyAcknowledged { get; set; }
}

public sealed class BrowserPolicy
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("allowed_navigation_hosts")]
    public List<string> AllowedNavigationHosts { get; set; } = new();

    /// <summary>
    /// Denied and auth rules share the AuthNavigationRule shape; only the list a rule sits in tells
    /// the two kinds apart.
    /// </summary>
    [JsonPropertyName("denied_navigation_rules")]
    public List<AuthNavigationRule> DeniedNavigationRules { get; set; } = new();

    [JsonPropertyName("auth_navigation_rules")]
    public List<AuthNavigationRule> AuthNavigationRules { get; set; } = new();

    [JsonPropertyName("state_hosts")]
    public List<string> StateHosts { get; set; } = new();

    [JsonPropertyName("session_cookie_names")]
    public List<string> SessionCookieNames { get; set; } = new();

    [JsonPropertyName("identity_query_keys")]
    public List<string> IdentityQueryKeys { get; set; } = new();

    [JsonPropertyName("blocked_url_fragments")]
    public List<string> BlockedUrlFragments { get; set; } = new();

    [JsonPropertyName("login_automation")]
    public LoginAutomationPolicy LoginAutomation { get; set; } = new();

    [JsonPropertyName("accept_language")]
    public string AcceptLanguage { get; set; } = string.Empty;
}

public sealed class LoginAutomationPolicy
{
    [JsonPropertyName("steps")]
    public List<LoginStep> Steps { get; set; } = new();

    [JsonPropertyName("rules")]
    public List<AuthNavigationRule> Rules { get; set; } = new();

    [JsonPropertyName("username_selectors")]
    public List<string> UsernameSelectors { get; set; } = new();

    [JsonPropertyName("password_selectors")]
    public List<string> PasswordSelectors { get; set; } = new();

    [JsonPropertyName("username_hints")]
    public List<string> UsernameHints { get; set; } = new();

    [JsonPropertyName("ignored_input_hints")]
    public List<string> IgnoredInputHints { get; set; } = new();

    /// <summary>
    /// An absent key leaves this as an empty string, so code reading it has to handle "" as well as
    /// named modes.
    /// </summary>
    [JsonPropertyName("preferred_username_mode")]
    public string PreferredUsernameMode { get; set; } = string.Empty;

    [JsonPropertyName("preferred_username_selectors")]
    public List<string> PreferredUsernameSelectors { get; set; } = new();

    [JsonPropertyName("preferred_username_hints")]
    public List<string> PreferredUsernameHints { get; set; } = new();

    [JsonPropertyName("preferred_mode_switch_labels")]
    public List<string> PreferredModeSwitchLabels { get; set; } = new();

    [JsonPropertyName("excluded_username_hints")]
    public List<string> ExcludedUsernameHints { get; set; } = new();
}

public sealed class PolicyDocument
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    /// <summary>
    /// These string properties default to "", so a missing key reads as an empty string rather than
    /// null.
    /// </summary>
    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "";

    [JsonPropertyName("region")]
    public string Region { get; set; } = "";

    [JsonPropertyName("platform_name")]
    public string PlatformName { get; set; } = "";

    [JsonPropertyName("region_name")]
    public string RegionName { get; set; } = "";

    [JsonPropertyName("launch_url")]
    public string LaunchUrl { get; set; } = "";

    [JsonPropertyName("timezone")]
    public string Timezone { get; set; } = "";

    /// <summary>
    /// This is a separate BrowserPolicy instance from the one on LaunchResponse, filled from this
    /// document's own browser_policy key.
    /// </summary>
    [JsonPropertyName("browser_policy")]
    public BrowserPolicy BrowserPolicy { get; set; } = new();

    [JsonPropertyName("fixtures")]
    public List<PolicyFixture> Fixtures { get; set; } = new();
}

public sealed class PolicyHeartbeat
{
    /// <summary>
    /// A missing key leaves this false, the default for bool.
    /// </summary>
    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    [JsonPropertyName("desired_snapshot_id")]
    public string DesiredSnapshotId { get; set; } = "";

    [JsonPropertyName("applied_snapshot_id")]
    public string AppliedSnapshotId { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("policy_status")]
    public string PolicyStatus { get; set; } = "";
}
