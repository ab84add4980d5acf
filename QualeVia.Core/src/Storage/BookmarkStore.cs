/*
 * Keeps bookmarks, folders and deletion tombstones in three in-memory lists. Every mutator edits
 * these lists in place and then raises the dirty flag. Load reads the JSON file, accepting either
 * a document object or a bare array of entries, and rewrites old seconds-based *Unix fields into
 * *Ms fields before deserializing. Save always runs Normalize first, which trims, de-duplicates,
 * caps and re-ranks everything before writing. Deletions leave tombstones that sync code can pass
 * to other devices, and ApplyTombstone, ImportFolder and ImportBookmark merge remote data so that
 * the newer UpdatedAtMs wins. Favorites are flagged entries ordered by FavoriteRank and capped at
 * MaxFavorites.
 */
namespace QualeVia.Core.Storage;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Durable desktop bookmark store with local tombstones for multi-device sync.</summary>
public sealed class BookmarkStore
{
    /// <summary>
    /// CreateFolder refuses to go past this count, and Normalize cuts any extra folders from the
    /// end of the list.
    /// </summary>
    public const int MaxFolders = 50;
    /// <summary>
    /// Favorites never shows more than this many entries. Add and SetFavorite demote the last one
    /// to make room, and Normalize clears the flag on any beyond it.
    /// </summary>
    public const int MaxFavorites = 24;
    /// <summary>
    /// Add and Normalize both cut the list tail past this count.
    /// </summary>
    public const int MaxEntries = 5_000;
    /// <summary>
    /// 60 days: 60 × 24 × 60 × 60 × 1000 = 5_184_000_000 ms. Normalize drops tombstones deleted
    /// longer ago than this.
    /// </summary>
    public const long TombstoneRetentionMs = 60L * 24 * 60 * 60 * 1000;
    /// <summary>
    /// Timestamps below this are read as seconds and multiplied by 1000, so 1_700_000_000 becomes
    /// 1_700_000_000_000. Values at or above it are taken as milliseconds already.
    /// </summary>
    internal const long MillisecondThreshold = 10_000_000_000L;
    /// <summary>
    /// Target file for Save; Load binds it even when it returns an empty store.
    /// </summary>
    private readonly string _path;
    private readonly List<Bookmark> _entries;
    private readonly List<BookmarkFolder> _folders;
    private readonly List<BookmarkTombstone> _tombstones;

    /// <summary>
    /// Keeps the given lists by reference rather than copying them, so later changes made through
    /// the caller's lists show up here. A null list becomes an empty one.
    /// </summary>
    public BookmarkStore(
        string path,
        List<Bookmark>? entries = null,
        List<BookmarkFolder>? folders = null,
        List<BookmarkTombstone>? tombstones = null)
    {
        _path = path;
        _entries = entries ?? [];
        _folders = folders ?? [];
        _tombstones = tombstones ?? [];
    }

    /// <summary>
    /// A missing file, a top-level value that is neither an object nor an array, a JsonException or
    /// an IOException each yield an empty store bound to the same path, so a later Save writes
    /// there.
    /// </summary>
    public static BookmarkStore Load(string path)
    {
        if (!File.Exists(path))
        {
            return new BookmarkStore(path);
        }

        try
        {
            JsonNode? root = JsonNode.Parse(File.ReadAllText(path));
            // A top-level array becomes the entries of a document with no folders or tombstones.
            // It is deep-cloned because a node that already has a parent cannot be attached to a
            // second one.
            JsonObject? document = root switch
            {
                JsonObject jsonObject => jsonObject,
                JsonArray jsonArray => new JsonObject { ["entries"] = jsonArray.DeepClone() },
                _ => null,
            };
            if (document is null)
            {
                return new BookmarkStore(path);
            }

            // Runs on the raw nodes before Deserialize, so the renamed *Ms properties already
            // exist when the typed document is built.
            MigrateLegacyTimestamps(document["folders"]);
            MigrateLegacyTimestamps(document["entries"]);
            MigrateLegacyTimestamps(document["tombstones"]);
            BookmarkDocument value = document.Deserialize<BookmarkDocument>(JsonStore.Options) ?? new BookmarkDocument();
            // The object initializer sets IsDirty through its private setter, restoring the saved
            // flag without going through MarkDirty.
            return new BookmarkStore(path, value.Entries, value.Folders, value.Tombstones)
            {
                SyncedVersion = value.SyncedVersion,
                IsDirty = value.Dirty,
            };
        }
        catch (JsonException)
        {
            return new BookmarkStore(path);
        }
        catch (IOException)
        {
            return new BookmarkStore(path);
        }
    }

    /// <summary>
    /// Pairs of legacy property name and current property name.
    /// </summary>
    private static readonly (string, string)[] LegacyTimestamps =
    [
        ("addedAtUnix", "addedAtMs"),
        ("updatedAtUnix", "updatedAtMs"),
        ("createdAtUnix", "createdAtMs"),
        ("deletedAtUnix", "deletedAtMs"),
    ];

    /// <summary>
    /// Edits the array's objects in place. If a legacy key is present it is always removed, and its
    /// value is copied only when the new key is absent and the old value is a positive integer. For
    /// example, {"addedAtUnix": 1700000000} becomes {"addedAtMs": 1700000000000}. If addedAtMs was
    /// already there, the old value is simply discarded.
    /// </summary>
    private static void MigrateLegacyTimestamps(JsonNode? node)
    {
        if (node is not JsonArray array)
        {
            return;
        }

        foreach (JsonNode? child in array)
        {
            if (child is not JsonObject item)
            {
                continue;
            }

            foreach ((string oldName, string newName) in LegacyTimestamps)
            {
                if (!item.TryGetPropertyValue(oldName, out JsonNode? oldNode))
                {
                    continue;
                }

                // Removed even when nothing is copied, so a zero, negative or non-numeric legacy
                // value just disappears.
                item.Remove(oldName);
                if (!item.ContainsKey(newName) && oldNode is JsonValue value
                    && value.TryGetValue<long>(out long oldValue) && oldValue > 0)
                {
                    item[newName] = oldValue < MillisecondThreshold ? oldValue * 1_000L : oldValue;
                }
            }
        }
    }

    public IReadOnlyList<Bookmark> Entries => _entries;
    public IReadOnlyList<BookmarkFolder> Folders => _folders;
    public IReadOnlyList<BookmarkTombstone> Tombstones => _tombstones;
    public int SyncedVersion { get; set; }
    public bool IsDirty { get; private set; }

    /// <summary>
    /// Builds a new list on every access. Ties on FavoriteRank go to the most recently added entry.
    /// </summary>
    public IReadOnlyList<Bookmark> Favorites =>
        _entries
            .Where(entry => entry.IsFavorite)
            .OrderBy(entry => entry.FavoriteRank)
            .ThenByDescending(entry => entry.AddedAtMs)
            .Take(MaxFavorites)
            .ToList();

    /// <summary>
    /// Compares the whole URL, trimmed as Add stores it, ignoring case, so two URLs that differ only
    /// in letter case count as the same bookmark.
    /// </summary>
    public bool Contains(string url) =>
        _entries.Any(entry => entry.Url.Equals(url?.Trim(), StringComparison.OrdinalIgnoreCase));

    public Bookmark? Find(string url) =>
        _entries.FirstOrDefault(entry => entry.Url.Equals(url?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Folder ids match ordinally, so they are case-sensitive, unlike URL lookups.
    /// </summary>
    public BookmarkFolder? FindFolder(string id) =>
        _folders.FirstOrDefault(folder => folder.Id.Equals(id, StringComparison.Ordinal));

    /// <summary>
    /// An empty id and an unknown id both map to the fixed root label.
    /// </summary>
    public string FolderName(string folderId) =>
        string.IsNullOrEmpty(folderId) ? "书签栏" : FindFolder(folderId)?.Name ?? "书签栏";

    /// <summary>
    /// Returns the resulting state: false after a removal, which also records a tombstone, and true
    /// after the Add call.
    /// </summary>
    public bool Toggle(string url, string title)
    {
        if (Contains(url))
        {
            Remove(url);
            return false;
        }
        Add(url, title);
        return true;
    }

    /// <summary>
    /// Returns null for a blank URL or one already present. An empty or unknown folderId files the
    /// bookmark at the root. New entries go to the front, so when the count passes MaxEntries the
    /// entries at the tail are cut, and those cuts leave no tombstone.
    /// </summary>
    public Bookmark? Add(string url, string title, string folderId = "", bool favorite = false)
    {
        if (string.IsNullOrWhiteSpace(url) || Contains(url))
        {
            return null;
        }

        // When the cap is already full, the last favorite in display order loses its flag and rank
        // to make room. That is the one with the highest rank, or the oldest among equal ranks.
        if (favorite)
        {
            List<Bookmark> existingFavorites = Favorites.ToList();
            if (existingFavorites.Count >= MaxFavorites)
            {
                existingFavorites[^1].IsFavorite = false;
                existingFavorites[^1].FavoriteRank = 0;
            }
        }

        long now = NowMs();
        // The URL and title are stored trimmed, and the title falls back to the URL. A new
        // favorite gets a rank one past the highest existing rank, so it sorts last.
        var bookmark = new Bookmark
        {
            Url = url.Trim(),
            Title = string.IsNullOrWhiteSpace(title) ? url.Trim() : title.Trim(),
            AddedAtMs = now,
            UpdatedAtMs = now,
            FolderId = FindFolder(folderId ?? string.Empty) is null ? string.Empty : folderId,
            IsFavorite = favorite,
            FavoriteRank = favorite ? NextFavoriteRank() : 0,
        };
        // SortOrder mirrors FavoriteRank, which is 0 for a non-favorite.
        bookmark.SortOrder = bookmark.FavoriteRank;
        _entries.Insert(0, bookmark);
        if (_entries.Count > MaxEntries)
        {
            _entries.RemoveRange(MaxEntries, _entries.Count - MaxEntries);
        }
        MarkDirty();
        return bookmark;
    }

    /// <summary>
    /// The tombstone carries both Id and Url so other devices can match by either. Afterwards the
    /// remaining favorites are renumbered 0..n-1.
    /// </summary>
    public void Remove(string url)
    {
        Bookmark? bookmark = Find(url);
        if (bookmark is null)
        {
            return;
        }
        _entries.Remove(bookmark);
        AddTombstone(new BookmarkTombstone
        {
            Id = bookmark.Id,
            Url = bookmark.Url,
            IsFolder = false,
            DeletedAtMs = NowMs(),
        });
        CompactFavoriteRanks();
        MarkDirty();
    }

    /// <summary>
    /// A null argument leaves that field alone. A blank title resets to the URL, and an unknown
    /// folderId moves the bookmark to the root. UpdatedAtMs is bumped even when nothing changed, so
    /// this edit wins later newest-wins merges.
    /// </summary>
    public void Update(string url, string? title = null, string? folderId = null)
    {
        Bookmark? bookmark = Find(url);
        if (bookmark is null)
        {
            return;
        }
        if (title is not null)
        {
            bookmark.Title = string.IsNullOrWhiteSpace(title) ? bookmark.Url : title.Trim();
        }
        if (folderId is not null)
        {
            bookmark.FolderId = FindFolder(folderId) is null ? string.Empty : folderId;
        }
        bookmark.UpdatedAtMs = NowMs();
        MarkDirty();
    }

    public void Move(string url, string folderId) => Update(url, folderId: folderId);

    /// <summary>
    /// Does nothing when the URL is missing or already in the requested state. Un-favoriting sets
    /// rank 0, and compaction then closes the gap. For example, ranks 0, 1, 2 with the rank-1 entry
    /// removed become 0, 1.
    /// </summary>
    public void SetFavorite(string url, bool favorite)
    {
        Bookmark? bookmark = Find(url);
        if (bookmark is null || bookmark.IsFavorite == favorite)
        {
            return;
        }
        if (favorite)
        {
            List<Bookmark> existingFavorites = Favorites.ToList();
            if (existingFavorites.Count >= MaxFavorites)
            {
                existingFavorites[^1].IsFavorite = false;
                existingFavorites[^1].FavoriteRank = 0;
            }
        }
        bookmark.IsFavorite = favorite;
        bookmark.FavoriteRank = favorite ? NextFavoriteRank() : 0;
        bookmark.SortOrder = bookmark.FavoriteRank;
        bookmark.UpdatedAtMs = NowMs();
        // Renumbering here also pulls a newly added favorite down from its max-plus-one rank to
        // the next free position.
        CompactFavoriteRanks();
        MarkDirty();
    }

    /// <summary>
    /// Swaps the favorite with the one delta places away in display order, so delta -1 moves it up
    /// one place. Returns false when the URL is not a shown favorite or the target falls outside
    /// the list.
    /// </summary>
    public bool ReorderFavorite(string url, int delta)
    {
        List<Bookmark> favorites = Favorites.ToList();
        int index = favorites.FindIndex(entry => entry.Url.Equals(url, StringComparison.OrdinalIgnoreCase));
        int target = index + delta;
        if (index < 0 || target < 0 || target >= favorites.Count)
        {
            return false;
        }
        (favorites[index], favorites[target]) = (favorites[target], favorites[index]);
        long now = NowMs();
        // All shown favorites are renumbered 0..n-1 and share one UpdatedAtMs, so the new order
        // beats older remote copies.
        for (int rank = 0; rank < favorites.Count; rank++)
        {
            favorites[rank].FavoriteRank = rank;
            favorites[rank].SortOrder = rank;
            favorites[rank].UpdatedAtMs = now;
        }
        MarkDirty();
        return true;
    }

    /// <summary>
    /// Returns null for a blank name, when MaxFolders folders already exist, or when a folder with
    /// the same name ignoring case exists. SortOrder is the count before adding, which places the
    /// new folder last.
    /// </summary>
    public BookmarkFolder? CreateFolder(string name)
    {
        string clean = (name ?? string.Empty).Trim();
        if (clean.Length == 0 || _folders.Count >= MaxFolders)
        {
            return null;
        }
        if (_folders.Any(folder => folder.Name.Equals(clean, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }
        long now = NowMs();
        var folder = new BookmarkFolder { Name = clean, CreatedAtMs = now, UpdatedAtMs = now, SortOrder = _folders.Count };
        _folders.Add(folder);
        MarkDirty();
        return folder;
    }

    /// <summary>
    /// The duplicate check skips the folder itself, so changing only the case of its own name is
    /// allowed.
    /// </summary>
    public bool RenameFolder(string id, string name)
    {
        BookmarkFolder? folder = FindFolder(id);
        string clean = (name ?? string.Empty).Trim();
        if (folder is null || clean.Length == 0)
        {
            return false;
        }
        if (_folders.Any(other => other.Id != id && other.Name.Equals(clean, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        folder.Name = clean;
        folder.UpdatedAtMs = NowMs();
        MarkDirty();
        return true;
    }

    /// <summary>
    /// Bookmarks inside the folder are kept: they move to the root with a fresh UpdatedAtMs, so
    /// that placement beats older remote copies. The folder's tombstone is keyed by Id only.
    /// </summary>
    public bool DeleteFolder(string id)
    {
        BookmarkFolder? folder = FindFolder(id);
        if (folder is null)
        {
            return false;
        }
        long now = NowMs();
        foreach (Bookmark entry in _entries.Where(entry => entry.FolderId == id))
        {
            entry.FolderId = string.Empty;
            entry.UpdatedAtMs = now;
        }
        _folders.Remove(folder);
        AddTombstone(new BookmarkTombstone
        {
            Id = folder.Id,
            IsFolder = true,
            DeletedAtMs = now,
        });
        MarkDirty();
        return true;
    }

    /// <summary>
    /// Only clears the flag; SyncedVersion is left unchanged here.
    /// </summary>
    public void MarkSynced()
    {
        IsDirty = false;
    }

    private void MarkDirty()
    {
        IsDirty = true;
    }

    /// <summary>
    /// Returns true when cleanup changed anything, which it detects by comparing the serialized
    /// document before and after. Folders are cleaned first so that entries can be checked against
    /// the folder ids that survive.
    /// </summary>
    public bool Normalize()
    {
        string before = JsonSerializer.Serialize(new BookmarkDocument
        {
            Folders = _folders,
            Entries = _entries,
            Tombstones = _tombstones,
            SyncedVersion = SyncedVersion,
            Dirty = IsDirty,
        }, JsonStore.Options);
        long now = NowMs();
        var seenFolderIds = new HashSet<string>(StringComparer.Ordinal);
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each predicate call repairs the folder, then decides whether to drop it. Blank names are
        // dropped. For a duplicate Id, or a duplicate name ignoring case, the earlier folder wins.
        // A missing Id gets a new GUID.
        _folders.RemoveAll(folder =>
        {
            folder.Id = string.IsNullOrWhiteSpace(folder.Id) ? Guid.NewGuid().ToString("N") : folder.Id;
            folder.Name = (folder.Name ?? string.Empty).Trim();
            folder.IconName = NormalizeIconName(folder.IconName, "folder.fill");
            // CreatedAtMs falls back to now and UpdatedAtMs falls back to CreatedAtMs. Seconds
            // values are scaled to milliseconds.
            folder.CreatedAtMs = NormalizeTimestamp(folder.CreatedAtMs, now);
            folder.UpdatedAtMs = NormalizeTimestamp(folder.UpdatedAtMs, folder.CreatedAtMs);
            folder.SortOrder = Math.Max(0, folder.SortOrder);
            return folder.Name.Length == 0 || !seenFolderIds.Add(folder.Id) || !seenNames.Add(folder.Name);
        });
        if (_folders.Count > MaxFolders)
        {
            _folders.RemoveRange(MaxFolders, _folders.Count - MaxFolders);
        }
        var folderIds = _folders.Select(folder => folder.Id).ToHashSet(StringComparer.Ordinal);
        var seenUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // For duplicate trimmed URLs ignoring case, the entry nearest the front of the list is
        // kept. The Id is assigned before the drop check.
        _entries.RemoveAll(bookmark =>
        {
            bookmark.Id = string.IsNullOrWhiteSpace(bookmark.Id) ? Guid.NewGuid().ToString("N") : bookmark.Id;
            bookmark.Url = (bookmark.Url ?? string.Empty).Trim();
            if (bookmark.Url.Length == 0 || !seenUrls.Add(bookmark.Url))
            {
                return true;
            }
            bookmark.Title = string.IsNullOrWhiteSpace(bookmark.Title) ? bookmark.Url : bookmark.Title.Trim();
            bookmark.ShortTitle = (bookmark.ShortTitle ?? string.Empty).Trim();
            bookmark.IconName = NormalizeIconName(bookmark.IconName, "bookmark.fill");
            bookmark.IconLetter = (bookmark.IconLetter ?? string.Empty).Trim();
            bookmark.ColorHex = (bookmark.ColorHex ?? string.Empty).Trim();
            bookmark.Tags = (bookmark.Tags ?? [])
                .Where(tag => !string.IsNullOrWhiteSpace(tag))
                .Select(tag => tag.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();
            bookmark.AddedAtMs = NormalizeTimestamp(bookmark.AddedAtMs, now);
            bookmark.UpdatedAtMs = NormalizeTimestamp(bookmark.UpdatedAtMs, bookmark.AddedAtMs);
            // A link to a folder that was removed above moves the bookmark to the root.
            if (!string.IsNullOrEmpty(bookmark.FolderId) && !folderIds.Contains(bookmark.FolderId))
            {
                bookmark.FolderId = string.Empty;
            }
            if (bookmark.FavoriteRank < 0)
            {
                bookmark.FavoriteRank = 0;
            }
            if (bookmark.SortOrder < 0)
            {
                bookmark.SortOrder = 0;
            }
            return false;
        });
        if (_entries.Count > MaxEntries)
        {
            _entries.RemoveRange(MaxEntries, _entries.Count - MaxEntries);
        }
        // The key keeps folder tombstones (by Id) apart from bookmark tombstones (by URL, ignoring
        // case, or by Id when the URL is empty), so "f:abc", "u:abc" and "i:abc" never collide.
        // Tombstones past the 60-day cutoff, ones with neither Id nor Url, and later duplicates
        // are dropped.
        var seenTombstones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long cutoff = now - TombstoneRetentionMs;
        _tombstones.RemoveAll(tombstone =>
        {
            tombstone.Id = (tombstone.Id ?? string.Empty).Trim();
            tombstone.Url = (tombstone.Url ?? string.Empty).Trim();
            tombstone.DeletedAtMs = NormalizeTimestamp(tombstone.DeletedAtMs, now);
            string key = tombstone.IsFolder ? "f:" + tombstone.Id
                : tombstone.Url.Length > 0 ? "u:" + tombstone.Url : "i:" + tombstone.Id;
            return tombstone.DeletedAtMs < cutoff || (tombstone.Id.Length == 0 && tombstone.Url.Length == 0) || !seenTombstones.Add(key);
        });
        // Keeps only the last 1000 tombstones in list order; AddTombstone appends, so the oldest go.
        if (_tombstones.Count > 1_000)
        {
            _tombstones.RemoveRange(0, _tombstones.Count - 1_000);
        }
        // Renumbers every flagged favorite by display order, and those at position MaxFavorites or
        // later lose the flag. For example, with 26 favorites, ranks 0..23 stay and the last two
        // become plain bookmarks with rank 0.
        List<Bookmark> favorites = _entries.Where(entry => entry.IsFavorite)
            .OrderBy(entry => entry.FavoriteRank).ThenByDescending(entry => entry.AddedAtMs).ToList();
        for (int index = 0; index < favorites.Count; index++)
        {
            favorites[index].FavoriteRank = index;
            if (index >= MaxFavorites)
            {
                favorites[index].IsFavorite = false;
                favorites[index].FavoriteRank = 0;
            }
            else
            {
                favorites[index].SortOrder = index;
            }
        }
        // SyncedVersion is clamped at zero.
        if (SyncedVersion < 0)
        {
            SyncedVersion = 0;
        }
        string after = JsonSerializer.Serialize(new BookmarkDocument
        {
            Folders = _folders,
            Entries = _entries,
            Tombstones = _tombstones,
            SyncedVersion = SyncedVersion,
            Dirty = IsDirty,
        }, JsonStore.Options);
        return !string.Equals(before, after, StringComparison.Ordinal);
    }

    /// <summary>
    /// Normalizes before writing, so what is saved has already been cleaned, de-duplicated and
    /// capped. The file is written even when Normalize reports no change.
    /// </summary>
    public void Save()
    {
        Normalize();
        JsonStore.Save(_path, new BookmarkDocument
        {
            Folders = _folders,
            Entries = _entries,
            Tombstones = _tombstones,
            SyncedVersion = SyncedVersion,
            Dirty = IsDirty,
        });
    }

    /// <summary>
    /// Ignores a tombstone with neither Id nor Url. Any earlier tombstone of the same kind is
    /// replaced if it matches the Id, or for bookmarks a non-empty URL ignoring case, so each item
    /// keeps a single latest marker. A zero DeletedAtMs becomes now. The item itself is not
    /// removed here.
    /// </summary>
    public void AddTombstone(BookmarkTombstone tombstone)
    {
        if (string.IsNullOrWhiteSpace(tombstone.Id) && string.IsNullOrWhiteSpace(tombstone.Url))
        {
            return;
        }
        tombstone.DeletedAtMs = NormalizeTimestamp(tombstone.DeletedAtMs, NowMs());
        _tombstones.RemoveAll(existing => existing.IsFolder == tombstone.IsFolder
            && (existing.Id.Equals(tombstone.Id, StringComparison.Ordinal)
                || (!tombstone.IsFolder && !string.IsNullOrEmpty(tombstone.Url) && existing.Url.Equals(tombstone.Url, StringComparison.OrdinalIgnoreCase))));
        _tombstones.Add(tombstone);
    }

    /// <summary>
    /// A remote deletion wins only when it is at least as new as the item's last update.
    /// DeletedAtMs 5000 removes an entry updated at 5000 but not one updated at 5001. The tombstone
    /// is recorded either way, while the dirty flag is raised only when something was removed.
    /// </summary>
    public bool ApplyTombstone(BookmarkTombstone tombstone)
    {
        bool removed = false;
        if (tombstone.IsFolder)
        {
            BookmarkFolder? folder = FindFolder(tombstone.Id);
            if (folder is not null && tombstone.DeletedAtMs >= folder.UpdatedAtMs)
            {
                long now = NowMs();
                foreach (Bookmark entry in _entries.Where(entry => entry.FolderId == folder.Id))
                {
                    entry.FolderId = string.Empty;
                    entry.UpdatedAtMs = now;
                }
                _folders.Remove(folder);
                removed = true;
            }
        }
        else
        {
            // A bookmark matches by Id, or by URL ignoring case when the tombstone has a URL.
            removed = _entries.RemoveAll(entry => tombstone.DeletedAtMs >= entry.UpdatedAtMs
                && (entry.Id.Equals(tombstone.Id, StringComparison.Ordinal)
                    || (!string.IsNullOrEmpty(tombstone.Url)
                        && entry.Url.Equals(tombstone.Url, StringComparison.OrdinalIgnoreCase)))) > 0;
        }
        AddTombstone(tombstone);
        if (removed)
        {
            MarkDirty();
        }
        return removed;
    }

    /// <summary>
    /// Matches by Id first, then by name ignoring case, so a same-named remote folder merges into
    /// the local one and keeps the local Id. A new folder is stored as the same object, unless its
    /// name is blank, in which case it is returned without being stored. Remote fields replace
    /// local ones only when strictly newer, so on a tie the local folder wins.
    /// </summary>
    public BookmarkFolder ImportFolder(BookmarkFolder remote)
    {
        BookmarkFolder? local = FindFolder(remote.Id)
            ?? _folders.FirstOrDefault(folder => folder.Name.Equals(remote.Name, StringComparison.OrdinalIgnoreCase));
        if (local is null)
        {
            remote.Name = (remote.Name ?? string.Empty).Trim();
            if (remote.Name.Length == 0)
            {
                return remote;
            }
            _folders.Add(remote);
            MarkDirty();
            return remote;
        }
        if (remote.UpdatedAtMs > local.UpdatedAtMs)
        {
            local.Name = string.IsNullOrWhiteSpace(remote.Name) ? local.Name : remote.Name.Trim();
            local.IconName = NormalizeIconName(remote.IconName, local.IconName);
            local.IsPinnedToStartPage = remote.IsPinnedToStartPage;
            local.SortOrder = Math.Max(0, remote.SortOrder);
            local.UpdatedAtMs = remote.UpdatedAtMs;
            local.CreatedAtMs = remote.CreatedAtMs > 0 ? remote.CreatedAtMs : local.CreatedAtMs;
            MarkDirty();
        }
        return local;
    }

    /// <summary>
    /// Matches by Id first, then by URL ignoring case. A new bookmark goes to the front with its
    /// timestamps normalized, and its folder link is left for Normalize to check. A newer remote
    /// overwrites every field and falls back to the root if the folder is not known locally, so
    /// folders need importing before their bookmarks.
    /// </summary>
    public Bookmark ImportBookmark(Bookmark remote)
    {
        Bookmark? local = _entries.FirstOrDefault(entry => entry.Id.Equals(remote.Id, StringComparison.Ordinal))
            ?? Find(remote.Url);
        if (local is null)
        {
            remote.Url = (remote.Url ?? string.Empty).Trim();
            if (remote.Url.Length == 0)
            {
                return remote;
            }
            remote.Title = string.IsNullOrWhiteSpace(remote.Title) ? remote.Url : remote.Title.Trim();
            remote.UpdatedAtMs = NormalizeTimestamp(remote.UpdatedAtMs, NowMs());
            remote.AddedAtMs = NormalizeTimestamp(remote.AddedAtMs, remote.UpdatedAtMs);
            _entries.Insert(0, remote);
            MarkDirty();
            return remote;
        }
        if (remote.UpdatedAtMs > local.UpdatedAtMs)
        {
            local.Url = remote.Url.Trim();
            local.Title = string.IsNullOrWhiteSpace(remote.Title) ? local.Url : remote.Title.Trim();
            local.ShortTitle = (remote.ShortTitle ?? string.Empty).Trim();
            local.FolderId = FindFolder(remote.FolderId) is null ? string.Empty : remote.FolderId;
            local.IsRead = remote.IsRead;
            local.Tags = (remote.Tags ?? []).ToList();
            local.IconName = NormalizeIconName(remote.IconName, local.IconName);
            local.IconLetter = string.IsNullOrWhiteSpace(remote.IconLetter) ? local.IconLetter : remote.IconLetter.Trim();
            local.ColorHex = (remote.ColorHex ?? string.Empty).Trim();
            local.IsFavorite = remote.IsFavorite;
            // The favorite rank comes from the remote SortOrder, which the local methods keep
            // equal to FavoriteRank for favorites.
            local.FavoriteRank = remote.IsFavorite ? Math.Max(0, remote.SortOrder) : 0;
            local.SortOrder = Math.Max(0, remote.SortOrder);
            local.AddedAtMs = remote.AddedAtMs > 0 ? remote.AddedAtMs : local.AddedAtMs;
            local.UpdatedAtMs = remote.UpdatedAtMs;
            MarkDirty();
        }
        return local;
    }

    /// <summary>
    /// A non-positive value returns the fallback, a value below the threshold is scaled from
    /// seconds, and anything else is returned as is. For example, (0, 42) gives 42 and
    /// (1_700_000_000, any) gives 1_700_000_000_000.
    /// </summary>
    public static long NormalizeTimestamp(long value, long fallbackMs)
    {
        if (value <= 0)
        {
            return fallbackMs;
        }
        if (value >= MillisecondThreshold)
        {
            return value;
        }
        return value * 1_000L;
    }

    /// <summary>
    /// Milliseconds since the Unix epoch, in UTC.
    /// </summary>
    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Returns the trimmed name, or the fallback when that is empty.
    /// </summary>
    private static string NormalizeIconName(string? value, string fallback)
    {
        string trimmed = (value ?? string.Empty).Trim();
        return trimmed.Length == 0 ? fallback : trimmed;
    }

    /// <summary>
    /// Scans every entry, not just favorites. Non-favorites hold 0, so with favorites ranked 0..4
    /// the result is 5, and with entries present but no favorites it is 1.
    /// </summary>
    private int NextFavoriteRank() => _entries.Count == 0 ? 0 : _entries.Max(entry => entry.FavoriteRank) + 1;

    /// <summary>
    /// Renumbers only the favorites shown by Favorites, 0..n-1 in display order, and leaves
    /// SortOrder unchanged.
    /// </summary>
    private void CompactFavoriteRanks()
    {
        List<Bookmark> favorites = Favorites.ToList();
        for (int index = 0; index < favorites.Count; index++)
        {
            favorites[index].FavoriteRank = index;
        }
    }
}
