/*
 * The records BookmarkStore keeps and writes to bookmarks.json: bookmarks, folders, deletion
 * tombstones and the document that holds all three with the sync state. Ids default to a new
 * GUID, so a record created in code is identifiable before Normalize back-fills blanks.
 */
namespace QualeVia.Core.Storage;

/// <summary>一条书签。</summary>
public sealed class Bookmark
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Url { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string ShortTitle { get; set; } = string.Empty;

    /// <summary>Empty means the root folder.</summary>
    public string FolderId { get; set; } = string.Empty;

    public bool IsRead { get; set; }
    public List<string> Tags { get; set; } = new();
    public string IconName { get; set; } = "bookmark.fill";
    public string IconLetter { get; set; } = string.Empty;
    public string ColorHex { get; set; } = string.Empty;
    public bool IsFavorite { get; set; }

    /// <summary>Position among favorites; 0 for other bookmarks.</summary>
    public int FavoriteRank { get; set; }

    /// <summary>Mirrors FavoriteRank; the name other devices use.</summary>
    public int SortOrder { get; set; }

    public long AddedAtMs { get; set; }
    public long UpdatedAtMs { get; set; }
}

/// <summary>一个书签文件夹。</summary>
public sealed class BookmarkFolder
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string IconName { get; set; } = "folder.fill";
    public bool IsPinnedToStartPage { get; set; }
    public int SortOrder { get; set; }
    public long CreatedAtMs { get; set; }
    public long UpdatedAtMs { get; set; }
}

/// <summary>删除记录，供同步传给其他设备。</summary>
public sealed class BookmarkTombstone
{
    public string Id { get; set; } = string.Empty;

    /// <summary>Set for bookmark tombstones only.</summary>
    public string Url { get; set; } = string.Empty;

    public bool IsFolder { get; set; }
    public long DeletedAtMs { get; set; }
}

/// <summary>The shape of bookmarks.json.</summary>
public sealed class BookmarkDocument
{
    public List<BookmarkFolder> Folders { get; set; } = new();
    public List<Bookmark> Entries { get; set; } = new();
    public List<BookmarkTombstone> Tombstones { get; set; } = new();
    public int SyncedVersion { get; set; }
    public bool Dirty { get; set; }
}
