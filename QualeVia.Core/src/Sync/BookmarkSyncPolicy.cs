/*
 * Maps the bookmark store to the bookmarks sync payload and back. The wire document is
 * {version:3, folders, items, tombstones}: items carry createdAt/updatedAt in milliseconds, the
 * favorite flag as isPinnedToStartPage and its rank as sortOrder. Apply merges a remote document
 * through the store's own import methods, folders first so bookmarks find them, then the store's
 * own tombstones, so a local deletion holds against a copy no newer, then the remote tombstones.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using QualeVia.Core.Storage;

namespace QualeVia.Core.Sync;

public static class BookmarkSyncPolicy
{
    public const int WireVersion = 3;

    public static Dictionary<string, object?> BuildPayload(BookmarkStore store) => new()
    {
        ["version"] = WireVersion,
        ["folders"] = store.Folders.Select(folder => new Dictionary<string, object?>
        {
            ["id"] = folder.Id,
            ["name"] = folder.Name,
            ["iconName"] = folder.IconName,
            ["isPinnedToStartPage"] = folder.IsPinnedToStartPage,
            ["sortOrder"] = folder.SortOrder,
            ["createdAt"] = folder.CreatedAtMs,
            ["updatedAt"] = folder.UpdatedAtMs,
        }).ToList(),
        ["items"] = store.Entries.Select(entry => new Dictionary<string, object?>
        {
            ["id"] = entry.Id,
            ["url"] = entry.Url,
            ["title"] = entry.Title,
            ["shortTitle"] = entry.ShortTitle,
            ["folderId"] = entry.FolderId,
            ["isRead"] = entry.IsRead,
            ["tags"] = entry.Tags,
            ["iconName"] = entry.IconName,
            ["iconLetter"] = entry.IconLetter,
            ["colorHex"] = entry.ColorHex,
            ["isPinnedToStartPage"] = entry.IsFavorite,
            ["sortOrder"] = entry.SortOrder,
            ["createdAt"] = entry.AddedAtMs,
            ["updatedAt"] = entry.UpdatedAtMs,
        }).ToList(),
        ["tombstones"] = store.Tombstones.Select(tombstone => new Dictionary<string, object?>
        {
            ["id"] = tombstone.Id,
            ["url"] = tombstone.Url,
            ["isFolder"] = tombstone.IsFolder,
            ["deletedAt"] = tombstone.DeletedAtMs,
        }).ToList(),
    };

    /// <summary>
    /// Merges a remote payload into the store; returns whether the store changed. Blank or
    /// malformed text changes nothing.
    /// </summary>
    public static bool Apply(BookmarkStore store, string payloadJson)
    {
        JsonObject? root;
        try
        {
            root = string.IsNullOrWhiteSpace(payloadJson) ? null : JsonNode.Parse(payloadJson) as JsonObject;
        }
        catch (JsonException)
        {
            return false;
        }
        if (root is null)
        {
            return false;
        }
        var before = JsonSerializer.Serialize(BuildPayload(store));
        var localTombstones = store.Tombstones.ToList();
        // A remote folder merged into a same-named local one keeps the local id; its bookmarks follow it.
        var folderIds = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var folder in Objects(root["folders"]))
        {
            var remote = new BookmarkFolder
            {
                Id = Text(folder, "id") is { Length: > 0 } id ? id : Guid.NewGuid().ToString("N"),
                Name = Text(folder, "name"),
                IconName = Text(folder, "iconName"),
                IsPinnedToStartPage = Bool(folder, "isPinnedToStartPage"),
                SortOrder = (int)Number(folder, "sortOrder"),
                CreatedAtMs = BookmarkStore.NormalizeTimestamp(Number(folder, "createdAt"), 0),
                UpdatedAtMs = BookmarkStore.NormalizeTimestamp(Number(folder, "updatedAt"), 0),
            };
            folderIds[remote.Id] = store.ImportFolder(remote).Id;
        }
        // Items come newest first and each new one is put at the front, so they are imported in
        // reverse to keep that order.
        foreach (var item in Objects(root["items"]).Reverse())
        {
            var favorite = Bool(item, "isPinnedToStartPage");
            var sortOrder = Math.Max(0, (int)Number(item, "sortOrder"));
            store.ImportBookmark(new Bookmark
            {
                Id = Text(item, "id") is { Length: > 0 } id ? id : Guid.NewGuid().ToString("N"),
                Url = Text(item, "url"),
                Title = Text(item, "title"),
                ShortTitle = Text(item, "shortTitle"),
                FolderId = folderIds.TryGetValue(Text(item, "folderId"), out var folderId) ? folderId : Text(item, "folderId"),
                IsRead = Bool(item, "isRead"),
                Tags = item["tags"] is JsonArray tags ? tags.OfType<JsonValue>().Select(tag => tag.ToString()).ToList() : new List<string>(),
                IconName = Text(item, "iconName"),
                IconLetter = Text(item, "iconLetter"),
                ColorHex = Text(item, "colorHex"),
                IsFavorite = favorite,
                FavoriteRank = favorite ? sortOrder : 0,
                SortOrder = sortOrder,
                AddedAtMs = BookmarkStore.NormalizeTimestamp(Number(item, "createdAt"), 0),
                UpdatedAtMs = BookmarkStore.NormalizeTimestamp(Number(item, "updatedAt"), 0),
            });
        }
        foreach (var tombstone in localTombstones)
        {
            store.ApplyTombstone(tombstone);
        }
        foreach (var tombstone in Objects(root["tombstones"]))
        {
            store.ApplyTombstone(new BookmarkTombstone
            {
                Id = Text(tombstone, "id"),
                Url = Text(tombstone, "url"),
                IsFolder = Bool(tombstone, "isFolder"),
                DeletedAtMs = BookmarkStore.NormalizeTimestamp(Number(tombstone, "deletedAt"), 0),
            });
        }
        return JsonSerializer.Serialize(BuildPayload(store)) != before;
    }

    private static IEnumerable<JsonObject> Objects(JsonNode? node) =>
        node is JsonArray array ? array.OfType<JsonObject>() : [];

    private static string Text(JsonObject item, string name) =>
        item[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : string.Empty;

    private static bool Bool(JsonObject item, string name) =>
        item[name] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;

    private static long Number(JsonObject item, string name) =>
        item[name] is JsonValue value && value.TryGetValue<long>(out var number) ? number
            : item[name] is JsonValue other && other.TryGetValue<double>(out var real) ? (long)real : 0;
}
