/*
 * Connects the window's library, download, full-screen, keyboard and test-hook controls to the
 * shared `_shell` object, which does the browser work. Handlers read the clicked row from the
 * sender's `Tag` or the list selection and call a `_shell` method. Afterwards they set
 * `_homeDirty` and repopulate whichever library, sidebar or badge view is on screen. Keys pressed
 * in the window and keys forwarded from the web view both go through `HandleBrowserShortcut`, so
 * each shortcut behaves the same wherever focus is. Full screen stores the window's style, resize
 * mode and state when it is entered and puts them back when it is left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using QualeVia.Core.Models;
using QualeVia.Core.Storage;

namespace QualeVia.App;

public partial class MainWindow : Window
{
    private void OnLibraryDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (LibraryList.SelectedItem is LibraryRow row)
        {
            OpenLibraryRow(row);
        }
    }

    private void OnOpenLibraryRow(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: LibraryRow row })
        {
            OpenLibraryRow(row);
        }
        else if (LibraryList.SelectedItem is LibraryRow selected)
        {
            OpenLibraryRow(selected);
        }
    }

    /// <summary>
    /// Closes the overlay first so the opened page is not hidden behind it. A reading row that has
    /// an article opens that saved article; every other row navigates the active tab to the row's
    /// URL. If there is no active tab, nothing happens and the home page is not marked dirty.
    /// </summary>
    private void OpenLibraryRow(LibraryRow row)
    {
        CloseOverlay();
        if (row.IsReading && row.Article is not null)
        {
            _shell.OpenReadingArticleAsync(row.Article);
        }
        else if (_shell.ActiveTab is { } tab)
        {
            _shell.NavigateAsync(tab, row.Url);
            _homeDirty = true;
        }
    }

    private void OnEditLibraryRow(object sender, RoutedEventArgs e)
    {
        // Only bookmark rows can be edited; history and reading rows fall out here. The live
        // bookmark is then looked up by URL, so a row whose bookmark is already gone does nothing.
        if (sender is not FrameworkElement { Tag: LibraryRow { IsBookmark: true } row })
        {
            return;
        }

        var bookmark = _shell.Bookmarks.Find(row.Url);
        if (bookmark is null)
        {
            return;
        }

        var dialog = new BookmarkEditDialog(bookmark, _shell.Bookmarks.Folders) { Owner = this };
        // A cancelled dialog (false or null) leaves the bookmark untouched and skips the refresh.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (dialog.DeleteRequested)
        {
            _shell.RemoveBookmark(bookmark);
        }
        else
        {
            // The update is keyed by the bookmark's URL, which the dialog does not change; only
            // the title, folder and favourite flag are passed.
            _shell.UpdateBookmark(bookmark.Url, dialog.BookmarkTitle, dialog.FolderId, dialog.IsFavorite);
        }

        _homeDirty = true;
        PopulateLibrary();
    }

    private void OnRemoveLibraryRow(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: LibraryRow { } row })
        {
            return;
        }

        // Marks the routed event handled so the click does not also reach handlers further up the
        // tree.
        e.Handled = true;
        // The branch order matters: a reading row is checked first, then a bookmark row, and
        // anything else is treated as a history entry. The history entry is removed and saved
        // straight away.
        if (row.IsReading && row.Article is not null)
        {
            _shell.RemoveReadingArticle(row.Article);
        }
        else if (row.IsBookmark)
        {
            _shell.RemoveBookmark(new Bookmark { Url = row.Url });
        }
        else
        {
            _shell.RemoveHistory(row.Url);
        }

        _homeDirty = true;
        PopulateLibrary();
    }

    /// <summary>
    /// Refreshes only the views that are showing: the sidebar if visible, the library or downloads
    /// overlay if open, and the home page. Hidden views rely on `_homeDirty` or get repopulated
    /// when they are next opened.
    /// </summary>
    private void OnLibraryChanged(object? sender, EventArgs e)
    {
        _homeDirty = true;
        UpdateProfileChrome();
        if (SidebarPanel.Visibility == Visibility.Visible)
        {
            PopulateSidebar();
        }
        if (_overlay == Overlay.Library)
        {
            RebuildFolderFilter();
            PopulateLibrary();
        }
        if (_overlay == Overlay.Downloads)
        {
            UpdateDownloadsChrome();
        }
        // Rebinds the start page only if the active tab is a home tab and is the one the page is
        // currently bound to (`_boundHomeTabId`), so it picks up the changed data with the right
        // private flag.
        if (_shell.ActiveTab is { IsHome: true } home && _boundHomeTabId == home.Id)
        {
            HomePage.Bind(_shell, home.IsPrivate);
        }
        SyncPanes(forceHomeBind: true);
    }

    /// <summary>
    /// Returns null when the sender is not a FrameworkElement or its `Tag` is not a DownloadRow,
    /// which turns each download handler below into a no-op.
    /// </summary>
    private static DownloadRow? RowOf(object sender) =>
        (sender as FrameworkElement)?.Tag as DownloadRow;

    private void OnPauseDownload(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row)
        {
            _shell.PauseDownload(row);
            UpdateDownloadBadge();
        }
    }

    private void OnResumeDownload(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row)
        {
            _shell.ResumeDownload(row);
            UpdateDownloadBadge();
        }
    }

    private void OnCancelDownload(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row)
        {
            _shell.CancelDownload(row);
            UpdateDownloadBadge();
        }
    }

    private void OnOpenDownload(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row)
        {
            _shell.OpenDownload(row);
        }
    }

    private void OnShowDownloadInFolder(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row)
        {
            _shell.ShowDownloadInFolder(row);
        }
    }

    private void OnRemoveDownload(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row)
        {
            _shell.RemoveDownload(row);
            // Removing, pausing, resuming and cancelling change download counts, so the badge is
            // recomputed after each; opening a file or showing it in its folder leave the counts
            // unchanged and skip this.
            UpdateDownloadBadge();
        }
    }

    private void OnClearDownloads(object sender, RoutedEventArgs e)
    {
        _shell.ClearFinishedDownloads();
        UpdateDownloadBadge();
    }

    private void OnFullScreenMenu(object sender, RoutedEventArgs e)
    {
        MenuPopup.IsOpen = false;
        ToggleFullScreen();
    }

    /// <summary>
    /// Toggles only when the page's requested state differs from the window's, so repeated
    /// notifications in the same direction do nothing.
    /// </summary>
    private void OnFullScreenElementChanged(object? sender, bool entering)
    {
        if (entering != _isFullScreen)
        {
            ToggleFullScreen();
        }
    }

    private void ToggleFullScreen()
    {
        // Leaving full screen restores the style, resize mode and state saved when it was entered,
        // and shows the tab strip and toolbar again.
        if (_isFullScreen)
        {
            TabStripRoot.Visibility = Visibility.Visible;
            ToolbarRoot.Visibility = Visibility.Visible;
            WindowStyle = _restoreStyle;
            ResizeMode = _restoreResize;
            WindowState = _restoreState;
            _isFullScreen = false;
            FullScreenMenuText.Text = "全屏";
        }
        else
        {
            // The current values are saved before anything is changed, and only on entry, so
            // leaving full screen returns to the window as it was beforehand and not to the
            // maximized borderless form.
            _restoreState = WindowState;
            _restoreStyle = WindowStyle;
            _restoreResize = ResizeMode;
            TabStripRoot.Visibility = Visibility.Collapsed;
            ToolbarRoot.Visibility = Visibility.Collapsed;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            _isFullScreen = true;
            FullScreenMenuText.Text = "退出全屏";
        }
    }

    private void OnPrintMenu(object sender, RoutedEventArgs e)
    {
        MenuPopup.IsOpen = false;
        _shell.PrintActive();
    }

    private async void OnSaveReadingMenu(object sender, RoutedEventArgs e)
    {
        MenuPopup.IsOpen = false;
        if (_shell.ActiveTab is { } tab)
        {
            // `_homeDirty` is set only after the capture completes, so the home page refresh sees
            // the new reading item.
            await _shell.CaptureReadingAsync(tab);
            _homeDirty = true;
        }
    }

    private void ShowToast(string message)
    {
        ToastText.Text = message;
        ToastPopup.IsOpen = true;
        PositionOverlays();
        // Stopping and then starting restarts the timer, so a new message gets its full display
        // time even if an earlier toast was still showing.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private bool OnConfirmDangerousDownload(DownloadRecord record)
    {
        // When `_smoke` is set, the download is accepted without showing a dialog, so nothing
        // blocks on a modal box.
        if (_smoke)
        {
            return true;
        }

        var result = MessageBox.Show(
            this,
            $"「{record.FileName}」是可能危害设备的文件类型。\n\n来源：{record.SourceUrl}\n\n仅在确认来源可信时继续。",
            "确认下载",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        // The default button is No, so pressing Enter declines. Any result other than Yes blocks
        // the download.
        return result == MessageBoxResult.Yes;
    }

    private void OnEditBookmarkRequested(object? sender, BrowserTab tab)
    {
        PopulateStar(tab);
        OpenFlyout(StarPopup);
    }

    private void OnPermissionPrompt(object? sender, PermissionPromptEventArgs e)
    {
        // The modal dialog blocks until the user answers. `Answer` is null-checked, so a prompt
        // without a callback just shows the dialog.
        var dialog = new PermissionDialog(e.Origin, e.Kind, e.IsPrivate) { Owner = this };
        dialog.ShowDialog();
        e.Answer?.Invoke(dialog.Allowed, dialog.Remember);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        var alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
        // While Alt is held WPF reports `Key.System` and puts the real key in `SystemKey`, so
        // without this swap Alt+Left and Alt+Right would never match.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (HandleBrowserShortcut(key, ctrl, shift, alt))
        {
            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Returns true when the key combination was used, which callers turn into `e.Handled`.
    /// Branches are tried from top to bottom and the first match wins. For that reason the
    /// Ctrl+Shift combinations for B, E, D and T come before the plain Ctrl checks: Ctrl+Shift+T
    /// reopens a closed tab instead of opening a new one, and Ctrl+Shift+D toggles split view
    /// instead of starring the page.
    /// </summary>
    private bool HandleBrowserShortcut(Key key, bool ctrl, bool shift, bool alt)
    {
        // Escape closes one layer per press, in this order: overlay, find bar, address
        // suggestions, page (HTML) full screen, then window full screen. If none is open it
        // matches nothing below and returns false.
        if (key == Key.Escape)
        {
            if (OverlayPopup.IsOpen)
            {
                CloseOverlay();
                return true;
            }

            if (FindPopup.IsOpen)
            {
                CloseFind();
                return true;
            }

            if (SuggestionPopup.IsOpen)
            {
                SuggestionPopup.IsOpen = false;
                UpdateAddressGhost();
                return true;
            }

            if (_shell.ExitHtmlFullScreen())
            {
                return true;
            }

            if (_isFullScreen)
            {
                ToggleFullScreen();
                return true;
            }
        }

        if (ctrl && shift && key == Key.B)
        {
            ToggleSidebar(false);
            return true;
        }

        if (ctrl && shift && key == Key.E)
        {
            OpenExtensionManagerAsync();
            return true;
        }

        if (ctrl && shift && key == Key.D)
        {
            ToggleSplitFromMenuAsync();
            return true;
        }

        if (ctrl && shift && key == Key.T)
        {
            _shell.ReopenClosedTabAsync();
            return true;
        }

        if (ctrl && key == Key.T)
        {
            OpenNewTabAsync(isPrivate: false);
            return true;
        }

        if (ctrl && shift && key == Key.N)
        {
            OpenNewTabAsync(isPrivate: true);
            return true;
        }

        if (ctrl && key == Key.W)
        {
            // The key is reported as handled even when there is no tab to close.
            if (_shell.ActiveTab is { } closable)
            {
                _shell.CloseTabAsync(closable);
            }
            return true;
        }

        if (ctrl && key == Key.L)
        {
            AddressBox.Focus();
            AddressBox.SelectAll();
            return true;
        }

        if ((ctrl && key == Key.R) || key == Key.F5)
        {
            if (_shell.ActiveTab is { } active)
            {
                _shell.Reload(active);
            }
            return true;
        }

        if (ctrl && key == Key.F)
        {
            OpenFind();
            return true;
        }

        if (ctrl && key == Key.D)
        {
            OnStarClick(this, new RoutedEventArgs());
            return true;
        }

        if (ctrl && key == Key.H)
        {
            ShowOverlay(Overlay.Library);
            return true;
        }

        if (ctrl && key == Key.J)
        {
            ShowOverlay(Overlay.Downloads);
            return true;
        }

        if (ctrl && key == Key.OemComma)
        {
            ShowOverlay(Overlay.Settings);
            return true;
        }

        if (ctrl && key == Key.P)
        {
            _shell.PrintActive();
            return true;
        }

        if (ctrl && key == Key.S)
        {
            // Ctrl+Shift+S saves the active tab to the reading list; Ctrl+S alone saves the page.
            if (shift)
            {
                if (_shell.ActiveTab is { } reading)
                {
                    _shell.CaptureReadingAsync(reading);
                }
            }
            else
            {
                _shell.SavePageActive();
            }
            return true;
        }

        if (ctrl && (key == Key.OemPlus || key == Key.Add))
        {
            _shell.ZoomIn();
            // The chrome is resynced so the toolbar shows the new zoom level.
            SyncChrome();
            return true;
        }

        if (ctrl && (key == Key.OemMinus || key == Key.Subtract))
        {
            _shell.ZoomOut();
            SyncChrome();
            return true;
        }

        if (ctrl && (key == Key.D0 || key == Key.NumPad0))
        {
            _shell.ResetZoom();
            SyncChrome();
            return true;
        }

        if (key == Key.F11)
        {
            ToggleFullScreen();
            return true;
        }

        if (key == Key.F9)
        {
            ToggleReaderAsync();
            return true;
        }

        if (ctrl && key == Key.Tab)
        {
            _shell.SelectRelativeTabAsync(shift ? -1 : 1);
            return true;
        }

        // Ctrl+1 to Ctrl+8 pass their digit as the position: D3 minus D1 plus 1 gives 3. Ctrl+9
        // passes the tab count instead, which selects the last tab however many are open.
        if (ctrl && key >= Key.D1 && key <= Key.D8)
        {
            _shell.SelectTabAtAsync(key - Key.D1 + 1);
            return true;
        }

        if (ctrl && key == Key.D9)
        {
            _shell.SelectTabAtAsync(_shell.Tabs.Count);
            return true;
        }

        if (alt && key == Key.Left)
        {
            OnBackClick(this, new RoutedEventArgs());
            return true;
        }

        if (alt && key == Key.Right)
        {
            OnForwardClick(this, new RoutedEventArgs());
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs the same shortcut table for keys raised from the web view. Events that are already
    /// handled are skipped so a key is not acted on twice.
    /// </summary>
    private void OnWebViewShortcut(object? sender, KeyEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }

        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        var alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (HandleBrowserShortcut(key, ctrl, shift, alt))
        {
            e.Handled = true;
        }
    }

    public void ShowSettingsForSmoke() => ShowOverlay(Overlay.Settings);

    public void ShowLibraryForSmoke() => ShowOverlay(Overlay.Library);

    /// <summary>
    /// Opens or closes only when the current visibility requires it, so calling it twice in a row
    /// does not toggle the sidebar back.
    /// </summary>
    public void OpenSidebarForSmoke()
    {
        if (SidebarPanel.Visibility != Visibility.Visible)
        {
            ToggleSidebar(false);
        }
    }

    public void CloseSidebarForSmoke()
    {
        if (SidebarPanel.Visibility == Visibility.Visible)
        {
            ToggleSidebar(true);
        }
    }

    public int SidebarItemCountForSmoke => SidebarList.Items.Count;

    /// <summary>
    /// Sets the library to bookmarks, with an optional folder filter. A null folder id becomes an
    /// empty filter, and `RebuildFolderFilter` gets null when no folder is given.
    /// </summary>
    public void ShowLibraryForUser(string folderId = "")
    {
        _libraryShowsBookmarks = true;
        _libraryShowsReading = false;
        _bookmarkFolderFilter = folderId ?? string.Empty;
        ShowOverlay(Overlay.Library);
        RebuildFolderFilter(string.IsNullOrEmpty(folderId) ? null : folderId);
        PopulateLibrary();
    }

    public void ShowReadingLibraryForSmoke()
    {
        // The flags are set before the overlay is shown so it opens on the reading list.
        _libraryShowsBookmarks = false;
        _libraryShowsReading = true;
        ShowOverlay(Overlay.Library);
    }

    public void ShowDownloadsForSmoke() => ShowOverlay(Overlay.Downloads);

    public void OpenProfileForSmoke()
    {
        PopulateProfileList();
        OpenFlyout(ProfilePopup);
    }

    public void OpenMainMenuForSmoke() => OpenFlyout(MenuPopup);

    public void OpenSitePopupForSmoke()
    {
        UpdateShield();
        OpenFlyout(SitePopup);
    }

    /// <summary>
    /// Returns false at the first missing piece: no active tab, no generated container for the tab,
    /// or no element with a context menu inside it.
    /// </summary>
    public bool OpenActiveTabMenuForSmoke()
    {
        if (_shell.ActiveTab is not { } tab)
        {
            return false;
        }

        var container = TabItems.ItemContainerGenerator.ContainerFromItem(tab);
        if (container is null)
        {
            return false;
        }

        var host = FindContextMenuOwner(container);
        if (host?.ContextMenu is null)
        {
            return false;
        }

        // Setting `PlacementTarget` before opening anchors the menu to the tab, the same as a
        // right click would.
        host.ContextMenu.PlacementTarget = host;
        host.ContextMenu.IsOpen = true;
        return true;
    }

    /// <summary>
    /// Depth-first, pre-order search: the root itself is checked first, then each child subtree in
    /// visual order. The first element found that has a ContextMenu is returned.
    /// </summary>
    private static FrameworkElement? FindContextMenuOwner(DependencyObject root)
    {
        if (root is FrameworkElement element && element.ContextMenu is not null)
        {
            return element;
        }

        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            var found = FindContextMenuOwner(child);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    private void CloseOpenTabMenus()
    {
        foreach (var tab in _shell.Tabs)
        {
            // Tabs without a generated container are skipped, since they have no visual menu to
            // close.
            var container = TabItems.ItemContainerGenerator.ContainerFromItem(tab);
            if (container is null)
            {
                continue;
            }

            if (FindContextMenuOwner(container) is { ContextMenu: { } menu })
            {
                menu.IsOpen = false;
            }
        }
    }

    public void OpenStarForSmoke() => OnStarClick(this, new RoutedEventArgs());

    public void RefreshHomeForSmoke() => SyncPanes(forceHomeBind: true);

    public StartPage HomeForSmoke => HomePage;

    public void StartNewTabFromStripForSmoke() => StartNewTabFromStrip();

    public void ShowExtensionsForSmoke() => ShowOverlay(Overlay.Extensions);

    public int ExtensionRowCountForSmoke => ExtensionList.Items.Count;

    public bool ShowExtensionDetailForSmoke(string id)
    {
        var item = _shell.InstalledExtensions.FirstOrDefault(i => i.Id == id);
        if (item is null)
        {
            return false;
        }
        ShowExtensionDetails(item);
        return ExtensionDetailPanel.Visibility == Visibility.Visible;
    }

    public Popup OverlayForSmoke => OverlayPopup;

    public Popup StarForSmoke => StarPopup;

    public Popup ProfileForSmoke => ProfilePopup;

    public void ClosePanelsForSmoke()
    {
        CloseOverlay();
        CloseOpenTabMenus();
        StarPopup.IsOpen = false;
        ProfilePopup.IsOpen = false;
        MenuPopup.IsOpen = false;
        SitePopup.IsOpen = false;
    }

    /// <summary>
    /// Returns null when there is no active tab or it has no web view core. Otherwise it creates
    /// the target folder, overwrites any existing file at `path` with a PNG of the visible page,
    /// and returns the same path.
    /// </summary>
    public async Task<string?> CaptureAsync(string path)
    {
        var core = _shell.ActiveTab?.Core;
        if (core is null)
        {
            return null;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var stream = File.Create(path);
        await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        return path;
    }
}
