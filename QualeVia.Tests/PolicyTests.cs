/* Quick sites, site zoom, profiles, OAuth/pop-up classification, internal routes and HTTPS upgrade. */
using QualeVia.Core.Models;
using QualeVia.Core.Policy;

namespace QualeVia.Tests;

/// <summary>
/// Checks the static policy helpers: `QuickSitePolicy` for the new-tab grid, `SiteZoomPolicy` for
/// zoom levels per host, `ProfilePolicy` for profile names, `OAuthPolicy` for login detection and
/// handling of new windows, `InternalRoutePolicy` for internal addresses and launch arguments, and
/// `SecurityPolicy` for HTTPS upgrades. Each test calls these methods with literal inputs and
/// asserts on the result. Only the launch-argument test touches the disk, creating a temporary file
/// and deleting it in a `finally`.
/// </summary>
public sealed class PolicyTests
{
    [Fact]
    public void Quick_sites_put_custom_first_then_fill_with_visible_defaults()
    {
        // A blank title, a URL without a scheme, a duplicate host with another path, plain words,
        // and a normal site.
        var custom = QuickSitePolicy.NormalizeCustom(
        [
            new QuickSite { Title = " ", Url = "example.com/a" },
            new QuickSite { Title = "Dup", Url = "https://EXAMPLE.com/b" },
            new QuickSite { Title = "Search", Url = "two words" },
            new QuickSite { Title = "知乎", Url = "https://www.zhihu.com/hot" },
        ]);
        // Plain words are dropped, "example.com/a" gains https, and "Dup" is dropped because its
        // host matches the first entry despite the different case and path.
        Assert.Equal(["https://example.com/a", "https://www.zhihu.com/hot"], custom.Select(site => site.Url));
        // A blank title is replaced by the host.
        Assert.Equal("example.com", custom[0].Title);

        var grid = QuickSitePolicy.Resolve(custom, [" WWW.BILIBILI.COM "], slots: 4);
        Assert.Equal(["example.com", "www.zhihu.com", "sspai.com", "weibo.com"], grid.Select(site => QuickSitePolicy.HostOf(site.Url)));
        // Asking for zero slots still yields one site.
        Assert.Single(QuickSitePolicy.Resolve(null, null, slots: 0));
        QuickSite[] nine = [.. custom, new() { Url = "https://c.com" }, new() { Url = "https://d.com" }];
        // A request for 20 slots is capped at `MaxSlots`, with defaults filling in after the four
        // custom sites.
        Assert.Equal(QuickSitePolicy.MaxSlots, QuickSitePolicy.Resolve(nine, null, slots: 20).Count);

        // Clones are used so that moving sites does not reorder `Defaults` itself.
        var order = QuickSitePolicy.Defaults.Take(3).Select(site => site.Clone()).ToList();
        // `Move` finds the site by host, ignoring the path, and shifts sspai up from index 2 to 1.
        Assert.True(QuickSitePolicy.Move(order, "https://sspai.com/any", -1));
        Assert.Equal(["知乎", "少数派", "哔哩哔哩"], order.Select(site => site.Title));
        // Moving the first site up, or a host not in the list, returns false.
        Assert.False(QuickSitePolicy.Move(order, "https://www.zhihu.com", -1));
        Assert.False(QuickSitePolicy.Move(order, "https://unknown.com", 1));
    }

    [Fact]
    public void Site_zoom_is_clamped_stepped_and_resolved_per_host()
    {
        // `StepDown` at the 0.5 floor stays put, `StepUp` from 2.95 stops at 3.0, and NaN clamps
        // to 1.0.
        Assert.Equal((0.5, 3.0, 1.0), (SiteZoomPolicy.StepDown(0.5), SiteZoomPolicy.StepUp(2.95), SiteZoomPolicy.Clamp(double.NaN)));
        Assert.Equal(1.2, SiteZoomPolicy.StepUp(1.1));
        // The host is trimmed and lower-cased and 9 is clamped to 3.0; 1.0004 (effectively default
        // zoom), a blank host and NaN are all dropped.
        var overrides = SiteZoomPolicy.Normalize(new Dictionary<string, double>
        {
            [" Docs.Example.com "] = 9, ["plain.com"] = 1.0004, [""] = 2, ["nan.com"] = double.NaN,
        });
        Assert.Equal(new Dictionary<string, double> { ["docs.example.com"] = 3.0 }, overrides);
        // The host is matched ignoring case, so the override applies.
        Assert.Equal(3.0, SiteZoomPolicy.Resolve("https://DOCS.example.com/x", overrides, 1.0));
        // Without an override, the fallback 1.26 comes back as 1.3.
        Assert.Equal(1.3, SiteZoomPolicy.Resolve("https://example.com/", overrides, 1.26));
        Assert.Equal("125%", SiteZoomPolicy.Label(1.25));
    }

    [Fact]
    public void Profile_names_are_cleaned_capped_and_resolved()
    {
        // Slashes become hyphens, runs of whitespace collapse to one space, and the ends are
        // trimmed.
        Assert.Equal("a-b c", ProfilePolicy.Sanitize(" a/b\t\tc "));
        Assert.Equal(ProfilePolicy.DefaultName, ProfilePolicy.Sanitize("   "));
        // An over-long name is cut: 23 "x" followed by " yz" comes back as the 23 x's, with no
        // trailing space.
        Assert.Equal(new string('x', 23), ProfilePolicy.Sanitize(new string('x', 23) + " yz"));

        // "Work" and " work " collapse to one, the blank entry yields `DefaultName` in second
        // place, and the list is capped at `MaxProfiles`.
        var many = new[] { "Work", " work ", "" }.Concat(Enumerable.Range(0, 10).Select(i => $"P{i}"));
        var list = ProfilePolicy.NormalizeList(many);
        Assert.Equal(ProfilePolicy.MaxProfiles, list.Count);
        Assert.Equal(["Work", ProfilePolicy.DefaultName, "P0"], list.Take(3));
        Assert.Equal([ProfilePolicy.DefaultName], ProfilePolicy.NormalizeList(null));

        // Matching ignores case and surrounding spaces; an unknown name falls back to the first
        // profile.
        Assert.Equal("Work", ProfilePolicy.ResolveActive(" WORK", list));
        Assert.Equal("Work", ProfilePolicy.ResolveActive("gone", list));
        // Creating is refused when the list is full or the name repeats an existing one ignoring
        // case and spaces.
        Assert.False(ProfilePolicy.CanCreate("new", list));
        Assert.False(ProfilePolicy.CanCreate("work ", ["Work"]));
        Assert.True(ProfilePolicy.CanCreate("Home", ["Work"]));

        // The default name and a blank name map to no runtime profile name.
        Assert.Null(ProfilePolicy.RuntimeProfileName(ProfilePolicy.DefaultName));
        Assert.Null(ProfilePolicy.RuntimeProfileName(" "));
        var runtime = ProfilePolicy.RuntimeProfileName("Work")!;
        // Other names map to "selsania_" plus 8 hex digits, the same for a padded copy of the name
        // and different for another name.
        Assert.Matches("^selsania_[0-9a-f]{8}$", runtime);
        Assert.Equal(runtime, ProfilePolicy.RuntimeProfileName(" Work "));
        Assert.NotEqual(runtime, ProfilePolicy.RuntimeProfileName("Home"));
    }

    /// <summary>
    /// Known sign-in hosts (including subdomains), `/gsi/`, GitHub's `/login/oauth`,
    /// `/connect/authorize`, `ux_mode=popup`, or `response_type` together with `client_id` count as
    /// OAuth; `response_type` alone and unparsable text do not.
    /// </summary>
    [Theory]
    [InlineData("https://accounts.google.com/o/oauth2/v2/auth", true)]
    [InlineData("https://eu.accounts.google.com/x", true)]
    [InlineData("https://login.live.com/", true)]
    [InlineData("https://example.com/gsi/button", true)]
    [InlineData("https://github.com/login/oauth/authorize", true)]
    [InlineData("https://github.com/explore", false)]
    [InlineData("https://id.example.com/connect/authorize", true)]
    [InlineData("https://example.com/cb?ux_mode=popup", true)]
    [InlineData("https://example.com/cb?response_type=code&client_id=1", true)]
    [InlineData("https://example.com/cb?response_type=code", false)]
    [InlineData("not a url", false)]
    public void OAuth_and_login_urls_are_recognised(string url, bool expected)
    {
        Assert.Equal(expected, OAuthPolicy.IsOAuthOrLoginUrl(url));
    }

    [Fact]
    public void New_windows_open_as_popups_and_foreign_schemes_go_to_the_system()
    {
        // The first boolean argument alone forces a pop-up; with every flag false, the Apple
        // sign-in URL still opens as a pop-up while a plain page does not.
        Assert.True(OAuthPolicy.ShouldOpenAsPopup(true, false, false, false, false, "https://example.com/"));
        Assert.True(OAuthPolicy.ShouldOpenAsPopup(false, false, false, false, false, "https://appleid.apple.com/auth"));
        Assert.False(OAuthPolicy.ShouldOpenAsPopup(false, false, false, false, false, "https://example.com/"));

        // Foreign schemes, in any case, go to the system; http(s), the app's own scheme and text
        // without a scheme stay in the browser.
        Assert.True(OAuthPolicy.ShouldHandOffToSystem("MAILTO:a@b.com"));
        Assert.True(OAuthPolicy.ShouldHandOffToSystem("weixin://dl/chat"));
        Assert.False(OAuthPolicy.ShouldHandOffToSystem("https://example.com"));
        Assert.False(OAuthPolicy.ShouldHandOffToSystem("selsania://settings"));
        Assert.False(OAuthPolicy.ShouldHandOffToSystem("no scheme"));

        // about:blank is trimmed and compared ignoring case, but a fragment makes it a different
        // target.
        Assert.True(OAuthPolicy.IsBlankTarget(" about:BLANK "));
        Assert.False(OAuthPolicy.IsBlankTarget("about:blank#x"));
    }

    [Theory]
    [InlineData("selsania://", InternalRoute.Home)]
    [InlineData(" SELSANIA://Settings/privacy?x=1", InternalRoute.Settings)]
    [InlineData("chrome://extensions", InternalRoute.Extensions)]
    [InlineData("selsania://downloads#top", InternalRoute.Downloads)]
    [InlineData("chrome://history", InternalRoute.Library)]
    [InlineData("selsania://unknown", InternalRoute.None)]
    [InlineData("https://settings", InternalRoute.None)]
    [InlineData("", InternalRoute.None)]
    public void Internal_routes_are_parsed(string input, InternalRoute expected)
    {
        Assert.Equal(expected, InternalRoutePolicy.Parse(input));
    }

    [Fact]
    public void Launch_arguments_keep_urls_and_turn_existing_files_into_file_uris()
    {
        // Surrounding quotes and spaces are stripped and URLs pass through; plain words and blank
        // input give null.
        Assert.Equal("chrome://settings", InternalRoutePolicy.FromArgument(" \"chrome://settings\" "));
        Assert.Equal("https://a.com", InternalRoutePolicy.FromArgument("https://a.com"));
        Assert.Null(InternalRoutePolicy.FromArgument("just words"));
        Assert.Null(InternalRoutePolicy.FromArgument("  "));
        var file = Path.Combine(Path.GetTempPath(), "qv-arg-" + Guid.NewGuid().ToString("N") + ".html");
        File.WriteAllText(file, "");
        try
        {
            // A quoted path to an existing file becomes its `Uri.AbsoluteUri`.
            Assert.Equal(new Uri(file).AbsoluteUri, InternalRoutePolicy.FromArgument("\"" + file + "\""));
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// http becomes https with path and query kept and port 80 dropped, and public IPs are
    /// upgraded; localhost, `*.localhost`, private IPv4, IPv6 loopback, single-label hosts and
    /// non-default ports are left alone, as is a URL that is already https.
    /// </summary>
    [Theory]
    [InlineData("http://example.com/a?b=1", "https://example.com/a?b=1")]
    [InlineData("HTTP://example.com:80/", "https://example.com/")]
    [InlineData("http://8.8.8.8/", "https://8.8.8.8/")]
    [InlineData("https://example.com/", null)]
    [InlineData("http://localhost/", null)]
    [InlineData("http://app.localhost/", null)]
    [InlineData("http://192.168.1.1/", null)]
    [InlineData("http://172.20.0.1/", null)]
    [InlineData("http://[::1]/", null)]
    [InlineData("http://router/", null)]
    [InlineData("http://example.com:8080/", null)]
    public void Http_is_upgraded_except_for_local_and_development_hosts(string url, string? expected)
    {
        Assert.Equal(expected, SecurityPolicy.UpgradeToHttps(url));
    }

    [Fact]
    public void Cleartext_fallback_is_allowed_only_for_connection_faults_of_an_upgrade()
    {
        // Cleartext fallback is allowed for a refused connection or an unsupported protocol, but
        // not for certificate errors or `Unknown`.
        Assert.True(SecurityPolicy.AllowsCleartextFallback(SecureConnectionFault.ConnectionRefused));
        Assert.True(SecurityPolicy.AllowsCleartextFallback(SecureConnectionFault.ProtocolUnsupported));
        Assert.False(SecurityPolicy.AllowsCleartextFallback(SecureConnectionFault.CertificateInvalid));
        Assert.False(SecurityPolicy.AllowsCleartextFallback(SecureConnectionFault.Unknown));
        // An upgrade means an http URL followed by the same address over https, with scheme case
        // ignored; two https URLs are not an upgrade.
        Assert.True(SecurityPolicy.IsHttpsUpgrade("http://a.com/", "HTTPS://a.com/"));
        Assert.False(SecurityPolicy.IsHttpsUpgrade("https://a.com/", "https://a.com/"));
    }
}
