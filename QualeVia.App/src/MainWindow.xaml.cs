/*
 * Keeps the window chrome in step with the shell's active tab, and handles the sidebar, profile
 * and tab-strip input. SyncChrome is the hub: it copies the active tab's state into the toolbar,
 * then calls the shield, download, memory and profile refreshers and SyncPanes. SyncPanes lays out
 * the split panes and rebinds each start page through BindPaneHome. Handlers that change shell
 * state (split toggles, pane switches, profile changes) finish by calling SyncChrome so the chrome
 * matches the new state. Drag state in _dragTab, _dragOrigin and _dragging is shared by the three
 * tab-strip mouse handlers, which must run in the order down, move, up.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using QualeVia.Core.Policy;

namespace QualeVia.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns without touching anything when there is no active tab. forceHomeBind is passed on to
    /// SyncPanes so the start pages are rebound even if they already show the same tab.
    /// </summary>
    private void SyncChrome(bool forceHomeBind = false)
    {
        var tab = _shell.ActiveTab;
        if (tab is null) return;

        // Never overwrite the address bar while the user is editing it.
        if (!AddressBox.IsKeyboardFocusWithin)
        {
            // The flag is true only while the text is assigned, so any TextChanged event raised by
            // this assignment runs while it is still set.
            _syncingAddress = true;
            AddressBox.Text = tab.AddressText;
            _syncingAddress = false;
            // The hint shows only when the tab's address text is empty, for example on a blank
            // start page.
            AddressHint.Visibility = AddressBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            AddressGhost.Inlines.Clear();
        }

        BackButton.IsEnabled = tab.CanGoBack;
        ForwardButton.IsEnabled = tab.CanGoForward;
        ReloadGlyph.Text = tab.IsLoading ? "\uE711" : "\uE72C"; // ✕ while loading
        LoadProgress.Visibility = tab.IsLoading ? Visibility.Visible : Visibility.Collapsed;

        StarGlyph.Text = tab.IsBookmarked ? "\uE735" : "\uE734";
        StarGlyph.Foreground = (Brush)FindResource(tab.IsBookmarked ? "Brush_accent" : "Brush_text_primary");
        ReaderGlyph.Foreground = (Brush)FindResource(tab.IsReader ? "Brush_accent" : "Brush_text_primary");
        ReaderMenuText.Text = tab.IsReader ? "退出阅读模式" : "进入阅读模式";
        DesktopMenuText.Text = tab.IsDesktop ? "恢复默认版本" : "请求桌面版网站";

        SecurityGlyph.Text = tab.IsSecure ? "\uE72E" : "\uE774"; // lock vs globe
        SecurityGlyph.ToolTip = tab.IsHome
            ? "新标签页"
            : tab.IsSecure ? "安全连接 (HTTPS)" : "非加密连接";

        ZoomMenuLabel.Text = tab.ZoomLabel;
        SiteZoomText.Text = tab.ZoomLabel;

        // The private suffix depends only on the active tab, and the page title is appended only
        // for non-home tabs, so a home tab shows just the base name.
        Title = (tab.IsPrivate ? "卓阅浏览器 · 隐私" : "卓阅浏览器")
            + (tab.IsHome ? string.Empty : " — " + tab.DisplayTitle);

        // These refreshers run on every sync, so badge, shield and profile state never lag behind
        // a tab switch.
        UpdateProfileChrome();
        UpdateShield();
        UpdateDownloadBadge();
        UpdateMemoryState();
        SyncPanes(forceHomeBind);

        // Don't leave a suggestion list floating over content after focus moves.
        if (SuggestionPopup.IsOpen && !AddressBox.IsKeyboardFocusWithin)
            SuggestionPopup.IsOpen = false;
    }

    /// <summary>
    /// With split off, the secondary column and the splitter column collapse to zero width and the
    /// pane bars are hidden, so pane 0 fills the content area.
    /// </summary>
    private void SyncPanes(bool forceHomeBind)
    {
        bool changed = false;

        bool split = _shell.SplitEnabled;
        SecondaryColumn.Width = split ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        SplitterColumn.Width = split ? GridLength.Auto : new GridLength(0);
        SecondaryPane.Visibility = split ? Visibility.Visible : Visibility.Collapsed;
        PaneSplitter.Visibility = split ? Visibility.Visible : Visibility.Collapsed;
        PaneBar0.Visibility = split ? Visibility.Visible : Visibility.Collapsed;
        PaneBar1.Visibility = split ? Visibility.Visible : Visibility.Collapsed;

        // Pane 0 falls back to the active tab when the shell reports no tab for it. Pane 1 can
        // stay null, which PaneTitle shows as the empty-pane label.
        var tab0 = _shell.PaneTab(0) ?? _shell.ActiveTab;
        var tab1 = _shell.PaneTab(1);

        PaneTitle0.Text = PaneTitle(tab0);
        PaneTitle1.Text = PaneTitle(tab1);
        SplitMenuText.Text = split ? "退出分屏" : "分屏";
        SplitGlyph.Foreground = (Brush)FindResource(split ? "Brush_accent" : "Brush_text_primary");
        SplitButton.ToolTip = split ? "退出分屏 (Ctrl+Shift+D)" : "分屏 (Ctrl+Shift+D)";

        // Active-pane highlight.
        var accent = (Brush)FindResource("Brush_accent");
        var border = (Brush)FindResource("Brush_border");
        int activePane = _shell.ActivePane;
        // The active pane's bar gets the accent brush and a 2-unit bottom border, the other gets a
        // 1-unit border. Outside split mode both bars use the plain style.
        PaneBar0.BorderBrush = split && activePane == 0 ? accent : border;
        PaneBar0.BorderThickness = new Thickness(0, 0, 0, split && activePane == 0 ? 2 : 1);
        PaneBar1.BorderBrush = split && activePane == 1 ? accent : border;
        PaneBar1.BorderThickness = new Thickness(0, 0, 0, split && activePane == 1 ? 2 : 1);

        // Both panes are bound before _homeDirty is cleared, so each one sees the dirty flag. If
        // pane 0 rebinds and pane 1 is not a home tab, the flag is still cleared after pane 0 has
        // used it.
        changed |= BindPaneHome(0, HomePage, tab0, forceHomeBind);
        changed |= BindPaneHome(1, HomePage2, tab1, forceHomeBind);

        if (changed) _homeDirty = false;

        // The property pattern treats a null tab as not crashed, so an empty pane never shows the
        // overlay.
        CrashOverlay.Visibility = tab0 is { IsCrashed: true } ? Visibility.Visible : Visibility.Collapsed;
        CrashOverlay2.Visibility = tab1 is { IsCrashed: true } ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns true only when the page was actually rebound. A non-home or null tab hides the page
    /// and returns false.
    /// </summary>
    private bool BindPaneHome(int pane, StartPage page, BrowserTab? tab, bool force)
    {
        var bound = pane == 0 ? _boundHomeTabId : _boundHomeTab2Id;

        if (tab is null || !tab.IsHome)
        {
            page.Visibility = Visibility.Collapsed;
            return false;
        }

        page.Visibility = Visibility.Visible;
        // Skips the rebind when the page already shows this tab id, nothing marked it dirty and
        // the caller did not force it. This avoids rebuilding the start page on every sync.
        if (!force && bound == tab.Id && !_homeDirty) return false;

        page.Bind(_shell, tab.IsPrivate);
        // The bound id is recorded per pane, so the same home tab moved between panes is rebound
        // in its new pane.
        if (pane == 0) _boundHomeTabId = tab.Id; else _boundHomeTab2Id = tab.Id;
        return true;
    }

    private static string PaneTitle(BrowserTab? tab)
    {
        if (tab is null) return "空窗格";
        return tab.IsHome ? "新标签页" : tab.DisplayTitle;
    }

    private async void OnSplitClick(object sender, RoutedEventArgs e)
    {
        // The chrome is synced only after the toggle completes, so the pane layout reflects the
        // new split state.
        await _shell.ToggleSplitAsync();
        SyncChrome(forceHomeBind: false);
    }

    private void OnSplitMenu(object sender, RoutedEventArgs e)
    {
        // The menu closes before the toggle, and the task is discarded. The helper awaits the
        // toggle and then syncs, just like the toolbar button.
        MenuPopup.IsOpen = false;
        _ = ToggleSplitFromMenuAsync();
    }

    private async Task ToggleSplitFromMenuAsync()
    {
        await _shell.ToggleSplitAsync();
        SyncChrome(forceHomeBind: false);
    }

    private async void OnExitSplitClick(object sender, RoutedEventArgs e)
    {
        // Does nothing when split is already off. Calling the toggle here would otherwise turn
        // split on.
        if (!_shell.SplitEnabled) return;
        await _shell.ToggleSplitAsync();
        SyncChrome(forceHomeBind: false);
    }

    private async void OnPaneBarClick(object sender, MouseButtonEventArgs e)
    {
        // The pane index comes from the bar's string Tag. A bar without a numeric Tag is ignored
        // and the event keeps bubbling.
        if (sender is FrameworkElement { Tag: string tag } && int.TryParse(tag, out var pane))
        {
            e.Handled = true;
            await _shell.SetActivePaneAsync(pane);
            SyncChrome(forceHomeBind: false);
        }
    }

    private void OnReloadCrash2Click(object sender, RoutedEventArgs e)
    {
        // Reloads the tab in the secondary pane. The handler does nothing when that pane is empty.
        var tab = _shell.PaneTab(1);
        if (tab is not null) _shell.ReloadTabForCrash(tab);
    }

    private void UpdateShield()
    {
        var tab = _shell.ActiveTab;
        // With no active tab the count is 0, which clears the badge text.
        int blocked = tab?.BlockedCount ?? 0;

        // Invariant formatting keeps the digits the same in every culture. A count of 0 shows no
        // number at all.
        ShieldCount.Text = blocked > 0 ? blocked.ToString(CultureInfo.InvariantCulture) : string.Empty;
        ShieldButton.ToolTip = $"本次会话已阻止 {_shell.TotalBlocked} 项请求";

        // The site popup fields are refreshed only while it is open. Its contents are filled from
        // this method, which the popup's Opened event calls, so it never opens with old values.
        if (SitePopup.IsOpen && tab is not null)
        {
            SiteHostText.Text = UrlPolicy.DisplayHost(tab.Url);
            SiteSecureText.Text = tab.IsSecure ? "安全连接 · HTTPS" : tab.IsHome ? "新标签页" : "非加密连接 · HTTP";
            SiteBlockedText.Text = $"此页面已阻止 {tab.BlockedCount} 项请求";
            AllowSiteBox.IsChecked = _shell.IsSiteAllowed;
            SiteZoomText.Text = tab.ZoomLabel;
            SitePermissionsText.Text = DescribePermissions(tab);
        }
    }

    private string DescribePermissions(BrowserTab tab)
    {
        // Grants are matched by raw host, so all grants stored for any origin with that host are
        // listed for this tab.
        var host = UrlPolicy.RawHost(tab.Url);
        var labels = _shell.Settings.PermissionGrants
            .Where(grant => UrlPolicy.RawHost(grant.Origin) == host)
            .Select(grant =>
            {
                // Kinds without a label of their own get the generic one, so a new permission
                // kind still appears rather than being dropped.
                return PermissionDialog.KindLabel(grant.Kind) + (grant.Allowed ? "：允许" : "：阻止");
            })
            .ToList();

        // Example: a camera grant that is allowed and a microphone grant that is blocked give
        // "已记住：摄像头：允许 · 麦克风：阻止".
        return labels.Count == 0
            ? "此站点暂无已记住的权限。"
            : "已记住：" + string.Join(" · ", labels);
    }

    private void UpdateDownloadBadge()
    {
        // A download counts as active if it can be paused or resumed, so paused downloads keep the
        // badge. Finished or failed rows are not counted.
        int activeCount = _shell.Downloads.Count(row => row.CanPause || row.CanResume);
        DownloadBadge.Visibility = activeCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        DownloadBadgeText.Text = activeCount.ToString(CultureInfo.InvariantCulture);
        DownloadsButton.ToolTip = activeCount > 0 ? $"{activeCount} 个下载进行中" : "下载 (Ctrl+J)";
        UpdateDownloadsEmpty();
    }

    private void UpdateDownloadsChrome() => UpdateDownloadBadge();

    private void UpdateDownloadsEmpty()
    {
        DownloadsEmpty.Visibility = _shell.Downloads.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateMemoryState()
    {
        MemoryStateText.Text = _shell.MemoryStateLabel;
        MemorySaverBox.IsChecked = _shell.Settings.TabHibernationEnabled;
        BudgetBox.IsEnabled = _shell.Settings.TabHibernationEnabled;
    }

    private void UpdateProfileChrome()
    {
        ProfileGlyph.Text = _shell.ProfileInitial;
        ProfileButton.ToolTip = "个人资料：" + _shell.ActiveProfile + " · 新建标签页使用此资料";
        // The remove button is disabled for the profile named "默认" and whenever only one profile
        // exists, so removal can never leave zero profiles.
        RemoveProfileButton.IsEnabled = _shell.ActiveProfile != ProfilePolicy.DefaultName
            && _shell.Settings.Profiles.Count > 1;
    }

    // ------------------------------------------------------------------
    // Sidebar
    // ------------------------------------------------------------------

    private void OnSidebarClick(object sender, RoutedEventArgs e) => ToggleSidebar();

    private void OnSidebarClose(object sender, RoutedEventArgs e) => ToggleSidebar(forceClosed: true);

    /// <summary>
    /// With forceClosed the result is always closed. Otherwise the current visibility is inverted.
    /// The new state is saved to settings right away.
    /// </summary>
    private void ToggleSidebar(bool forceClosed = false)
    {
        var open = !forceClosed && SidebarPanel.Visibility != Visibility.Visible;
        SidebarPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        _shell.Settings.SidebarVisible = open;
        _shell.SaveSettings();
        // Lists are filled only when opening, because PopulateSidebar returns early while the
        // panel is hidden.
        if (open) PopulateSidebar();
        UpdateSidebarChrome();
        // The sidebar changes the available width, so overlays are repositioned after every
        // toggle.
        PositionOverlays();
    }

    private void UpdateSidebarChrome()
    {
        var open = SidebarPanel.Visibility == Visibility.Visible;
        SidebarGlyph.Foreground = (Brush)FindResource(open ? "Brush_accent" : "Brush_text_primary");
        SidebarButton.ToolTip = open ? "关闭侧边栏 (Ctrl+Shift+B)" : "打开侧边栏 (Ctrl+Shift+B)";

        // _sidebarSection 0 is bookmarks, 1 is the reading list and 2 is history, and any other
        // value falls to the bookmarks branch below. The selected tab is drawn fully opaque and
        // the others dimmed to 0.55.
        SidebarBookmarksTab.Opacity = _sidebarSection == 0 ? 1.0 : 0.55;
        SidebarReadingTab.Opacity = _sidebarSection == 1 ? 1.0 : 0.55;
        SidebarHistoryTab.Opacity = _sidebarSection == 2 ? 1.0 : 0.55;
    }

    private void OnSidebarBookmarks(object sender, RoutedEventArgs e)
    {
        _sidebarSection = 0;
        PopulateSidebar();
    }

    private void OnSidebarReading(object sender, RoutedEventArgs e)
    {
        _sidebarSection = 1;
        PopulateSidebar();
    }

    private void OnSidebarHistory(object sender, RoutedEventArgs e)
    {
        _sidebarSection = 2;
        PopulateSidebar();
    }

    private void OnSidebarSearchChanged(object sender, TextChangedEventArgs e) => PopulateSidebar();

    private void PopulateSidebar()
    {
        // Returns early while the panel is hidden, so typing in the search box or switching
        // sections while closed does no work.
        if (SidebarPanel.Visibility != Visibility.Visible) return;

        var query = SidebarSearch.Text.Trim();
        var rows = new List<SidebarRow>();

        switch (_sidebarSection)
        {
            case 1:
                // The reading list does its own search and returns at most 100 articles.
                foreach (var article in _shell.ReadingList.Search(query, 100))
                {
                    rows.Add(new SidebarRow
                    {
                        Title = article.DisplayTitle,
                        Detail = $"{article.DisplayAuthor} · {article.StatusText}",
                        Url = article.SourceUrl,
                        IsReading = true,
                        Article = article,
                        Glyph = BuildGlyph(article.DisplayTitle, article.SourceUrl),
                    });
                }
                break;

            case 2:
                // Only the 300 most recent history entries are searched, and at most 100 matches
                // are shown, so an older visit cannot appear even if it matches the query.
                foreach (var entry in _shell.History.Recent(300).Where(entry => Matches(query, entry.Title, entry.Url)).Take(100))
                {
                    rows.Add(new SidebarRow
                    {
                        Title = string.IsNullOrWhiteSpace(entry.Title) ? entry.Url : entry.Title,
                        Detail =
                            UrlPolicy.DisplayHost(entry.Url) + " · " + FormatAge(entry.VisitedAtUnix),
                        Url = entry.Url,
                        Glyph = BuildGlyph(entry.Title, entry.Url),
                    });
                }
                break;

            default:
                // Bookmarks are filtered across all entries, then capped at 100 rows.
                foreach (var bookmark in _shell.Bookmarks.Entries.Where(bookmark => Matches(query, bookmark.Title, bookmark.Url)).Take(100))
                {
                    rows.Add(new SidebarRow
                    {
                        Title = string.IsNullOrWhiteSpace(bookmark.Title) ? bookmark.Url : bookmark.Title,
                        Detail = UrlPolicy.DisplayHost(bookmark.Url) + " · " + _shell.Bookmarks.FolderName(bookmark.FolderId),
                        Url = bookmark.Url,
                        Glyph = BuildGlyph(bookmark.Title, bookmark.Url),
                    });
                }
                break;
        }

        // A fresh list is assigned every time, so the ListBox rebuilds from it without needing
        // change notifications.
        SidebarList.ItemsSource = rows;
        SidebarEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SidebarEmpty.Text = _sidebarSection switch
        {
            1 => "还没有稍后阅读的文章",
            2 => "还没有浏览记录",
            _ => "还没有收藏",
        };
        UpdateSidebarChrome();
    }

    private void OnSidebarSelection(object sender, SelectionChangedEventArgs e)
    {
        if (SidebarList.SelectedItem is not SidebarRow row) return;
        // Clearing the selection lets the same row be clicked again. It raises this handler a
        // second time with no selected item, and the first check returns on that pass.
        SidebarList.SelectedIndex = -1;
        OpenSidebarRow(row);
    }

    private void OnSidebarNewTab(object sender, MouseButtonEventArgs e)
    {
        // Open the sidebar row in a new tab.
        if (sender is not FrameworkElement { Tag: SidebarRow row }) return;
        e.Handled = true;

        // Reading-list rows open through the shell's article path. Other rows open their URL in a
        // new tab, and rows with a blank URL are ignored.
        if (row.IsReading && row.Article is not null)
            _ = _shell.OpenReadingArticleAsync(row.Article);
        else if (!string.IsNullOrWhiteSpace(row.Url))
            _ = _shell.NewTabAsync(row.Url);
    }

    private void OpenSidebarRow(SidebarRow row)
    {
        // Article rows are handed to the shell even on a plain click. Only ordinary rows navigate
        // the active tab.
        if (row.IsReading && row.Article is not null)
        {
            _ = _shell.OpenReadingArticleAsync(row.Article);
            return;
        }

        var tab = _shell.ActiveTab;
        if (tab is null) return;
        _shell.NavigateAsync(tab, row.Url);
        // Marking home dirty makes the next SyncPanes rebind a start page even if it still shows
        // the same tab id.
        _homeDirty = true;
    }

    private void OnSidebarOpenManager(object sender, RoutedEventArgs e)
    {
        // Section 1 opens the library on the reading list. Section 0 opens it on bookmarks, and
        // section 2 (history) clears both flags.
        if (_sidebarSection == 1)
        {
            _libraryShowsBookmarks = false;
            _libraryShowsReading = true;
        }
        else
        {
            _libraryShowsBookmarks = _sidebarSection != 2;
            _libraryShowsReading = false;
        }
        ShowOverlay(Overlay.Library);
    }

    // ------------------------------------------------------------------
    // Profiles
    // ------------------------------------------------------------------

    private void PopulateProfileList()
    {
        // The active row is matched case-insensitively, so a stored profile name that differs only
        // in case is still marked active.
        ProfileList.ItemsSource = _shell.Settings.Profiles
            .Select(name => new ProfileRow(name, name.Equals(_shell.ActiveProfile, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    private void OnProfileClick(object sender, RoutedEventArgs e)
    {
        PopulateProfileList();
        OpenFlyout(ProfilePopup);
    }

    private void OnProfileSelected(object sender, SelectionChangedEventArgs e)
    {
        if (ProfileList.SelectedItem is not ProfileRow row) return;
        // Selecting the profile that is already active does nothing.
        if (!row.IsActive)
        {
            _shell.SetActiveProfile(row.Name);
            PopulateProfileList();
            UpdateProfileChrome();
            SyncChrome(forceHomeBind: false);
        }
    }

    private void OnCreateProfile(object sender, RoutedEventArgs e)
    {
        var name = TextPromptDialog.Ask(this, "新建个人资料", "资料名称（独立 Cookie 与登录态）");
        // A null answer means the prompt was cancelled. Nothing is created if the shell rejects
        // the name.
        if (name is null) return;

        if (_shell.CreateProfile(name))
        {
            PopulateProfileList();
            UpdateProfileChrome();
            // The settings overlay is refilled only if it is showing, so its profile list includes
            // the new name.
            if (_overlay == Overlay.Settings) PopulateSettings();
            SyncChrome(forceHomeBind: false);
        }
    }

    private async void OnRemoveProfile(object sender, RoutedEventArgs e)
    {
        // The active profile is removed. The chrome is refreshed only if the shell reports
        // success.
        var removed = await _shell.RemoveProfileAsync(_shell.ActiveProfile);
        if (removed)
        {
            PopulateProfileList();
            UpdateProfileChrome();
            PopulateSettings();
            SyncChrome(forceHomeBind: false);
        }
    }

    private void OnSettingsProfileChanged(object sender, SelectionChangedEventArgs e)
    {
        // _syncingSettings blocks selection changes that happen while the settings view is being
        // filled in code, so filling it does not switch profiles.
        if (_syncingSettings || SettingsProfileBox.SelectedItem is not string name) return;
        if (_shell.SetActiveProfile(name))
        {
            UpdateProfileChrome();
            SyncChrome(forceHomeBind: false);
        }
    }

    // ------------------------------------------------------------------
    // Tab strip — mouse chrome (drag-reorder, middle-click close, context menu)
    // ------------------------------------------------------------------

    private void OnTabStripMouseDown(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        var clickedButton = FindAncestor<Button>(source);
        // Presses on buttons inside the strip, such as the close button, never start a drag.
        if (clickedButton is not null) return;

        var item = FindAncestor<FrameworkElement>(source);
        // The search moves up one visual parent each round until it reaches an element whose Tag
        // holds a BrowserTab.
        while (item is not null && item.Tag is not BrowserTab)
            item = FindAncestor<FrameworkElement>(VisualTreeHelper.GetParent(item));

        if (item?.Tag is BrowserTab tab)
        {
            _dragTab = tab;
            // The origin is taken relative to TabItems, the same element the move handler measures
            // against.
            _dragOrigin = e.GetPosition(TabItems);
            _dragging = false;
        }
    }

    private void OnTabStripMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragTab is null || e.LeftButton != MouseButtonState.Pressed) return;

        var position = e.GetPosition(TabItems);
        if (!_dragging)
        {
            // A drag starts only once the pointer moves more than 8 units on either axis. From
            // (100, 10), moving to (109, 10) starts a drag, while (107, 15) does not. Capturing
            // the mouse keeps move and up events coming to the strip after the pointer leaves it.
            if (Math.Abs(position.X - _dragOrigin.X) > 8 || Math.Abs(position.Y - _dragOrigin.Y) > 8)
            {
                _dragging = true;
                TabItems.CaptureMouse();
            }
        }

        if (!_dragging) return;

        var hit = TabItems.InputHitTest(position) as DependencyObject;
        var item = FindAncestor<FrameworkElement>(hit);
        while (item is not null && item.Tag is not BrowserTab)
            item = FindAncestor<FrameworkElement>(VisualTreeHelper.GetParent(item));

        // Hovering another tab moves the dragged tab to that tab's index. The reorder happens live
        // on each move, and hovering the dragged tab itself does nothing.
        if (item?.Tag is BrowserTab target && !ReferenceEquals(target, _dragTab))
            _shell.MoveTab(_dragTab, _shell.Tabs.IndexOf(target));
    }

    private void OnTabStripMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Capture is released only if a drag began, because it is taken only then. The drag state
        // is always reset.
        if (_dragging) TabItems.ReleaseMouseCapture();
        _dragTab = null;
        _dragging = false;
    }

    private void OnTabStripDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a left-button double click counts. Single clicks fall through to the other
        // handlers.
        if (e.ClickCount != 2 || e.ChangedButton != MouseButton.Left)
            return;

        var source = e.OriginalSource as DependencyObject;
        if (FindAncestor<ButtonBase>(source) is not null)
            return;

        // A double click on a tab toggles maximize, and one on empty strip space opens a new tab.
        // Buttons are excluded above, so double-clicking close does neither.
        var tab = FindTabFromSource(source);
        if (tab is not null)
        {
            e.Handled = true;
            ToggleWindowStateFromTabStrip();
            return;
        }

        e.Handled = true;
        StartNewTabFromStrip();
    }

    private BrowserTab? FindTabFromSource(DependencyObject? source)
    {
        for (var item = FindAncestor<FrameworkElement>(source); item is not null;
             item = FindAncestor<FrameworkElement>(VisualTreeHelper.GetParent(item)))
        {
            if (item.Tag is BrowserTab tab)
                return tab;
        }

        return null;
    }

    private void StartNewTabFromStrip()
    {
        _ = _shell.NewTabAsync();
    }

    private void ToggleWindowStateFromTabStrip()
    {
        // Full-screen mode is left alone, so a double click cannot change the window state under
        // it.
        if (_isFullScreen) return;
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void OnTabMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: BrowserTab tab })
        {
            _ = _shell.ActivateTabAsync(tab);
            // Marking it handled keeps the press from bubbling to strip handlers.
            e.Handled = true;
        }
    }

    private void OnTabMouseDownMiddle(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle && sender is FrameworkElement { Tag: BrowserTab tab })
        {
            _ = _shell.CloseTabAsync(tab);
            e.Handled = true;
        }
    }

    private void OnCloseTabClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: BrowserTab tab })
        {
            _ = _shell.CloseTabAsync(tab);
            e.Handled = true; // don't bubble to the tab MouseDown
        }
    }

    private void OnTabWheel(object sender, MouseWheelEventArgs e)
    {
        // Scroll the strip horizontally with the wheel.
        TabScroller.ScrollToHorizontalOffset(TabScroller.HorizontalOffset - e.Delta);
        // With the usual wheel step of 120, scrolling up from offset 300 moves to 180 (toward the
        // left), and scrolling down moves right. Handling it stops the wheel event from bubbling
        // further.
        e.Handled = true;
    }

    /// <summary>
    /// Context-menu items find their tab through DataContext, which they inherit from the menu set
    /// in OnTabContextMenuOpening.
    /// </summary>
    private static BrowserTab? TabOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as BrowserTab;

    private void OnTabContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not ContextMenu menu) return;
        // Copying the tab into the menu's DataContext lets every item reach it. If the menu is not
        // over a tab, marking the event handled stops the menu from opening.
        if (menu.PlacementTarget is FrameworkElement { DataContext: BrowserTab tab })
            menu.DataContext = tab;
        else
            e.Handled = true;
    }

    private void OnTabPinMenu(object sender, RoutedEventArgs e)
    {
        if (TabOf(sender) is { } tab) _shell.TogglePin(tab);
    }

    private void OnTabMuteMenu(object sender, RoutedEventArgs e)
    {
        if (TabOf(sender) is { } tab) _shell.ToggleMute(tab);
    }

    private void OnTabDuplicateMenu(object sender, RoutedEventArgs e)
    {
        if (TabOf(sender) is { } tab) _ = _shell.DuplicateTabAsync(tab);
    }

    private void OnTabCopyUrlMenu(object sender, RoutedEventArgs e)
    {
        // Home tabs have no URL worth copying, so the handler returns silently.
        if (TabOf(sender) is not { } tab || tab.IsHome) return;
        try
        {
            // The clipboard can be held by another process, so any failure is reported with a
            // toast instead of being thrown.
            Clipboard.SetText(tab.Url);
            ShowToast("已复制链接");
        }
        catch (Exception)
        {
            ShowToast("无法复制链接");
        }
    }

    private void OnTabReaderMenu(object sender, RoutedEventArgs e)
    {
        if (TabOf(sender) is { } tab) _ = _shell.ToggleReaderAsync(tab);
    }

    private void OnTabCloseMenu(object sender, RoutedEventArgs e)
    {
        if (TabOf(sender) is { } tab) _ = _shell.CloseTabAsync(tab);
    }

    private void OnTabCloseOthersMenu(object sender, RoutedEventArgs e)
    {
        if (TabOf(sender) is { } tab) _ = _shell.CloseOtherTabsAsync(tab);
    }

    private void OnTabCloseRightMenu(object sender, RoutedEventArgs e)
    {
        if (TabOf(sender) is { } tab) _ = _shell.CloseTabsToRightAsync(tab);
    }
}
