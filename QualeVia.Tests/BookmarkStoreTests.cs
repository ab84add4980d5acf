/* Bookmark store: adding, favorites and their cap, folders, tombstones, save/load and legacy files. */
using QualeVia.Core.Storage;

namespace QualeVia.Tests;

/// <summary>
/// Checks the bookmark store against JSON files in a temp folder that is new for each test. Each
/// test builds a store, changes it through Add, Toggle, folder and favorite calls, then saves and
/// reloads it to see what persists. This covers tombstones and the migration of legacy fields.
/// </summary>
public sealed class BookmarkStoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, created in the
    /// constructor and deleted in Dispose.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "qv-bm-" + Guid.NewGuid().ToString("N"));

    public BookmarkStoreTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string At(string name) => Path.Combine(_root, name);

    [Fact]
    public void Added_bookmarks_and_folders_survive_save_and_load()
    {
        // The folder "missing" does not exist, so Load yields an empty store, and the later Save
        // has to create the folder itself.
        var store = BookmarkStore.Load(At("missing/bookmarks.json"));
        // Folder names are trimmed. A second folder with the same trimmed name, or a blank name,
        // gives null.
        var folder = store.CreateFolder(" 工作 ")!;
        Assert.Null(store.CreateFolder("工作"));
        Assert.Null(store.CreateFolder("   "));

        // The URL is trimmed, and a blank title falls back to the URL.
        var added = store.Add(" https://a.com/ ", "  ", folder.Id)!;
        Assert.Equal(("https://a.com/", "https://a.com/", folder.Id), (added.Url, added.Title, added.FolderId));
        // The duplicate check on URLs ignores case.
        Assert.Null(store.Add("HTTPS://A.COM/", "again"));
        // An unknown folder id files the bookmark at the root, whose FolderId is "".
        Assert.Equal("", store.Add("https://b.com/", "B", "no-such-folder")!.FolderId);
        Assert.True(store.IsDirty);

        // Both SyncedVersion and the dirty flag survive Save and Load, since IsDirty is still true
        // after reloading.
        store.SyncedVersion = 7;
        store.Save();
        var loaded = BookmarkStore.Load(At("missing/bookmarks.json"));
        // Entries are kept newest first: b.com was added after a.com.
        Assert.Equal(["https://b.com/", "https://a.com/"], loaded.Entries.Select(entry => entry.Url));
        Assert.Equal("工作", loaded.FolderName(loaded.Find("https://a.com/")!.FolderId));
        // The empty folder id names the root folder with fixed text.
        Assert.Equal("书签栏", loaded.FolderName(""));
        Assert.Equal((7, true), (loaded.SyncedVersion, loaded.IsDirty));
    }

    [Fact]
    public void Removing_a_bookmark_or_folder_leaves_a_tombstone()
    {
        var store = new BookmarkStore(At("b.json"));
        var folder = store.CreateFolder("Docs")!;
        var kept = store.Add("https://kept.com", "K", folder.Id)!;
        var gone = store.Add("https://gone.com", "G")!;

        // Toggle on an existing URL, matched without case, removes it and returns false. The
        // removal records a tombstone carrying the entry's id and URL.
        Assert.False(store.Toggle("HTTPS://GONE.COM", "G"));
        var tombstone = Assert.Single(store.Tombstones);
        Assert.Equal((gone.Id, gone.Url, false), (tombstone.Id, tombstone.Url, tombstone.IsFolder));

        // Deleting a folder moves its bookmarks to the root and records a folder tombstone. A
        // second delete finds nothing and returns false.
        Assert.True(store.DeleteFolder(folder.Id));
        Assert.Equal("", kept.FolderId);
        Assert.Contains(store.Tombstones, item => item.IsFolder && item.Id == folder.Id);
        Assert.False(store.DeleteFolder(folder.Id));

        store.Save();
        Assert.Equal(2, BookmarkStore.Load(At("b.json")).Tombstones.Count);
    }

    [Fact]
    public void Remote_tombstone_removes_only_entries_not_updated_after_it()
    {
        var store = new BookmarkStore(At("b.json"));
        var entry = store.Add("https://a.com", "A")!;
        entry.UpdatedAtMs = 5_001;

        // A tombstone matches by URL without case, but it is dated 5000 while the entry was
        // updated at 5001, so the entry stays. The tombstone is still kept.
        Assert.False(store.ApplyTombstone(new BookmarkTombstone { Url = "https://A.com", DeletedAtMs = 5_000 }));
        Assert.True(store.Contains("https://a.com"));
        Assert.Single(store.Tombstones);
        // With equal times, 5001 against 5001, the entry is removed: only an update strictly after
        // the deletion protects it.
        Assert.True(store.ApplyTombstone(new BookmarkTombstone { Id = entry.Id, DeletedAtMs = 5_001 }));
        Assert.Empty(store.Entries);
    }

    [Fact]
    public void Favorites_are_capped_and_a_new_one_demotes_the_last()
    {
        var store = new BookmarkStore(At("b.json"));
        for (var i = 0; i < BookmarkStore.MaxFavorites; i++)
        {
            store.Add($"https://f{i}.com", "", favorite: true);
        }
        store.Add("https://plain.com", "");

        // One favorite past the cap demotes the lowest-ranked one (f23) and appends the new
        // favorite last.
        store.Add("https://new.com", "", favorite: true);
        Assert.Equal(BookmarkStore.MaxFavorites, store.Favorites.Count);
        Assert.False(store.Find("https://f23.com")!.IsFavorite);
        Assert.Equal("https://new.com", store.Favorites[^1].Url);

        // Promoting an existing bookmark with SetFavorite also demotes the current last favorite,
        // now new.com.
        store.SetFavorite("https://plain.com", true);
        Assert.Equal(BookmarkStore.MaxFavorites, store.Favorites.Count);
        Assert.False(store.Find("https://new.com")!.IsFavorite);

        // A move of -1 takes plain.com from last to second-last. A move of +5 runs past the end
        // and is refused with false rather than clamped.
        Assert.True(store.ReorderFavorite("https://plain.com", -1));
        Assert.Equal("https://plain.com", store.Favorites[^2].Url);
        Assert.False(store.ReorderFavorite("https://plain.com", 5));
        // Removing f0 renumbers the remaining ranks to 0..count-1 with no gap.
        store.SetFavorite("https://f0.com", false);
        Assert.Equal(Enumerable.Range(0, BookmarkStore.MaxFavorites - 1), store.Favorites.Select(entry => entry.FavoriteRank));
    }

    [Fact]
    public void Legacy_files_are_migrated_and_broken_ones_load_empty()
    {
        // The legacy file stores times in seconds under "*Unix" names. It also repeats a.com with
        // different case.
        File.WriteAllText(At("legacy.json"), """
            [ { "url": "https://a.com", "title": "A", "addedAtUnix": 1700000000, "updatedAtUnix": 0 },
              { "url": "https://b.com", "addedAtUnix": 1700000000, "addedAtMs": 1600000000000 },
              { "url": "https://A.com" } ]
            """);
        var store = BookmarkStore.Load(At("legacy.json"));
        // Seconds are multiplied by 1000: 1700000000 becomes 1700000000000.
        Assert.Equal(1_700_000_000_000, store.Find("https://a.com")!.AddedAtMs);
        // An existing addedAtMs wins over addedAtUnix.
        Assert.Equal(1_600_000_000_000, store.Find("https://b.com")!.AddedAtMs);
        store.Save();
        var saved = File.ReadAllText(At("legacy.json"));
        Assert.DoesNotContain("Unix", saved);
        var reloaded = BookmarkStore.Load(At("legacy.json"));
        // The case-variant duplicate was dropped on load, leaving two entries.
        Assert.Equal(2, reloaded.Entries.Count);
        // An updatedAtUnix of 0 falls back to the added time, 1700000000000.
        Assert.Equal(1_700_000_000_000, reloaded.Find("https://a.com")!.UpdatedAtMs);

        File.WriteAllText(At("broken.json"), "{ not json");
        // An unreadable file loads as an empty store, and the next Save overwrites it with valid
        // data.
        var broken = BookmarkStore.Load(At("broken.json"));
        Assert.Empty(broken.Entries);
        broken.Add("https://c.com", "C");
        broken.Save();
        Assert.True(BookmarkStore.Load(At("broken.json")).Contains("https://c.com"));
    }
}
