/*
 * One download as downloads.json keeps it: where it came from, where it is saved, its state and
 * progress, and when it started and finished (Unix seconds).
 */
namespace QualeVia.Core.Models;

/// <summary>一条下载记录。</summary>
public sealed class DownloadRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string SourceUrl { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public DownloadState State { get; set; }

    /// <summary>0 when the size is unknown.</summary>
    public long TotalBytes { get; set; }

    public long ReceivedBytes { get; set; }

    /// <summary>Set when the user paused it, so an engine pause is told apart.</summary>
    public bool IsUserPaused { get; set; }

    public long CreatedAtUnix { get; set; }
    public long CompletedAtUnix { get; set; }
}
