/*
 * Keeps the download list in memory, newest first, and writes it to one JSON file through
 * JsonStore only when Save is called. Load builds a store from that file and starts empty when the
 * file is missing or unreadable.
 */
using QualeVia.Core.Models;

namespace QualeVia.Core.Storage;

public sealed class DownloadStore
{
    public const int Capacity = 200;
    private readonly string _path;
    private readonly List<DownloadRecord> _entries;

    public DownloadStore(string path, List<DownloadRecord>? entries = null)
    {
        _path = path;
        _entries = entries ?? [];
    }

    public static DownloadStore Load(string path) =>
        new(path, JsonStore.Load<List<DownloadRecord>>(path));

    public IReadOnlyList<DownloadRecord> Entries => _entries;
    public int Count => _entries.Count;
    public bool HasActive => _entries.Any(entry => entry.State is DownloadState.Paused or DownloadState.Downloading);

    /// <summary>
    /// A record without a positive CreatedAtUnix gets the current time. It then goes to the front
    /// of the list, and the list is trimmed to Capacity.
    /// </summary>
    public DownloadRecord Add(DownloadRecord record)
    {
        record.CreatedAtUnix = record.CreatedAtUnix > 0
            ? record.CreatedAtUnix
            : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        _entries.Insert(0, record);
        Prune();
        return record;
    }

    public DownloadRecord? Find(string id) => _entries.FirstOrDefault(entry => entry.Id.Equals(id, StringComparison.Ordinal));

    public bool Remove(string id) => _entries.RemoveAll(entry => entry.Id.Equals(id, StringComparison.Ordinal)) > 0;

    /// <summary>
    /// Returns how many records were removed; Paused and Downloading records are kept.
    /// </summary>
    public int ClearCompleted() =>
        _entries.RemoveAll(entry => entry.State is DownloadState.Completed or DownloadState.Failed or DownloadState.Cancelled);

    public void ClearAll() => _entries.Clear();

    public void Save() => JsonStore.Save(_path, _entries);

    /// <summary>
    /// The list is re-sorted only once it exceeds Capacity: newest creation time first, then
    /// everything past index 200 is dropped, so the 201st add removes the oldest record.
    /// </summary>
    private void Prune()
    {
        if (_entries.Count <= Capacity)
        {
            return;
        }

        // OrderByDescending is stable, so records of the same second keep their newest-first order.
        List<DownloadRecord> newestFirst = _entries.OrderByDescending(entry => entry.CreatedAtUnix).Take(Capacity).ToList();
        _entries.Clear();
        _entries.AddRange(newestFirst);
    }
}
