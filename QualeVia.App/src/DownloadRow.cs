/*
 * One line of the downloads list: the stored DownloadRecord together with its live WebView2
 * operation, which is null for rows restored from disk. The record itself raises no change
 * notifications, so the shell calls Refresh after it changes the record.
 */
using System.ComponentModel;
using Microsoft.Web.WebView2.Core;
using QualeVia.Core.Models;

namespace QualeVia.App;

/// <summary>下载列表中的一行。</summary>
public sealed class DownloadRow : INotifyPropertyChanged
{
    public DownloadRow(DownloadRecord record) => Record = record;

    public event PropertyChangedEventHandler? PropertyChanged;

    public DownloadRecord Record { get; }

    /// <summary>The engine's download; null when the row was restored from the saved list.</summary>
    public CoreWebView2DownloadOperation? Operation { get; set; }

    public bool IsPrivate { get; set; }

    /// <summary>Where the file is written.</summary>
    public string Path => Record.FilePath;

    /// <summary>Only a running download of this session can be paused.</summary>
    public bool CanPause => Operation is not null && Record.State == DownloadState.Downloading;

    /// <summary>
    /// A paused download, or a failed one the engine can pick up again; finished rows give false,
    /// so they do not count as active.
    /// </summary>
    public bool CanResume => Operation is not null
        && (Record.State == DownloadState.Paused || (Record.State == DownloadState.Failed && Operation.CanResume));

    /// <summary>Tells bindings that every property may have changed.</summary>
    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
