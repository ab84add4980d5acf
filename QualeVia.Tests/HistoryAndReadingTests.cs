/* History (record, search, top sites, capacity) and the reading list (re-save, read state, search). */
using QualeVia.Core.Models;
using QualeVia.Core.Storage;

namespace QualeVia.Tests;

/// <summary>
/// Checks `HistoryStore` and `ReadingListStore`, two JSON-file stores that are loaded from a path,
/// changed in memory and written with `Save`. History accepts only web URLs, counts repeat visits
/// on one entry, ranks search results and top sites by visit count then recency, and evicts an
/// entry once `Capacity` is reached. The reading list matches a re-saved article to the existing
/// one, keeping its id, creation time and read state while taking the new title.
/// </summary>
public sealed class HistoryAndReadingTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "qv-hist-" + Guid.NewGuid().ToString("N"));

    public HistoryAndReadingTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Record_keeps_one_entry_per_web_url_and_survives_save()
    {
        var path = Path.Combine(_root, "history.json");
        var history = HistoryStore.Load(path);
        // Non-web schemes, ftp and the app's own "selsania", are refused with false.
        Assert.False(history.Record("ftp://files.example.com/", "FTP"));
        Assert.False(history.Record("selsania://settings", "设置"));
        Assert.True(history.Record("https://a.com/page", "Page"));
        // Scheme and host case are ignored when matching, and a blank title does not overwrite
        // "Page".
        Assert.True(history.Record("HTTPS://A.COM/page", " "));

        var entry = Assert.Single(history.Entries);
        Assert.Equal(("Page", 2), (entry.Title, entry.Visits));
        history.Save();
        Assert.Equal(2, HistoryStore.Load(path).Entries.Single().Visits);
    }

    [Fact]
    public void Search_and_top_sites_rank_by_visits_then_recency()
    {
        var history = new HistoryStore(Path.Combine(_root, "h.json"),
        [
            new() { Url = "https://www.a.com/x", Title = "Docs home", Visits = 5, VisitedAtUnix = 10 },
            new() { Url = "https://www.a.com/y", Title = "Other", Visits = 9, VisitedAtUnix = 5 },
            new() { Url = "https://b.com/docs", Title = "B", Visits = 1, VisitedAtUnix = 20 },
            new() { Url = "https://c.com/", Title = "C docs", Visits = 1, VisitedAtUnix = 30 },
        ]);

        // A blank query returns nothing.
        Assert.Empty(history.Search("  ", 10));
        // The query is trimmed and case-insensitive and matches title or URL; x (5 visits) ranks
        // first, then c and b, tied at 1 visit, by newer `VisitedAtUnix` (30 before 20).
        Assert.Equal(["https://www.a.com/x", "https://c.com/", "https://b.com/docs"],
            history.Search(" DOCS ", 10).Select(entry => entry.Url));
        Assert.Equal(["https://www.a.com/y", "https://c.com/"], history.TopSites(2).Select(entry => entry.Url));
        // `Recent` orders by visit time alone.
        Assert.Equal("https://c.com/", history.Recent(1).Single().Url);
    }

    [Fact]
    public void Record_past_capacity_evicts_the_least_visited_oldest_entry()
    {
        // Every entry starts with 2 visits and rising visit times.
        var entries = Enumerable.Range(0, HistoryStore.Capacity)
            .Select(i => new HistoryEntry { Url = $"https://s{i}.com/", Visits = 2, VisitedAtUnix = 100 + i }).ToList();
        entries[500].Visits = 1;
        // s500 drops to 1 visit at time 600, while old.com has 1 visit at time 1; eviction must
        // choose old.com as both least visited and oldest.
        entries[700] = new HistoryEntry { Url = "https://old.com/", Visits = 1, VisitedAtUnix = 1 };
        var history = new HistoryStore(Path.Combine(_root, "h.json"), entries);

        history.Record("https://new.com/", "New");
        Assert.Equal(HistoryStore.Capacity, history.Count);
        Assert.DoesNotContain(history.Entries, entry => entry.Url == "https://old.com/");
        Assert.Contains(history.Entries, entry => entry.Url == "https://s500.com/");
    }

    [Fact]
    public void Reading_list_resave_keeps_identity_and_read_state()
    {
        var path = Path.Combine(_root, "reading.json");
        var list = ReadingListStore.Load(path);
        // `SourceUrl` carries a tracking query, while `CanonicalUrl` is the clean address.
        var first = list.AddOrReplace(new ReadingArticle
        {
            Title = "Rust intro", SourceUrl = "https://a.com/post?utm=1", CanonicalUrl = "https://a.com/post", CreatedAtUnix = 100,
        });
        list.MarkRead(first.Id);
        // A `CreatedAtUnix` left at 0 is filled with the current time, which is larger than 100.
        var second = list.AddOrReplace(new ReadingArticle { Title = "Go", SourceUrl = "https://b.com/", Text = "about RUST too" });
        Assert.True(second.CreatedAtUnix > 100);

        // This URL differs from the canonical one only in host case and matches the first article,
        // which keeps its `Id`, `CreatedAtUnix` 100 (the 500 is ignored) and read state.
        var again = list.AddOrReplace(new ReadingArticle { Title = "Rust intro v2", SourceUrl = "https://A.com/post", CreatedAtUnix = 500 });
        Assert.Equal((first.Id, 100L, true), (again.Id, again.CreatedAtUnix, again.IsRead));
        // The re-saved article moves to the front of `Entries`.
        Assert.Equal([again, second], list.Entries);
        Assert.Equal(1, list.UnreadCount);

        // Search also matches article text, ignoring case and surrounding spaces.
        Assert.Equal([second.Id, first.Id], list.Search(" rust ").Select(article => article.Id));
        Assert.Single(list.Search("v2"));
        Assert.Equal(2, list.Search(null).Count);
        // `MarkAllRead` returns how many articles it changed, here only `second`.
        Assert.Equal(1, list.MarkAllRead());
        list.MarkRead(first.Id, read: false);
        Assert.True(list.Remove(second.Id));
        list.Save();

        var loaded = ReadingListStore.Load(path);
        // After the removal and marking `first` unread, the saved file holds one unread article
        // with the updated title.
        Assert.Equal(("Rust intro v2", 1), (loaded.Entries.Single().Title, loaded.UnreadCount));
    }
}
