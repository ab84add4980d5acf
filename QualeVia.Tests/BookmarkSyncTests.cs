/* Bookmark sync payload: wire names, round trip into another store, newest-wins merge, local deletions and bad input. */
using System.Text.Json;
using QualeVia.Core.Storage;
using QualeVia.Core.Sync;

namespace QualeVia.Tests;

/// <summary>
/// Checks the sync policy that turns a bookmark store into a JSON payload and merges a payload back
/// into a store. Payloads are either built from one store and applied to another, or written by
/// hand to cover newer and older timestamps, folder matching by name, tombstones and bad input.
/// Apply reports whether anything changed.
/// </summary>
public sealed class BookmarkSyncTests : IDisposable
{
    /// <summary>
    /// T is a millisecond time; the handwritten payloads set timestamps relative to it.
    /// </summary>
    private const long T = 1_700_000_000_000;
    private readonly string _root = Directory.CreateTempSubdirectory("qv-bmsync-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private BookmarkStore NewStore() => new(Path.Combine(_root, Guid.NewGuid().ToString("N") + ".json"));

    /// <summary>
    /// The serialized payload doubles as a snapshot of the store for before/after comparison.
    /// </summary>
    private static string Payload(BookmarkStore store) => JsonSerializer.Serialize(BookmarkSyncPolicy.BuildPayload(store));

    [Fact]
    public void Payload_uses_the_wire_names_and_round_trips_into_another_store()
    {
        var source = NewStore();
        var folder = source.CreateFolder("工作")!;
        var first = source.Add("https://a.com/", "A", folder.Id, favorite: true)!;
        var second = source.Add("https://c.com/", "C", favorite: true)!;
        source.Add("https://b.com/", "B");
        // Toggling twice adds and then removes gone.com, leaving only its tombstone.
        source.Toggle("https://gone.com/", "G");
        source.Toggle("https://gone.com/", "G");

        var json = Payload(source);
        using (var document = JsonDocument.Parse(json))
        {
            var root = document.RootElement;
            Assert.Equal(BookmarkSyncPolicy.WireVersion, root.GetProperty("version").GetInt32());
            var item = root.GetProperty("items").EnumerateArray().Single(element => element.GetProperty("url").GetString() == "https://c.com/");
            // c.com was the second favorite, so its rank 1 appears as sortOrder. The favorite flag
            // and the times appear under their wire names.
            Assert.Equal((true, 1, second.AddedAtMs, second.UpdatedAtMs), (item.GetProperty("isPinnedToStartPage").GetBoolean(),
                item.GetProperty("sortOrder").GetInt32(), item.GetProperty("createdAt").GetInt64(), item.GetProperty("updatedAt").GetInt64()));
            Assert.Equal("https://gone.com/", root.GetProperty("tombstones")[0].GetProperty("url").GetString());
        }

        var target = NewStore();
        // Applying to an empty store returns true and copies ids, titles, folder, times, favorite
        // order and tombstones unchanged.
        Assert.True(BookmarkSyncPolicy.Apply(target, json));
        target.Save();
        var copy = target.Find("https://a.com/")!;
        Assert.Equal((first.Id, "A", folder.Id, first.AddedAtMs, first.UpdatedAtMs),
            (copy.Id, copy.Title, copy.FolderId, copy.AddedAtMs, copy.UpdatedAtMs));
        Assert.Equal(["https://a.com/", "https://c.com/"], target.Favorites.Select(entry => entry.Url));
        Assert.Equal((folder.Id, "工作"), (target.Folders.Single().Id, target.Folders.Single().Name));
        Assert.Equal(source.Entries.Select(entry => entry.Url), target.Entries.Select(entry => entry.Url));
        Assert.Single(target.Tombstones);
        // Reapplying the same payload changes nothing, so Apply returns false.
        Assert.False(BookmarkSyncPolicy.Apply(target, json));
    }

    [Fact]
    public void Newer_remote_entries_win_and_tombstones_remove_only_older_entries()
    {
        var store = NewStore();
        var docs = store.CreateFolder("Docs")!;
        var edited = store.Add("https://a.com", "Local")!;
        var stale = store.Add("https://b.com", "B")!;
        var deleted = store.Add("https://d.com", "D")!;
        (edited.UpdatedAtMs, stale.UpdatedAtMs, deleted.UpdatedAtMs) = (T, T, T);

        // "f1" arrives in the same payload as the bookmark filed in it; "docs" merges into the local "Docs" by name.
        Assert.True(BookmarkSyncPolicy.Apply(store, $$"""
            { "folders": [ { "id": "f1", "name": "Remote", "updatedAt": {{T}} }, { "id": "r-docs", "name": "docs", "updatedAt": 1 } ],
              "items": [
                { "id": "{{edited.Id}}", "url": "https://a.com", "title": "Remote", "folderId": "f1",
                  "isPinnedToStartPage": true, "sortOrder": 3, "tags": ["x"], "updatedAt": {{T + 1}} },
                { "url": "https://B.com", "title": "Old", "updatedAt": {{T - 1}} },
                { "url": "https://new.com", "folderId": "r-docs", "createdAt": 1700000000, "updatedAt": 1700000000 } ],
              "tombstones": [ { "url": "https://A.com", "deletedAt": {{T}} }, { "id": "{{deleted.Id}}", "deletedAt": {{T}} },
                { "url": "https://b.com", "deletedAt": {{T - 1}} } ] }
            """));

        // The local update at T loses to the remote one at T+1, so title, folder f1, pin and rank
        // 3 all come from the payload. The a.com tombstone at T is older than T+1 and leaves the
        // entry in place.
        Assert.Equal(("Remote", "f1", true, 3), (edited.Title, edited.FolderId, edited.IsFavorite, edited.FavoriteRank));
        Assert.Equal(["x"], edited.Tags);
        // For b.com the remote item and its tombstone, both at T-1, are older than the local T, so
        // the local title stays. The d.com tombstone at T equals its update time and removes it.
        Assert.Equal("B", stale.Title);
        Assert.Equal(["https://new.com", "https://b.com", "https://a.com"], store.Entries.Select(entry => entry.Url));
        var added = store.Find("https://new.com")!;
        // The createdAt given in seconds, 1700000000, is read as T in milliseconds. "r-docs" maps
        // to the local folder "Docs" because the names match without case.
        Assert.Equal((T, docs.Id), (added.AddedAtMs, added.FolderId));
        Assert.Equal(["Docs", "Remote"], store.Folders.Select(folder => folder.Name));
    }

    [Fact]
    public void A_local_deletion_holds_against_the_servers_older_copy()
    {
        var store = NewStore();
        var folder = store.CreateFolder("Docs")!;
        store.Add("https://a.com", "A", folder.Id);
        store.Add("https://b.com", "B");
        // This payload is captured before the local deletions, standing in for an older server
        // copy.
        var server = Payload(store);
        store.Remove("https://b.com");
        store.DeleteFolder(folder.Id);

        // Apply returns false: the local deletions win over the older copy. b.com and the folder
        // do not come back, and a.com stays at the root.
        Assert.False(BookmarkSyncPolicy.Apply(store, server));
        Assert.Equal(["https://a.com"], store.Entries.Select(entry => entry.Url));
        Assert.Equal("", store.Entries.Single().FolderId);
        Assert.Empty(store.Folders);
    }

    [Fact]
    public void Blank_malformed_or_mistyped_payloads_change_nothing()
    {
        var store = NewStore();
        store.CreateFolder("Docs");
        store.Add("https://a.com", "A");
        var before = Payload(store);
        // An empty string, broken JSON, a non-object, null and wrongly typed members each leave
        // the store unchanged.
        foreach (var text in new[] { "", "{ broken", "[1]", "null", """{"folders":[1,null],"items":"x","tombstones":{}}""" })
        {
            Assert.False(BookmarkSyncPolicy.Apply(store, text));
        }
        // An item with a blank URL and a tombstone with neither id nor URL are skipped, so nothing
        // applies.
        Assert.False(BookmarkSyncPolicy.Apply(store, """{"items":[{"url":" ","updatedAt":1}],"tombstones":[{"deletedAt":1}]}"""));
        Assert.Equal(before, Payload(store));
    }
}
