using System.Text.RegularExpressions;
using TelsaVex.Client.Models;

namespace TelsaVex.Client.Services;

public sealed record BrowserNavigationDecision(BrowserNavigationDisposition Disposition, string Host, string Reason, string RuleId, bool IdentityMismatch);

/// <summary>
/// Checks in order: blocked URL fragments, denied rules, identity query keys, then auth rules and
/// allowed hosts; anything left is blocked.
/// </summary>
public sealed class BrowserNavigationRules
{
    private readonly string _storeName;
    private readonly string _storeIdentity;
    private readonly BrowserPolicy _policy;

    public BrowserNavigationRules(string storeName, string storeIdentity, BrowserPolicy policy)
    {
        _storeName = storeName;
        _storeIdentity = storeIdentity;
        _policy = policy;
    }

    public BrowserNavigationDecision Evaluate(string url, bool newWindow)
    {
        if (url == "about:blank")
        {
            // A popup opened blank is a tab of its own; where its page then goes is checked then.
            var blank = newWindow ? BrowserNavigationDisposition.NewTab : BrowserNavigationDisposition.CurrentTab;
            return new(blank, string.Empty, string.Empty, string.Empty, false);
        }
        Uri.TryCreate(url, UriKind.Absolute, out var uri);
        // IdnHost is the ASCII (punycode) form, the only form the block reporter accepts.
        var host = uri?.IdnHost.ToLowerInvariant() ?? string.Empty;
        if (uri is null || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            _policy.BlockedUrlFragments.Any(f => f.Length > 0 && url.Contains(f, StringComparison.OrdinalIgnoreCase)))
        {
            return Block(host, string.Empty, false);
        }
        var denied = _policy.DeniedNavigationRules.FirstOrDefault(rule => Matches(rule, uri));
        if (denied is not null)
        {
            return Block(host, denied.Id, false);
        }
        // Keys match case-insensitively and every value of a repeated key must name this store.
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        foreach (var key in _policy.IdentityQueryKeys.Where(k => k.Length > 0))
        {
            if ((query.GetValues(key) ?? []).Any(v => !string.Equals(v, _storeIdentity, StringComparison.OrdinalIgnoreCase)))
            {
                var id = "identity." + Regex.Replace(key, "[^a-zA-Z0-9._-]", "_");
                return Block(host, id[..Math.Min(id.Length, 40)], true);
            }
        }
        if (_policy.AuthNavigationRules.Any(rule => Matches(rule, uri)) ||
            _policy.AllowedNavigationHosts.Any(allowed => HostMatches(host, allowed)))
        {
            var disposition = newWindow ? BrowserNavigationDisposition.NewTab : BrowserNavigationDisposition.CurrentTab;
            return new(disposition, host, string.Empty, string.Empty, false);
        }
        return Block(host, string.Empty, false);
    }

    /// <summary>
    /// True when each fixture's URL, as a navigation in the current tab, gets the disposition the
    /// fixture names; an expected value that names no disposition never matches.
    /// </summary>
    public bool PassesFixtures(IEnumerable<PolicyFixture> fixtures)
    {
        return fixtures.All(fixture => Evaluate(fixture.Url, newWindow: false).Disposition.ToString() == fixture.Expected);
    }

    public static bool Matches(AuthNavigationRule rule, Uri uri)
    {
        return HostMatches(uri.IdnHost.ToLowerInvariant(), rule.Host) &&
            (rule.PathPrefix.Length == 0 || uri.AbsolutePath.StartsWith(rule.PathPrefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// "example.com", "*.example.com" and ".example.com" all match example.com and its subdomains.
    /// </summary>
    private static bool HostMatches(string host, string pattern)
    {
        pattern = pattern.Trim().TrimStart('*').TrimStart('.').ToLowerInvariant();
        return pattern.Length > 0 && (host == pattern || host.EndsWith("." + pattern, StringComparison.Ordinal));
    }

    private BrowserNavigationDecision Block(string host, string ruleId, bool identityMismatch)
    {
        return new(BrowserNavigationDisposition.Blocked, host, $"已阻止离开 {_storeName} 的页面：{host}", ruleId, identityMismatch);
    }
}
