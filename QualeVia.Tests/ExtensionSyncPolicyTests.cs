/* Extension state sync: payload wire names, tolerant parsing, merge rules and applying to the store. */
using System.Text.Json;
using QualeVia.Core.Models;
using QualeVia.Core.Policy;
using QualeVia.Core.Storage;

namespace QualeVia.Tests;

/// <summary>
/// Checks `ExtensionSyncPolicy`, which builds a sync payload from an `ExtensionStore`, parses
/// payload JSON into an `ExtensionSyncSnapshot`, merges two snapshots and applies a snapshot back
/// to a store. The payload carries installed entries, pending records and tombstones. `Parse`
/// normalizes whatever arrives, `Merge` picks each record by `UpdatedAtMs` and drops deleted ones,
/// and `Apply` changes the store and reports whether anything changed. All times are Unix
/// milliseconds measured against `Now`.
/// </summary>
public sealed class ExtensionSyncPolicyTests
{
    /// <summary>
    /// `Now` is in milliseconds and is also the reference time that `Parse` and `Merge` use when
    /// ageing out tombstones.
    /// </summary>
    private const long Now = 1_700_000_000_000;

    /// <summary>
    /// Builds an installed packaged extension with version "1.0.0", a folder under "/tmp/" and the
    /// given update time.
    /// </summary>
    private static InstalledExtension Entry(string id, string name, long updatedAt) =>
        InstalledExtension.Create(new ExtensionManifest { Name = name, Version = "1.0.0" },
            ExtensionSourceKind.Packaged, "/tmp/" + id, id, updatedAt);

    /// <summary>
    /// Sync records get the fingerprint "fp-" plus the id, so a matching fingerprint under another
    /// id can be set up by hand.
    /// </summary>
    private static ExtensionSyncRecord Record(string id, long updatedAt, bool enabled = true) =>
        new() { Id = id, Name = id, Version = "1", Fingerprint = "fp-" + id, Enabled = enabled, UpdatedAtMs = updatedAt };

    [Fact]
    public void Payload_has_the_same_wire_names_under_both_serializers_and_parses_back()
    {
        // The store's path is never written, because nothing here calls `Save`.
        var store = new ExtensionStore(Path.Combine(Path.GetTempPath(), "unused.json"), [Entry("local", "Local", Now)]);
        store.ReplacePending([new InstalledExtension { Id = "remote", Name = "Remote", Fingerprint = "fp" }]);
        store.NoteTombstone("gone", Now);

        var payload = ExtensionSyncPolicy.BuildPayload(store, Now);
        var camel = JsonSerializer.Serialize<object>(payload, JsonStore.Options);
        // The JSON is identical under `JsonStore.Options` and under the default options, so the
        // wire names do not depend on a naming policy.
        Assert.Equal(camel, JsonSerializer.Serialize<object>(payload));
        // Source and host access are written as snake_case strings, and times use the
        // `installedAt` and `deletedAt` names.
        Assert.Contains("\"source\":\"packaged\"", camel);
        Assert.Contains("\"hostAccess\":\"on_all_sites\"", camel);
        Assert.Contains("\"installedAt\":" + Now, camel);
        Assert.Contains("\"deletedAt\":" + Now, camel);

        var parsed = ExtensionSyncPolicy.Parse(camel, Now);
        // Installed entries come before pending ones, and the local fingerprint is rebuilt from
        // name and version.
        Assert.Equal(["local", "remote"], parsed.Extensions.Select(record => record.Id));
        Assert.Equal(ExtensionPolicy.Fingerprint("Local", "1.0.0"), parsed.Extensions[0].Fingerprint);
        Assert.Equal("gone", parsed.Tombstones.Single().Id);
    }

    [Fact]
    public void Parse_is_tolerant_and_normalizes_the_wire_values()
    {
        // Invalid JSON or a root that is not an object gives an empty snapshot, not an exception.
        Assert.Empty(ExtensionSyncPolicy.Parse("{not json", Now).Extensions);
        Assert.Empty(ExtensionSyncPolicy.Parse("[1,2]", Now).Extensions);
        // The record with an empty id is dropped; of the two tombstones, only the recent one
        // should remain.
        var parsed = ExtensionSyncPolicy.Parse("""
            {"extensions":[{"id":"","name":"x"},{"id":"a","name":"A","version":"2","source":"odd","hostAccess":"on_click",
              "allowedHosts":["https://Example.com/x"],"updatedAt":1700000000}],
             "tombstones":[{"id":"old","deletedAt":1},{"id":"new","deletedAt":1699999999999}]}
            """, Now);
        var record = parsed.Extensions.Single();
        // `updatedAt` 1_700_000_000 is read as seconds and becomes 1_700_000_000_000 ms, and the
        // unknown source "odd" becomes "unpacked".
        Assert.Equal((1_700_000_000_000L, "unpacked", "on_click"), (record.UpdatedAtMs, record.Source, record.HostAccess));
        Assert.Equal(["example.com"], record.AllowedHosts);
        // A missing `enabled` means true, and the fingerprint is computed from "A" and "2".
        Assert.True(record.Enabled);
        Assert.Equal(ExtensionPolicy.Fingerprint("A", "2"), record.Fingerprint);
        // The tombstone at 1 ms is aged out relative to `Now`, while the one a millisecond before
        // `Now` is kept.
        Assert.Equal(["new"], parsed.Tombstones.Select(stone => stone.Id));
    }

    [Fact]
    public void Merge_lets_the_newer_record_win_and_drops_deleted_ones()
    {
        var local = new ExtensionSyncSnapshot
        {
            Extensions = [Record("a", 100), Record("tie", 100), Record("kept", 500), Record("same", 100)],
            Tombstones = [new ExtensionSyncTombstone { Id = "kept", DeletedAtMs = Now - 10 }],
        };
        var remote = new ExtensionSyncSnapshot
        {
            Extensions = [Record("a", 200, enabled: false), Record("tie", 100, enabled: false), Record("b", 300),
                new ExtensionSyncRecord { Id = "other-id", Fingerprint = "fp-same", Enabled = false, UpdatedAtMs = 900 }],
            Tombstones = [new ExtensionSyncTombstone { Id = "b", DeletedAtMs = Now }, new ExtensionSyncTombstone { Id = "kept", DeletedAtMs = 1 }],
        };
        // Raises "kept" to `Now`, later than its local tombstone at `Now - 10`, so the record
        // outlives its own deletion.
        local.Extensions[2].UpdatedAtMs = Now;

        var merged = ExtensionSyncPolicy.Merge(local, remote, Now);
        // The newer remote "a" wins, the tie on "tie" keeps the local record, "b" is deleted by a
        // newer tombstone, and remote "other-id" replaces local "same" because the fingerprints
        // match and it is newer.
        Assert.Equal(["a", "tie", "kept", "other-id"], merged.Extensions.Select(record => record.Id));
        Assert.Equal([false, true, true, false], merged.Extensions.Select(record => record.Enabled));
        // When both sides hold a tombstone for "kept", the later deletion time wins.
        Assert.Equal(Now - 10, merged.Tombstones.Single(stone => stone.Id == "kept").DeletedAtMs);
        Assert.Equal(["kept", "b"], merged.Tombstones.Select(stone => stone.Id));
    }

    [Fact]
    public void Apply_updates_installed_choices_and_makes_the_rest_pending()
    {
        var store = new ExtensionStore(Path.Combine(Path.GetTempPath(), "unused.json"), [Entry("mine", "Mine", 100)]);
        // Round-trips the store's own payload through the default serializer to get a snapshot
        // that mirrors the store.
        var newer = ExtensionSyncPolicy.Parse(JsonSerializer.Serialize(ExtensionSyncPolicy.BuildPayload(store, Now)), Now);
        newer.Extensions[0].Enabled = false;
        newer.Extensions[0].UpdatedAtMs = 200;
        newer.Extensions.Add(Record("remote", 50));
        newer.Tombstones.Add(new ExtensionSyncTombstone { Id = "gone", DeletedAtMs = Now });

        // `Apply` updates the installed entry, adds the unknown "remote" as pending, and records
        // the tombstone.
        Assert.True(ExtensionSyncPolicy.Apply(store, newer, Now).Changed);
        Assert.False(store.FindById("mine")!.Enabled);
        Assert.Equal("remote", store.Pending.Single().Id);
        Assert.Equal("gone", store.Tombstones.Single().Id);
        // Applying the same snapshot again reports no change.
        Assert.False(ExtensionSyncPolicy.Apply(store, newer, Now).Changed);
        newer.Extensions[0].Enabled = true;
        // A record older than the applied 200 is ignored, so the store stays disabled and nothing
        // is reported as changed.
        newer.Extensions[0].UpdatedAtMs = 150;
        Assert.False(ExtensionSyncPolicy.Apply(store, newer, Now).Changed);
        Assert.False(store.FindById("mine")!.Enabled);
    }
}
