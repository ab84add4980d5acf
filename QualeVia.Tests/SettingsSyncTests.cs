/* Settings sync payload: foreign keys kept, round trip, stale payloads ignored, newer ones applied. */
using System.Text.Json;
using QualeVia.Core.Models;
using QualeVia.Core.Policy;

namespace QualeVia.Tests;

/// <summary>
/// Checks that BuildPayload keeps keys the settings do not own, and that ApplyRemote applies a
/// payload only when its stamp is newer and then takes only its well-typed values.
/// </summary>
public sealed class SettingsSyncTests
{
    /// <summary>
    /// A millisecond stamp, the same unit as UpdatedAtMs and the payload's updatedAt.
    /// </summary>
    private const long Stamp = 1_700_000_000_000;

    [Fact]
    public void Payload_keeps_foreign_keys_and_applies_back_onto_fresh_settings()
    {
        var settings = new BrowserSettings
        {
            AdsBlockEnabled = false,
            BlockAllowHosts = ["a.com"],
            Engine = SearchEngine.DuckDuckGo,
            Theme = ThemeMode.Dark,
            Reader = new ReaderSettings { FontSize = 19, LineHeightIndex = 2, Paper = ReaderPaper.Sepia },
        };
        // wallpaperTint and nested are keys the settings do not own and must pass through
        // unchanged, while blockAds and updatedAt are owned keys and get overwritten.
        const string basePayload = """{"wallpaperTint":"x","nested":{"list":[1,2.5,true,null]},"blockAds":true,"updatedAt":1}""";

        var payload = SettingsSyncPolicy.BuildPayload(settings, Stamp, basePayload);
        var json = JsonSerializer.Serialize(payload);
        using (var document = JsonDocument.Parse(json))
        {
            var root = document.RootElement;
            Assert.Equal("x", root.GetProperty("wallpaperTint").GetString());
            Assert.Equal("[1,2.5,true,null]", root.GetProperty("nested").GetProperty("list").GetRawText());
            Assert.False(root.GetProperty("blockAds").GetBoolean());
            Assert.Equal(Stamp, root.GetProperty("updatedAt").GetInt64());
            // LineHeightIndex 2 is sent as 190.
            Assert.Equal(190, root.GetProperty("readerLineHeight").GetInt32());
        }
        // A base payload that is not a JSON object adds nothing, which leaves the 14 keys the
        // settings write themselves.
        Assert.Equal(14, SettingsSyncPolicy.BuildPayload(settings, Stamp, "[1]").Count);

        var fresh = BrowserSettings.Default();
        // The tuple holds whether anything was applied and the remote stamp that was read.
        Assert.Equal((true, Stamp), SettingsSyncPolicy.ApplyRemote(fresh, json));
        Assert.Equal((false, SearchEngine.DuckDuckGo, ThemeMode.Dark, Stamp),
            (fresh.AdsBlockEnabled, fresh.Engine, fresh.Theme, fresh.UpdatedAtMs));
        Assert.Equal(settings.Reader, fresh.Reader);
        Assert.Equal(["a.com"], fresh.BlockAllowHosts);
    }

    [Fact]
    public void Remote_payload_applies_only_when_newer_and_only_well_typed_values()
    {
        var settings = new BrowserSettings { UpdatedAtMs = Stamp, AdsBlockEnabled = true };
        // The string stamp comes back equal to the local Stamp, and an equal stamp is not newer,
        // so nothing applies.
        Assert.Equal((false, Stamp), SettingsSyncPolicy.ApplyRemote(settings, """{"updatedAt":"1700000000","blockAds":false}"""));
        Assert.Equal((false, Stamp - 1), SettingsSyncPolicy.ApplyRemote(settings, """{"updatedAt":1699999999999,"blockAds":false}"""));
        Assert.True(settings.AdsBlockEnabled);
        // Broken JSON and a JSON array both report no stamp, as 0.
        Assert.Equal((false, 0L), SettingsSyncPolicy.ApplyRemote(settings, "{ broken"));
        Assert.Equal((false, 0L), SettingsSyncPolicy.ApplyRemote(settings, "[]"));

        // blockAds false and adBlockEnabled true both appear, and ads blocking stays on. The host
        // list mixes case, spaces, a duplicate, a number and an empty string, and only "a.com"
        // survives.
        var result = SettingsSyncPolicy.ApplyRemote(settings, """
            {"updatedAt":1700000000001,"blockAds":false,"adBlockEnabled":true,"blockTrackers":false,
             "adBlockAllowlistedHosts":[" A.com ","a.com",1,""],"readerFontSize":"9","readerLineHeight":182,
             "readerPaper":7,"searchEngine":"百度","appearance":5,"quickSitesEnabled":"false"}
            """);
        Assert.Equal((true, Stamp + 1), result);
        // The engine is matched by its Chinese name, appearance 5 falls to System, and the string
        // "false" does not turn quick sites off.
        Assert.Equal((true, false, true, SearchEngine.Baidu, ThemeMode.System), (settings.AdsBlockEnabled,
            settings.CosmeticCleanupEnabled, settings.ShowQuickSites, settings.Engine, settings.Theme));
        // readerLineHeight 182 maps to index 2, and the unknown paper value 7 maps to White.
        Assert.Equal(new ReaderSettings { FontSize = 15, LineHeightIndex = 2, Paper = ReaderPaper.White }, settings.Reader);
        Assert.Equal(["a.com"], settings.BlockAllowHosts);
        Assert.Equal(Stamp + 1, settings.UpdatedAtMs);

        // With no updatedAt the payload still applies; it reports stamp 0 and leaves UpdatedAtMs
        // at Stamp + 1.
        Assert.Equal((true, 0L), SettingsSyncPolicy.ApplyRemote(settings, """{"searchEngine":2}"""));
        Assert.Equal((SearchEngine.Google, Stamp + 1), (settings.Engine, settings.UpdatedAtMs));
    }
}
