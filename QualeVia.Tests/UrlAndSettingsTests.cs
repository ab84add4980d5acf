/* Address-bar input and hosts, site glyphs, settings repair and permissions, reader sizes and the reader script. */
using System.Text.Json;
using QualeVia.Core.Models;
using QualeVia.Core.Policy;
using QualeVia.Core.Scripts;
using QualeVia.Core.Storage;

namespace QualeVia.Tests;

/// <summary>
/// Each test gets its own temporary folder from the field initializer, since xUnit creates a new
/// instance for each test, and Dispose removes the folder with its contents.
/// </summary>
public sealed class UrlAndSettingsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("qv-settings-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// An empty result means the text is treated as a search. Input is trimmed and the host is
    /// lower-cased. A bare host gets https, while localhost, an explicit port or an IPv4 address
    /// gets http. Spaces, a single word, a number, a bare ".com" and any scheme other than http or
    /// file are refused.
    /// </summary>
    [Theory]
    [InlineData(" example.com ", "https://example.com")]
    [InlineData("example.com/", "https://example.com/")]
    [InlineData("Sub.Example.com/a?b=1#c", "https://sub.example.com/a?b=1#c")]
    [InlineData("localhost:3000/x", "http://localhost:3000/x")]
    [InlineData("a.com:8080", "http://a.com:8080")]
    [InlineData("http://a.com/x", "http://a.com/x")]
    [InlineData("file:///tmp/a.html", "file:///tmp/a.html")]
    [InlineData("two words.com", "")]
    [InlineData("hello", "")]
    [InlineData("3.14", "")]
    [InlineData("192.168.1.1", "http://192.168.1.1")]
    [InlineData(".com", "")]
    [InlineData("ftp://a.com/", "")]
    [InlineData("mailto:a@b.com", "")]
    public void Address_bar_text_becomes_an_address_or_a_search(string input, string expected)
    {
        Assert.Equal(expected, UrlPolicy.NormalizeUrlInput(input));
    }

    [Fact]
    public void Hosts_are_read_for_display_and_the_home_address_is_recognised()
    {
        Assert.Equal(("www.example.com", "example.com"),
            (UrlPolicy.RawHost(" https://WWW.Example.com/a "), UrlPolicy.DisplayHost("https://WWW.Example.com/a")));
        Assert.Equal(("", ""), (UrlPolicy.RawHost("not a url"), UrlPolicy.DisplayHost(null)));
        // The home address matches regardless of case, surrounding spaces or a trailing slash, but
        // not when a path follows it.
        Assert.True(UrlPolicy.IsHomeUrl(" BROWSER://home/ "));
        Assert.False(UrlPolicy.IsHomeUrl("browser://home/x"));
        Assert.False(UrlPolicy.IsHomeUrl(null));
    }

    [Fact]
    public void Site_glyphs_keep_a_stable_colour_and_a_monogram()
    {
        // FNV-1a of the lower-case host, modulo the eight tints; fixed values so a site keeps its colour between runs.
        Assert.Equal((6, 1, 2), (FaviconPolicy.ColorIndex(" Example.COM "), FaviconPolicy.ColorIndex("github.com"), FaviconPolicy.ColorIndex("b.com")));
        // A null host gets the same colour as an empty one.
        Assert.Equal(FaviconPolicy.ColorIndex(""), FaviconPolicy.ColorIndex(null!));

        Assert.Equal("B", FaviconPolicy.Monogram("Anything", "www.baidu.com"));
        Assert.Equal("知", FaviconPolicy.Monogram(" 知乎", ""));
        Assert.Equal("T", FaviconPolicy.Monogram("title", "www."));
        Assert.Equal("#", FaviconPolicy.Monogram(" -- ", null!));
    }

    [Fact]
    public void Loaded_settings_file_is_repaired()
    {
        // One file holds out-of-range enums, nulls for lists and strings, duplicate profiles, a
        // missing active profile, an oversized zoom and budget, and bad permission entries.
        var path = Path.Combine(_root, "settings.json");
        File.WriteAllText(path, """
            { "theme": 9, "engine": -1, "trackingPrevention": 7, "wallpaperMode": 42, "blockAllowHosts": null,
              "quickSites": null, "hiddenQuickHosts": null, "liveTabBudget": 99, "reader": null, "wallpaperPath": null,
              "bingWallpaperDate": null, "profiles": [" Work ", "work", ""], "activeProfile": "gone", "defaultZoom": 10,
              "siteZoomLevels": null, "adsBlockEnabled": false,
              "permissionGrants": [ null, { "origin": " ", "kind": 0 }, { "origin": "https://a.com", "kind": 99 },
                                    { "origin": "https://b.com", "kind": 1, "allowed": true } ] }
            """);

        var settings = BrowserSettings.Normalize(JsonStore.Load<BrowserSettings>(path));
        Assert.Equal((ThemeMode.Light, SearchEngine.Bing, TrackingPreventionLevel.Balanced, WallpaperMode.None),
            (settings.Theme, settings.Engine, settings.TrackingPrevention, settings.WallpaperMode));
        Assert.Equal((0, 0, 0, 0), (settings.BlockAllowHosts.Count, settings.QuickSites.Count, settings.HiddenQuickHosts.Count, settings.SiteZoomLevels.Count));
        // Budget 99 and zoom 10 are clamped to their maximums, null strings become empty, and the
        // valid false for ads blocking is kept.
        Assert.Equal((BrowserSettings.MaxLiveTabBudget, 3.0, "", "", false),
            (settings.LiveTabBudget, settings.DefaultZoom, settings.WallpaperPath, settings.BingWallpaperDate, settings.AdsBlockEnabled));
        Assert.Equal(new ReaderSettings(), settings.Reader);
        // Profiles are trimmed and deduplicated regardless of case, keeping the first spelling;
        // blanks are dropped and the default name is added. The unknown active profile falls to
        // Work.
        Assert.Equal(["Work", ProfilePolicy.DefaultName], settings.Profiles);
        Assert.Equal("Work", settings.ActiveProfile);
        // Only the b.com grant survives: the null, blank-origin and kind-99 entries are dropped,
        // and origins are matched regardless of case.
        Assert.Equal(true, settings.PermissionFor("HTTPS://B.com", SitePermissionKind.Microphone));
        Assert.Single(settings.PermissionGrants);

        // A budget of 0 becomes 1, and Normalize(null) gives full defaults.
        Assert.Equal(1, BrowserSettings.Normalize(new BrowserSettings { LiveTabBudget = 0 }).LiveTabBudget);
        Assert.Equal(ProfilePolicy.DefaultName, BrowserSettings.Normalize(null).ActiveProfile);
    }

    [Fact]
    public void Remembered_permissions_are_upserted_per_origin_and_kind()
    {
        var settings = BrowserSettings.Default();
        // The same origin and kind in another case replaces the first grant, and a blank origin is
        // ignored, so two grants remain. PermissionFor returns null for any pair never remembered.
        settings.RememberPermission("https://a.com", SitePermissionKind.Camera, true);
        settings.RememberPermission("HTTPS://A.COM", SitePermissionKind.Camera, false);
        settings.RememberPermission("https://a.com", SitePermissionKind.Location, true);
        settings.RememberPermission(" ", SitePermissionKind.Camera, true);

        Assert.Equal(2, settings.PermissionGrants.Count);
        Assert.Equal(false, settings.PermissionFor("https://a.com", SitePermissionKind.Camera));
        Assert.Equal(true, settings.PermissionFor("https://a.com", SitePermissionKind.Location));
        Assert.Null(settings.PermissionFor("https://a.com", SitePermissionKind.Microphone));
        Assert.Null(settings.PermissionFor("https://b.com", SitePermissionKind.Camera));
    }

    [Fact]
    public void Reader_font_size_steps_stay_in_range_and_an_unchanged_step_is_equal()
    {
        // Grow at the maximum returns an equal value, and Shrink steps down once to 20, keeping
        // the paper.
        var largest = new ReaderSettings { FontSize = ReaderSettings.MaxFontSize, Paper = ReaderPaper.Sepia };
        Assert.Equal(largest, largest.Grow());
        Assert.Equal(new ReaderSettings { FontSize = 20, Paper = ReaderPaper.Sepia }, largest.Shrink());
        Assert.NotEqual(largest, largest.Shrink());
        Assert.Equal(ReaderSettings.MinFontSize, new ReaderSettings { FontSize = 15 }.Shrink().FontSize);
        // WithFontSize clamps, so 40 gives 21 and -3 gives 15.
        Assert.Equal((21, 15), (new ReaderSettings().WithFontSize(40).FontSize, new ReaderSettings().WithFontSize(-3).FontSize));
    }

    [Fact]
    public void Reader_script_appends_one_call_with_the_settings_and_falls_back_without_a_template()
    {
        // Only the core template is written, and ReaderApply appends a single entry-point call to
        // it.
        File.WriteAllText(Path.Combine(_root, "reader-extraction-core.js"), "function qualeviaReader(s){return s;}");
        var bundle = ScriptBundle.Load(_root);

        // Font size 40 is clamped to 21, LineHeightIndex 0 sends 1.5, and the night paper is
        // marked dark.
        var script = bundle.ReaderApply(new ReaderSettings { FontSize = 40, LineHeightIndex = 0, Paper = ReaderPaper.Night });
        const string call = "\n;" + ReaderScriptBuilder.EntryPoint + "(";
        Assert.StartsWith("function qualeviaReader(s){return s;}" + call, script);
        Assert.EndsWith(");", script);
        // The slice keeps only the JSON between the call's opening parenthesis and the final ");".
        using (var options = JsonDocument.Parse(script[(script.IndexOf(call, StringComparison.Ordinal) + call.Length)..^2]))
        {
            var root = options.RootElement;
            var night = ReaderTheme.For(ReaderPaper.Night);
            Assert.Equal((21, 1.5, "night", night.Background, night.Body, true), (root.GetProperty("fontSize").GetInt32(),
                root.GetProperty("lineHeight").GetDouble(), root.GetProperty("paper").GetString(), root.GetProperty("background").GetString(),
                root.GetProperty("text").GetString(), root.GetProperty("dark").GetBoolean()));
        }

        // Without a template, the fallback script skips the entry point and reports status
        // 'missing'.
        var fallback = ScriptBundle.Empty.ReaderApply(new ReaderSettings());
        Assert.DoesNotContain(ReaderScriptBuilder.EntryPoint, fallback);
        Assert.Contains("status:'missing'", fallback);
        // IsReaderStatus rejects the missing status and accepts "reader" even with a space after
        // the colon.
        Assert.False(ScriptBundle.IsReaderStatus("{\"status\":\"missing\"}"));
        Assert.True(ScriptBundle.IsReaderStatus("{\"status\": \"reader\"}"));
    }
}
