/*
 * The shell's library and preferences: bookmarks and their folders, the start page's quick sites,
 * the settings setters and their file, profile removal, settings sync and the downloads list. Every
 * change is saved at once and announced through LibraryChanged or a property change, so the window
 * and the start page rebind. SaveSettings stamps Settings.UpdatedAtMs only when a synced setting
 * really changed, compared with the saved file, so a local save of something not synced (an update
 * check, the sidebar) never makes the local copy look newer than the cloud's. Applying a remote
 * payload keeps the remote stamp by saving without that check. Download rows are saved through
 * _downloadSaveTimer, and private rows are never saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using QualeVia.Core.Models;
using QualeVia.Core.Policy;
using QualeVia.Core.Storage;

namespace QualeVia.App;

public sealed partial class BrowserShell : INotifyPropertyChanged
{
    // ---- bookmarks -------------------------------------------------------

    /// <summary>
    /// Adds the tab's page, or updates its bookmark when there is one. A blank name takes the tab's
    /// title, and a null folder keeps the bookmark where it is (the bookmark bar for a new one).
    /// With edit set the editor is asked for afterwards.
    /// </summary>
    public void AddBookmark(BrowserTab tab, string? name = null, string? folderId = null, bool isFavorite = false, bool edit = false)
    {
        var title = string.IsNullOrWhiteSpace(name) ? tab.DisplayTitle : name.Trim();
        if (Bookmarks.Find(tab.Url) is { } existing)
        {
            Bookmarks.Update(existing.Url, title, folderId);
            Bookmarks.SetFavorite(existing.Url, isFavorite);
        }
        else if (Bookmarks.Add(tab.Url, title, folderId ?? string.Empty, isFavorite) is null)
        {
            Toast?.Invoke(this, "无法收藏此页");
            return;
        }
        Bookmarks.Save();
        MarkBookmarked(tab.Url, true);
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        if (edit) EditBookmarkRequested?.Invoke(this, tab);
    }

    /// <summary>Matches by address only, so callers may pass a Bookmark holding just the Url.</summary>
    public void RemoveBookmark(Bookmark bookmark)
    {
        Bookmarks.Remove(bookmark.Url);
        Bookmarks.Save();
        MarkBookmarked(bookmark.Url, false);
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    public void RemoveHistory(string url)
    {
        History.Remove(url);
        History.Save();
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    public void UpdateBookmark(string url, string title, string folderId, bool isFavorite)
    {
        Bookmarks.Update(url, title, folderId);
        Bookmarks.SetFavorite(url, isFavorite);
        Bookmarks.Save();
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Every tab on the address shows the star state, not only the one acted on.</summary>
    private void MarkBookmarked(string url, bool bookmarked)
    {
        foreach (var tab in Tabs.Where(tab => tab.Url.Equals(url, StringComparison.OrdinalIgnoreCase)))
            tab.IsBookmarked = bookmarked;
    }

    /// <summary>Null, with a toast, for a blank or duplicate name or when the folder limit is reached.</summary>
    public BookmarkFolder? CreateBookmarkFolder(string name)
    {
        var folder = Bookmarks.CreateFolder(name);
        if (folder is null)
        {
            Toast?.Invoke(this, "文件夹名称为空、重复或数量已达上限");
            return null;
        }
        AfterFolderChange();
        return folder;
    }

    public bool RenameBookmarkFolder(BookmarkFolder folder, string name)
    {
        if (!Bookmarks.RenameFolder(folder.Id, name))
        {
            Toast?.Invoke(this, "文件夹名称为空或已存在");
            return false;
        }
        AfterFolderChange();
        return true;
    }

    /// <summary>The folder's bookmarks move to the bookmark bar (BookmarkStore.DeleteFolder).</summary>
    public bool DeleteBookmarkFolder(BookmarkFolder folder)
    {
        if (!Bookmarks.DeleteFolder(folder.Id)) return false;
        AfterFolderChange();
        return true;
    }

    private void AfterFolderChange()
    {
        Bookmarks.Save();
        RebuildFolderList();
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>After a sync changed the store: every tab's star, the folder list and the library views.</summary>
    public void RefreshBookmarkViews()
    {
        foreach (var tab in Tabs) tab.IsBookmarked = !tab.IsHome && Bookmarks.Contains(tab.Url);
        AfterFolderChange();
    }

    /// <summary>Mirrors the store's folders into the bindable BookmarkFolders.</summary>
    public void RebuildFolderList()
    {
        BookmarkFolders.Clear();
        foreach (var folder in Bookmarks.Folders) BookmarkFolders.Add(folder);
    }

    // ---- quick sites -------------------------------------------------------

    /// <summary>
    /// Puts the site first among the custom sites, replacing one on the same host and showing the
    /// host again if it was hidden. False when the address has no host or the list is full.
    /// </summary>
    public bool AddQuickSite(string title, string url)
    {
        var normalized = QuickSitePolicy.NormalizeUrl(url);
        var host = QuickSitePolicy.HostOf(normalized);
        if (host.Length == 0) return false;
        Settings.QuickSites.RemoveAll(site => QuickSitePolicy.HostOf(site.Url) == host);
        if (Settings.QuickSites.Count >= QuickSitePolicy.MaxSlots) return false;
        Settings.QuickSites.Insert(0, new QuickSite { Title = QuickSitePolicy.ResolveTitle(title, normalized), Url = normalized });
        Settings.HiddenQuickHosts.Remove(host);
        SaveSettings();
        OnPropertyChanged(nameof(QuickSites));
        return true;
    }

    /// <summary>
    /// Matches by host, so "https://example.com" removes a site added as "example.com". A built-in
    /// site cannot be deleted and is hidden instead. False when nothing changed.
    /// </summary>
    public bool RemoveQuickSite(string url)
    {
        var host = QuickSitePolicy.HostOf(QuickSitePolicy.NormalizeUrl(url));
        if (host.Length == 0) return false;
        var changed = Settings.QuickSites.RemoveAll(site => QuickSitePolicy.HostOf(site.Url) == host) > 0;
        if (QuickSitePolicy.Defaults.Any(site => QuickSitePolicy.HostOf(site.Url) == host)
            && !Settings.HiddenQuickHosts.Contains(host))
        {
            Settings.HiddenQuickHosts.Add(host);
            changed = true;
        }
        if (!changed) return false;
        SaveSettings();
        OnPropertyChanged(nameof(QuickSites));
        return true;
    }

    // ---- settings ----------------------------------------------------------

    /// <summary>
    /// Writes the settings file. When a setting carried by settings sync differs from the saved
    /// file, the sync stamp moves to now, so the next sync pushes this copy.
    /// </summary>
    public void SaveSettings()
    {
        var saved = BrowserSettings.Normalize(JsonStore.Load<BrowserSettings>(AppPaths.SettingsPath));
        if (SyncedFieldsJson(saved) != SyncedFieldsJson(Settings))
            Settings.UpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        PersistSettings();
    }

    private void PersistSettings() => JsonStore.Save(AppPaths.SettingsPath, Settings);

    private static string SyncedFieldsJson(BrowserSettings settings)
        => JsonSerializer.Serialize(SettingsSyncPolicy.BuildPayload(settings, 0));

    public void SetSearchEngine(SearchEngine engine)
    {
        Settings.Engine = engine;
        SaveSettings();
    }

    /// <summary>Every runtime profile in use takes the new level at once.</summary>
    public void SetTrackingPrevention(TrackingPreventionLevel level)
    {
        Settings.TrackingPrevention = level;
        foreach (var profile in KnownProfiles())
            profile.PreferredTrackingPreventionLevel = (CoreWebView2TrackingPreventionLevel)SecurityPolicy.WebViewTrackingLevel(level);
        SaveSettings();
    }

    /// <summary>Every runtime profile in use takes the new autofill and password-saving state at once.</summary>
    public void SetAutofill(bool enabled)
    {
        Settings.AutofillEnabled = enabled;
        foreach (var profile in KnownProfiles())
            profile.IsGeneralAutofillEnabled = profile.IsPasswordAutosaveEnabled = enabled;
        SaveSettings();
    }

    public void SetMemorySaver(bool enabled)
    {
        Settings.TabHibernationEnabled = enabled;
        AfterResidencySettingChange();
    }

    /// <summary>The budget is kept within 1..8 live pages.</summary>
    public void SetLiveTabBudget(int budget)
    {
        Settings.LiveTabBudget = Math.Clamp(budget, BrowserSettings.MinLiveTabBudget, BrowserSettings.MaxLiveTabBudget);
        AfterResidencySettingChange();
    }

    private void AfterResidencySettingChange()
    {
        SaveSettings();
        OnPropertyChanged(nameof(MemoryStateLabel));
        _ = EnforceResidencyAsync();
    }

    /// <summary>The start page rebinds on LibraryChanged and shows the new wallpaper.</summary>
    public void SetWallpaper(WallpaperMode mode, string path)
    {
        Settings.WallpaperMode = mode;
        Settings.WallpaperPath = path ?? string.Empty;
        SaveSettings();
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Applies a change to the reader settings. False when it changes nothing; otherwise the pages
    /// in reader view are laid out again with the new settings.
    /// </summary>
    public bool UpdateReaderSettings(Func<ReaderSettings, ReaderSettings> update)
    {
        var next = update(Settings.Reader).Normalized();
        if (next == Settings.Reader) return false;
        Settings.Reader = next;
        SaveSettings();
        OnPropertyChanged(nameof(ReaderLabel));
        foreach (var core in Tabs.Where(tab => tab.IsReader).Select(tab => tab.Core).OfType<CoreWebView2>())
        {
            try { _ = core.ExecuteScriptAsync(Scripts.ReaderApply(next)); }
            catch (Exception) { }
        }
        return true;
    }

    /// <summary>
    /// Removes a profile other than the default one and the last one. Its runtime profile's data is
    /// cleared and forgotten, and the default profile becomes active if it was this one.
    /// </summary>
    public async Task<bool> RemoveProfileAsync(string name)
    {
        var clean = ProfilePolicy.Sanitize(name);
        var match = Settings.Profiles.FirstOrDefault(item => item.Equals(clean, StringComparison.OrdinalIgnoreCase));
        if (match is null || match.Equals(ProfilePolicy.DefaultName, StringComparison.OrdinalIgnoreCase) || Settings.Profiles.Count <= 1)
        {
            Toast?.Invoke(this, "默认个人资料不能删除");
            return false;
        }
        if (_profiles.Remove(match, out var profile))
        {
            try { await profile.ClearBrowsingDataAsync(); }
            catch (Exception) { }
        }
        _extensionsApplied.Remove(match);
        Settings.Profiles.Remove(match);
        Settings.ActiveProfile = ProfilePolicy.ResolveActive(
            Settings.ActiveProfile.Equals(match, StringComparison.OrdinalIgnoreCase) ? ProfilePolicy.DefaultName : Settings.ActiveProfile,
            Settings.Profiles);
        SaveSettings();
        OnPropertyChanged(nameof(ActiveProfile));
        OnPropertyChanged(nameof(ProfileInitial));
        OnPropertyChanged(nameof(Settings));
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        Toast?.Invoke(this, $"已删除个人资料「{match}」");
        return true;
    }

    // ---- settings sync -----------------------------------------------------

    /// <summary>Keys the cloud sent that this client does not own ride along from the base copy.</summary>
    public object BuildSettingsSyncPayload()
        => SettingsSyncPolicy.BuildPayload(Settings, Settings.UpdatedAtMs, _settingsSyncBase.PayloadJson);

    /// <summary>
    /// Applies a cloud copy of the settings and returns whether anything was applied. The remote
    /// stamp is kept, and the theme, page color scheme and bound values follow the new settings.
    /// </summary>
    public bool ApplyRemoteSettingsPayload(string json)
    {
        var (changed, _) = SettingsSyncPolicy.ApplyRemote(Settings, json);
        if (!changed) return false;
        Settings = BrowserSettings.Normalize(Settings);
        PersistSettings();
        ThemeService.Apply(Settings.Theme);
        _isDark = ThemeService.IsDark;
        ApplyPreferredColorScheme();
        OnPropertyChanged(nameof(Settings));
        OnPropertyChanged(nameof(AdsBlockEnabled));
        OnPropertyChanged(nameof(IsDark));
        OnPropertyChanged(nameof(ReaderLabel));
        OnPropertyChanged(nameof(IsSiteAllowed));
        OnPropertyChanged(nameof(QuickSites));
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void RememberRemoteSettingsPayload(string json, long updatedAtMs, int version)
    {
        _settingsSyncBase.Remember(json, updatedAtMs, version);
        _settingsSyncBase.Save(AppPaths.SettingsSyncBasePath);
    }

    /// <summary>The version stored here is the base of the next settings push.</summary>
    public void MarkSettingsSynced(int version)
    {
        Settings.SyncedSettingsVersion = Math.Max(0, version);
        PersistSettings();
    }

    // ---- downloads ---------------------------------------------------------

    public int DownloadCount => Downloads.Count;

    /// <summary>Rows that can still be paused or resumed, as the download badge counts them.</summary>
    public int ActiveDownloadCount => Downloads.Count(row => row.CanPause || row.CanResume);

    public int ExtensionCount => Extensions.Entries.Count;
    public int PendingExtensionCount => Extensions.Pending.Count;

    public string ExtensionsSummary
    {
        get
        {
            var summary = $"{ExtensionCount} 个扩展 · {Extensions.Entries.Count(record => record.Enabled)} 个已启用";
            return PendingExtensionCount > 0 ? summary + $" · {PendingExtensionCount} 个待安装" : summary;
        }
    }

    /// <summary>
    /// Lists the saved downloads. They have no engine operation any more, so one left running or
    /// paused by the last session is shown as failed.
    /// </summary>
    private void RestoreDownloads()
    {
        Downloads.Clear();
        foreach (var record in DownloadsStore.Entries)
        {
            if (record.State is DownloadState.Downloading or DownloadState.Paused) record.State = DownloadState.Failed;
            Downloads.Add(new DownloadRow(record));
        }
        RaiseDownloadCounts();
    }

    /// <summary>Restarts the 700 ms timer, so a burst of changes is saved once.</summary>
    private void SaveDownloadsSoon() { _downloadSaveTimer.Stop(); _downloadSaveTimer.Start(); }

    private void AfterDownloadChange(DownloadRow row)
    {
        row.Refresh();
        RaiseDownloadCounts();
        if (!row.IsPrivate) SaveDownloadsSoon();
    }

    private void RaiseDownloadCounts()
    {
        OnPropertyChanged(nameof(DownloadCount));
        OnPropertyChanged(nameof(ActiveDownloadCount));
    }

    /// <summary>IsUserPaused tells the engine's later state report that the pause was the user's.</summary>
    public void PauseDownload(DownloadRow row)
    {
        if (!row.CanPause) return;
        row.Record.IsUserPaused = true;
        row.Operation!.Pause();
        row.Record.State = DownloadPolicy.Apply(row.Record.State, DownloadState.Paused);
        AfterDownloadChange(row);
    }

    public void ResumeDownload(DownloadRow row)
    {
        if (!row.CanResume) return;
        row.Record.IsUserPaused = false;
        row.Operation!.Resume();
        row.Record.State = DownloadPolicy.Apply(row.Record.State, DownloadState.Downloading);
        AfterDownloadChange(row);
    }

    /// <summary>
    /// Cancelled is final in DownloadPolicy.Apply, so the interruption the engine reports next does
    /// not turn the row into a failure.
    /// </summary>
    public void CancelDownload(DownloadRow row)
    {
        var state = DownloadPolicy.Apply(row.Record.State, DownloadState.Cancelled);
        if (state != DownloadState.Cancelled) return;
        row.Record.State = state;
        row.Operation?.Cancel();
        AfterDownloadChange(row);
    }

    public void OpenDownload(DownloadRow row)
    {
        if (!File.Exists(row.Record.FilePath))
        {
            Toast?.Invoke(this, "文件已被移动或删除");
            return;
        }
        try { Process.Start(new ProcessStartInfo { FileName = row.Record.FilePath, UseShellExecute = true }); }
        catch (Exception) { Toast?.Invoke(this, "无法打开此文件"); }
    }

    /// <summary>Selects the file in Explorer, or opens its folder when the file is gone.</summary>
    public void ShowDownloadInFolder(DownloadRow row)
    {
        var path = row.Record.FilePath;
        var folder = Path.GetDirectoryName(path);
        try
        {
            if (File.Exists(path)) Process.Start("explorer.exe", $"/select,\"{path}\"");
            else if (folder is not null && Directory.Exists(folder)) Process.Start("explorer.exe", $"\"{folder}\"");
            else Toast?.Invoke(this, "文件夹不存在");
        }
        catch (Exception) { Toast?.Invoke(this, "无法打开文件夹"); }
    }

    /// <summary>A download still running or paused is cancelled first, so it does not go on unseen.</summary>
    public void RemoveDownload(DownloadRow row)
    {
        if (row.Record.State is DownloadState.Downloading or DownloadState.Paused) row.Operation?.Cancel();
        Downloads.Remove(row);
        DownloadsStore.Remove(row.Record.Id);
        RaiseDownloadCounts();
        SaveDownloadsSoon();
    }

    /// <summary>Completed, failed and cancelled rows go; running and paused ones stay.</summary>
    public void ClearFinishedDownloads()
    {
        foreach (var row in Downloads.Where(row => row.Record.State is DownloadState.Completed
                     or DownloadState.Failed or DownloadState.Cancelled).ToList())
            Downloads.Remove(row);
        DownloadsStore.ClearCompleted();
        RaiseDownloadCounts();
        SaveDownloadsSoon();
    }
}
