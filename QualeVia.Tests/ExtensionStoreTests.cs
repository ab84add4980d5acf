/* Extension ledger: legacy array migration, tombstones, normalizing and pending records. */
using System.Text.Json;
using QualeVia.Core.Models;

namespace QualeVia.Tests;

/// <summary>
/// Checks `ExtensionStore`, the JSON ledger of installed extensions together with removal
/// tombstones, pending records and a synced version counter. `Load` reads the object format or
/// migrates a legacy top-level array by re-reading the manifest in each listed folder; `Save`
/// writes the object format back. The other tests build stores in memory and run `Remove`,
/// `NoteTombstone`, `PruneTombstones`, `Normalize`, `ReplacePending` and `AddOrReplace`. They show
/// that installed entries take precedence over pending ones and that the store stops accepting
/// entries at 32.
/// </summary>
public sealed class ExtensionStoreTests : IDisposable
{
    /// <summary>
    /// The folder name is random; the constructor creates it and `Dispose` deletes it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "qv-ext-" + Guid.NewGuid().ToString("N"));

    public ExtensionStoreTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string At(string name) => Path.Combine(_root, name);

    [Fact]
    public void Legacy_array_file_is_migrated_from_the_folders()
    {
        var withManifest = Directory.CreateDirectory(At("dark")).FullName;
        File.WriteAllText(Path.Combine(withManifest, "manifest.json"), """{"manifest_version":3,"name":"Dark","version":"1.2"}""");
        var bare = Directory.CreateDirectory(At("bare")).FullName;
        // Legacy array: one entry with a manifest folder, one bare folder with a trailing slash,
        // one without `folderPath`, and a plain number; only the first two should survive
        // migration.
        File.WriteAllText(At("extensions.json"), JsonSerializer.Serialize(new object[]
        {
            new { id = "old1", name = "X", folderPath = withManifest, enabled = false, addedAtUnix = 1_700_000_000 },
            new { id = "old2", name = "", folderPath = bare + "/" },
            new { name = "no folder" },
            5,
        }));

        var store = ExtensionStore.Load(At("extensions.json"));
        Assert.Equal(2, store.Entries.Count);
        var dark = store.FindByPath(withManifest)!;
        // The id is recomputed from the folder, name and version come from the manifest rather
        // than "X", the old id becomes `WebViewId`, `enabled` stays false, and seconds become
        // milliseconds (1_700_000_000 to 1_700_000_000_000).
        Assert.Equal((ExtensionPolicy.IdForUnpacked(withManifest), "Dark", "1.2", false, "old1", 1_700_000_000_000L),
            (dark.Id, dark.Name, dark.Version, dark.Enabled, dark.WebViewId, dark.InstalledAtMs));
        // `FindByPath` finds the entry without the trailing slash it was stored with.
        var missing = store.FindByPath(bare)!;
        // Without a manifest the folder path becomes the name, `Enabled` defaults to true, and
        // `LastError` records the failure.
        Assert.Equal((bare, true), (missing.Name, missing.Enabled));
        Assert.NotEmpty(missing.LastError);

        // `SyncedVersion` survives the Save and Load round trip, and the fingerprint derived from
        // name and version is still found.
        store.SyncedVersion = 3;
        store.Save();
        var reloaded = ExtensionStore.Load(At("extensions.json"));
        Assert.Equal((2, 3), (reloaded.Entries.Count, reloaded.SyncedVersion));
        Assert.Equal(dark.Fingerprint, reloaded.FindByFingerprint(ExtensionPolicy.Fingerprint("Dark", "1.2"))?.Fingerprint);
    }

    [Fact]
    public void Remove_leaves_a_tombstone_that_expires_after_sixty_days()
    {
        var store = new ExtensionStore(At("e.json"), [new InstalledExtension { Id = "a" }, new InstalledExtension { Id = "b" }]);
        // Removing an unknown id returns false and adds no tombstone.
        Assert.False(store.Remove("zzz", 1_000));
        Assert.Empty(store.Tombstones);

        // Sixty days is 5_184_000_000 ms, so pruning at 6_000_000_000 cuts at 816_000_000. "old"
        // (800_000_000) goes, "b" keeps its later time and survives exactly at the cut, and "a"
        // survives.
        Assert.True(store.Remove("a", 6_000_000_000));
        store.NoteTombstone("old", 800_000_000);
        store.NoteTombstone("b", 10_000);
        store.NoteTombstone("b", 816_000_000);
        store.PruneTombstones(6_000_000_000);
        Assert.Equal(["a", "b"], store.Tombstones.Select(item => item.Id));
        // `Remove` also deletes the entry, not just records a tombstone.
        Assert.Null(store.FindById("a"));

        // An empty object for `extensions` loads as no entries, a negative `syncedVersion` becomes
        // 0, and `Load` keeps even very old tombstones because it does not prune.
        File.WriteAllText(At("e.json"), """{"extensions":{},"tombstones":[{"id":"x","deletedAtMs":1}],"syncedVersion":-5}""");
        var loaded = ExtensionStore.Load(At("e.json"));
        Assert.Equal((0, 0, "x"), (loaded.Entries.Count, loaded.SyncedVersion, loaded.Tombstones.Single().Id));
        // An unreadable file gives an empty store instead of an exception.
        File.WriteAllText(At("e.json"), "[ broken");
        Assert.Empty(ExtensionStore.Load(At("e.json")).Tombstones);
    }

    [Fact]
    public void Normalize_cleans_entries_and_pending_records_defer_to_installed_ones()
    {
        // Inputs: a padded id and name, a blank version, URL-style hosts and a stray `IsPending`,
        // followed by a duplicate id and a blank id.
        var store = new ExtensionStore(At("e.json"),
        [
            new InstalledExtension { Id = " a ", Name = " Ad ", Version = " ", InstalledAtMs = 5, AllowedHosts = ["HTTPS://X.com:8080/p", "x.com"], IsPending = true },
            new InstalledExtension { Id = "a", Name = "Duplicate" },
            new InstalledExtension { Id = "  " },
        ]);
        store.Normalize();
        // `Normalize` trims, fills the version with "0", clears `IsPending`, reduces hosts to
        // unique bare names, drops the duplicate and blank ids, and sets the fingerprint.
        var entry = Assert.Single(store.Entries);
        Assert.Equal(("a", "Ad", "0", false), (entry.Id, entry.Name, entry.Version, entry.IsPending));
        Assert.Equal(["x.com"], entry.AllowedHosts);
        Assert.Equal(ExtensionPolicy.Fingerprint("Ad", "0"), entry.Fingerprint);

        // A pending record whose fingerprint matches an installed entry is dropped, the duplicate
        // "p" collapses to one, and pending records lose `DirectoryPath` and get `IsPending` set.
        store.ReplacePending(
        [
            new InstalledExtension { Id = "other-device-id", Fingerprint = entry.Fingerprint },
            new InstalledExtension { Id = "p", Fingerprint = "fp", DirectoryPath = "/elsewhere", Enabled = false, AllowedHosts = ["y.com"] },
            new InstalledExtension { Id = "p" },
        ]);
        var pending = Assert.Single(store.Pending);
        Assert.Equal((true, ""), (pending.IsPending, pending.DirectoryPath));

        // Installing with pending "p"'s fingerprint consumes that record and adopts its `Enabled`
        // false and its hosts, overriding the incoming `Enabled` true.
        var installed = store.AddOrReplace(new InstalledExtension { Id = "local-id", Fingerprint = "fp", Enabled = true });
        Assert.Empty(store.Pending);
        Assert.False(installed.Enabled);
        Assert.Equal(["y.com"], installed.AllowedHosts);
        // Reinstalling an existing id keeps the first `InstalledAtMs` (5, not 99) and the same
        // position.
        var reinstalled = store.AddOrReplace(new InstalledExtension { Id = "a", Name = "Ad", InstalledAtMs = 99 });
        Assert.Equal(5, reinstalled.InstalledAtMs);
        Assert.Same(reinstalled, store.Entries[0]);

        // This fills the store to 32 entries; at that count `AddOrReplace` returns null and the
        // matching record stays pending.
        for (var index = store.Entries.Count; index < 32; index++) store.AddOrReplace(new InstalledExtension { Id = "e" + index });
        store.ReplacePending([new InstalledExtension { Id = "late", Fingerprint = "late-fp", Enabled = false }]);
        Assert.Null(store.AddOrReplace(new InstalledExtension { Id = "late", Fingerprint = "late-fp" }));
        Assert.Equal((32, "late"), (store.Entries.Count, Assert.Single(store.Pending).Id));
    }
}
