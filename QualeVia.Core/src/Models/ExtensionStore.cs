/*
 * Keeps this device's extension ledger in one JSON file: installed entries, synced records waiting
 * to be installed, deletion tombstones and the last synced version. Load treats a missing,
 * unreadable or malformed file as an empty store and converts the older array format through
 * MigrateLegacy. Sync code swaps in the pending records and tombstones as whole sets. AddOrReplace
 * moves a pending record into the entries once it is installed, and Remove leaves a tombstone
 * behind. Save always runs Normalize first, so every written file has trimmed, de-duplicated lists
 * of at most 32 entries and 32 pending records, and no tombstone older than 60 days.
 */
using System.Text.Json;
using QualeVia.Core.Policy;
using QualeVia.Core.Storage;

namespace QualeVia.Core.Models;

/// <summary>
/// 扩展的本机账本：已经铺到磁盘的（<see cref="Entries"/>）和增量同步到但还没铺的
/// （<see cref="Pending"/>）分开放，不混成一条。
/// </summary>
public sealed class ExtensionStore
{
    /// <summary>
    /// This value is written into every saved document. Load does not read it back; it tells the
    /// two formats apart by the kind of the root JSON value.
    /// </summary>
    public const int SchemaVersion = 2;

    /// <summary>
    /// This is the file Save writes to. Load keeps the path even when it returns an empty store, so
    /// the next Save creates the file.
    /// </summary>
    private readonly string _path;
    private readonly List<InstalledExtension> _entries;
    private readonly List<InstalledExtension> _pending;
    private readonly List<ExtensionTombstone> _tombstones;

    /// <summary>
    /// Null arguments become new empty lists, so the fields are never null. Lists that are passed
    /// in are stored as given, not copied.
    /// </summary>
    public ExtensionStore(
        string path,
        List<InstalledExtension>? entries = null,
        List<InstalledExtension>? pending = null,
        List<ExtensionTombstone>? tombstones = null)
    {
        _path = path;
        _entries = entries ?? new List<InstalledExtension>();
        _pending = pending ?? new List<InstalledExtension>();
        _tombstones = tombstones ?? new List<ExtensionTombstone>();
    }

    public IReadOnlyList<InstalledExtension> Entries => _entries;
    public IReadOnlyList<InstalledExtension> Pending => _pending;
    public IReadOnlyList<ExtensionTombstone> Tombstones => _tombstones;

    /// <summary>最近一次同步的版本。</summary>
    public int SyncedVersion { get; set; }

    /// <summary>
    /// 文件不存在、读不到或格式不对都当空账本；旧版的数组格式迁移成新格式。
    /// </summary>
    public static ExtensionStore Load(string path)
    {
        // A missing file is a normal first run and gives an empty store at the same path.
        if (!File.Exists(path))
        {
            return new ExtensionStore(path);
        }
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception)
        {
            // A read failure of any kind also gives an empty store instead of an exception.
            return new ExtensionStore(path);
        }
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // A root array is the legacy format. Only entries come from it, so the pending records
            // and tombstones start empty and SyncedVersion starts at 0.
            if (root.ValueKind == JsonValueKind.Array)
            {
                // 旧版存的是一个数组，把它迁到新格式。
                return new ExtensionStore(path, MigrateLegacy(root));
            }
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new ExtensionStore(path);
            }
            // Each section is optional and must be a JSON array. A missing or wrongly typed key
            // gives an empty list instead of failing the whole load.
            var entries = root.TryGetProperty("extensions", out var extensions)
                          && extensions.ValueKind == JsonValueKind.Array
                ? Deserialize<InstalledExtension>(extensions)
                : new List<InstalledExtension>();
            var pending = root.TryGetProperty("pending", out var pendingArray)
                          && pendingArray.ValueKind == JsonValueKind.Array
                ? Deserialize<InstalledExtension>(pendingArray)
                : new List<InstalledExtension>();
            var tombstones = root.TryGetProperty("tombstones", out var tombstoneArray)
                             && tombstoneArray.ValueKind == JsonValueKind.Array
                ? Deserialize<ExtensionTombstone>(tombstoneArray)
                : new List<ExtensionTombstone>();
            // SyncedVersion must be a number that fits in an int. A negative value is clamped, so
            // -5 loads as 0.
            return new ExtensionStore(path, entries, pending, tombstones)
            {
                SyncedVersion = root.TryGetProperty("syncedVersion", out var version)
                                && version.ValueKind == JsonValueKind.Number
                                && version.TryGetInt32(out var parsed)
                    ? Math.Max(0, parsed)
                    : 0,
            };
        }
        catch (JsonException)
        {
            // Malformed JSON, or a section whose items cannot bind to the record types, falls back
            // to an empty store.
            return new ExtensionStore(path);
        }
    }

    /// <summary>
    /// Parses the element's raw text again with the shared JsonStore options.
    /// </summary>
    private static List<T> Deserialize<T>(JsonElement array)
    {
        return JsonSerializer.Deserialize<List<T>>(array.GetRawText(), JsonStore.Options) ?? new List<T>();
    }

    /// <summary>
    /// 老版存的是 <c>{ id, name, folderPath, enabled, addedAtUnix }</c>。拿 manifest 补全
    /// 名字和版本，manifest 读不到就留一条带错误说明的记录，不静默丢掉。
    /// </summary>
    private static List<InstalledExtension> MigrateLegacy(JsonElement array)
    {
        var migrated = new List<InstalledExtension>();
        // Items that are not objects, and items without a usable folderPath, are skipped. Every
        // other item is kept, whether or not its folder still has a manifest.
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var folder = item.TryGetProperty("folderPath", out var folderValue)
                         && folderValue.ValueKind == JsonValueKind.String
                ? ExtensionPolicy.SafeFullPath(folderValue.GetString())
                : string.Empty;
            if (folder.Length == 0)
            {
                continue;
            }
            // Only an explicit false disables the record. A missing or non-boolean enabled value
            // counts as enabled.
            var enabled = !(item.TryGetProperty("enabled", out var enabledValue)
                            && enabledValue.ValueKind == JsonValueKind.False);
            // The legacy id is kept as WebViewId, while the record's own Id is derived from the
            // folder, so both identifiers stay available.
            var oldId = item.TryGetProperty("id", out var idValue) && idValue.ValueKind == JsonValueKind.String
                ? idValue.GetString() ?? string.Empty
                : string.Empty;
            var added = item.TryGetProperty("addedAtUnix", out var addedValue)
                        && addedValue.ValueKind == JsonValueKind.Number
                        && addedValue.TryGetInt64(out var parsedAdded)
                ? parsedAdded
                : 0L;
            // Values under 10,000,000,000 are read as seconds and multiplied by 1000, so 1,000
            // becomes 1,000,000 ms. Larger values are taken as milliseconds already. A missing or
            // non-positive value uses the current clock.
            var addedMs = BookmarkStore.NormalizeTimestamp(added, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var manifest = ExtensionManifest.Load(folder);
            if (manifest is null)
            {
                // The name falls back to the folder path when the legacy name is blank.
                var legacyName = item.TryGetProperty("name", out var nameValue)
                                 && nameValue.ValueKind == JsonValueKind.String
                    ? nameValue.GetString() ?? string.Empty
                    : string.Empty;
                // 目录里没有可用的 manifest.json：保留这条记录，并写明原因。
                migrated.Add(new InstalledExtension
                {
                    Id = ExtensionPolicy.IdForUnpacked(folder),
                    Name = string.IsNullOrWhiteSpace(legacyName) ? folder : legacyName,
                    Source = ExtensionSourceKind.Unpacked,
                    DirectoryPath = folder,
                    WebViewId = oldId,
                    Enabled = enabled,
                    InstalledAtMs = addedMs,
                    UpdatedAtMs = addedMs,
                    LastError = "扩展目录缺少有效的 manifest.json",
                });
                continue;
            }
            var entry = InstalledExtension.Create(
                manifest, ExtensionSourceKind.Unpacked, folder,
                ExtensionPolicy.IdForUnpacked(folder), addedMs, webViewId: oldId);
            // Create always starts a record as enabled, so the legacy choice is applied
            // afterwards.
            entry.Enabled = enabled;
            migrated.Add(entry);
        }
        return migrated;
    }

    /// <summary>
    /// Searches installed entries only, not pending records. A null id is compared as an empty
    /// string.
    /// </summary>
    public InstalledExtension? FindById(string id) =>
        _entries.FirstOrDefault(entry => entry.Id.Equals(id ?? string.Empty, StringComparison.Ordinal));

    public InstalledExtension? FindByPath(string folderPath)
    {
        // The input goes through the same SafeFullPath that Normalize applies to entries, and the
        // comparison ignores case.
        var full = ExtensionPolicy.SafeFullPath(folderPath);
        return _entries.FirstOrDefault(entry =>
            entry.DirectoryPath.Equals(full, StringComparison.OrdinalIgnoreCase));
    }

    public InstalledExtension? FindByFingerprint(string fingerprint)
    {
        // A blank fingerprint never matches, so records without one cannot collide.
        if (string.IsNullOrWhiteSpace(fingerprint))
        {
            return null;
        }
        return _entries.FirstOrDefault(entry =>
            entry.Fingerprint.Equals(fingerprint, StringComparison.Ordinal));
    }

    /// <summary>
    /// 加一条，同 Id 的覆盖（扩展覆盖安装是正常操作），上限 32。A new record arriving when 32
    /// entries are held is refused with null, and its pending record is left in place.
    /// </summary>
    public InstalledExtension? AddOrReplace(InstalledExtension record)
    {
        // Reinstalling under an existing Id replaces the record in place. The record keeps its
        // position and keeps the earlier install time when that time is positive.
        var replaceAt = _entries.FindIndex(entry => entry.Id.Equals(record.Id, StringComparison.Ordinal));
        if (replaceAt >= 0)
        {
            record.InstalledAtMs = _entries[replaceAt].InstalledAtMs > 0
                ? _entries[replaceAt].InstalledAtMs
                : record.InstalledAtMs;
            _entries[replaceAt] = record;
            return record;
        }
        if (_entries.Count >= 32)
        {
            return null;
        }
        // A pending record matches by Id, or by fingerprint when it has one. A synced record with
        // a different Id but the same fingerprint is therefore still recognised.
        var pendingAt = _pending.FindIndex(item =>
            item.Id.Equals(record.Id, StringComparison.Ordinal)
            || (!string.IsNullOrEmpty(item.Fingerprint)
                && item.Fingerprint.Equals(record.Fingerprint, StringComparison.Ordinal)));
        if (pendingAt >= 0)
        {
            // 本机装上了，就从待处理名单里摘掉，
            // 否则设置页上它还挂在「尚未安装」那一栏。
            record.Enabled = _pending[pendingAt].Enabled;
            record.PinnedToToolbar = _pending[pendingAt].PinnedToToolbar;
            record.AllowInPrivate = _pending[pendingAt].AllowInPrivate;
            record.HostAccess = _pending[pendingAt].HostAccess;
            record.AllowedHosts = _pending[pendingAt].AllowedHosts.ToList();
            record.BlockedHosts = _pending[pendingAt].BlockedHosts.ToList();
            _pending.RemoveAt(pendingAt);
        }
        _entries.Add(record);
        return record;
    }

    /// <summary>本机卸载也留墓碑，对账才传得开。</summary>
    public bool Remove(string id, long nowMs)
    {
        // Only installed entries can be removed. An unknown id returns false and leaves no
        // tombstone.
        var entry = FindById(id);
        if (entry is null)
        {
            return false;
        }
        _entries.Remove(entry);
        NoteTombstone(entry.Id, nowMs);
        return true;
    }

    public void NoteTombstone(string id, long nowMs)
    {
        // Blank ids are ignored. An earlier tombstone for the same id is replaced, so each id has
        // one tombstone carrying the latest deletion time.
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }
        _tombstones.RemoveAll(item => item.Id.Equals(id, StringComparison.Ordinal));
        _tombstones.Add(new ExtensionTombstone { Id = id, DeletedAtMs = nowMs });
        PruneTombstones(nowMs);
    }

    public void PruneTombstones(long nowMs)
    {
        // 墓碑保留 60 天。
        var cutoff = nowMs - ExtensionSyncPolicy.TombstoneLifetimeMs;
        // With nowMs = 6,000,000,000 the cutoff is 816,000,000. A tombstone deleted at 800,000,000
        // is dropped, and one deleted at 816,000,000 stays.
        _tombstones.RemoveAll(item => item.DeletedAtMs < cutoff);
    }

    public void ReplaceTombstones(IEnumerable<ExtensionSyncTombstone> tombstones, long nowMs)
    {
        // The synced set replaces all local tombstones. Blank ids are skipped and expired ones are
        // pruned.
        _tombstones.Clear();
        foreach (var tombstone in tombstones)
        {
            if (!string.IsNullOrWhiteSpace(tombstone.Id))
            {
                _tombstones.Add(new ExtensionTombstone { Id = tombstone.Id, DeletedAtMs = tombstone.DeletedAtMs });
            }
        }
        PruneTombstones(nowMs);
    }

    public void ReplacePending(IEnumerable<InstalledExtension> pending)
    {
        // Replaces the whole pending list. The records passed in are modified themselves, not
        // copies of them.
        _pending.Clear();
        foreach (var record in pending)
        {
            // 同步过来的记录不带本机文件，先划成待处理，等本机装上 manifest 再挪回账本。
            record.IsPending = true;
            // The folder and WebViewId belong to another device, so they are cleared here.
            record.DirectoryPath = string.Empty;
            record.WebViewId = string.Empty;
            _pending.Add(record);
        }
        // Normalizing at once drops records that are already installed on this device.
        NormalizePending();
    }

    private void NormalizePending()
    {
        // A pending record is kept only if it has an Id, no installed entry shares its Id or
        // fingerprint, and its Id has not appeared earlier in the list. Only the first 32 records
        // that pass are kept.
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        var kept = new List<InstalledExtension>();
        foreach (var item in _pending)
        {
            if (string.IsNullOrWhiteSpace(item.Id) || FindById(item.Id) is not null)
            {
                continue;
            }
            if (!string.IsNullOrEmpty(item.Fingerprint) && FindByFingerprint(item.Fingerprint) is not null)
            {
                continue;
            }
            if (!seenIds.Add(item.Id))
            {
                continue;
            }
            kept.Add(item);
        }
        _pending.Clear();
        _pending.AddRange(kept.Take(32));
    }

    /// <summary>
    /// 清洗账本：去掉没有 Id 的、去重、限 32 条，再清理待处理名单和过期墓碑。
    /// </summary>
    public void Normalize()
    {
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        var kept = new List<InstalledExtension>();
        foreach (var entry in _entries)
        {
            // Entries with blank ids are discarded. Among the rest, the first entry with a given
            // Id wins and later duplicates are dropped, though all of them are trimmed first.
            entry.Id = (entry.Id ?? string.Empty).Trim();
            if (entry.Id.Length == 0)
            {
                continue;
            }
            entry.Name = (entry.Name ?? string.Empty).Trim();
            // A blank version becomes "0", matching the default, before the fingerprint is
            // recomputed from it.
            entry.Version = string.IsNullOrWhiteSpace(entry.Version) ? "0" : entry.Version.Trim();
            entry.Description = (entry.Description ?? string.Empty).Trim();
            entry.AllowedHosts = ExtensionPolicy.NormalizeHosts(entry.AllowedHosts);
            entry.BlockedHosts = ExtensionPolicy.NormalizeHosts(entry.BlockedHosts);
            entry.Permissions = entry.Permissions.Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim()).Distinct(StringComparer.Ordinal).ToList();
            // Host patterns are de-duplicated ignoring case, while permission names above are
            // de-duplicated with case respected.
            entry.HostPermissions = entry.HostPermissions.Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Recomputing keeps the fingerprint in step with the trimmed name and version, even if
            // they were edited by hand in the file.
            entry.Fingerprint = ExtensionPolicy.Fingerprint(entry.Name, entry.Version);
            if (entry.DirectoryPath.Length > 0)
            {
                // Empty paths stay empty, which is the form pending records are stored in.
                entry.DirectoryPath = ExtensionPolicy.SafeFullPath(entry.DirectoryPath);
            }
            // Every record in the entries list counts as installed, so its pending flag is
            // cleared.
            entry.IsPending = false;
            if (seenIds.Add(entry.Id))
            {
                kept.Add(entry);
            }
        }
        _entries.Clear();
        _entries.AddRange(kept.Take(32));
        // Pending records are checked against the cleaned entries, so this call must come after
        // the entries are rebuilt.
        NormalizePending();
        // Tombstones are pruned against the current clock here, not against a time passed in by
        // the caller.
        PruneTombstones(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public void Save()
    {
        // Normalize also changes the in-memory lists, not just the copy that is written.
        Normalize();
        JsonStore.Save(_path, new Document
        {
            Version = SchemaVersion,
            Extensions = _entries,
            Pending = _pending,
            Tombstones = _tombstones,
            SyncedVersion = Math.Max(0, SyncedVersion),
        });
    }

    /// <summary>
    /// The shape of the saved file. Its lists are the store's own lists, passed to JsonStore.Save.
    /// </summary>
    private sealed class Document
    {
        public int Version { get; set; } = SchemaVersion;
        public List<InstalledExtension> Extensions { get; set; } = new();
        public List<InstalledExtension> Pending { get; set; } = new();
        public List<ExtensionTombstone> Tombstones { get; set; } = new();
        public int SyncedVersion { get; set; }
    }
}
