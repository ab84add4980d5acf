/*
 * Runs the browser's main window. The constructor creates the dispatcher timers and window-level
 * event hooks. The Loaded handler then binds the shell's tab and download collections, subscribes
 * to its events, checks for the web engine and initializes the shell. After that it restores the
 * window bounds, refreshes the chrome and starts background work. Launch targets, whether from
 * startup or from a second instance, either go to an internal route or open as pages. On close it
 * saves the window bounds, session and downloads; if clear-on-exit is on, it cancels the first
 * close, awaits the clearing, then closes again through a flag so the second pass only disposes
 * views.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using QualeVia.Core.Models;
using QualeVia.Core.Policy;

namespace QualeVia.App;

/// <summary>
/// Chrome-style single-window browser. All state lives in BrowserShell; this file
/// is pure presentation and input routing.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// OnLoaded hands the shell both web content hosts and makes it the window's data context, and
    /// every handler below reads from it or forwards to it.
    /// </summary>
    private readonly BrowserShell _shell = new();
    /// <summary>
    /// In smoke mode the missing-engine prompt and the wallpaper refresh are skipped, the shell starts
    /// without restoring the last session, and SmokeRunner runs once startup is done.
    /// </summary>
    private readonly bool _smoke;
    /// <summary>
    /// Never null, because the constructor substitutes an empty list; it is read only once, at the
    /// end of OnLoaded.
    /// </summary>
    private readonly IReadOnlyList<string> _initialTargets;
    private readonly bool _initialPrivate;
    private readonly BingWallpaperService _bingWallpapers = new();
    private readonly UpdateService _updates = new();
    // QUALEVIA_ACCOUNT_URL (base URLs split by ";") overrides the built-in sync server addresses.
    private readonly AccountService _account = new((Environment.GetEnvironmentVariable("QUALEVIA_ACCOUNT_URL") ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    private readonly DispatcherTimer _toastTimer;
    private readonly DispatcherTimer _findTimer;
    private readonly DispatcherTimer _suggestionCloseTimer;
    private readonly DispatcherTimer _memoryTimer;
    private readonly DispatcherTimer _extensionSyncTimer;
    private readonly DispatcherTimer _extensionPullTimer;
    /// <summary>
    /// Holds the tab whose PropertyChanged is subscribed, so the handler can be detached when the
    /// active tab changes; without it every tab that was ever active would keep resyncing the
    /// chrome.
    /// </summary>
    private BrowserTab? _observedTab;
    private Guid? _boundHomeTabId;
    private Guid? _boundHomeTab2Id;
    private bool _homeDirty = true;
    private bool _syncingAddress;
    /// <summary>
    /// Guards OnLoaded, since WPF can raise Loaded more than once and the shell must be wired and
    /// initialized only once.
    /// </summary>
    private bool _initialized;
    private Overlay _overlay = Overlay.None;
    private bool _libraryShowsBookmarks = true;
    private bool _libraryShowsReading;
    private int _sidebarSection;
    private bool _favoritesOnly;
    private string _bookmarkFolderFilter = string.Empty;
    private BrowserTab? _dragTab;
    private Point _dragOrigin;
    private bool _dragging;
    private bool _isFullScreen;
    private WindowState _restoreState = WindowState.Normal;
    private WindowStyle _restoreStyle = WindowStyle.SingleBorderWindow;
    private ResizeMode _restoreResize = ResizeMode.CanResize;
    /// <summary>
    /// Set just before the second Close call, so the next Closing pass only disposes views.
    /// </summary>
    private bool _closingFinal;
    /// <summary>
    /// Set while clear-on-exit is running, so a close request arriving during the clearing skips it
    /// and goes straight to FinishClosing.
    /// </summary>
    private bool _closingBusy;
    private bool _suppressWallpaperPrompt;
    private bool _overlaySuspended;
    private bool _findSuspended;
    private bool _runtimeFailureShown;
    private ExtensionRow? _selectedExtension;
    private int _updateCheckRunning;
    private DateTime _lastExtensionSyncAttemptUtc = DateTime.MinValue;
    private int _accountBusy;
    private int _syncBusy;
    private int _extensionSyncRunning;

    public MainWindow(bool smoke = false, IReadOnlyList<string>? initialTargets = null,
        bool initialPrivate = false)
    {
        _smoke = smoke;
        _initialTargets = initialTargets ?? [];
        _initialPrivate = initialPrivate;
        InitializeComponent();
        // The toast timer is one-shot: its tick stops the timer and hides the popup 2.6 seconds
        // after the toast was shown.
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.6) };
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); ToastPopup.IsOpen = false; };
        _findTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        // The find timer does not stop itself, so each tick recounts find matches until it is
        // stopped.
        _findTimer.Tick += (_, _) => UpdateFindCount();
        _suggestionCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        // Closing the suggestion popup is deferred by 220 ms; when it does close, the address
        // ghost text is refreshed as well.
        _suggestionCloseTimer.Tick += (_, _) => { _suggestionCloseTimer.Stop(); SuggestionPopup.IsOpen = false; UpdateAddressGhost(); };
        _memoryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        // Runs every 20 seconds; exceptions are caught because a throw from an async void tick
        // would otherwise reach the dispatcher.
        _memoryTimer.Tick += async (_, _) => { try { await _shell.RefreshResidencyAsync(); UpdateMemoryState(); } catch (Exception) { } };
        _extensionSyncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _extensionSyncTimer.Tick += async (_, _) =>
        {
            // The timer stops itself before syncing, so it fires once, 3 seconds after it was
            // started, and a slow sync is not re-entered by the next tick.
            _extensionSyncTimer.Stop();
            await RunExtensionSyncAsync();
        };
        _extensionPullTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        // Extensions are pulled on this 5-minute tick and also on every window activation.
        _extensionPullTimer.Tick += async (_, _) => await PullExtensionsIfDueAsync();
        // The budget box offers the values 1 through 8.
        for (int i = BrowserSettings.MinLiveTabBudget; i <= BrowserSettings.MaxLiveTabBudget; i++) BudgetBox.Items.Add(i);
        SuggestionList.PreviewMouseLeftButtonUp += OnSuggestionClick;
        ContentArea.SizeChanged += (_, _) => PositionOverlays();
        Loaded += OnLoaded;
        Activated += async (_, _) => await PullExtensionsIfDueAsync();
        Closing += OnClosing;
        // popups are window-level floaters; anchored targets move with the window
        LocationChanged += (_, _) => RefreshPopupPositions();
        SizeChanged += (_, _) =>
        {
            RefreshPopupPositions();
        };
        StateChanged += (_, _) => OnWindowStateChanged();
        DpiChanged += (_, _) => RefreshPopupPositions();
        // Together with the second Activated handler, this hides floating surfaces while the
        // window is inactive and brings them back when it is active again.
        Deactivated += (_, _) => SuspendFloatingSurfaces();
        Activated += (_, _) => ResumeFloatingSurfaces();
        // Both home page instances get the same three handlers.
        WireHomePage(HomePage);
        WireHomePage(HomePage2);
        // The title bar is themed on SourceInitialized because the window handle exists from that
        // point; later theme changes reapply it through OnThemeChromeChanged.
        SourceInitialized += (_, _) => ThemeService.ApplyTitleBar(this);
        ThemeService.Changed += OnThemeChromeChanged;
        if (smoke) _suppressWallpaperPrompt = true;
    }

    /// <summary>
    /// Command-line targets. Internal routes are handled in place; everything else opens as a page.
    /// </summary>
    private async Task OpenStartupTargetsAsync(IReadOnlyList<string> targets)
    {
        // Protocol/shortcut launches should not silently pile up a new tab every time. Reuse an
        // untouched home tab for the first external target, then add additional tabs for extras.
        var active = _shell.ActiveTab;
        // A private launch never reuses the home tab, so every target opens in a new private tab.
        bool reuseHomeTab = active is not null && active.IsHome && !_initialPrivate;
        for (int i = 0; i < targets.Count; i++)
        {
            string target = targets[i];
            // Internal targets are handled in place. Given [internal route, url], the url opens in
            // a new tab, because reuse is only tried at index 0.
            if (InternalRoutePolicy.LooksInternal(target))
            {
                _shell.TryHandleInternalRoute(target);
                continue;
            }

            // The active tab is read again here, after any internal route at an earlier index.
            if (i == 0 && reuseHomeTab && _shell.ActiveTab is { } tab)
            {
                await _shell.LoadUrlAsync(tab, target);
                continue;
            }

            await _shell.NewTabAsync(target, isPrivate: _initialPrivate, activate: true);
        }
    }

    /// <summary>
    /// Routes an internal page request to the matching overlay.
    /// </summary>
    private void OnInternalRouteRequested(object? sender, InternalRoute route)
    {
        // Routes not listed here are ignored.
        switch (route)
        {
            case InternalRoute.Settings: ShowOverlay(Overlay.Settings); break;
            case InternalRoute.Extensions: OpenExtensionManagerAsync(); break;
            case InternalRoute.Downloads: ShowOverlay(Overlay.Downloads); break;
            case InternalRoute.Library: ShowOverlay(Overlay.Library); break;
        }
    }

    private void OnRuntimeFailure(object? sender, Exception exception)
    {
        // Only the first runtime failure is shown, once for the window's lifetime.
        if (_runtimeFailureShown) return;
        _runtimeFailureShown = true;
        ShowToast("页面视图不可用：" + exception.Message);
    }

    /// <summary>Glyphs and pane bars hold brushes looked up at the last sync, so they are resynced.</summary>
    private void OnThemeChromeChanged(object? sender, EventArgs e)
    {
        ThemeService.ApplyTitleBar(this);
        SyncChrome();
        UpdateSidebarChrome();
    }

    /// <summary>
    /// Hooks a home page's wallpaper and quick-site requests.
    /// </summary>
    private void WireHomePage(StartPage page)
    {
        page.WallpaperRequested += OnHomeWallpaperRequested;
        page.AddQuickSiteRequested += OnHomeAddQuickSite;
        page.EditQuickSiteRequested += OnHomeEditQuickSite;
    }

    public BrowserShell Shell => _shell;

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;
        // Both content hosts are assigned before InitializeAsync runs.
        _shell.ContentHost = WebHost;
        _shell.SecondaryContentHost = WebHost2;
        DataContext = _shell;
        TabItems.ItemsSource = _shell.Tabs;
        DownloadsList.ItemsSource = _shell.Downloads;
        _shell.Downloads.CollectionChanged += (_, _) => UpdateDownloadsChrome();
        _shell.Tabs.CollectionChanged += (_, _) => SaveNoop();
        _shell.ActiveTabChanged += OnActiveTabChanged;
        _shell.PaneLayoutChanged += (_, _) => SyncChrome();
        _shell.PropertyChanged += OnShellPropertyChanged;
        _shell.Toast += (_, message) => ShowToast(message);
        _shell.PermissionPrompt += OnPermissionPrompt;
        // This is a single callback, not an event, so the window is the shell's only answerer for
        // dangerous-download confirmation.
        _shell.ConfirmDangerousDownload = OnConfirmDangerousDownload;
        _shell.LibraryChanged += OnLibraryChanged;
        _shell.EditBookmarkRequested += OnEditBookmarkRequested;
        _shell.ExtensionStateChanged += OnExtensionStateChanged;
        _shell.FullScreenElementChanged += OnFullScreenElementChanged;
        _shell.ShortcutRequested += OnWebViewShortcut;
        _shell.InternalRouteRequested += OnInternalRouteRequested;
        _shell.RuntimeFailure += OnRuntimeFailure;
        // Without the engine no page can render. The prompt may open the download page, and the
        // app shuts down whatever the answer is.
        if (!_smoke && BrowserShell.RuntimeVersion is null)
        {
            var result = MessageBox.Show(this,
                "未检测到 Microsoft Edge WebView2 运行时，浏览器无法显示网页。\n\n是否打开微软官方下载页面安装 Evergreen 运行时？",
                "缺少 WebView2 运行时", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true }); }
                catch (Exception) { }
            }
            Application.Current.Shutdown();
            return;
        }
        try
        {
            // If initialization fails, an error is shown and the method returns, so no timers
            // start and the window stays open with empty chrome.
            await _shell.InitializeAsync(restoreSession: !_smoke);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "浏览器初始化失败：" + ex.Message, "卓阅浏览器", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        ApplyWindowBounds();
        RebuildFolderFilter();
        ReopenMenuRow.IsEnabled = _shell.CanReopenClosed;
        SidebarPanel.Visibility = _shell.Settings.SidebarVisible ? Visibility.Visible : Visibility.Collapsed;
        if (_shell.Settings.SidebarVisible) PopulateSidebar();
        UpdateSidebarChrome();
        SyncChrome(forceHomeBind: true);
        UpdateDownloadsChrome();
        UpdateMemoryState();
        PositionOverlays();
        _memoryTimer.Start();
        _extensionPullTimer.Start();

        // A pinned wallpaper with its file present is never re-fetched. An unpinned one whose
        // stored date key differs from TodayKey is fetched interactively.
        if (!_smoke && _shell.Settings.WallpaperMode == WallpaperMode.Bing)
        {
            // A pinned image is only re-fetched when its file is missing; otherwise re-fetch when
            // the file is missing or the calendar day moved.
            bool pinnedCached = _shell.Settings.BingWallpaperPinned &&
                                !string.IsNullOrEmpty(_shell.Settings.BingWallpaperDate);
            bool missingFile = !File.Exists(_shell.Settings.WallpaperPath);
            if (pinnedCached)
            {
                // A pinned image whose file is missing is fetched again without interaction.
                if (missingFile) RefreshBingAsync(interactive: false);
            }
            else if (missingFile || !string.Equals(_shell.Settings.BingWallpaperDate,
                BingWallpaperPolicy.TodayKey(), StringComparison.Ordinal))
                RefreshBingAsync(interactive: true);
        }

        // Background update check, only when a manifest URL is configured.
        if (_shell.Settings.AutoUpdateEnabled && UpdateService.ResolveManifestUrl() is not null)
            DelayedUpdateCheckAsync();

        UpdateAccountChrome();

        // Background sync only when already signed in.
        if (_account.IsLoggedIn) DelayedAccountSyncAsync();

        // Launch targets open only after the chrome, timers and background checks have started.
        if (_initialTargets.Count > 0)
            await OpenStartupTargetsAsync(_initialTargets);

        if (_smoke) await SmokeRunner.RunAsync(_shell, this);
    }

    private static void SaveNoop()
    {
        // Tab mutations already target their owning session through BrowserShell.
    }

    private void ApplyWindowBounds()
    {
        var snap = _shell.WindowBounds;
        // Size is restored only if both dimensions meet the minimums. A saved width below MinWidth
        // keeps the default size but still allows the position to be restored.
        if (snap.Width >= MinWidth && snap.Height >= MinHeight)
        {
            Width = snap.Width;
            Height = snap.Height;
        }
        // Only restore a position that lands on a plausible desktop: old sessions from a different
        // layout can otherwise park the window offscreen.
        if (snap.Left is { } l && snap.Top is { } t)
        {
            double right = SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth;
            double bottom = SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;
            // For example, on a virtual screen spanning 0 to 1920, a saved Left of 1850 fails the
            // check 1850 < 1840, so the window keeps its default placement.
            if (l > SystemParameters.VirtualScreenLeft - 40 && l < right - 80 &&
                t > SystemParameters.VirtualScreenTop - 40 && t < bottom - 80) { Left = l; Top = t; }
        }
        if (snap.Maximized) WindowState = WindowState.Maximized;
    }

    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Second pass, after clear-on-exit has finished: state was already saved, so only teardown
        // remains.
        if (_closingFinal)
        {
            FinishClosing();
            return;
        }
        // State is saved on every first close pass, before any clearing.
        SaveWindowBounds();
        _shell.SaveSessionNow();
        _shell.DownloadsStore.Save();
        _memoryTimer.Stop();
        _extensionSyncTimer.Stop();
        _extensionPullTimer.Stop();
        if (!_shell.Settings.ClearOnExit || _closingBusy)
        {
            FinishClosing();
            return;
        }
        // The await returns only after this handler has returned, so the close is cancelled right
        // away and issued again once clearing is done.
        e.Cancel = true;
        _closingBusy = true;
        try
        {
            await _shell.ApplyClearOnExitAsync();
        }
        catch (Exception)
        {
        }
        finally
        {
            // Because this sits in finally, the window closes even when clearing throws.
            _closingFinal = true;
            Close();
        }
    }

    private void SaveWindowBounds()
    {
        // RestoreBounds holds the normal-state rectangle. Any state other than Normal, including
        // Minimized, is saved with Maximized set to true.
        _shell.WindowBounds = WindowState != WindowState.Normal
            ? new WindowSnapshot
            {
                Left = RestoreBounds.Left,
                Top = RestoreBounds.Top,
                Width = RestoreBounds.Width,
                Height = RestoreBounds.Height,
                Maximized = true,
            }
            : new WindowSnapshot { Left = Left, Top = Top, Width = Width, Height = Height };
    }

    private void FinishClosing()
    {
        ThemeService.Changed -= OnThemeChromeChanged;
        // Views are disposed while iterating a copy of the tabs, so the loop does not depend on
        // whether disposing changes the collection.
        foreach (var tab in _shell.Tabs.ToList()) _shell.DisposeView(tab);
    }

    public void ActivateFromSecondInstance(string payload)
    {
        // A minimized window returns to _restoreState.
        if (WindowState == WindowState.Minimized) WindowState = _restoreState;
        Show();
        Activate();
        // Setting Topmost on and then off brings the window to the front without leaving it
        // pinned.
        Topmost = true; Topmost = false;
        // The payload has one target per line; a null payload counts as empty, and blank lines are
        // dropped. A "--private" line from a private launch opens the targets in private tabs.
        var lines = (payload ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var isPrivate = lines.Contains("--private");
        foreach (var line in lines.Where(line => line != "--private"))
        {
            if (InternalRoutePolicy.LooksInternal(line)) { _shell.TryHandleInternalRoute(line); continue; }
            var url = InternalRoutePolicy.FromArgument(line);
            // Lines for which FromArgument returns null are skipped. The tab opens
            // fire-and-forget, so the next line does not wait for it.
            if (url is not null) _ = _shell.NewTabAsync(url, isPrivate, activate: true);
        }
    }

    private void OnShellPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // These cases match the shell's property names as plain strings, so renaming a shell
        // property silently stops its update here.
        switch (e.PropertyName)
        {
            case "TotalBlocked":
                UpdateShield();
                break;
            case "LiveTabCount":
            case "MemoryStateLabel":
                UpdateMemoryState();
                break;
            case "CanReopenClosed":
                ReopenMenuRow.IsEnabled = _shell.CanReopenClosed;
                break;
            case "DownloadCount":
            case "ActiveDownloadCount":
                UpdateDownloadBadge();
                break;
            case "ExtensionCount":
            case "PendingExtensionCount":
            case "ExtensionsSummary":
                UpdateExtensionsSummary();
                break;
        }
    }

    private void OnActiveTabChanged(object? sender, BrowserTab? tab)
    {
        // The handler moves from the old tab to the new one before the forced resync.
        if (_observedTab is not null) _observedTab.PropertyChanged -= OnActiveTabPropertyChanged;
        _observedTab = tab;
        if (_observedTab is not null) _observedTab.PropertyChanged += OnActiveTabPropertyChanged;
        SyncChrome(forceHomeBind: true);
    }

    /// <summary>
    /// Any property change on the active tab resyncs the chrome without forcing it.
    /// </summary>
    private void OnActiveTabPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => SyncChrome();
}
