/*
 * Turns BrowserSettings into a key/value map for sync and applies an incoming JSON payload back
 * onto the settings. BuildPayload starts from the keys of an earlier payload that it does not own,
 * then writes every owned key from the current settings, so foreign keys survive a round trip.
 * ApplyRemote parses the incoming text, drops it when its timestamp is not newer than the local
 * one, and copies each recognised, well-typed value across. The wire helpers convert themes, line
 * heights and timestamps both ways so the two directions agree.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using QualeVia.Core.Models;
using QualeVia.Core.Storage;

namespace QualeVia.Core.Policy;

/// <summary>
/// Builds and applies the settings sync payload as a JSON document. Unknown keys
/// in the base payload are preserved verbatim; only the keys this browser
/// understands are overwritten.
/// </summary>
public static class SettingsSyncPolicy
{
    /// <summary>
    /// Every key BuildPayload writes. Base payload entries with these names are discarded rather
    /// than copied, so the current settings always win, updatedAt included.
    /// </summary>
    private static readonly HashSet<string> OwnedKeys = new(StringComparer.Ordinal)
    {
        "adBlockEnabled", "blockAds", "cosmeticCleanupEnabled", "blockTrackers",
        "adBlockAllowlistedHosts", "quickSitesEnabled", "searchEngine",
        "searchSuggestionsEnabled", "appearance", "readerFontSize",
        "readerLineHeight", "readerPaper", "alwaysUseSecureConnections", "updatedAt",
    };

    public static Dictionary<string, object?> BuildPayload(
        BrowserSettings settings,
        long updatedAtMs,
        string? basePayloadJson = null)
    {
        var map = new Dictionary<string, object?>(StringComparer.Ordinal);
        // ParseDocument yields null for blank text, malformed JSON or a root that is not an
        // object; the map then holds only the owned keys.
        var document = ParseDocument(basePayloadJson);
        if (document is not null)
        {
            foreach (var item in document)
            {
                if (!OwnedKeys.Contains(item.Key))
                {
                    map[item.Key] = ToPlainObject(item.Value);
                }
            }
        }
        // Each of these pairs carries one value under two names. ApplyRemote reads the first name
        // and falls back to the second, so a payload with either one applies.
        map["adBlockEnabled"] = settings.AdsBlockEnabled;
        map["blockAds"] = settings.AdsBlockEnabled;
        map["cosmeticCleanupEnabled"] = settings.CosmeticCleanupEnabled;
        map["blockTrackers"] = settings.CosmeticCleanupEnabled;
        // ToArray writes a snapshot of the hosts, not the live collection.
        map["adBlockAllowlistedHosts"] = settings.BlockAllowHosts.ToArray();
        map["quickSitesEnabled"] = settings.ShowQuickSites;
        // The engine goes out as its ToString text. ReadEngine lowercases incoming strings, so
        // Google comes back as "google" and matches.
        map["searchEngine"] = settings.Engine.ToString();
        map["searchSuggestionsEnabled"] = settings.AddressSuggestionsEnabled;
        map["appearance"] = ToWireAppearance(settings.Theme);
        map["readerFontSize"] = settings.Reader.FontSize;
        // The table value at the clamped index is sent, not the index; LineHeightIndex maps it
        // back to the nearest entry.
        map["readerLineHeight"] = WireLineHeight(settings.Reader.LineHeightIndex);
        map["readerPaper"] = (int)settings.Reader.Paper;
        map["alwaysUseSecureConnections"] = settings.AlwaysUseSecureConnections;
        map["updatedAt"] = updatedAtMs;
        return map;
    }

    /// <summary>
    /// Applies a pushed settings payload. Returns whether any setting changed,
    /// together with the remote timestamp.
    /// </summary>
    public static (bool changed, long timestampMs) ApplyRemote(BrowserSettings settings, string payloadJson)
    {
        // Blank, malformed or non-object input yields (false, 0) and leaves the settings
        // untouched.
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return (false, 0);
        }
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return (false, 0);
            }
            var remoteUpdatedAt = ReadTimestamp(root);
            // A positive remote time that is not newer is stale: with local 5000 and remote 5000
            // nothing is applied, but 5000 is still returned. A missing timestamp reads as 0 and
            // skips this check, so such a payload is always applied.
            if (remoteUpdatedAt > 0 && remoteUpdatedAt <= settings.UpdatedAtMs)
            {
                return (false, remoteUpdatedAt);
            }

            // Set whenever a key is present with a usable value, even one equal to the current
            // setting, so it means something was applied, not that something differs.
            var changed = false;
            // adBlockEnabled wins when both names exist. Only JSON true/false count, so the string
            // "true" is ignored.
            if ((ReadBool(root, "adBlockEnabled") ?? ReadBool(root, "blockAds")) is { } ads)
            {
                settings.AdsBlockEnabled = ads;
                changed = true;
            }
            if ((ReadBool(root, "cosmeticCleanupEnabled") ?? ReadBool(root, "blockTrackers")) is { } cosmetic)
            {
                settings.CosmeticCleanupEnabled = cosmetic;
                changed = true;
            }
            if (root.TryGetProperty("adBlockAllowlistedHosts", out var allowlist) &&
                allowlist.ValueKind == JsonValueKind.Array)
            {
                // Non-string items are skipped; hosts are trimmed, lowercased, stripped of blanks
                // and de-duplicated in first-seen order, so [" A.com ", "a.com", 1] becomes
                // ["a.com"]. An empty array clears the list and still counts as a change.
                settings.BlockAllowHosts = allowlist.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => (item.GetString() ?? string.Empty).Trim().ToLowerInvariant())
                    .Where(host => host.Length > 0)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                changed = true;
            }
            if (ReadBool(root, "quickSitesEnabled") is { } quickSites)
            {
                settings.ShowQuickSites = quickSites;
                changed = true;
            }
            if (ReadBool(root, "searchSuggestionsEnabled") is { } suggestions)
            {
                settings.AddressSuggestionsEnabled = suggestions;
                changed = true;
            }
            if (ReadEngine(root) is { } engine)
            {
                settings.Engine = engine;
                changed = true;
            }
            if (ReadBool(root, "alwaysUseSecureConnections") is { } secureOnly)
            {
                settings.AlwaysUseSecureConnections = secureOnly;
                changed = true;
            }
            if (ReadInt(root, "appearance") is { } appearance)
            {
                settings.Theme = FromWireAppearance(appearance);
                changed = true;
            }
            if (ReadInt(root, "readerFontSize") is { } readerFontSize)
            {
                // Sizes are pinned to 15..21, so 30 becomes 21 and "9" becomes 15.
                settings.Reader.FontSize = (int)Math.Clamp(readerFontSize, ReaderSettings.MinFontSize, ReaderSettings.MaxFontSize);
                changed = true;
            }
            if (ReadInt(root, "readerLineHeight") is { } readerLineHeight)
            {
                settings.Reader.LineHeightIndex = LineHeightIndex(readerLineHeight);
                changed = true;
            }
            // Only numbers naming a defined ReaderPaper member are applied; anything else leaves
            // the paper as it was.
            if (ReadInt(root, "readerPaper") is { } readerPaper &&
                Enum.IsDefined(typeof(ReaderPaper), (int)readerPaper))
            {
                settings.Reader.Paper = (ReaderPaper)(int)readerPaper;
                changed = true;
            }
            // The remote time is adopted only after the fields are copied, and only when the
            // payload carried a positive one.
            if (remoteUpdatedAt > 0)
            {
                settings.UpdatedAtMs = remoteUpdatedAt;
            }
            return (changed, remoteUpdatedAt);
        }
        catch (JsonException)
        {
            return (false, 0);
        }
    }

    /// <summary>
    /// Any theme other than Light or Dark, System included, goes out as 0; FromWireAppearance maps
    /// unknown values back to System.
    /// </summary>
    public static int ToWireAppearance(ThemeMode mode) => mode switch
    {
        ThemeMode.Light => 1,
        ThemeMode.Dark => 2,
        _ => 0,
    };

    public static ThemeMode FromWireAppearance(long value) => value switch
    {
        1 => ThemeMode.Light,
        2 => ThemeMode.Dark,
        _ => ThemeMode.System,
    };

    public static int WireLineHeight(int index)
        => ReaderSettings.LineHeights[Math.Clamp(index, 0, ReaderSettings.LineHeights.Length - 1)];

    /// <summary>
    /// Linear scan for the entry closest to wireValue. The strict less-than keeps the lower index
    /// on a tie.
    /// </summary>
    public static int LineHeightIndex(long wireValue)
    {
        var best = 0;
        var bestDistance = long.MaxValue;
        for (var index = 0; index < ReaderSettings.LineHeights.Length; index++)
        {
            var distance = Math.Abs(ReaderSettings.LineHeights[index] - wireValue);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = index;
            }
        }
        return best;
    }

    /// <summary>"updatedAt" may arrive as a number or a string; values in seconds are converted to milliseconds.</summary>
    public static long ReadTimestamp(JsonElement root)
    {
        if (!root.TryGetProperty("updatedAt", out var element))
        {
            return 0;
        }
        var value = element.ValueKind switch
        {
            JsonValueKind.String => long.TryParse(element.GetString(), out var parsed) ? parsed : 0L,
            JsonValueKind.Number => element.TryGetInt64(out var number) ? number : 0L,
            _ => 0L,
        };
        // Positive values below ten billion are taken as seconds and scaled, so 1700000000 becomes
        // 1700000000000. Larger values pass as milliseconds; fractional numbers and unparsable
        // strings give 0.
        return value > 0 && value < BookmarkStore.MillisecondThreshold ? value * 1000L : value;
    }

    /// <summary>
    /// Rebuilds a JSON node as plain dictionaries, lists, strings, bools and numbers that a
    /// serializer can write back. A JSON null becomes null.
    /// </summary>
    private static object? ToPlainObject(JsonNode? node) => node switch
    {
        null => null,
        JsonObject obj => obj.ToDictionary(pair => pair.Key, pair => ToPlainObject(pair.Value)),
        JsonArray array => array.Select(ToPlainObject).ToList(),
        JsonValue scalar => scalar.GetValueKind() switch
        {
            JsonValueKind.String => scalar.GetValue<string?>(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => WholeOrDouble(scalar),
            _ => null,
        },
        _ => null,
    };

    private static object WholeOrDouble(JsonValue scalar)
    {
        var value = scalar.GetValue<double>();
        // Whole numbers become long, so 3.0 is written back as 3 while 2.5 stays double.
        // Magnitudes of 9e15 or more stay double, because near that size a double no longer holds
        // every integer exactly.
        return Math.Floor(value) == value && Math.Abs(value) < 9e15 ? (object)(long)value : value;
    }

    private static JsonObject? ParseDocument(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return null;
        }
        try
        {
            // The as cast turns a valid array or scalar root into null, just like a parse failure.
            return JsonNode.Parse(payloadJson) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool? ReadBool(JsonElement root, string name)
        => root.TryGetProperty(name, out var element) && element.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? element.GetBoolean()
            : null;

    private static long? ReadInt(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element))
        {
            return null;
        }
        // An integral number or a numeric string is accepted: 18 and "18" both give 18, while 18.5
        // gives null.
        return element.ValueKind switch
        {
            JsonValueKind.Number when element.TryGetInt64(out var number) => number,
            JsonValueKind.String when long.TryParse(element.GetString(), out var text) => text,
            _ => null,
        };
    }

    private static SearchEngine? ReadEngine(JsonElement root)
    {
        if (!root.TryGetProperty("searchEngine", out var element))
        {
            return null;
        }
        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var number))
        {
            return UrlPolicy.EngineFromRaw(number);
        }
        if (element.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var token = (element.GetString() ?? string.Empty).Trim();
        if (token.Length == 0)
        {
            return null;
        }
        // Names match case-insensitively after trimming, with a second spelling for Baidu and a
        // spaced one for DuckDuckGo. Any other text returns null, and the engine is left
        // unchanged.
        return token.ToLowerInvariant() switch
        {
            "baidu" or "百度" => SearchEngine.Baidu,
            "google" => SearchEngine.Google,
            "duckduckgo" or "duck duck go" => SearchEngine.DuckDuckGo,
            "bing" => SearchEngine.Bing,
            _ => null,
        };
    }
}
