/*
 * Builds the quick-access grid from custom sites, hidden hosts and built-in defaults. Custom
 * entries are normalized through UrlPolicy and deduplicated by host. Resolve then fills the
 * remaining slots from Defaults, skipping hidden and already used hosts. Move reorders a
 * caller-owned list in place, and ResolveTitle and ColorIndex supply display values.
 */
using QualeVia.Core.Models;

namespace QualeVia.Core.Policy;

public static class QuickSitePolicy
{
    public const int MaxSlots = 8;
    public const int DefaultSlots = 6;

    /// <summary>
    /// Built-in fallbacks in display order; Resolve adds clones of these only after the custom
    /// sites.
    /// </summary>
    public static IReadOnlyList<QuickSite> Defaults { get; } = new List<QuickSite>
    {
        new() { Title = "知乎", Url = "https://www.zhihu.com" },
        new() { Title = "哔哩哔哩", Url = "https://www.bilibili.com" },
        new() { Title = "少数派", Url = "https://sspai.com" },
        new() { Title = "微博", Url = "https://weibo.com" },
        new() { Title = "豆瓣", Url = "https://www.douban.com" },
        new() { Title = "36氪", Url = "https://36kr.com" }
    };

    public static string NormalizeUrl(string? raw)
    {
        return UrlPolicy.NormalizeUrlInput(raw ?? string.Empty);
    }

    public static string HostOf(string url)
    {
        return UrlPolicy.RawHost(url);
    }

    public static List<QuickSite> NormalizeCustom(IEnumerable<QuickSite>? sites)
    {
        var result = new List<QuickSite>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (QuickSite site in sites ?? Enumerable.Empty<QuickSite>())
        {
            if (site is null)
            {
                continue;
            }

            string url = NormalizeUrl(site.Url);
            string host = HostOf(url);
            // Entries whose URL does not normalize or has no host are dropped. A later entry whose
            // host was already seen is dropped even if its title differs.
            if (url.Length == 0 || host.Length == 0 || !seen.Add(host))
            {
                continue;
            }

            result.Add(new QuickSite
            {
                Title = ResolveTitle(site.Title, url),
                Url = url
            });
            // The cap counts kept entries only, so skipped duplicates do not use up slots.
            if (result.Count >= MaxSlots)
            {
                break;
            }
        }

        return result;
    }

    public static List<string> NormalizeHidden(IEnumerable<string>? hosts)
    {
        var result = new List<string>();
        foreach (string raw in hosts ?? Enumerable.Empty<string>())
        {
            // Hosts are trimmed and lowercased, and blanks and repeats are removed; each host
            // stays at the position of its first occurrence.
            string host = (raw ?? string.Empty).Trim().ToLowerInvariant();
            if (host.Length > 0 && !result.Contains(host, StringComparer.Ordinal))
            {
                result.Add(host);
            }
        }

        return result;
    }

    public static IReadOnlyList<QuickSite> Resolve(IEnumerable<QuickSite>? custom, IEnumerable<string>? hiddenHosts,
        int slots = DefaultSlots)
    {
        // The slot count is clamped, so 0 gives 1 and 20 gives 8. Example with 6 slots, two custom
        // sites and one hidden default: both custom sites come first, then defaults in order,
        // skipping hidden or used hosts, until six are placed.
        int limit = Math.Clamp(slots, 1, MaxSlots);
        List<string> hidden = NormalizeHidden(hiddenHosts);
        var result = new List<QuickSite>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Consider(QuickSite site)
        {
            string host = HostOf(site.Url);
            // Once the limit is reached every later site is ignored, so custom sites win over
            // defaults.
            if (result.Count >= limit || host.Length == 0 || hidden.Contains(host, StringComparer.Ordinal) || !seen.Add(host))
            {
                return;
            }

            result.Add(site);
        }

        foreach (QuickSite site in NormalizeCustom(custom))
        {
            Consider(site);
        }

        foreach (QuickSite site in Defaults)
        {
            Consider(site.Clone());
        }

        return result;
    }

    public static bool Move(IList<QuickSite>? sites, string url, int delta)
    {
        if (sites is null || delta == 0)
        {
            return false;
        }

        string host = HostOf(url);
        int from = -1;
        for (int index = 0; index < sites.Count; index++)
        {
            // Matches by host rather than full URL and uses the first match.
            if (HostOf(sites[index].Url).Equals(host, StringComparison.OrdinalIgnoreCase))
            {
                from = index;
                break;
            }
        }

        // delta is an offset. With sites [A,B,C], C's URL and delta -1, from is 2 and to is 1, and
        // the list becomes [A,C,B]. An unknown URL or a target outside the list returns false and
        // leaves the list unchanged.
        int to = from + delta;
        if (from < 0 || to < 0 || to >= sites.Count)
        {
            return false;
        }

        QuickSite moved = sites[from];
        sites.RemoveAt(from);
        sites.Insert(to, moved);
        return true;
    }

    public static string ResolveTitle(string? title, string url)
    {
        string trimmed = (title ?? string.Empty).Trim();
        if (trimmed.Length > 0)
        {
            return trimmed;
        }

        string host = UrlPolicy.DisplayHost(url);
        return host.Length > 0 ? host : url;
    }

    public static int ColorIndex(string url)
    {
        return FaviconPolicy.ColorIndex(HostOf(url));
    }
}
