/*
 * Holds saved articles in memory, most recently added first, and writes them to one JSON file
 * through JsonStore when Save is called. Adding matches an article by its source or canonical URL,
 * while removing and marking read go by Id. MarkAllRead treats a ReadAtUnix of 0 as unread.
 */
using QualeVia.Core.Models;

namespace QualeVia.Core.Storage;

public sealed class ReadingListStore
{
    private readonly string _path;
    private readonly List<ReadingArticle> _entries;

    public ReadingListStore(string path, List<ReadingArticle>? entries = null)
    {
        _path = path;
        _entries = entries ?? [];
    }

    public static ReadingListStore Load(string path) => new(path, JsonStore.Load<List<ReadingArticle>>(path));

    public IReadOnlyList<ReadingArticle> Entries => _entries;
    public int Count => _entries.Count;
    public int UnreadCount => _entries.Count(entry => entry.IsRead is false);

    public bool Contains(string url) => Find(url) is not null;

    /// <summary>
    /// A blank or null URL returns null; otherwise the first entry whose source or canonical URL
    /// equals it, ignoring case, is returned.
    /// </summary>
    public ReadingArticle? Find(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        return _entries.FirstOrDefault(entry =>
            entry.SourceUrl.Equals(url, StringComparison.OrdinalIgnoreCase) ||
            entry.CanonicalUrl.Equals(url, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A re-saved article replaces the old one and moves to the front, but keeps the old Id, the
    /// read time and, when positive, the creation time. For example, re-adding an article first
    /// saved yesterday keeps yesterday's time.
    /// </summary>
    public ReadingArticle AddOrReplace(ReadingArticle article)
    {
        var existing = Find(article.SourceUrl) ?? Find(article.CanonicalUrl);
        if (existing is not null)
        {
            article.Id = existing.Id;
            article.ReadAtUnix = existing.ReadAtUnix;
            article.CreatedAtUnix = existing.CreatedAtUnix > 0
                ? existing.CreatedAtUnix
                : article.CreatedAtUnix;
            _entries.Remove(existing);
        }

        if (article.CreatedAtUnix <= 0)
        {
            article.CreatedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        _entries.Insert(0, article);
        // Trims by position, not by date: entries after the 200th in list order are dropped.
        if (_entries.Count > 200)
        {
            _entries.RemoveRange(200, _entries.Count - 200);
        }
        return article;
    }

    public bool Remove(string id) => _entries.RemoveAll(entry => entry.Id == id) > 0;

    public void MarkRead(string id, bool read = true)
    {
        var entry = _entries.FirstOrDefault(item => item.Id == id);
        if (entry is not null)
        {
            entry.ReadAtUnix = read ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() : 0;
        }
    }

    /// <summary>
    /// Returns how many entries were newly marked; they all get the same timestamp.
    /// </summary>
    public int MarkAllRead()
    {
        var changed = 0;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var entry in _entries.Where(entry => entry.ReadAtUnix == 0))
        {
            entry.ReadAtUnix = now;
            changed++;
        }

        return changed;
    }

    public void Clear() => _entries.Clear();

    /// <summary>
    /// A blank or null query returns every article. Any other query is trimmed first, so " rust "
    /// becomes "rust", and matches title, author, source URL or text, ignoring case. Results come
    /// newest creation time first.
    /// </summary>
    public IReadOnlyList<ReadingArticle> Search(string? query, int limit = 200)
    {
        var value = (query ?? string.Empty).Trim();
        IEnumerable<ReadingArticle> source = _entries;
        if (value.Length > 0)
        {
            source = source.Where(entry =>
                entry.Title.Contains(value, StringComparison.OrdinalIgnoreCase) ||
                entry.Author.Contains(value, StringComparison.OrdinalIgnoreCase) ||
                entry.SourceUrl.Contains(value, StringComparison.OrdinalIgnoreCase) ||
                entry.Text.Contains(value, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        return source
            .OrderByDescending(entry => entry.CreatedAtUnix)
            .Take(limit)
            .ToList();
    }

    public void Save() => JsonStore.Save(_path, _entries);
}
