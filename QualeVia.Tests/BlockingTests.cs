/* Network block rules (parent-domain and path matching), the per-request decision and the allow list. */
using QualeVia.Core.Blocking;
using QualeVia.Core.Models;

namespace QualeVia.Tests;

/// <summary>
/// Checks the network block rules parsed from a JSON array, the per-request block decision and the
/// host allow list kept in browser settings. One rule set is parsed once and shared by the matching
/// test. The decision test runs a table of inputs through ShouldBlock. The allow-list test
/// normalizes settings before querying them.
/// </summary>
public sealed class BlockingTests
{
    /// <summary>
    /// The array mixes valid rules with an empty host, a rule with no host and a bare number. Only
    /// three rules over two distinct hosts survive, so the invalid items are dropped without an
    /// error.
    /// </summary>
    private static readonly NetworkBlockRules Rules = NetworkBlockRules.Parse("""
        [ { "host": "ads.com" },
          { "host": "cdn.site.com", "path": "/track*.js" },
          { "host": "cdn.site.com", "path": "/pixel" },
          { "host": "" }, { "path": "/x" }, 7 ]
        """);

    [Fact]
    public void Rules_match_the_host_or_a_parent_domain_and_the_path_pattern()
    {
        Assert.Equal((3, 2), (Rules.RuleCount, Rules.HostCount));
        // Host matching ignores case and reaches any depth of subdomain. A rule with no path
        // matches every path.
        Assert.True(Rules.IsBlocked("https://a.b.ADS.com/anything"));
        // The path pattern need not match from the start of the path: "/track*.js" is found inside
        // "/lib/track-v2.min.js", with * spanning "-v2.min".
        Assert.True(Rules.IsBlocked("https://img.cdn.site.com/lib/track-v2.min.js"));
        Assert.True(Rules.IsBlocked("https://cdn.site.com/pixel?id=1"));
        // The query string is not part of the matched path, so "/pixel" inside it does not count.
        Assert.False(Rules.IsBlocked("https://cdn.site.com/app.js?u=/pixel"));
        // site.com is a parent of the rule host, not a child, so no rule covers it.
        Assert.False(Rules.IsBlocked("https://site.com/track.js"));
        // notads.com ends in "ads.com" but is not a subdomain of it; matching follows label
        // boundaries.
        Assert.False(Rules.IsBlocked("https://notads.com/"));
        Assert.False(Rules.IsBlocked("not a url"));
        // Both a JSON object instead of an array and broken JSON yield the shared Empty instance.
        Assert.Same(NetworkBlockRules.Empty, NetworkBlockRules.Parse("{ \"host\": \"ads.com\" }"));
        Assert.Same(NetworkBlockRules.Empty, NetworkBlockRules.Parse("[ broken"));
    }

    /// <summary>
    /// The columns are: enabled, rule count, document request, destination, allow-listed, rule
    /// match, expected. A request is blocked only if all the gates pass. A document request is
    /// spared unless its destination, trimmed and compared without case, is an iframe.
    /// </summary>
    [Theory]
    [InlineData(false, 3, false, null, false, true, false)]
    [InlineData(true, 0, false, null, false, true, false)]
    [InlineData(true, 3, false, null, true, true, false)]
    [InlineData(true, 3, true, "document", false, true, false)]
    [InlineData(true, 3, true, " IFrame", false, true, true)]
    [InlineData(true, 3, false, "script", false, false, false)]
    [InlineData(true, 3, false, "script", false, true, true)]
    public void ShouldBlock_honours_flag_rules_allow_list_and_main_frame(bool enabled, int rules, bool document,
        string? destination, bool allowlisted, bool matches, bool expected)
    {
        Assert.Equal(expected, BlockingPolicy.ShouldBlock(enabled, rules, document, destination, allowlisted, matches));
    }

    [Fact]
    public void Allow_list_covers_the_host_and_its_subdomains()
    {
        // Normalize trims, lowercases, removes duplicates and drops blanks, so three inputs become
        // ["news.com"].
        var settings = BrowserSettings.Normalize(new BrowserSettings { BlockAllowHosts = [" News.com ", "news.com", " "] });
        Assert.Equal(["news.com"], settings.BlockAllowHosts);
        Assert.True(settings.IsHostAllowed("NEWS.com"));
        // Subdomains of an allowed host pass, but a name that merely ends in it and the empty host
        // do not.
        Assert.True(settings.IsHostAllowed("m.news.com"));
        Assert.False(settings.IsHostAllowed("fakenews.com"));
        Assert.False(settings.IsHostAllowed(""));
    }
}
