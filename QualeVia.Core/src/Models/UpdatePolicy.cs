/*
 * Rules for app updates: reads update.json into an UpdateManifest, compares dotted version
 * numbers, picks the local file name of a downloaded package and checks its SHA-256 digest.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using QualeVia.Core.Policy;
using QualeVia.Core.Storage;

namespace QualeVia.Core.Models;

public static class UpdatePolicy
{
    /// <summary>
    /// Malformed JSON, or a manifest without a version or url, returns null. Text fields are
    /// trimmed and a missing field becomes "".
    /// </summary>
    public static UpdateManifest? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        UpdateManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonStore.Options);
        }
        catch (JsonException)
        {
            return null;
        }
        if (manifest is null) return null;
        manifest.Version = (manifest.Version ?? string.Empty).Trim();
        manifest.Url = (manifest.Url ?? string.Empty).Trim();
        manifest.Sha256 = (manifest.Sha256 ?? string.Empty).Trim();
        manifest.Notes = manifest.Notes ?? string.Empty;
        return manifest.Version.Length == 0 || manifest.Url.Length == 0 ? null : manifest;
    }

    /// <summary>
    /// Compares the numeric parts of two versions, missing parts counting as 0, so "1.2" equals
    /// "1.2.0" and "1.10" is newer than "1.9". A leading "v" and any "-"/"+" suffix are ignored.
    /// A candidate that is not a version is never newer.
    /// </summary>
    public static bool IsNewer(string current, string candidate)
    {
        var next = ParseVersion(candidate);
        if (next is null) return false;
        var now = ParseVersion(current) ?? [];
        for (var index = 0; index < Math.Max(now.Length, next.Length); index++)
        {
            var a = index < now.Length ? now[index] : 0;
            var b = index < next.Length ? next[index] : 0;
            if (a != b) return b > a;
        }
        return false;
    }

    /// <summary>
    /// The last segment of the package URL, unescaped and made file-safe; a URL without one gives
    /// "QualeVia-{version}-setup.exe".
    /// </summary>
    public static string FileName(string url, string version)
    {
        var segment = string.Empty;
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            segment = Uri.UnescapeDataString(uri.AbsolutePath.TrimEnd('/'));
            segment = segment[(segment.LastIndexOfAny(['/', '\\']) + 1)..];
        }
        var safeVersion = new string((version ?? string.Empty).Where(ch => char.IsLetterOrDigit(ch) || ch is '.' or '-').ToArray());
        var fallback = "QualeVia-" + (safeVersion.Length > 0 ? safeVersion : "update") + "-setup.exe";
        return DownloadPolicy.SanitizeFileName(segment, fallback);
    }

    /// <summary>
    /// True only when the file exists and its digest equals the expected hex, ignoring case and
    /// whitespace. A blank expectation never matches.
    /// </summary>
    public static bool MatchesHash(string path, string expectedSha256)
    {
        var expected = new string((expectedSha256 ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        if (expected.Length == 0 || !File.Exists(path)) return false;
        return string.Equals(ComputeSha256(path), expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Lower-case hex SHA-256 of the file's bytes.</summary>
    public static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static int[]? ParseVersion(string? value)
    {
        var text = (value ?? string.Empty).Trim().TrimStart('v', 'V');
        var cut = text.IndexOfAny(['-', '+']);
        if (cut >= 0) text = text[..cut];
        var parts = text.Split('.');
        var numbers = new int[parts.Length];
        for (var index = 0; index < parts.Length; index++)
        {
            if (!int.TryParse(parts[index], NumberStyles.None,
                    CultureInfo.InvariantCulture, out numbers[index]))
            {
                return null;
            }
        }
        return numbers;
    }
}
