/*
 * Remembers the downloaded daily Bing wallpapers: one entry per date key ("yyyyMMdd", see
 * BingWallpaperPolicy) with the path of the saved image, newest first, written to one JSON file
 * through JsonStore when Save is called. Load starts empty when the file is missing or unreadable.
 */
namespace QualeVia.Core.Storage;

public sealed class BingWallpaperStore
{
    private readonly string _path;
    private readonly List<BingWallpaperEntry> _entries;

    public BingWallpaperStore(string path, List<BingWallpaperEntry>? entries = null)
    {
        _path = path;
        _entries = entries ?? [];
    }

    public static BingWallpaperStore Load(string path) =>
        new(path, JsonStore.Load<List<BingWallpaperEntry>>(path));

    public IReadOnlyList<BingWallpaperEntry> Entries => _entries;

    /// <summary>The entry stored for the date key, or null.</summary>
    public BingWallpaperEntry? Find(string dateKey) =>
        _entries.FirstOrDefault(entry => string.Equals(entry.DateKey, dateKey, StringComparison.Ordinal));

    /// <summary>
    /// Records the image of a date; an entry for the same date is replaced. The list stays
    /// ordered by date key, newest first.
    /// </summary>
    public BingWallpaperEntry Add(string dateKey, string filePath)
    {
        _entries.RemoveAll(entry => string.Equals(entry.DateKey, dateKey, StringComparison.Ordinal));
        var entry = new BingWallpaperEntry { DateKey = dateKey, FilePath = filePath };
        _entries.Add(entry);
        _entries.Sort((a, b) => string.CompareOrdinal(b.DateKey, a.DateKey));
        return entry;
    }

    public void Save() => JsonStore.Save(_path, _entries);
}

/// <summary>一天的必应壁纸。</summary>
public sealed class BingWallpaperEntry
{
    public string DateKey { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
}
