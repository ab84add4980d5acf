/*
 * Drives the browser window's chrome: tab creation, back, forward and reload, the address bar with
 * its suggestion popup and inline ghost completion, the bookmark star flyout, zoom, find in page,
 * the menu and site flyouts, and one overlay sheet that hosts settings, library, downloads or
 * extensions. Most handlers read the active tab from _shell, ask the shell to act, then call
 * SyncChrome to redraw the toolbar, setting _homeDirty first when the home view may have changed.
 * The _syncingAddress and _syncingSettings flags mark programmatic writes so that change handlers
 * ignore them instead of treating them as user input. PositionOverlays sizes the floating surfaces
 * from ContentArea, and minimizing the window records and closes them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QualeVia.Core.Models;
using QualeVia.Core.Storage;
using QualeVia.Core.Suggestions;

namespace QualeVia.App;

public partial class MainWindow
{
    // MARK: - New tab

    private async Task OpenNewTabAsync(bool isPrivate)
    {
        // The shell opens the tab with a null first argument and fixed flags; a full chrome render
        // follows so the tab strip includes the new tab.
        await _shell.NewTabAsync(null, isPrivate, true, false);
        SyncChrome(forceHomeBind: true);
        // Only normal tabs get the address box focused with its text selected, so typing replaces
        // it at once; private tabs skip this.
        if (!isPrivate)
        {
            AddressBox.Focus();
            AddressBox.SelectAll();
        }
    }

    private void OnNewTabClick(object sender, RoutedEventArgs e) => OpenNewTabAsync(false);
    private void OnNewPrivateTabClick(object sender, RoutedEventArgs e) => OpenNewTabAsync(true);

    private void OnNewTabMenu(object sender, RoutedEventArgs e)
    {
        // The menu closes before the tab opens so it does not stay open over the new tab; the
        // other menu handlers below follow the same order.
        MenuPopup.IsOpen = false;
        OpenNewTabAsync(false);
    }

    private void OnNewPrivateTabMenu(object sender, RoutedEventArgs e)
    {
        MenuPopup.IsOpen = false;
        OpenNewTabAsync(true);
    }

    private void OnReopenClosedMenu(object sender, RoutedEventArgs e)
    {
        MenuPopup.IsOpen = false;
        _shell.ReopenClosedTabAsync();
    }

    // MARK: - Navigation

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        var tab = _shell.ActiveTab;
        if (tab != null) _shell.GoBack(tab);
    }

    private void OnForwardClick(object sender, RoutedEventArgs e)
    {
        var tab = _shell.ActiveTab;
        if (tab != null) _shell.GoForward(tab);
    }

    private void OnReloadClick(object sender, RoutedEventArgs e)
    {
        var tab = _shell.ActiveTab;
        if (tab == null) return;
        // The one button acts as stop while the tab is loading and as reload otherwise.
        if (tab.IsLoading) _shell.Stop(tab);
        else _shell.Reload(tab);
    }

    private void OnHomeClick(object sender, RoutedEventArgs e)
    {
        var tab = _shell.ActiveTab;
        if (tab != null)
        {
            // Showing home changes what the tab displays, so the home view is marked dirty and the
            // whole chrome is rebuilt rather than partly synced.
            _shell.ShowHome(tab);
            _homeDirty = true;
            SyncChrome(forceHomeBind: true);
        }
    }

    private void OnReloadCrashClick(object sender, RoutedEventArgs e)
    {
        // The crash reload targets the tab in pane 0, not ActiveTab, and does nothing when that
        // pane is empty.
        var tab = _shell.PaneTab(0);
        if (tab != null) _shell.ReloadTabForCrash(tab);
    }

    // MARK: - Address box

    private void OnAddressFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Selecting everything on focus lets typing replace the current address; suggestions
        // reopen at once only when the box already has text.
        AddressBox.SelectAll();
        if (AddressBox.Text.Length > 0) ShowSuggestions(AddressBox.Text);
        UpdateAddressGhost();
    }

    private void OnAddressLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Stop then Start resets the timer, so its interval counts from this focus loss even if it
        // was already running.
        _suggestionCloseTimer.Stop();
        _suggestionCloseTimer.Start();
        AddressGhost.Text = string.Empty;
    }

    private void OnAddressTextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder hint is updated before the early return, so it also tracks programmatic
        // writes.
        AddressHint.Visibility = AddressBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Writes made under _syncingAddress, and changes while the box lacks keyboard focus,
        // update the hint but never open suggestions.
        if (_syncingAddress || !AddressBox.IsKeyboardFocusWithin) return;
        ShowSuggestions(AddressBox.Text);
        UpdateAddressGhost();
    }

    private void ShowSuggestions(string text)
    {
        // Whitespace-only input closes and empties the list; for example "   " trims to length 0.
        if (text.Trim().Length == 0)
        {
            SuggestionPopup.IsOpen = false;
            SuggestionList.ItemsSource = null;
            return;
        }
        var items = _shell.Suggest(text);
        SuggestionList.ItemsSource = items;
        // No row starts selected, so Enter submits the typed text unless the user arrows into the
        // list.
        SuggestionList.SelectedIndex = -1;
        // The popup is never narrower than 460 and widens to match the capsule: a 620-wide capsule
        // gives 620, a 300-wide capsule gives 460.
        SuggestionSurface.Width = Math.Max(460, AddressCapsule.ActualWidth);
        SuggestionPopup.HorizontalOffset = 0;
        SuggestionPopup.IsOpen = items.Count > 0;
    }

    /// <summary>
    /// A selection left behind in a closed popup is ignored, so it cannot redirect Enter or
    /// completion.
    /// </summary>
    private OmniSuggestion? SelectedSuggestion => SuggestionPopup.IsOpen
        ? SuggestionList.SelectedItem as OmniSuggestion
        : null;

    /// <summary>
    /// Picks the suggestion that supplies inline completion: the selected row if its Completion is
    /// non-empty, otherwise the first listed row that has one, and null when the popup is closed or
    /// no row has completion text.
    /// </summary>
    private OmniSuggestion? CompletionSuggestion
    {
        get
        {
            if (!SuggestionPopup.IsOpen) return null;
            if (SelectedSuggestion is { Completion.Length: > 0 } selected) return selected;
            return SuggestionList.Items.OfType<OmniSuggestion>()
                .FirstOrDefault(item => !string.IsNullOrEmpty(item.Completion));
        }
    }

    private void UpdateAddressGhost()
    {
        var suggestion = CompletionSuggestion;
        // Ghost text appears only while the box is focused and the caret sits at the end, since
        // the completion is drawn after the full text.
        if (suggestion == null || !AddressBox.IsKeyboardFocusWithin || AddressBox.CaretIndex != AddressBox.Text.Length)
        {
            AddressGhost.Inlines.Clear();
            return;
        }
        AddressGhost.Inlines.Clear();
        // The typed text is drawn transparent so it takes up the same width as the box's text,
        // which puts the grey completion right after it: typed "git" with completion "hub.com"
        // shows an invisible "git" followed by grey "hub.com".
        AddressGhost.Inlines.Add(new Run(AddressBox.Text) { Foreground = Brushes.Transparent });
        AddressGhost.Inlines.Add(new Run(suggestion.Completion)
        {
            Foreground = (Brush)FindResource("Brush_text_secondary"),
        });
    }

    /// <summary>
    /// Completion is a suffix appended to the typed text; the caret moves to the end and the popup
    /// and ghost close because the text is now complete.
    /// </summary>
    private void AcceptCompletion(string completion)
    {
        AddressBox.Text += completion;
        AddressBox.CaretIndex = AddressBox.Text.Length;
        SuggestionPopup.IsOpen = false;
        AddressGhost.Inlines.Clear();
    }

    private async void OnAddressKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                if (SuggestionPopup.IsOpen)
                {
                    // Down clamps at the last row and moves from no selection (-1) to row 0; with
                    // three rows it steps -1, 0, 1, 2, 2. Up clamps at 0, so the arrows cannot
                    // return to no selection.
                    SuggestionList.SelectedIndex = Math.Min(SuggestionList.SelectedIndex + 1, SuggestionList.Items.Count - 1);
                    UpdateAddressGhost();
                    e.Handled = true;
                }
                break;
            case Key.Up:
                if (SuggestionPopup.IsOpen)
                {
                    SuggestionList.SelectedIndex = Math.Max(SuggestionList.SelectedIndex - 1, 0);
                    UpdateAddressGhost();
                    e.Handled = true;
                }
                break;
            case Key.Right:
                // Right accepts the completion only with the caret already at the end; anywhere
                // else the key moves the caret as usual.
                if (AddressBox.CaretIndex == AddressBox.Text.Length && CompletionSuggestion is { } s)
                {
                    AcceptCompletion(s.Completion);
                    e.Handled = true;
                }
                break;
            case Key.Escape:
                // Escape drops the edit and restores the tab's AddressText, written under
                // _syncingAddress so the text change does not reopen suggestions.
                SuggestionPopup.IsOpen = false;
                AddressGhost.Inlines.Clear();
                var tab = _shell.ActiveTab;
                if (tab != null)
                {
                    _syncingAddress = true;
                    AddressBox.Text = tab.AddressText;
                    _syncingAddress = false;
                }
                e.Handled = true;
                break;
            case Key.Tab:
                // Tab accepts a completion regardless of caret position and stays unhandled when
                // there is none, so focus moves on as usual.
                if (CompletionSuggestion is { } ts)
                {
                    AcceptCompletion(ts.Completion);
                    e.Handled = true;
                }
                break;
            case Key.Delete when (Keyboard.Modifiers & ModifierKeys.Control) != 0:
                // Ctrl+Delete acts only on a selected History suggestion; the removal is saved at
                // once and the list is rebuilt for the same text.
                if (SelectedSuggestion is { Kind: SuggestionKind.History } removal)
                {
                    _shell.RemoveHistory(removal.Url);
                    ShowSuggestions(AddressBox.Text);
                    ShowToast("已从记录中移除");
                    e.Handled = true;
                }
                break;
            case Key.Enter:
                await SubmitAddressAsync();
                e.Handled = true;
                break;
        }
    }

    private async Task SubmitAddressAsync()
    {
        var tab = _shell.ActiveTab;
        if (tab == null) return;
        // A selected suggestion's Url wins over the typed text. The popup closes and the selection
        // clears before the text is written under _syncingAddress, so the write neither reopens
        // suggestions nor leaves a stale selection.
        var target = SelectedSuggestion?.Url ?? AddressBox.Text;
        SuggestionPopup.IsOpen = false;
        SuggestionList.SelectedIndex = -1;
        AddressGhost.Inlines.Clear();
        _syncingAddress = true;
        AddressBox.Text = target;
        AddressBox.CaretIndex = AddressBox.Text.Length;
        _syncingAddress = false;
        // Navigation is awaited before the home view is marked dirty and the chrome partly synced.
        await _shell.NavigateAsync(tab, target);
        _homeDirty = true;
        SyncChrome(forceHomeBind: false);
    }

    /// <summary>
    /// Changing the selection recomputes the ghost because CompletionSuggestion prefers the
    /// selected row.
    /// </summary>
    private void OnSuggestionSelection(object sender, SelectionChangedEventArgs e) => UpdateAddressGhost();

    private async void OnSuggestionClick(object sender, MouseButtonEventArgs e)
    {
        // Only a click that leaves a row selected submits; clicks on empty list space fall
        // through.
        if (SuggestionList.SelectedItem is OmniSuggestion)
        {
            await SubmitAddressAsync();
            e.Handled = true;
        }
    }

    // MARK: - Reader / desktop / star actions

    private async void OnReaderClick(object sender, RoutedEventArgs e) => await ToggleReaderAsync();

    private async void OnReaderMenu(object sender, RoutedEventArgs e)
    {
        MenuPopup.IsOpen = false;
        await ToggleReaderAsync();
    }

    private async Task ToggleReaderAsync()
    {
        var tab = _shell.ActiveTab;
        if (tab == null) return;
        await _shell.ToggleReaderAsync(tab);
        SyncChrome(forceHomeBind: false);
    }

    private async void OnDesktopMenu(object sender, RoutedEventArgs e)
    {
        MenuPopup.IsOpen = false;
        var tab = _shell.ActiveTab;
        if (tab != null)
        {
            await _shell.ToggleDesktopAsync(tab);
            SyncChrome(forceHomeBind: false);
        }
    }

    private void OnStarClick(object sender, RoutedEventArgs e)
    {
        var tab = _shell.ActiveTab;
        if (tab == null) return;
        // The home view has no page to bookmark, so the user gets a toast and the flyout stays
        // closed.
        if (tab.IsHome)
        {
            ShowToast("请先打开网页");
            return;
        }
        // An unbookmarked page is bookmarked as soon as the star is clicked, so the flyout edits a
        // bookmark that already exists and closing it without saving keeps that bookmark.
        if (!_shell.Bookmarks.Contains(tab.Url)) _shell.AddBookmark(tab, isFavorite: false);
        PopulateStar(tab);
        OpenFlyout(StarPopup);
    }

    private void PopulateStar(BrowserTab tab)
    {
        // Fields come from the existing bookmark when found, otherwise from the tab's title. The
        // folder list always starts with an empty-Id entry for the bookmark bar, followed by the
        // shell's folders.
        var marked = _shell.Bookmarks.Find(tab.Url);
        StarTitleBox.Text = marked?.Title ?? tab.DisplayTitle;
        StarFavoriteBox.IsChecked = marked?.IsFavorite ?? false;
        StarFolderBox.Items.Clear();
        StarFolderBox.Items.Add(new FolderChoice(string.Empty, "书签栏"));
        foreach (var folder in _shell.Bookmarks.Folders)
            StarFolderBox.Items.Add(new FolderChoice(folder.Id, folder.Name));
        var targetId = marked?.FolderId ?? string.Empty;
        var selected = StarFolderBox.Items.Cast<FolderChoice>().FirstOrDefault(choice => choice.Id == targetId);
        // When the bookmark's FolderId matches no listed folder, the first entry (the bookmark
        // bar) is selected.
        StarFolderBox.SelectedItem = selected ?? StarFolderBox.Items[0];
    }

    private void OnSaveStar(object sender, RoutedEventArgs e)
    {
        var tab = _shell.ActiveTab;
        if (tab == null || tab.IsHome) { StarPopup.IsOpen = false; return; }
        // With no folder selected the id falls back to empty, the same id as the bookmark-bar
        // entry.
        var folderId = (StarFolderBox.SelectedItem as FolderChoice)?.Id ?? string.Empty;
        _shell.AddBookmark(tab, StarTitleBox.Text, folderId, StarFavoriteBox.IsChecked ?? false);
        StarPopup.IsOpen = false;
        _homeDirty = true;
        SyncChrome(forceHomeBind: false);
    }

    private void OnRemoveStar(object sender, RoutedEventArgs e)
    {
        var tab = _shell.ActiveTab;
        if (tab != null && !tab.IsHome)
        {
            // The Bookmark passed for removal carries only the tab's Url.
            _shell.RemoveBookmark(new Bookmark { Url = tab.Url });
            StarPopup.IsOpen = false;
            _homeDirty = true;
            SyncChrome(forceHomeBind: false);
        }
    }

    private void OnCloseStar(object sender, RoutedEventArgs e) => StarPopup.IsOpen = false;

    // MARK: - Zoom / find

    private void OnZoomIn(object sender, RoutedEventArgs e)
    {
        _shell.ZoomIn();
        SyncChrome(forceHomeBind: false);
        // An open site popup is refreshed through UpdateShield after the zoom change.
        if (SitePopup.IsOpen) UpdateShield();
    }

    private void OnZoomOut(object sender, RoutedEventArgs e)
    {
        _shell.ZoomOut();
        SyncChrome(forceHomeBind: false);
        if (SitePopup.IsOpen) UpdateShield();
    }

    private void OnZoomReset(object sender, RoutedEventArgs e)
    {
        MenuPopup.IsOpen = false;
        _shell.ResetZoom();
        SyncChrome(forceHomeBind: false);
    }

    private void OnFindMenu(object sender, RoutedEventArgs e)
    {
        MenuPopup.IsOpen = false;
        OpenFind();
    }

    private void OpenFind()
    {
        // Find needs the active tab's Core; when the tab or its Core is null a toast is shown and
        // the find bar stays closed.
        if (_shell.ActiveTab?.Core == null) { ShowToast("请先打开一个网页"); return; }
        FindPopup.IsOpen = true;
        PositionOverlays();
        FindBox.Focus();
        FindBox.SelectAll();
        // Text still in the box is searched again at once when the bar opens.
        if (FindBox.Text.Length > 0)
        {
            _shell.Find(FindBox.Text, true);
            _findTimer.Start();
        }
    }

    private void OnFindTextChanged(object sender, TextChangedEventArgs e)
    {
        FindHint.Visibility = FindBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Clearing the box stops the search, empties the count and stops the find timer.
        if (FindBox.Text.Length == 0)
        {
            _shell.StopFind();
            FindCount.Text = string.Empty;
            _findTimer.Stop();
            return;
        }
        _shell.Find(FindBox.Text, true);
        _findTimer.Start();
        UpdateFindCount();
    }

    private void OnFindCaseChanged(object sender, RoutedEventArgs e)
    {
        _shell.SetFindCaseSensitive(FindCaseButton.IsChecked ?? false);
        // A case change re-runs the current search so matches follow the new setting.
        if (FindBox.Text.Length > 0) { _shell.Find(FindBox.Text, true); _findTimer.Start(); }
    }

    private void UpdateFindCount()
    {
        var find = _shell.ActiveTab?.Core?.Find;
        if (find == null) { FindCount.Text = string.Empty; return; }
        var total = find.MatchCount;
        // ActiveMatchIndex is already one-based: the first of 5 matches shows "1/5", and zero
        // matches shows the no-results text.
        FindCount.Text = total > 0 ? $"{find.ActiveMatchIndex}/{total}" : "无结果";
    }

    private void OnFindNext(object sender, RoutedEventArgs e) => _shell.FindNext();
    private void OnFindPrevious(object sender, RoutedEventArgs e) => _shell.FindPrevious();
    private void OnFindClose(object sender, RoutedEventArgs e) => CloseFind();

    private void CloseFind()
    {
        _findTimer.Stop();
        _shell.StopFind();
        FindPopup.IsOpen = false;
        FindBox.Text = string.Empty;
    }

    private void OnFindKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // Shift+Enter steps backwards; plain Enter steps forwards.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) _shell.FindPrevious(); else _shell.FindNext();
                e.Handled = true;
                break;
            case Key.Escape:
                CloseFind();
                e.Handled = true;
                break;
        }
    }

    // MARK: - Menus & flyouts

    private void OnMenuClick(object sender, RoutedEventArgs e) => OpenFlyout(MenuPopup);

    private void OnShieldClick(object sender, RoutedEventArgs e)
    {
        UpdateShield();
        OpenFlyout(SitePopup);
    }

    /// <summary>OpenFlyout opens the popup later, so its fields are filled once it has opened.</summary>
    private void OnSitePopupOpened(object? sender, EventArgs e) => UpdateShield();

    private void OnDownloadsClick(object sender, RoutedEventArgs e)
    {
        UpdateDownloadBadge();
        ShowOverlay(Overlay.Downloads);
    }

    private static void OpenFlyout(Popup popup)
    {
        // Setting IsOpen to false first and queueing the reopen at Background priority makes the
        // popup open only after the current input event has been processed, even when it was
        // already open.
        popup.IsOpen = false;
        Application.Current.Dispatcher.BeginInvoke(new Action(() => popup.IsOpen = true), DispatcherPriority.Background);
    }

    private void OnAllowSiteToggle(object sender, RoutedEventArgs e)
    {
        var tab = _shell.ActiveTab;
        if (tab == null) return;
        // The shell is toggled only when the checkbox differs from its current state, so a
        // checkbox already in step with the shell does nothing.
        if ((AllowSiteBox.IsChecked ?? false) != _shell.IsSiteAllowed)
        {
            _shell.ToggleSiteAllow(tab);
            UpdateShield();
        }
    }

    // MARK: - Overlay sheets

    private void OnSettingsMenu(object sender, RoutedEventArgs e)
    {
        MenuPopup.IsOpen = false;
        ShowOverlay(Overlay.Settings);
    }

    private void OnLibraryMenu(object sender, RoutedEventArgs e)
    {
        MenuPopup.IsOpen = false;
        ShowOverlay(Overlay.Library);
    }

    private void OnDownloadsMenu(object sender, RoutedEventArgs e)
    {
        MenuPopup.IsOpen = false;
        ShowOverlay(Overlay.Downloads);
    }

    private void ShowOverlay(Overlay overlay)
    {
        // _overlay records the sheet so ResumeFloatingSurfaces can reopen it; only the chosen
        // section is shown, and the extensions sheet is 560 wide against 430 for the others.
        _overlay = overlay;
        SettingsContent.Visibility = overlay == Overlay.Settings ? Visibility.Visible : Visibility.Collapsed;
        LibraryContent.Visibility = overlay == Overlay.Library ? Visibility.Visible : Visibility.Collapsed;
        DownloadsContent.Visibility = overlay == Overlay.Downloads ? Visibility.Visible : Visibility.Collapsed;
        ExtensionsContent.Visibility = overlay == Overlay.Extensions ? Visibility.Visible : Visibility.Collapsed;
        Sheet.Width = overlay == Overlay.Extensions ? 560 : 430;
        // Each sheet refills its content on every open, so it shows current state rather than what
        // it held when last shown.
        switch (overlay)
        {
            case Overlay.Settings:
                SheetTitle.Text = "设置";
                PopulateSettings();
                break;
            case Overlay.Library:
                SheetTitle.Text = "书签与浏览记录";
                PopulateLibrary();
                break;
            case Overlay.Downloads:
                SheetTitle.Text = "下载";
                UpdateDownloadsChrome();
                break;
            case Overlay.Extensions:
                SheetTitle.Text = "扩展程序";
                PopulateExtensions();
                break;
        }
        OverlayPopup.IsOpen = true;
        PositionOverlays();
    }

    private void CloseOverlay()
    {
        OverlayPopup.IsOpen = false;
        _overlay = Overlay.None;
    }

    private void OnScrimClick(object sender, MouseButtonEventArgs e) { CloseOverlay(); e.Handled = true; }
    private void OnSheetClose(object sender, RoutedEventArgs e) => CloseOverlay();

    private void RefreshPopupPositions()
    {
        PositionOverlays();
        // Moving each open popup's HorizontalOffset by 0.1 and back forces WPF to recompute its
        // placement after the window has resized or been restored.
        foreach (var popup in new[] { OverlayPopup, SuggestionPopup, FindPopup, ToastPopup, MenuPopup, StarPopup })
        {
            if (!popup.IsOpen) continue;
            var offset = popup.HorizontalOffset;
            popup.HorizontalOffset = offset + 0.1;
            popup.HorizontalOffset = offset;
        }
    }

    private void OnWindowStateChanged()
    {
        // Minimizing closes all floating surfaces; any other state change repositions them.
        if (WindowState == WindowState.Minimized) SuspendFloatingSurfaces();
        else RefreshPopupPositions();
    }

    private void SuspendFloatingSurfaces()
    {
        // Only the find bar and overlay states are recorded before closing, so those two are the
        // only surfaces ResumeFloatingSurfaces can reopen.
        _findSuspended = FindPopup.IsOpen;
        _overlaySuspended = OverlayPopup.IsOpen;
        SuggestionPopup.IsOpen = false;
        MenuPopup.IsOpen = false;
        StarPopup.IsOpen = false;
        SitePopup.IsOpen = false;
        ProfilePopup.IsOpen = false;
        FindPopup.IsOpen = false;
        OverlayPopup.IsOpen = false;
        ToastPopup.IsOpen = false;
        // With the suggestion popup now closed CompletionSuggestion returns null, so this call
        // clears the ghost.
        UpdateAddressGhost();
    }

    private void ResumeFloatingSurfaces()
    {
        // The overlay reopens only if it was open and _overlay still names a sheet; both flags are
        // cleared afterwards, so a second resume does nothing.
        if (_overlaySuspended && _overlay != Overlay.None)
        {
            OverlayPopup.IsOpen = true;
            PositionOverlays();
        }
        if (_findSuspended)
        {
            FindPopup.IsOpen = true;
            PositionOverlays();
        }
        _overlaySuspended = false;
        _findSuspended = false;
    }

    private void PositionOverlays()
    {
        // Layout is skipped while ContentArea has no size, such as before first layout or while
        // minimized, so no zero sizes get applied.
        if (ContentArea.ActualWidth <= 0 || ContentArea.ActualHeight <= 0) return;
        OverlayRoot.Width = ContentArea.ActualWidth;
        OverlayRoot.Height = ContentArea.ActualHeight;
        // The find bar sits 456 in from the right edge, clamped at 0: a width of 1200 gives 744
        // and a width of 400 gives 0.
        FindPopup.HorizontalOffset = Math.Max(0, ContentArea.ActualWidth - 456);
        FindPopup.VerticalOffset = 10;
        // The toast offset is half the width minus 150 and 92 above the bottom, each at least 24:
        // a 1200 by 800 area gives 450 and 708.
        ToastPopup.HorizontalOffset = Math.Max(24, ContentArea.ActualWidth / 2 - 150);
        ToastPopup.VerticalOffset = Math.Max(24, ContentArea.ActualHeight - 92);
    }

    // MARK: - Settings sheet

    private bool _syncingSettings;

    private void PopulateSettings()
    {
        // The flag covers the whole fill and is cleared in finally even if a step throws, so
        // change handlers such as OnThemeChanged never write values back while the controls are
        // being filled.
        _syncingSettings = true;
        try
        {
            // Combo indices mirror enum values through int casts, and the handlers cast back, so
            // each box's item order must match its enum's order.
            ThemeBox.SelectedIndex = (int)_shell.Settings.Theme;
            EngineBox.SelectedIndex = (int)_shell.Settings.Engine;
            TrackingBox.SelectedIndex = (int)_shell.Settings.TrackingPrevention;
            WallpaperBox.SelectedIndex = (int)_shell.Settings.WallpaperMode;
            // The budget is selected by its int value, which is the item type OnBudgetChanged
            // expects.
            BudgetBox.SelectedItem = _shell.Settings.LiveTabBudget;
            BlockBox.IsChecked = _shell.AdsBlockEnabled;
            CleanupBox.IsChecked = _shell.Settings.CosmeticCleanupEnabled;
            SecureConnectionsBox.IsChecked = _shell.Settings.AlwaysUseSecureConnections;
            DoNotTrackBox.IsChecked = _shell.Settings.SendDoNotTrack;
            AutofillBox.IsChecked = _shell.Settings.AutofillEnabled;
            ClearOnExitBox.IsChecked = _shell.Settings.ClearOnExit;
            MemorySaverBox.IsChecked = _shell.Settings.TabHibernationEnabled;
            RestoreSessionBox.IsChecked = _shell.Settings.RestoreSessionOnLaunch;
            QuickSitesBox.IsChecked = _shell.Settings.ShowQuickSites;
            AddressSuggestionsBox.IsChecked = _shell.Settings.AddressSuggestionsEnabled;
            ReaderSizeText.Text = _shell.Settings.Reader.FontSize + "px";
            PaperBox.SelectedIndex = (int)_shell.Settings.Reader.Paper;
            UpdateWallpaperControls();
            UpdateDefaultBrowserStatus();
            EnsureClearDataChoices();
            UpdateExtensionsSummary();
            UpdateAccountChrome();
            AutoUpdateBox.IsChecked = _shell.Settings.AutoUpdateEnabled;
            UpdateUpdateStatus();
            // The extensions refresh starts without being awaited, so the fill continues straight
            // away.
            _shell.RefreshExtensionsAsync();
            // The tab budget can be edited only while tab hibernation is enabled.
            BudgetBox.IsEnabled = _shell.Settings.TabHibernationEnabled;
            MemoryStateText.Text = _shell.MemoryStateLabel;
            // Setting ItemsSource to null before reassigning makes the list rebind even when the
            // same collection is assigned again; AllowList below uses the same step.
            SettingsProfileBox.ItemsSource = null;
            SettingsProfileBox.ItemsSource = _shell.Settings.Profiles;
            SettingsProfileBox.SelectedItem = _shell.ActiveProfile;
            UpdateProfileChrome();
            AllowList.ItemsSource = null;
            AllowList.ItemsSource = _shell.Settings.BlockAllowHosts;
            // Rule and host counts are shown with thousands separators (N0), followed by the data
            // folder path.
            AboutText.Text = $"卓阅浏览器 Windows 桌面版\n" +
                             $"拦截规则 {_shell.Rules.RuleCount:N0} 条 · 站点 {_shell.Rules.HostCount:N0} 个\n" +
                             $"数据目录 {AppPaths.Root}";
        }
        finally
        {
            _syncingSettings = false;
        }
    }

    private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingSettings) return;
        _shell.SetTheme((ThemeMode)ThemeBox.SelectedIndex);
        // A theme change also marks the home view dirty.
        _homeDirty = true;
    }

    private void OnEngineChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingSettings) return;
        _shell.SetSearchEngine((QualeVia.Core.Policy.SearchEngine)EngineBox.SelectedIndex);
    }

    private void OnTrackingChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingSettings) return;
        _shell.SetTrackingPrevention((QualeVia.Core.Policy.TrackingPreventionLevel)TrackingBox.SelectedIndex);
    }

    private void OnBudgetChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes made during the fill are ignored, as is any selected item that is not an int,
        // such as no selection; after a real change the memory status is refreshed.
        if (_syncingSettings || BudgetBox.SelectedItem is not int value) return;
        _shell.SetLiveTabBudget(value);
        UpdateMemoryState();
    }
}
