/*
 * Records page visits in memory, one entry per URL compared without regard to case, and writes
 * them to one JSON file through JsonStore when Save is called. Record either updates an existing
 * entry's visit count and time or adds a new entry, evicting the least-visited, longest-unvisited
 * entry once Capacity is passed. Recent, TopSites and Search only read: they rank entries by visit
 * time or count and return new lists.
 */
using QualeVia.Core.Policy;

namespace QualeVia.Core.Storage;

public sealed class HistoryStore
{
    public const int Capacity = 2000;

    private readonly string _path;
    private readonly List<HistoryEntry> _entries;

    public HistoryStore(string path, List<HistoryEntry>? entries = null)
    {
        _path = path;
        _entries = entries ?? [];
    }

    public static HistoryStore Load(string path) => new(path, JsonStore.Load<List<HistoryEntry>>(path));

    public IReadOnlyList<HistoryEntry> Entries => _entries;
    public int Count => _entries.Count;

    /// <summary>
    /// Only http and https URLs are kept; anything else returns false and changes nothing. Visiting
    /// the same URL twice leaves one entry with Visits 2 and the later time, and a blank title
    /// keeps the stored one.
    /// </summary>
    public bool Record(string url, string title)
    {
        if (string.IsNullOrWhiteSpace(url) || !IsRecordable(url))
        {
            return false;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var existing = _entries.FirstOrDefault(entry => entry.Url.Equals(url, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            existing.Title = string.IsNullOrWhiteSpace(title) ? existing.Title : title;
            existing.VisitedAtUnix = now;
            existing.Visits++;
            return true;
        }

        _entries.Add(new HistoryEntry
        {
            Url = url,
            Title = title ?? string.Empty,
            VisitedAtUnix = now,
            Visits = 1
        });

        // Ties on Visits go to the earlier VisitedAtUnix. If every other entry has more than one
        // visit, the entry just added is the one removed.
        if (_entries.Count > Capacity)
        {
            var leastVisited = _entries
                .OrderBy(entry => entry.Visits)
                .ThenBy(entry => entry.VisitedAtUnix)
                .First();
            _entries.Remove(leastVisited);
        }

        return true;
    }

    /// <summary>
    /// Never adds an entry and leaves visit count and time untouched; a blank url or title is
    /// ignored.
    /// </summary>
    public void UpdateTitle(string url, string title)
    {
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(title))
        {
            return;
        }

        var entry = _entries.FirstOrDefault(item => item.Url.Equals(url, StringComparison.OrdinalIgnoreCase));
        if (entry is not null)
        {
            entry.Title = title;
        }
    }

    public IReadOnlyList<HistoryEntry> Recent(int limit) =>
        _entries.OrderByDescending(entry => entry.VisitedAtUnix).Take(limit).ToList();

    /// <summary>
    /// Walks entries by most visits, then latest visit, and keeps only the first entry per host.
    /// Each site therefore appears once, through its most-visited page, and entries whose host
    /// comes back empty are skipped.
    /// </summary>
    public IReadOnlyList<HistoryEntry> TopSites(int limit)
    {
        var seenHosts = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<HistoryEntry>();
        foreach (var entry in _entries
                     .Where(item => item.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(item => item.Visits)
                     .ThenByDescending(item => item.VisitedAtUnix))
        {
            var host = UrlPolicy.RawHost(entry.Url);
            if (host.Length == 0 || !seenHosts.Add(host))
            {
                continue;
            }

            result.Add(entry);
            if (result.Count >= limit)
            {
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Matches the trimmed query anywhere in the URL or title, ignoring case; a blank query returns
    /// nothing rather than everything.
    /// </summary>
    public IReadOnlyList<HistoryEntry> Search(string query, int limit)
    {
        var value = query.Trim();
        if (value.Length == 0)
        {
            return Array.Empty<HistoryEntry>();
        }

        return _entries
            .Where(entry =>
                entry.Url.Contains(value, StringComparison.OrdinalIgnoreCase) ||
                entry.Title.Contains(value, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(entry => entry.Visits)
            .ThenByDescending(entry => entry.VisitedAtUnix)
            .Take(limit)
            .ToList();
    }

    public void Clear() => _entries.Clear();

    public void Remove(string url) =>
        _entries.RemoveAll(entry => entry.Url.Equals(url, StringComparison.OrdinalIgnoreCase));

    public void Save() => JsonStore.Save(_path, _entries);

    private static bool IsRecordable(string url) =>
        url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
}

public sealed class HistoryEntry
{
    public string Url { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public long VisitedAtUnix { get; set; }
    public int Visits { get; set; } = 1;
}
