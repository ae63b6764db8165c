/*
 * Checks how navigation rules, built from a store name, a store identity and a browser policy,
 * classify a URL. Blank pages, allowed hosts and wildcard subdomains of an allowed host stay in
 * the current tab, or open a new tab when the new-window flag is set. An auth rule allows its host
 * only under its path prefix. Deny rules, blocked fragments, non-web schemes and unparsable text
 * are blocked. A query key that names another store is blocked as an identity mismatch.
 */
using TelsaVex.Client.Models;
using TelsaVex.Client.Services;

namespace TelsaVex.Client.Tests;

public sealed class BrowserNavigationRulesTests
{
    /// <summary>
    /// The identity S1 is compared with shop_id query values. The third case shows the value is
    /// matched ignoring case, and the mismatch cases show the key is matched ignoring case and
    /// every occurrence is checked.
    /// </summary>
    private readonly BrowserNavigationRules _rules = new("店铺A", "S1", new BrowserPolicy
    {
        AllowedNavigationHosts = { "seller.example.com", "*.cdn.example.net" },
        DeniedNavigationRules = { new() { Id = "deny-logout", Host = "seller.example.com", PathPrefix = "/logout" } },
        AuthNavigationRules = { new() { Id = "auth", Host = "passport.example.org", PathPrefix = "/login" } },
        IdentityQueryKeys = { "shop_id" },
        BlockedUrlFragments = { "/account/delete" },
    });

    [Theory]
    [InlineData("about:blank", false, BrowserNavigationDisposition.CurrentTab, "")]
    [InlineData("about:blank", true, BrowserNavigationDisposition.NewTab, "")]
    [InlineData("https://SELLER.example.com/home?shop_id=s1", false, BrowserNavigationDisposition.CurrentTab, "")]
    [InlineData("https://img.cdn.example.net/a.png", true, BrowserNavigationDisposition.NewTab, "")]
    [InlineData("https://passport.example.org/login/sso", true, BrowserNavigationDisposition.NewTab, "")]
    [InlineData("https://passport.example.org/other", false, BrowserNavigationDisposition.Blocked, "")]
    [InlineData("https://evilseller.example.com/", false, BrowserNavigationDisposition.Blocked, "")]
    [InlineData("https://seller.example.com/logout", false, BrowserNavigationDisposition.Blocked, "deny-logout")]
    [InlineData("https://seller.example.com/x?next=/ACCOUNT/DELETE", false, BrowserNavigationDisposition.Blocked, "")]
    [InlineData("ftp://seller.example.com/", false, BrowserNavigationDisposition.Blocked, "")]
    [InlineData("not a url", false, BrowserNavigationDisposition.Blocked, "")]
    public void EvaluateAppliesPolicyInOrder(string url, bool newWindow, BrowserNavigationDisposition expected, string ruleId)
    {
        var decision = _rules.Evaluate(url, newWindow);

        Assert.Equal(expected, decision.Disposition);
        Assert.Equal(ruleId, decision.RuleId);
        Assert.False(decision.IdentityMismatch);
        // Every blocked decision carries a reason, and no allowed decision has one.
        Assert.Equal(expected == BrowserNavigationDisposition.Blocked, decision.Reason.Length > 0);
    }

    [Fact]
    public void BlockedReasonGivesBackTheHost()
    {
        var decision = _rules.Evaluate("https://Shop.Evil.com/pay", false);

        // The reason names the store and the host lowercased, and FromReason parses that host back
        // out of the same text.
        Assert.Equal("已阻止离开 店铺A 的页面：shop.evil.com", decision.Reason);
        Assert.Equal("shop.evil.com", NavigationBlockReporter.FromReason(decision.Reason, "v1")!.Host);
    }

    [Theory]
    [InlineData("?shop_id=S2")]
    [InlineData("?shop_id=S1&SHOP_ID=s2")]
    public void OtherStoreIdentityIsBlocked(string query)
    {
        var decision = _rules.Evaluate("https://seller.example.com/home" + query, false);

        Assert.Equal(BrowserNavigationDisposition.Blocked, decision.Disposition);
        Assert.True(decision.IdentityMismatch);
        // For a mismatch, the rule id is a short token of letters, digits, dots, underscores or
        // hyphens that includes the key name.
        Assert.Matches(@"\A[a-zA-Z0-9._-]{1,40}\z", decision.RuleId);
        Assert.Contains("shop_id", decision.RuleId);
    }

    [Theory]
    [InlineData("Blocked", true)]
    [InlineData("CurrentTab", false)]
    public void PolicyInstallsOnlyWhenEveryFixtureGetsItsExpectedDisposition(string expected, bool passes)
    {
        var fixtures = new List<PolicyFixture>
        {
            new() { Url = "https://seller.example.com/home", Expected = "CurrentTab" },
            new() { Url = "https://seller.example.com/logout", Expected = expected },
        };

        Assert.Equal(passes, _rules.PassesFixtures(fixtures));
    }
}
