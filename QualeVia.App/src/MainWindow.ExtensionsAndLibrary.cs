/*
 * Forwards the main window's account, update, extension, default-browser and library actions to
 * the shell and service objects, then redraws the controls those actions affect. Settings sync
 * pulls first: a strictly newer cloud copy is applied, and otherwise local settings are pushed
 * against the last synced version. A conflict answer is either applied or the push is retried once
 * against the server's version. Sync and update checks each guard themselves with an interlocked
 * flag. Extension handlers await the shell before rebuilding the list. The library builds one flat
 * row list per tab and lets a grouped collection view split it into headed sections.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using QualeVia.Core.Policy;
using Microsoft.Win32;

namespace QualeVia.App;

public partial class MainWindow
{
    /// <summary>
    /// Runs bookmark sync, extension sync and settings sync strictly in that order. Only a manual
    /// call reports the not-logged-in case, so background calls return silently.
    /// </summary>
    private async Task SyncAccountAsync(bool manual)
    {
        if (!_account.IsLoggedIn)
        {
            if (manual) AccountMessage.Text = "请先登录账号";
            return;
        }

        // Interlocked.Exchange sets the flag and returns the old value, so a call arriving while
        // another sync runs returns at once instead of overlapping pushes. The finally block
        // always clears the flag, even after an exception.
        if (Interlocked.Exchange(ref _syncBusy, 1) == 1) return;
        try
        {
            await SyncBookmarksAsync();
            await SyncExtensionsAsync();

            AccountMessage.Text = "正在同步设置…";
            var (remote, pullError) = await _account.PullSettingsAsync();
            // Every non-empty remote payload is remembered, even one that is older and will not be
            // applied.
            if (remote is not null && remote.PayloadJson.Length > 0)
                _shell.RememberRemoteSettingsPayload(remote.PayloadJson, remote.UpdatedAtMs, remote.Version);
            // Remote wins only when strictly newer than local. With remote 1000 and local 900 the
            // cloud copy is applied. With remote 900 and local 1000, or both equal, the code falls
            // through to a push.
            if (remote is not null && remote.PayloadJson.Length > 0 && remote.UpdatedAtMs > _shell.Settings.UpdatedAtMs)
            {
                var changed = _shell.ApplyRemoteSettingsPayload(remote.PayloadJson);
                // Recording the remote version makes the next push send it as the expected base
                // version.
                _shell.MarkSettingsSynced(remote.Version);
                AccountMessage.Text = changed ? "已从云端更新设置" : "云端设置已是最新";
                // An open settings overlay is repopulated so its controls don't keep showing
                // pre-sync values.
                if (_overlay == Overlay.Settings) PopulateSettings();
                return;
            }

            var payload = _shell.BuildSettingsSyncPayload();
            // The push carries the last synced version as its base. A non-null conflict carries
            // the server's current copy instead of a success.
            var (ok, version, conflict, error) = await _account.PushSettingsAsync(payload, _shell.Settings.SyncedSettingsVersion);
            if (conflict is not null)
            {
                if (conflict.PayloadJson.Length > 0)
                    _shell.RememberRemoteSettingsPayload(conflict.PayloadJson, conflict.UpdatedAtMs, conflict.Version);
                // Same strictly-newer rule as the pull: a newer cloud copy is applied and pushing
                // stops there.
                if (conflict.PayloadJson.Length > 0 && conflict.UpdatedAtMs > _shell.Settings.UpdatedAtMs)
                {
                    var merged = _shell.ApplyRemoteSettingsPayload(conflict.PayloadJson);
                    _shell.MarkSettingsSynced(conflict.Version);
                    AccountMessage.Text = merged ? "已合并云端设置" : "云端设置已是最新";
                    if (_overlay == Overlay.Settings) PopulateSettings();
                    return;
                }

                // Retries once, using the server's version as the base, so local settings replace
                // the older cloud copy. Only ok, version and error of the retry are read, so a
                // second conflict ends as a failure message.
                var retry = await _account.PushSettingsAsync(payload, conflict.Version);
                if (retry.Success)
                {
                    _shell.MarkSettingsSynced(retry.Version);
                    AccountMessage.Text = "设置已同步";
                }
                else AccountMessage.Text = retry.Error ?? "设置同步失败";
                return;
            }

            // A push error is preferred; the earlier pull error is shown only when the push gave
            // none.
            if (ok)
            {
                _shell.MarkSettingsSynced(version);
                AccountMessage.Text = "设置已同步";
            }
            else AccountMessage.Text = error ?? pullError ?? "设置同步失败";
        }
        catch (Exception ex)
        {
            // The exception message replaces whatever progress text was showing.
            AccountMessage.Text = "同步失败：" + ex.Message;
        }
        finally
        {
            Interlocked.Exchange(ref _syncBusy, 0);
        }
    }

    /// <summary>
    /// Waits four seconds, then runs a non-manual check. Any exception from either step is
    /// swallowed, so this background check never shows an error.
    /// </summary>
    private async Task DelayedUpdateCheckAsync()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(4));
            await CheckForUpdatesAsync(manual: false);
        }
        catch (Exception)
        {
            // best-effort background update check
        }
    }

    private void UpdateUpdateStatus()
    {
        var url = UpdateService.ResolveManifestUrl();
        // A stored value of zero or less means never checked; otherwise the Unix seconds are shown
        // in local time.
        var last = _shell.Settings.LastUpdateCheckUnix <= 0
            ? "从未检查"
            : DateTimeOffset.FromUnixTimeSeconds(_shell.Settings.LastUpdateCheckUnix).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        UpdateStatus.Text = $"当前版本 {UpdateService.CurrentVersion} · 上次检查：{last}";
        // A null manifest URL means no update source was resolved. The hint then names the
        // environment variable and the file locations that can supply one.
        UpdateSourceText.Text = url is null
            ? "未配置更新源。可设置 QUALEVIA_UPDATE_URL，或把 update.json 放在程序目录/状态目录。"
            : $"更新源：{url}";
    }

    private void OnAutoUpdateToggle(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, so only an explicit true enables automatic updates.
        _shell.Settings.AutoUpdateEnabled = AutoUpdateBox.IsChecked == true;
        _shell.SaveSettings();
        UpdateUpdateStatus();
    }

    private async void OnCheckUpdate(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync(manual: true);
    }

    /// <summary>
    /// Steps through check, confirm, download, confirm, launch installer, save session and shut
    /// down. Any No answer or failure stops the chain and leaves the app running.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual)
    {
        // Same interlocked guard as sync: a second click during a running check is dropped without
        // feedback.
        if (Interlocked.Exchange(ref _updateCheckRunning, 1) == 1) return;
        try
        {
            UpdateStatus.Text = "正在检查更新…";
            var (manifest, error) = await _updates.CheckAsync();
            // The check time is stored even when the check returned an error, so the status line
            // shows the last attempt.
            _shell.Settings.LastUpdateCheckUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _shell.SaveSettings();
            UpdateUpdateStatus();

            // A null manifest covers both "no newer version" and a failed check. Only manual
            // checks show a dialog, using the error text when there is one.
            if (manifest is null)
            {
                if (manual)
                    MessageBox.Show(this, error ?? "没有可用更新", "卓阅浏览器", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var notes = string.IsNullOrWhiteSpace(manifest.Notes) ? string.Empty : "\n\n更新内容：\n" + manifest.Notes;
            var answer = MessageBox.Show(this,
                $"发现新版本 {manifest.Version}（当前 {UpdateService.CurrentVersion}）。{notes}\n\n是否下载并安装？",
                "卓阅浏览器 · 更新", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (answer != MessageBoxResult.Yes) return;

            UpdateStatus.Text = "正在下载更新…";
            // A null path signals a failed download. The next prompt tells the user the file
            // passed SHA-256 checking, and it is reached only with a non-null path.
            var (installerPath, downloadError) = await _updates.DownloadAsync(manifest);
            if (installerPath is null)
            {
                UpdateStatus.Text = downloadError ?? "下载失败";
                MessageBox.Show(this, downloadError ?? "下载失败", "卓阅浏览器", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            UpdateStatus.Text = "更新已下载并通过校验";
            var install = MessageBox.Show(this,
                "更新已下载并通过 SHA-256 校验。现在退出并运行安装程序？",
                "卓阅浏览器 · 更新", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (install != MessageBoxResult.Yes) return;

            if (!UpdateService.LaunchInstaller(installerPath))
            {
                MessageBox.Show(this, "无法启动安装程序：" + installerPath, "卓阅浏览器", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The session is saved only after the installer process was started, and just before
            // the application shuts down.
            _shell.SaveSessionNow();
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            UpdateStatus.Text = "检查更新失败";
            // Background failures change only the status text; no dialog appears.
            if (manual)
                MessageBox.Show(this, "检查更新失败：" + ex.Message, "卓阅浏览器", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            Interlocked.Exchange(ref _updateCheckRunning, 0);
        }
    }

    /// <summary>
    /// Refreshes every extension summary surface. Pending counts entries recorded on other devices
    /// but not installed here, and the tooltip mentions counts only when either number is non-zero.
    /// </summary>
    private void UpdateExtensionsSummary()
    {
        var installed = _shell.ExtensionCount;
        var pending = _shell.PendingExtensionCount;
        ExtensionsSummary.Text = installed == 0
            ? "尚未安装扩展。支持 Chrome/Edge 解压扩展、.zip/.crx 扩展包与 .user.js 用户脚本。"
            : $"{_shell.ExtensionsSummary} · 当前资料：{_shell.ActiveProfile}";
        if (ExtensionsSummaryText is not null)
            ExtensionsSummaryText.Text = $"{_shell.ExtensionsSummary} · 当前资料：{_shell.ActiveProfile}";
        if (ExtensionsButton is not null)
        {
            ExtensionsButton.ToolTip = installed == 0 && pending == 0
                ? "扩展程序 (Ctrl+Shift+E)"
                : $"扩展程序 · {installed} 个已安装 · {pending} 个来自其他设备 (Ctrl+Shift+E)";
            // The badge depends only on pending entries, not on the installed count.
            ExtensionsBadge.Visibility = pending > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Copies the sync status text so both places show the same line.
        if (ExtensionSyncLine is not null) ExtensionSyncLine.Text = ExtensionSyncStatus.Text;
    }

    private async void OnOpenExtensionManager(object sender, RoutedEventArgs e)
    {
        await OpenExtensionManagerAsync();
    }

    private async void OnExtensionsMenu(object sender, RoutedEventArgs e)
    {
        MenuPopup.IsOpen = false;
        await OpenExtensionManagerAsync();
    }

    /// <summary>
    /// The overlay appears first, then the list is redrawn once the shell has reloaded its
    /// extension data.
    /// </summary>
    private async Task OpenExtensionManagerAsync()
    {
        ShowOverlay(Overlay.Extensions);
        await _shell.RefreshExtensionsAsync();
        PopulateExtensions();
    }

    private void PopulateExtensions()
    {
        UpdateExtensionsSummary();
        // Clearing ItemsSource first forces the list to rebind even when the same collection
        // instance is assigned again.
        ExtensionList.ItemsSource = null;
        ExtensionList.ItemsSource = _shell.InstalledExtensions;
        ExtensionsEmpty.Visibility = _shell.InstalledExtensions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // If the extension whose details are open no longer exists after the refresh, the details
        // panel closes instead of describing a removed entry.
        if (_selectedExtension is not null && _shell.InstalledExtensions.All(row => row.Id != _selectedExtension.Id))
            CloseExtensionDetails();
    }

    private async void OnAddExtension(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择解压扩展文件夹（包含 manifest.json）",
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return;
        await _shell.AddExtensionAsync(dialog.FolderName);
        PopulateExtensions();
        if (_overlay == Overlay.Settings) UpdateExtensionsSummary();
    }

    private async void OnInstallExtensionPackage(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择扩展程序包",
            Filter = "Chrome 扩展包|*.crx;*.zip|所有文件|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return;
        await _shell.InstallExtensionPackageAsync(dialog.FileName);
        PopulateExtensions();
    }

    private async void OnExtensionToggle(object sender, RoutedEventArgs e)
    {
        // The row travels in the checkbox Tag; events from any other sender are ignored.
        if (sender is CheckBox { Tag: ExtensionRow row } toggle)
        {
            await _shell.SetExtensionEnabledAsync(row.Id, toggle.IsChecked == true);
            PopulateExtensions();
        }
    }

    private async void OnImportChromeExtensions(object sender, RoutedEventArgs e)
    {
        var candidates = _shell.DiscoverChromeExtensions();
        if (candidates.Count == 0)
        {
            ShowToast("没有在 Chrome/Edge 中找到可导入的扩展");
            return;
        }

        // Only the first ten candidates are listed. With 13 candidates the dialog shows ten lines
        // plus a note for the remaining 3.
        var preview = string.Join("\n", candidates.Take(10).Select(candidate => $"• {candidate.Name}（{candidate.Detail}）"));
        if (candidates.Count > 10) preview += $"\n… 另有 {candidates.Count - 10} 个";
        var answer = MessageBox.Show(this,
            $"从 Chrome/Edge 导入 {candidates.Count} 个扩展？\n\n{preview}\n\n导入的是扩展目录本身，之后仍可停用、重新加载或移除。",
            "导入扩展",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.OK) return;

        // Returns success and failure counts; the toast mentions failures only when there were
        // some.
        var (imported, failed) = await _shell.ImportChromeExtensionsAsync(candidates);
        PopulateExtensions();
        ShowToast(failed == 0 ? $"已导入 {imported} 个扩展" : $"已导入 {imported} 个扩展，{failed} 个失败");
    }

    private async void OnImportUserScript(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择用户脚本",
            Filter = "用户脚本|*.user.js;*.js|所有文件|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return;
        await _shell.InstallUserScriptAsync(dialog.FileName);
        PopulateExtensions();
    }

    private async void OnReloadExtension(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ExtensionRow row })
        {
            await _shell.ReloadExtensionAsync(row.Id);
            PopulateExtensions();
        }
    }

    private async void OnRemoveExtension(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: ExtensionRow row }) return;
        var answer = MessageBox.Show(this, $"移除扩展「{row.Name}」？", "卓阅浏览器",
            MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (answer != MessageBoxResult.OK) return;
        await _shell.RemoveExtensionAsync(row.Id);
        // The details panel closes after any removal, whichever extension it was showing.
        CloseExtensionDetails();
        PopulateExtensions();
    }

    private void OnExtensionDetails(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ExtensionRow row })
            ShowExtensionDetails(row);
    }

    private void ShowExtensionDetails(ExtensionRow row)
    {
        // PopulateExtensions checks _selectedExtension to close this panel when the row
        // disappears.
        _selectedExtension = row;
        ExtensionDetailTitle.Text = $"{row.Name}  v{row.Version}";
        ExtensionDetailMeta.Text = row.Detail;
        ExtensionDetailPermissions.Text = row.PermissionsText;
        ExtensionDetailAccess.Text = row.SiteAccessText;
        // Pending rows have no local folder, so a note replaces the install path.
        ExtensionDetailFolder.Text = row.IsPending
            ? "该扩展来自其他设备的同步记录，本机尚未安装。"
            : $"安装位置：{row.FolderPath}";
        ExtensionDetailPanel.Visibility = Visibility.Visible;
    }

    private void OnCloseExtensionDetails(object sender, RoutedEventArgs e)
    {
        CloseExtensionDetails();
    }

    private void CloseExtensionDetails()
    {
        _selectedExtension = null;
        ExtensionDetailPanel.Visibility = Visibility.Collapsed;
    }

    private void OnOpenExtensionsFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the folder path. Any failure becomes a toast
            // instead of an exception.
            Process.Start(new ProcessStartInfo { FileName = AppPaths.ExtensionsFolder, UseShellExecute = true });
        }
        catch (Exception)
        {
            ShowToast("无法打开扩展目录");
        }
    }

    private void OnSetDefaultBrowser(object sender, RoutedEventArgs e)
    {
        // The status refresh and the system default-apps page follow only a successful
        // registration; the user still makes the final choice in system settings.
        if (!DefaultBrowserService.Register())
        {
            ShowToast("注册默认浏览器失败");
            return;
        }

        UpdateDefaultBrowserStatus();
        DefaultBrowserService.OpenDefaultAppsSettings();
        ShowToast("已注册，请在系统设置中选择「卓阅浏览器」");
    }

    private void OnUnregisterDefaultBrowser(object sender, RoutedEventArgs e)
    {
        var answer = MessageBox.Show(this,
            "取消注册默认浏览器？系统当前默认设置不会自动改回。",
            "卓阅浏览器",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.OK) return;
        // A failed unregistration gives no feedback.
        if (DefaultBrowserService.Unregister())
        {
            UpdateDefaultBrowserStatus();
            ShowToast("已取消默认浏览器注册");
        }
    }

    private void OnOpenDownloadsFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = AppPaths.DownloadsFolder, UseShellExecute = true });
        }
        catch (Exception)
        {
            ShowToast("无法打开下载文件夹");
        }
    }

    private void OnShowBookmarks(object sender, RoutedEventArgs e)
    {
        // Two flags encode three tabs: bookmarks, reading list, or history when both are false.
        _libraryShowsBookmarks = true;
        _libraryShowsReading = false;
        PopulateLibrary();
    }

    private void OnShowHistory(object sender, RoutedEventArgs e)
    {
        _libraryShowsBookmarks = false;
        _libraryShowsReading = false;
        PopulateLibrary();
    }

    private void OnShowReading(object sender, RoutedEventArgs e)
    {
        _libraryShowsBookmarks = false;
        _libraryShowsReading = true;
        PopulateLibrary();
    }

    private void OnMarkAllReadingRead(object sender, RoutedEventArgs e)
    {
        _shell.MarkAllReadingRead();
        PopulateLibrary();
    }

    private void OnClearReading(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "清空稍后阅读？离线文章文件也会删除。",
                "卓阅浏览器", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        _shell.ClearReadingList();
        PopulateLibrary();
    }

    private void OnLibrarySearchChanged(object sender, TextChangedEventArgs e)
    {
        // The hint shows only while the box is empty, and the list is re-filtered on every text
        // change.
        LibrarySearchHint.Visibility = LibrarySearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        PopulateLibrary();
    }

    private void OnFolderFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FolderFilter.SelectedItem is FolderChoice choice)
        {
            _bookmarkFolderFilter = choice.Id;
            // Selection changes also fire while RebuildFolderFilter repopulates the combo, so the
            // list is redrawn only when the library overlay is open.
            if (_overlay == Overlay.Library) PopulateLibrary();
        }
    }

    private void OnFavoritesOnlyChanged(object sender, RoutedEventArgs e)
    {
        _favoritesOnly = FavoritesOnlyBox.IsChecked == true;
        PopulateLibrary();
    }

    private void OnCreateFolder(object sender, RoutedEventArgs e)
    {
        var name = TextPromptDialog.Ask(this, "新建文件夹", "文件夹名称", "");
        // A null answer stops here, before anything is created.
        if (name is null) return;
        var folder = _shell.CreateBookmarkFolder(name);
        // If creation returns null, RebuildFolderFilter falls back to the current filter and keeps
        // the prior selection.
        RebuildFolderFilter(folder?.Id);
        PopulateLibrary();
    }

    private void OnRenameFolder(object sender, RoutedEventArgs e)
    {
        // An empty Id marks the all-bookmarks entry, which can be neither renamed nor deleted.
        if (FolderFilter.SelectedItem is not FolderChoice { Id.Length: > 0 } choice)
        {
            ShowToast("请先选择一个文件夹");
            return;
        }
        var folder = _shell.Bookmarks.FindFolder(choice.Id);
        if (folder is null) return;
        var name = TextPromptDialog.Ask(this, "重命名文件夹", "新的文件夹名称", folder.Name);
        if (name is null) return;
        _shell.RenameBookmarkFolder(folder, name);
        RebuildFolderFilter(folder.Id);
        PopulateLibrary();
    }

    private void OnDeleteFolder(object sender, RoutedEventArgs e)
    {
        if (FolderFilter.SelectedItem is not FolderChoice { Id.Length: > 0 } choice)
        {
            ShowToast("请先选择一个文件夹");
            return;
        }
        if (MessageBox.Show(this, $"删除文件夹「{choice.Name}」？其中的书签会回到书签栏。",
                "卓阅浏览器", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        var folder = _shell.Bookmarks.FindFolder(choice.Id);
        if (folder is not null) _shell.DeleteBookmarkFolder(folder);
        // The filter resets to all bookmarks, because the deleted folder's id would match nothing.
        _bookmarkFolderFilter = string.Empty;
        RebuildFolderFilter();
        PopulateLibrary();
    }

    /// <summary>
    /// Rebuilds the combo from the current folders, with the all-bookmarks entry first. It then
    /// reselects selectId, or the current filter when selectId is null. If that folder is gone, it
    /// falls back to the first entry and writes that id back into _bookmarkFolderFilter.
    /// </summary>
    private void RebuildFolderFilter(string? selectId = null)
    {
        var wantedId = selectId ?? _bookmarkFolderFilter;
        FolderFilter.Items.Clear();
        FolderFilter.Items.Add(new FolderChoice(string.Empty, "全部书签"));
        foreach (var folder in _shell.Bookmarks.Folders)
            FolderFilter.Items.Add(new FolderChoice(folder.Id, folder.Name));

        var chosen = FolderFilter.Items.Cast<FolderChoice>().FirstOrDefault(choice => choice.Id == wantedId)
                     ?? (FolderChoice)FolderFilter.Items[0];
        _bookmarkFolderFilter = chosen.Id;
        // Setting SelectedItem raises OnFolderFilterChanged, which stores the same id again.
        FolderFilter.SelectedItem = chosen;
    }

    /// <summary>
    /// Rebuilds all rows from scratch on each call. The reading list is capped at 200 search
    /// results. Bookmarks are filtered by folder, favorites flag and query. History takes the 500
    /// most recent entries and then filters them.
    /// </summary>
    private void PopulateLibrary()
    {
        BookmarksTab.Opacity = _libraryShowsBookmarks ? 1 : 0.55;
        HistoryTab.Opacity = !_libraryShowsBookmarks && !_libraryShowsReading ? 1 : 0.55;
        ReadingTab.Opacity = _libraryShowsReading ? 1 : 0.55;
        BookmarkTools.Visibility = _libraryShowsBookmarks ? Visibility.Visible : Visibility.Collapsed;
        FavoritesOnlyBox.Visibility = _libraryShowsBookmarks ? Visibility.Visible : Visibility.Collapsed;
        ReadingTools.Visibility = _libraryShowsReading ? Visibility.Visible : Visibility.Collapsed;
        LibrarySearchHint.Text = _libraryShowsReading ? "搜索稍后阅读的标题、作者或正文" : "搜索书签或浏览记录";
        var query = LibrarySearch.Text.Trim();
        var rows = new List<LibraryRow>();
        if (_libraryShowsReading)
        {
            // Search here goes to the reading list itself rather than to Matches.
            foreach (var article in _shell.ReadingList.Search(query, 200))
            {
                rows.Add(new LibraryRow
                {
                    Title = article.DisplayTitle,
                    Detail = $"{article.DisplayAuthor} · {article.StatusText}",
                    Url = article.SourceUrl,
                    IsReading = true,
                    Article = article,
                    Group = FormatDateGroup(article.CreatedAtUnix),
                    Glyph = BuildGlyph(article.DisplayTitle, article.SourceUrl)
                });
            }
        }
        else if (_libraryShowsBookmarks)
        {
            foreach (var bookmark in _shell.Bookmarks.Entries)
            {
                // An empty filter means every folder passes.
                if (_bookmarkFolderFilter.Length > 0 && bookmark.FolderId != _bookmarkFolderFilter) continue;
                if (_favoritesOnly && !bookmark.IsFavorite) continue;
                if (!Matches(query, bookmark.Title, bookmark.Url)) continue;
                // Bookmark rows are grouped by folder name, while reading and history rows are
                // grouped by day.
                rows.Add(new LibraryRow
                {
                    Title = string.IsNullOrWhiteSpace(bookmark.Title) ? bookmark.Url : bookmark.Title,
                    Detail = UrlPolicy.DisplayHost(bookmark.Url) + " · " + _shell.Bookmarks.FolderName(bookmark.FolderId)
                        + (bookmark.IsFavorite ? " · 主页收藏" : string.Empty),
                    Url = bookmark.Url,
                    IsBookmark = true,
                    Group = _shell.Bookmarks.FolderName(bookmark.FolderId),
                    Glyph = BuildGlyph(bookmark.Title, bookmark.Url)
                });
            }
        }
        else
        {
            // Only the 500 most recent entries are searched, so older matches never appear.
            foreach (var entry in _shell.History.Recent(500))
            {
                if (!Matches(query, entry.Title, entry.Url)) continue;
                rows.Add(new LibraryRow
                {
                    Title = string.IsNullOrWhiteSpace(entry.Title) ? entry.Url : entry.Title,
                    Detail = $"{UrlPolicy.DisplayHost(entry.Url)} · {entry.Visits} 次 · {FormatAge(entry.VisitedAtUnix)}",
                    Url = entry.Url,
                    IsBookmark = false,
                    Group = FormatDateGroup(entry.VisitedAtUnix),
                    Glyph = BuildGlyph(entry.Title, entry.Url)
                });
            }
        }

        // The group description gives the list one header per distinct Group value, with groups
        // following the order the rows were added.
        var view = new ListCollectionView(rows);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(LibraryRow.Group)));
        LibraryList.ItemsSource = view;
        LibraryEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        LibraryEmpty.Text = _libraryShowsReading ? "还没有保存的文章。右键页面或使用菜单保存到稍后阅读。"
            : _libraryShowsBookmarks ? "还没有符合条件的书签" : "还没有符合条件的浏览记录";
    }

    /// <summary>
    /// An empty query matches everything. A null title or URL counts as no match, because the
    /// result is compared with true.
    /// </summary>
    private static bool Matches(string query, string title, string url)
        => query.Length == 0 || title?.Contains(query, StringComparison.OrdinalIgnoreCase) == true
           || url?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// The letter and tint are derived from the raw host, while the label uses the display host.
    /// </summary>
    private static SiteGlyph BuildGlyph(string title, string url) => new()
    {
        Icon = FaviconCache.Load(url),
        Letter = FaviconPolicy.Monogram(title, UrlPolicy.RawHost(url)),
        TintIndex = FaviconPolicy.ColorIndex(UrlPolicy.RawHost(url)),
        Host = UrlPolicy.DisplayHost(url)
    };

    /// <summary>
    /// Compares calendar dates in local time: today, yesterday, month and day within the current
    /// year, and the full date for other years. Two days ago in the same year therefore gets the
    /// month-day form.
    /// </summary>
    private static string FormatDateGroup(long unixSeconds)
    {
        var local = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime().Date;
        var today = DateTimeOffset.Now.Date;
        if (local == today) return "今天";
        if (local == today.AddDays(-1)) return "昨天";
        return local.Year == today.Year
            ? local.ToString("M月d日")
            : local.ToString("yyyy年M月d日");
    }

    /// <summary>
    /// Under a minute reads as just now, then whole minutes, whole hours, whole days below 8, and a
    /// plain date after that. At 90 minutes old, TotalHours is 1.5 and truncates to 1 hour; at 7.9
    /// days it shows 7 days.
    /// </summary>
    private static string FormatAge(long unixSeconds)
    {
        var moment = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime();
        var age = DateTimeOffset.Now - moment;
        if (age.TotalMinutes < 1) return "刚刚";
        if (age.TotalHours < 1) return $"{(int)age.TotalMinutes} 分钟前";
        if (age.TotalDays < 1) return $"{(int)age.TotalHours} 小时前";
        if (age.TotalDays < 8) return $"{(int)age.TotalDays} 天前";
        return moment.ToString("yyyy-MM-dd");
    }

    private void OnLibrarySelection(object sender, SelectionChangedEventArgs e)
    {
    }
}
