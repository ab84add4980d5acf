/* Download list: newest first, clearing finished records, the capacity trim and save/load. */
using QualeVia.Core.Models;
using QualeVia.Core.Storage;

namespace QualeVia.Tests;

/// <summary>
/// Checks the persisted download list. Add stamps a creation time when none is set, keeps records
/// newest first and trims the list to Capacity. Save and Load round trip, and ClearCompleted,
/// Remove and HasActive are exercised.
/// </summary>
public sealed class DownloadStoreTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "qv-dl-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // A test may never save, so the folder may not exist.
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    [Fact]
    public void Downloads_are_kept_newest_first_and_finished_ones_clear()
    {
        var path = Path.Combine(_root, "downloads.json");
        var store = DownloadStore.Load(path);
        var done = store.Add(new DownloadRecord { FileName = "a.zip", State = DownloadState.Completed });
        var paused = store.Add(new DownloadRecord { FileName = "b.zip", State = DownloadState.Paused, CreatedAtUnix = 42 });
        store.Add(new DownloadRecord { FileName = "c.zip", State = DownloadState.Failed });

        // A zero CreatedAtUnix is replaced by the current time, while 42 is kept.
        Assert.True(done.CreatedAtUnix > 0);
        Assert.Equal(42, paused.CreatedAtUnix);
        Assert.Equal(["c.zip", "b.zip", "a.zip"], store.Entries.Select(entry => entry.FileName));
        store.Save();

        var loaded = DownloadStore.Load(path);
        Assert.Equal(DownloadState.Paused, loaded.Find(paused.Id)!.State);
        // Completed and Failed both count as finished, so two are cleared. The paused record
        // remains and counts as active.
        Assert.Equal(2, loaded.ClearCompleted());
        Assert.True(loaded.HasActive);
        Assert.False(loaded.Remove("unknown"));
        Assert.True(loaded.Remove(paused.Id));
        Assert.False(loaded.HasActive);
    }

    [Fact]
    public void Past_capacity_the_oldest_download_is_dropped()
    {
        var store = new DownloadStore(Path.Combine(_root, "d.json"));
        for (var i = 1; i <= DownloadStore.Capacity; i++)
        {
            // Record "50" gets the oldest time, 1, while the others get 1001 and up.
            store.Add(new DownloadRecord { FileName = $"{i}", CreatedAtUnix = i == 50 ? 1 : 1_000 + i });
        }

        // Adding past Capacity drops the record with the oldest creation time, "50", not the first
        // one added. The new record is stamped now, so it goes first.
        store.Add(new DownloadRecord { FileName = "new" });
        Assert.Equal(DownloadStore.Capacity, store.Count);
        Assert.DoesNotContain(store.Entries, entry => entry.FileName == "50");
        Assert.Equal("new", store.Entries[0].FileName);
    }
}
