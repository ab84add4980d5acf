/*
 * The main window's account, sync, wallpaper, quick-site and settings-sheet handlers. Bookmark and
 * extension sync pull first, merge the cloud copy, then push against the last known version and
 * retry once against the server's version after a conflict. The settings check boxes write their
 * value back to the shell, which saves it. The account panel signs in, registers, sends and checks
 * an e-mailed code and signs out through AccountService.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using QualeVia.Core.Models;
using QualeVia.Core.Policy;
using QualeVia.Core.Sync;

namespace QualeVia.App;

public partial class MainWindow
{
    // MARK: - Account

    private void UpdateAccountChrome()
    {
        var user = _account.User;
        AccountSignedOutPanel.Visibility = _account.IsLoggedIn ? Visibility.Collapsed : Visibility.Visible;
        AccountSignedInPanel.Visibility = _account.IsLoggedIn ? Visibility.Visible : Visibility.Collapsed;
        AccountUserText.Text = user?.ToString() ?? string.Empty;
        AccountSyncText.Text = _account.LastSyncUnix > 0
            ? "上次同步：" + DateTimeOffset.FromUnixTimeSeconds(_account.LastSyncUnix).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
            : "尚未同步";
    }

    /// <summary>
    /// Runs one account call with the busy guard, shows its message and refreshes the panel; a
    /// successful sign-in starts a sync.
    /// </summary>
    private async Task RunAccountActionAsync(Func<Task<(bool Success, string Message)>> action, bool syncAfter)
    {
        // Exchange returns the previous flag, so a click that arrives while a call is running sees
        // 1 and returns at once. It leaves the message untouched, and the finally block never runs
        // for it, so it cannot clear a flag it did not set.
        if (Interlocked.Exchange(ref _accountBusy, 1) == 1) return;
        try
        {
            AccountMessage.Text = "正在连接账号服务…";
            // The service's message is shown whether the call succeeded or not, and the panel is
            // refreshed either way so the signed-in state follows the outcome.
            var (success, message) = await action();
            AccountMessage.Text = message;
            UpdateAccountChrome();
            // The follow-up sync runs inside the guarded block, so the busy flag stays set and
            // further account clicks are ignored until the sync finishes too.
            if (success && syncAfter) await SyncAccountAsync(manual: false);
        }
        catch (Exception ex)
        {
            // On an exception only the message line changes; UpdateAccountChrome is not called, so
            // the panels keep their previous state.
            AccountMessage.Text = "账号操作失败：" + ex.Message;
        }
        finally
        {
            Interlocked.Exchange(ref _accountBusy, 0);
        }
    }

    /// <summary>
    /// The boxes are read when the lambda runs, after the busy check, so a refused second click
    /// never reads them.
    /// </summary>
    private async void OnAccountLogin(object sender, RoutedEventArgs e) =>
        await RunAccountActionAsync(() => _account.LoginAsync(AccountEmailBox.Text, AccountPasswordBox.Password), syncAfter: true);

    private async void OnAccountRegister(object sender, RoutedEventArgs e) =>
        await RunAccountActionAsync(() => _account.RegisterAsync(AccountEmailBox.Text, AccountPasswordBox.Password, AccountNameBox.Text), syncAfter: true);

    private async void OnAccountSendCode(object sender, RoutedEventArgs e) =>
        await RunAccountActionAsync(() => _account.SendOtpAsync(AccountEmailBox.Text), syncAfter: false);

    private async void OnAccountVerifyCode(object sender, RoutedEventArgs e) =>
        await RunAccountActionAsync(() => _account.VerifyOtpAsync(AccountEmailBox.Text, AccountCodeBox.Text, AccountNameBox.Text), syncAfter: true);

    /// <summary>
    /// LogoutAsync yields no message of its own, so the lambda returns a fixed success pair; an
    /// exception from it still reaches the catch in RunAccountActionAsync.
    /// </summary>
    private async void OnAccountLogout(object sender, RoutedEventArgs e) =>
        await RunAccountActionAsync(async () => { await _account.LogoutAsync(); return (true, "已退出登录"); }, syncAfter: false);

    private async void OnAccountSyncNow(object sender, RoutedEventArgs e)
    {
        // A manual sync does not take the account busy flag, and the panel is redrawn afterwards
        // so the last-sync line shows this run.
        await SyncAccountAsync(manual: true);
        UpdateAccountChrome();
    }

    /// <summary>Waits a few seconds after start-up, refreshes the user and syncs in the background.</summary>
    private async Task DelayedAccountSyncAsync()
    {
        // Every failure in this start-up run is swallowed, so an unreachable service skips the
        // remaining steps quietly instead of surfacing an error.
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            // The user is refreshed before the first redraw so the panel shows the current account
            // details before the sync begins.
            await _account.RefreshUserAsync();
            UpdateAccountChrome();
            await SyncAccountAsync(manual: false);
            UpdateAccountChrome();
        }
        catch (Exception)
        {
        }
    }

    private async Task SyncBookmarksAsync()
    {
        AccountMessage.Text = "正在同步书签…";
        var bookmarks = _shell.Bookmarks;
        var (remote, pullError) = await _account.PullBookmarksAsync();
        // changed becomes true only when the pull returned a non-empty payload and Apply reports
        // that it altered the local bookmarks; a failed or empty pull leaves the local set as it
        // was.
        var changed = remote is not null && remote.PayloadJson.Length > 0 && BookmarkSyncPolicy.Apply(bookmarks, remote.PayloadJson);
        // The push is based on the version just pulled when there is one, else on the version
        // stored after the last successful sync.
        var (ok, version, conflict, error) = await _account.PushBookmarksAsync(
            BookmarkSyncPolicy.BuildPayload(bookmarks), remote?.Version ?? bookmarks.SyncedVersion);
        // A conflict carries the server's copy, which is merged in as well, and the merged set is
        // pushed once more against the server's version; a second conflict is not retried, so that
        // push's ok decides the result.
        if (conflict is not null)
        {
            if (conflict.PayloadJson.Length > 0) changed |= BookmarkSyncPolicy.Apply(bookmarks, conflict.PayloadJson);
            (ok, version, _, error) = await _account.PushBookmarksAsync(BookmarkSyncPolicy.BuildPayload(bookmarks), conflict.Version);
        }
        // Only a successful push records the new version and marks the bookmarks as synced; after
        // a failure the old version stays as the base for the next attempt.
        if (ok)
        {
            bookmarks.SyncedVersion = version;
            bookmarks.MarkSynced();
        }
        // Saving happens even when the push failed, because a merge may already have changed the
        // local bookmarks.
        bookmarks.Save();
        // Views are rebuilt only when a merge changed something, so a sync that only uploads
        // causes no redraw.
        if (changed) _shell.RefreshBookmarkViews();
        // The push error takes precedence, then the pull error, then a generic failure text.
        AccountMessage.Text = ok ? "书签已同步" : error ?? pullError ?? "书签同步失败";
    }

    private async Task SyncExtensionsAsync()
    {
        ExtensionSyncStatus.Text = "正在同步扩展…";
        var (remote, pullError) = await _account.PullExtensionsAsync();
        // The extension merge is left to the shell, which holds the extension records; the flow
        // otherwise matches bookmark sync.
        if (remote is not null && remote.PayloadJson.Length > 0) _shell.MergeRemoteExtensions(remote.PayloadJson);
        var (ok, version, conflict, error) = await _account.PushExtensionsAsync(
            _shell.BuildExtensionsSyncPayload(), remote?.Version ?? _shell.Extensions.SyncedVersion);
        if (conflict is not null)
        {
            if (conflict.PayloadJson.Length > 0) _shell.MergeRemoteExtensions(conflict.PayloadJson);
            (ok, version, _, error) = await _account.PushExtensionsAsync(_shell.BuildExtensionsSyncPayload(), conflict.Version);
        }
        // On success the shell stores the server's new version as the base for the next push.
        if (ok) _shell.MarkExtensionsSynced(version);
        ExtensionSyncStatus.Text = ok
            ? "扩展状态已同步 · " + DateTime.Now.ToString("HH:mm")
            : "扩展同步失败：" + (error ?? pullError ?? "未知错误");
        // The summary is refreshed whatever the outcome, since a merge may have changed the
        // extension list.
        UpdateExtensionsSummary();
    }

    /// <summary>One extension sync at a time, only while signed in; never throws.</summary>
    private async Task RunExtensionSyncAsync()
    {
        // Nothing runs while signed out or while _syncBusy is set; the second flag then makes sure
        // only one extension sync runs at a time.
        if (!_account.IsLoggedIn || Volatile.Read(ref _syncBusy) == 1) return;
        if (Interlocked.Exchange(ref _extensionSyncRunning, 1) == 1) return;
        try
        {
            // The attempt time is recorded before the sync starts, so a sync that fails also
            // counts toward the five-minute spacing used by PullExtensionsIfDueAsync.
            _lastExtensionSyncAttemptUtc = DateTime.UtcNow;
            await SyncExtensionsAsync();
        }
        catch (Exception ex)
        {
            // Exceptions end up in the status line, so callers such as the debounce timer never
            // see them.
            ExtensionSyncStatus.Text = "扩展同步失败：" + ex.Message;
        }
        finally
        {
            Interlocked.Exchange(ref _extensionSyncRunning, 0);
        }
    }

    /// <summary>Pulls at most every five minutes; window activation calls this often.</summary>
    private async Task PullExtensionsIfDueAsync()
    {
        // With an attempt three minutes ago the difference is below five minutes and it returns;
        // at six minutes it syncs. Smoke runs and signed-out sessions never sync here.
        if (_smoke || !_account.IsLoggedIn || DateTime.UtcNow - _lastExtensionSyncAttemptUtc < TimeSpan.FromMinutes(5)) return;
        await RunExtensionSyncAsync();
    }

    private void OnExtensionStateChanged(object? sender, EventArgs e)
    {
        UpdateExtensionsSummary();
        if (_overlay == Overlay.Extensions) PopulateExtensions();
        if (_account.IsLoggedIn)
        {
            // A local change is pushed a few seconds later; the timer stops itself when it fires.
            _extensionSyncTimer.Stop();
            // Stopping before starting restarts the countdown, so a burst of changes produces a
            // single push after the last change.
            _extensionSyncTimer.Start();
        }
    }

    // MARK: - Default browser

    private void UpdateDefaultBrowserStatus()
    {
        // Only the registration is checked; whether Windows actually uses this browser as the
        // default is not read here.
        var registered = DefaultBrowserService.IsRegistered();
        DefaultBrowserStatus.Text = registered
            ? "已注册为可选浏览器，可在 Windows 默认应用中设为默认"
            : "尚未注册为可选浏览器";
        // Removing the registration is offered only while one exists.
        UnregisterDefaultBrowserButton.IsEnabled = registered;
    }

    // MARK: - Wallpaper and quick sites

    private void UpdateWallpaperControls()
    {
        var settings = _shell.Settings;
        // Custom shows the image path, Bing shows the stored date when there is one, and any other
        // mode leaves the line empty.
        WallpaperPathText.Text = settings.WallpaperMode switch
        {
            WallpaperMode.Custom => settings.WallpaperPath,
            WallpaperMode.Bing => settings.BingWallpaperDate.Length > 0 ? "必应每日图片 · " + settings.BingWallpaperDate : "必应每日图片",
            _ => string.Empty,
        };
        ChooseWallpaperButton.Visibility = settings.WallpaperMode == WallpaperMode.Custom ? Visibility.Visible : Visibility.Collapsed;
        BingPinBox.Visibility = settings.WallpaperMode == WallpaperMode.Bing ? Visibility.Visible : Visibility.Collapsed;
        // The pin box holds the stored value even while hidden, so it is correct when Bing mode is
        // chosen later.
        BingPinBox.IsChecked = settings.BingWallpaperPinned;
    }

    /// <summary>
    /// Fetches the Bing image: interactive fetches today's picture, otherwise the pinned day's
    /// missing file is fetched again.
    /// </summary>
    private async Task RefreshBingAsync(bool interactive)
    {
        var settings = _shell.Settings;
        // An interactive fetch asks for today's key; a background refresh keeps the stored day,
        // which covers a pinned picture whose file went missing.
        var dateKey = interactive ? BingWallpaperPolicy.TodayKey() : settings.BingWallpaperDate;
        var cached = _shell.BingWallpapers.Find(dateKey);
        // A cached entry is used only if its file is still on disk; otherwise the picture is
        // fetched again.
        string? path = cached is not null && System.IO.File.Exists(cached.FilePath) ? cached.FilePath : null;
        string? error = null;
        if (path is null)
        {
            (path, var fetchedKey, error) = await _bingWallpapers.FetchAsync(AppPaths.WallpapersFolder, interactive ? null : dateKey);
            if (path is not null)
            {
                // The fetcher may report the day it actually got, which replaces the requested key
                // so the cache and settings name the right picture.
                dateKey = fetchedKey ?? dateKey;
                _shell.BingWallpapers.Add(dateKey, path);
                _shell.BingWallpapers.Save();
            }
        }
        if (path is null)
        {
            // Only an interactive fetch shows a toast, and never while wallpaper prompts are
            // suppressed; a background failure keeps the current wallpaper silently.
            if (interactive && !_suppressWallpaperPrompt) ShowToast("必应壁纸获取失败：" + (error ?? "网络不可用"));
            return;
        }
        settings.BingWallpaperDate = dateKey;
        _shell.SetWallpaper(WallpaperMode.Bing, path);
        // The dirty flag together with forceHomeBind makes the home pane rebind, so the new image
        // appears straight away.
        _homeDirty = true;
        SyncPanes(forceHomeBind: true);
        UpdateWallpaperControls();
    }

    private void OnHomeWallpaperRequested(object? sender, EventArgs e)
    {
        if (_suppressWallpaperPrompt) return;
        ChooseCustomWallpaper();
    }

    private void ChooseCustomWallpaper()
    {
        var dialog = new OpenFileDialog { Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp", Title = "选择壁纸" };
        // A cancelled dialog leaves the mode and the path unchanged.
        if (dialog.ShowDialog(this) != true) return;
        _shell.SetWallpaper(WallpaperMode.Custom, dialog.FileName);
        _homeDirty = true;
        SyncPanes(forceHomeBind: true);
        UpdateWallpaperControls();
    }

    private void OnChooseWallpaper(object sender, RoutedEventArgs e) => ChooseCustomWallpaper();

    private async void OnWallpaperChanged(object sender, SelectionChangedEventArgs e)
    {
        // _syncingSettings is set while code fills the controls, so programmatic selections do not
        // count as user choices; an index of -1 means the box was cleared.
        if (_syncingSettings || WallpaperBox.SelectedIndex < 0) return;
        // The box's item order must match the WallpaperMode values, because the index is cast
        // directly.
        var mode = (WallpaperMode)WallpaperBox.SelectedIndex;
        // Custom opens the picker only when the saved image is missing; with the file present it
        // falls to the last branch and reuses that path, while other modes clear the path.
        if (mode == WallpaperMode.Custom && !System.IO.File.Exists(_shell.Settings.WallpaperPath)) ChooseCustomWallpaper();
        else if (mode == WallpaperMode.Bing) await RefreshBingAsync(interactive: true);
        else _shell.SetWallpaper(mode, mode == WallpaperMode.Custom ? _shell.Settings.WallpaperPath : string.Empty);
        _homeDirty = true;
        SyncPanes(forceHomeBind: true);
        UpdateWallpaperControls();
        // A cancelled image choice or a failed Bing fetch leaves the mode unchanged, so the box
        // goes back to the mode in force.
        _syncingSettings = true;
        // This assignment raises the handler again, but the guard flag set just before makes that
        // call return at once.
        WallpaperBox.SelectedIndex = (int)_shell.Settings.WallpaperMode;
        _syncingSettings = false;
    }

    private void OnBingPinChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingSettings) return;
        _shell.Settings.BingWallpaperPinned = BingPinBox.IsChecked == true;
        _shell.SaveSettings();
    }

    private void OnHomeAddQuickSite(object? sender, EventArgs e)
    {
        // Cancelling either prompt returns null and aborts the whole addition.
        var title = TextPromptDialog.Ask(this, "添加快捷站点", "名称");
        if (title is null) return;
        var url = TextPromptDialog.Ask(this, "添加快捷站点", "网址", "https://");
        if (url is null) return;
        // The home pane is refreshed even after a failed add, which is harmless because nothing
        // changed.
        if (!_shell.AddQuickSite(title, url)) ShowToast("无法添加：网址无效或快捷站点已满");
        _homeDirty = true;
        SyncPanes(forceHomeBind: true);
    }

    /// <summary>The site is replaced by the edited one; the tile's menu removes it.</summary>
    private void OnHomeEditQuickSite(object? sender, QuickSite site)
    {
        var title = TextPromptDialog.Ask(this, "编辑快捷站点", "名称", site.Title);
        if (title is null) return;
        var url = TextPromptDialog.Ask(this, "编辑快捷站点", "网址", site.Url);
        if (url is null) return;
        // The old entry is removed first, so an edit that empties the address just deletes the
        // site, and an invalid address leaves it removed.
        _shell.RemoveQuickSite(site.Url);
        if (url.Trim().Length > 0 && !_shell.AddQuickSite(title, url)) ShowToast("网址无效，已移除该快捷站点");
        _homeDirty = true;
        SyncPanes(forceHomeBind: true);
    }

    // MARK: - Settings sheet

    /// <summary>Writes one check box back to the settings and saves them.</summary>
    private void ApplySettingsBox(CheckBox box, Action<BrowserSettings, bool> apply)
    {
        if (_syncingSettings) return;
        // An indeterminate box counts as false.
        apply(_shell.Settings, box.IsChecked == true);
        _shell.SaveSettings();
    }

    private void OnBlockChanged(object sender, RoutedEventArgs e)
    {
        // Ad blocking goes through the shell's property rather than ApplySettingsBox, so the shell
        // itself applies and stores the change.
        if (!_syncingSettings) _shell.AdsBlockEnabled = BlockBox.IsChecked == true;
    }

    private void OnCleanupChanged(object sender, RoutedEventArgs e) =>
        ApplySettingsBox(CleanupBox, (settings, value) => settings.CosmeticCleanupEnabled = value);

    private void OnSecureConnectionsChanged(object sender, RoutedEventArgs e) =>
        ApplySettingsBox(SecureConnectionsBox, (settings, value) => settings.AlwaysUseSecureConnections = value);

    private void OnDoNotTrackChanged(object sender, RoutedEventArgs e) =>
        ApplySettingsBox(DoNotTrackBox, (settings, value) => settings.SendDoNotTrack = value);

    private void OnAutofillChanged(object sender, RoutedEventArgs e)
    {
        if (!_syncingSettings) _shell.SetAutofill(AutofillBox.IsChecked == true);
    }

    private void OnClearOnExitChanged(object sender, RoutedEventArgs e) =>
        ApplySettingsBox(ClearOnExitBox, (settings, value) => settings.ClearOnExit = value);

    private void OnRestoreSessionChanged(object sender, RoutedEventArgs e) =>
        ApplySettingsBox(RestoreSessionBox, (settings, value) => settings.RestoreSessionOnLaunch = value);

    private void OnAddressSuggestionsChanged(object sender, RoutedEventArgs e) =>
        ApplySettingsBox(AddressSuggestionsBox, (settings, value) => settings.AddressSuggestionsEnabled = value);

    private void OnQuickSitesChanged(object sender, RoutedEventArgs e)
    {
        // The settings write is skipped while controls are being filled, but the home refresh
        // below still runs in that case.
        ApplySettingsBox(QuickSitesBox, (settings, value) => settings.ShowQuickSites = value);
        _homeDirty = true;
        SyncPanes(forceHomeBind: true);
    }

    private async void OnMemorySaverChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingSettings) return;
        _shell.SetMemorySaver(MemorySaverBox.IsChecked == true);
        // The budget box follows the setting the shell ends up with, not the check box, in case
        // the shell did not accept the change.
        BudgetBox.IsEnabled = _shell.Settings.TabHibernationEnabled;
        // Tab residency is recomputed under the new setting before the memory display is updated.
        await _shell.RefreshResidencyAsync();
        UpdateMemoryState();
    }

    private void OnPaperChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingSettings || PaperBox.SelectedIndex < 0) return;
        // The paper index is cast to ReaderPaper, so the items in the box must follow that enum's
        // order.
        _shell.UpdateReaderSettings(settings => settings with { Paper = (ReaderPaper)PaperBox.SelectedIndex });
    }

    private void OnReaderSmaller(object sender, RoutedEventArgs e) => ChangeReaderSize(settings => settings.Shrink());

    private void OnReaderLarger(object sender, RoutedEventArgs e) => ChangeReaderSize(settings => settings.Grow());

    private void ChangeReaderSize(Func<ReaderSettings, ReaderSettings> change)
    {
        _shell.UpdateReaderSettings(change);
        // The label reads the size back from the settings, so a Shrink or Grow that hits a limit
        // still shows the real value.
        ReaderSizeText.Text = _shell.Settings.Reader.FontSize + "px";
    }

    /// <summary>The host sits in the row's Tag; removing it resumes blocking there.</summary>
    private void OnRemoveAllowHost(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string host) return;
        // The match ignores case and removes every copy, so duplicates differing only in case go
        // as well.
        _shell.Settings.BlockAllowHosts.RemoveAll(item => item.Equals(host, StringComparison.OrdinalIgnoreCase));
        _shell.SaveSettings();
        // The list is a plain collection with no change notifications, and assigning the same
        // instance again would not refresh the control, so clearing the source first forces a
        // rebind.
        AllowList.ItemsSource = null;
        AllowList.ItemsSource = _shell.Settings.BlockAllowHosts;
    }

    /// <summary>One check box per kind SecurityPolicy offers, built once.</summary>
    private void EnsureClearDataChoices()
    {
        // A filled panel means the choices already exist; adding them again would duplicate every
        // box and its flag.
        if (ClearDataPanel.Children.Count > 0) return;
        foreach (var (kind, label) in SecurityPolicy.ClearKinds)
            ClearDataPanel.Children.Add(new CheckBox { Content = label, Tag = kind, IsChecked = kind != BrowsingDataKinds.FormData, Margin = new Thickness(0, 2, 0, 2) });
    }

    private async void OnClearBrowsingData(object sender, RoutedEventArgs e)
    {
        // Checked boxes are OR-ed into one flags value, so ticking two kinds yields both bits,
        // with None as the starting value.
        var kinds = ClearDataPanel.Children.OfType<CheckBox>()
            .Where(box => box.IsChecked == true && box.Tag is BrowsingDataKinds)
            .Aggregate(BrowsingDataKinds.None, (all, box) => all | (BrowsingDataKinds)box.Tag);
        // With nothing ticked the shell is never called.
        if (kinds == BrowsingDataKinds.None)
        {
            ShowToast("请先勾选要清除的内容");
            return;
        }
        // The shell reports its own result: nothing to clear, failure, partial or the count.
        await _shell.ClearBrowsingDataAsync(kinds);
        // The sheet is repopulated so every figure shown there reflects the data after clearing.
        PopulateSettings();
    }

    // MARK: - Visual tree

    /// <summary>The source itself or its nearest ancestor of type T; content elements walk the logical tree.</summary>
    private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        // VisualTreeHelper.GetParent accepts only Visual and Visual3D and throws for content
        // elements such as a Run, so those climb the logical tree.
        for (var current = source; current is not null;
             current = current is Visual or System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(current)
                 : LogicalTreeHelper.GetParent(current))
        {
            // The source itself is checked first, so a source of type T is returned unchanged.
            if (current is T match) return match;
        }
        return null;
    }
}
