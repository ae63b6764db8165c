using System.Collections.Generic;

namespace EzBrowser.Core;

/// <summary>
/// A browser profile's saved state: cookies, and each origin's local storage (origin → key → value).
/// </summary>
public sealed class BrowserStateSnapshot
{
    public List<BrowserCookie> Cookies { get; set; } = new();

    public Dictionary<string, Dictionary<string, string>> LocalStorage { get; set; } = new();
}

public sealed class BrowserCookie
{
    public string Name { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public string Domain { get; set; } = string.Empty;

    public string Path { get; set; } = "/";

    /// <summary>
    /// Null for a session cookie.
    /// </summary>
    public DateTimeOffset? Expires { get; set; }

    public bool Secure { get; set; }

    public bool HttpOnly { get; set; }

    /// <summary>
    /// "None", "Lax" or "Strict".
    /// </summary>
    public string SameSite { get; set; } = "Lax";
}
