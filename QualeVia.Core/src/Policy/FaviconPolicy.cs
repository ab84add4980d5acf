/*
 * Stand-in site glyphs when a page has no icon: a stable colour slot per host and a one-letter
 * monogram. The colour hash is computed here rather than with string.GetHashCode, which differs
 * between runs, so a site keeps its colour.
 */
namespace QualeVia.Core.Policy;

public static class FaviconPolicy
{
    /// <summary>Number of tint colours the App offers.</summary>
    public const int ColorCount = 8;

    public static int ColorIndex(string host)
    {
        var value = (host ?? string.Empty).Trim().ToLowerInvariant();
        uint hash = 2166136261;
        foreach (var letter in value)
        {
            hash = (hash ^ letter) * 16777619;
        }
        return (int)(hash % ColorCount);
    }

    /// <summary>
    /// The first letter or digit of the host without "www.", else of the title, in upper case;
    /// "#" when neither has one.
    /// </summary>
    public static string Monogram(string title, string host)
    {
        var site = (host ?? string.Empty).Trim().ToLowerInvariant();
        if (site.StartsWith("www.", StringComparison.Ordinal))
        {
            site = site[4..];
        }
        foreach (var source in new[] { site, (title ?? string.Empty).Trim() })
        {
            var letter = source.FirstOrDefault(char.IsLetterOrDigit);
            if (letter != default)
            {
                return char.ToUpperInvariant(letter).ToString();
            }
        }
        return "#";
    }
}
