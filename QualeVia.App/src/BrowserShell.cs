/*
 * Holds the browser's tabs, the two-pane split layout and the loaded stores in one object that the
 * interface binds to through PropertyChanged and the shell's events. InitializeAsync must run
 * first: it replaces the default stores with loaded ones, reads settings, scripts and block rules,
 * then rebuilds tabs from the saved session or opens one home tab. New tabs come from AddTab, and
 * ActivateTabAsync shows one: it assigns a pane, ensures a view, navigates, updates visibility and
 * residency, and raises notifications. _paneTabs, each tab's PaneIndex and _activePane describe
 * the split together and must be changed together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using QualeVia.Core.Blocking;
using QualeVia.Core.Models;
using QualeVia.Core.Policy;
using QualeVia.Core.Scripts;
using QualeVia.Core.Storage;

namespace QualeVia.App;

public sealed partial class BrowserShell : INotifyPropertyChanged
{
    public ObservableCollection<BrowserTab> Tabs { get; } = [];
    public ObservableCollection<DownloadRow> Downloads { get; } = [];
    public ObservableCollection<BookmarkFolder> BookmarkFolders { get; } = [];
    /// <summary>
    /// Each store starts over a file in the temp folder, so these properties are non-null until
    /// InitializeAsync assigns the loaded stores.
    /// </summary>
    public HistoryStore History { get; private set; } = new(Path.Combine(Path.GetTempPath(), "selsania-unused.json"));
    public BookmarkStore Bookmarks { get; private set; } = new(Path.Combine(Path.GetTempPath(), "selsania-unused.json"));
    public DownloadStore DownloadsStore { get; private set; } = new(Path.Combine(Path.GetTempPath(), "selsania-unused.json"));
    public ReadingListStore ReadingList { get; private set; } = new(Path.Combine(Path.GetTempPath(), "selsania-unused.json"));
    public BingWallpaperStore BingWallpapers { get; private set; } = new(Path.Combine(Path.GetTempPath(), "selsania-unused.json"));
    public ExtensionStore Extensions { get; private set; } = new(Path.Combine(Path.GetTempPath(), "selsania-unused.json"));
    public ScriptBundle Scripts { get; private set; } = ScriptBundle.Empty;
    public NetworkBlockRules Rules { get; private set; } = NetworkBlockRules.Empty;
    public BrowserSettings Settings { get; private set; } = BrowserSettings.Default();
    public WindowSnapshot WindowBounds { get; set; } = new();
    public ObservableCollection<ExtensionRow> InstalledExtensions { get; } = [];

    private readonly SettingsSyncBaseDocument _settingsSyncBase;
    private const string InPrivateProfileKey = "__inprivate__";

    public BrowserShell()
    {
        _settingsSyncBase = SettingsSyncBaseDocument.Load(AppPaths.SettingsSyncBasePath);

        // Both timers run at background priority and stop themselves on their tick. A started
        // timer therefore saves once, 700 ms later: the session through PersistSession, or
        // downloads through DownloadsStore.Save.
        _saveTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(700) };
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            PersistSession();
        };
        _downloadSaveTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(700) };
        _downloadSaveTimer.Tick += (_, _) =>
        {
            _downloadSaveTimer.Stop();
            DownloadsStore.Save();
        };
    }

    private readonly DispatcherTimer _saveTimer;
    private readonly DispatcherTimer _downloadSaveTimer;
    private readonly List<ClosedTabSnapshot> _closedTabs = [];
    /// <summary>
    /// Per-tab flags keyed by BrowserTab.Id. InitializeAsync and ActivateTabAsync add ids to
    /// _pendingScroll, and ActivateTabAsync adds to _suppressHistoryFor and _refreshAfterRestore.
    /// NewTabAsync adds to _newTabs, whose first activation is a first load, not a restore.
    /// </summary>
    private readonly Dictionary<Guid, string> _httpsFallbacks = [];
    private readonly HashSet<Guid> _suppressHistoryFor = [];
    private readonly HashSet<Guid> _refreshAfterRestore = [];
    private readonly HashSet<Guid> _httpsRetried = [];
    /// <summary>The NavigationId of each tab's last http start cancelled for an https upgrade.</summary>
    private readonly Dictionary<Guid, ulong> _httpsUpgradeStarts = [];
    private readonly HashSet<Guid> _pendingScroll = [];
    private readonly HashSet<Guid> _newTabs = [];
    /// <summary>
    /// Profile names are matched ignoring case, so "Work" and "work" share one entry.
    /// </summary>
    private readonly Dictionary<string, CoreWebView2Profile> _profiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _extensionsApplied = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Slot 0 is the main pane and slot 1 the secondary pane. A tab in a slot has the matching
    /// PaneIndex, and a tab in no slot has PaneIndex -1.
    /// </summary>
    private readonly BrowserTab?[] _paneTabs = new BrowserTab?[2];
    private BrowserTab? _activeTab;
    private Panel? _contentHost;
    private Panel? _secondaryContentHost;
    /// <summary>
    /// Only 0 or 1. Every path that turns the split off resets it to 0.
    /// </summary>
    private int _activePane;
    private Task<CoreWebView2Environment>? _environmentTask;
    private bool _isDark;
    private bool _suppressZoomPersist;
    private bool _enforcingResidency;
    private CoreWebView2Profile? _profile;

    public BrowserTab? ActiveTab => _activeTab;
    public Panel? ContentHost { get => _contentHost; set => _contentHost = value; }
    public Panel? SecondaryContentHost { get => _secondaryContentHost; set => _secondaryContentHost = value; }
    public bool SplitEnabled { get; private set; }
    public IReadOnlyList<QuickSite> QuickSites => QuickSitePolicy.Resolve(
        Settings.QuickSites, Settings.HiddenQuickHosts, QuickSitePolicy.DefaultSlots);

    public int ActivePane => _activePane;
    /// <summary>
    /// A pane outside 0..1 gives null rather than throwing.
    /// </summary>
    public BrowserTab? PaneTab(int pane) => pane is >= 0 and <= 1 ? _paneTabs[pane] : null;
    /// <summary>
    /// Recomputed on every read. AddTab raises its change because a new tab joins the sum.
    /// </summary>
    public int TotalBlocked => Tabs.Sum(tab => tab.SessionBlockedCount);
    public bool IsDark => _isDark;
    public bool AdsBlockEnabled
    {
        get => Settings.AdsBlockEnabled;
        set
        {
            // Returning early keeps an unchanged value from causing a settings save and a change
            // notification.
            if (Settings.AdsBlockEnabled == value) return;
            Settings.AdsBlockEnabled = value;
            SaveSettings();
            OnPropertyChanged(nameof(AdsBlockEnabled));
        }
    }
    public string ReaderLabel => $"{Settings.Reader.FontSize}px";
    public string ActiveProfile => Settings.ActiveProfile;
    public string ProfileInitial => ProfilePolicy.Initial(Settings.ActiveProfile);
    public bool CanReopenClosed => _closedTabs.Count > 0;
    /// <summary>
    /// Only tabs that currently hold a View are counted.
    /// </summary>
    public int LiveTabCount => Tabs.Count(tab => tab.View != null);

    /// <summary>
    /// With hibernation on, the label shows live pages against Settings.LiveTabBudget. Otherwise it
    /// shows the live count and MemoryPressureMonitor's description.
    /// </summary>
    public string MemoryStateLabel => Settings.TabHibernationEnabled
        ? $"内存节省模式 · {LiveTabCount}/{Settings.LiveTabBudget} 个页面常驻"
        : $"全部标签常驻 · {LiveTabCount} 个页面 · {MemoryPressureMonitor.Describe()}";

    /// <summary>
    /// With no active tab, the label falls back to Settings.DefaultZoom.
    /// </summary>
    public string ActiveZoomLabel => SiteZoomPolicy.Label(_activeTab?.Zoom ?? Settings.DefaultZoom);
    public string ActiveHost => _activeTab == null ? string.Empty : UrlPolicy.DisplayHost(_activeTab.Url);
    public bool ActiveIsSecure => _activeTab?.IsSecure ?? false;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<BrowserTab?>? ActiveTabChanged;
    public event EventHandler<string>? Toast;
    public event EventHandler<PermissionPromptEventArgs>? PermissionPrompt;
    public event EventHandler<BrowserTab?>? EditBookmarkRequested;
    public event EventHandler? LibraryChanged;
    public event EventHandler? PaneLayoutChanged;
    public event EventHandler? ExtensionStateChanged;

    public bool IsSiteAllowed
    {
        get
        {
            // Uses the raw host, not the display host. Having no active tab, or an empty host,
            // yields false without asking Settings.
            var host = _activeTab == null ? string.Empty : UrlPolicy.RawHost(_activeTab.Url);
            return host.Length > 0 && Settings.IsHostAllowed(host);
        }
    }

    public async Task InitializeAsync(bool restoreSession = true)
    {
        // Stores and Settings load before any tab is made, because AddTab reads
        // Settings.ActiveProfile, Settings.ZoomFor and Bookmarks.Contains.
        History = HistoryStore.Load(AppPaths.HistoryPath);
        Bookmarks = BookmarkStore.Load(AppPaths.BookmarksPath);
        Bookmarks.Normalize();
        DownloadsStore = DownloadStore.Load(AppPaths.DownloadsPath);
        ReadingList = ReadingListStore.Load(AppPaths.ReadingListPath);
        BingWallpapers = BingWallpaperStore.Load(AppPaths.BingWallpapersPath);
        Extensions = ExtensionStore.Load(AppPaths.ExtensionsPath);
        Extensions.Normalize();
        Settings = BrowserSettings.Normalize(JsonStore.Load<BrowserSettings>(AppPaths.SettingsPath));
        Scripts = ScriptBundle.Load(Path.Combine(AppPaths.AssetsFolder, "js"));
        Rules = await NetworkBlockRules.LoadAsync(Path.Combine(AppPaths.AssetsFolder, "rules", "android-network.json"));
        RebuildFolderList();
        RestoreDownloads();
        ThemeService.Apply(Settings.Theme);
        _isDark = ThemeService.IsDark;
        OnPropertyChanged(nameof(IsDark));

        // A fresh start opens and activates one home tab without reading the session file, and
        // WindowBounds keeps its default.
        if (!restoreSession || !Settings.RestoreSessionOnLaunch)
        {
            var home = AddTab();
            await ActivateTabAsync(home);
            return;
        }

        var raw = JsonStore.Load<SessionSnapshot>(AppPaths.SessionPath) ?? new SessionSnapshot();
        // Only the first 12 closed-tab snapshots are kept for reopening.
        var snapshot = raw.Sanitized();
        WindowBounds = snapshot.Window;
        _closedTabs.AddRange(snapshot.ClosedTabs.Take(SessionSnapshot.ClosedTabLimit));

        var tabs = new List<BrowserTab>();

        foreach (var entry in snapshot.Tabs)
        {
            // Restored tabs are never private. Only non-home tabs with a positive scroll offset
            // wait for scroll restoration.
            var tab = AddTab(entry.Url, entry.Title, false, entry.IsDesktop, entry.IsPinned, entry.IsMuted, entry.Zoom, entry.ScrollY, entry.IsReader, entry.ProfileName);
            if (entry.ScrollY > 0 && !tab.IsHome) _pendingScroll.Add(tab.Id);
            tabs.Add(tab);
        }

        // An empty session still yields one home tab, so the list is never empty where tabs[0] and
        // the clamp below rely on it.
        if (tabs.Count == 0)
        {
            var home = AddTab();
            tabs.Add(home);
        }
        // Pane indexes are copied by position. The loop stops at the shorter list, so an added
        // home tab without an entry keeps its default.
        for (var index = 0; index < tabs.Count && index < snapshot.Tabs.Count; index++)
            tabs[index].PaneIndex = snapshot.Tabs[index].Pane;
        // The split comes back only if some tab has pane 0 and some tab has pane 1, taking the
        // first of each. Otherwise every PaneIndex is reset to -1.
        if (snapshot.SplitEnabled)
        {
            var left = tabs.FirstOrDefault(tab => tab.PaneIndex == 0);
            var right = tabs.FirstOrDefault(tab => tab.PaneIndex == 1);
            if (left != null && right != null)
            {
                SplitEnabled = true;
                _paneTabs[0] = left; _paneTabs[1] = right;
                _activePane = snapshot.ActivePane is 0 or 1 ? snapshot.ActivePane : 0;
            }
            else foreach (var tab in tabs) tab.PaneIndex = -1;
        }

        // ActiveIndex is clamped into range. For example, 7 with three tabs gives index 2, and -1
        // gives index 0.
        var restoredActive = SplitEnabled
            ? _paneTabs[_activePane] ?? tabs[0]
            : tabs[Math.Clamp(snapshot.ActiveIndex, 0, tabs.Count - 1)];
        await ActivateTabAsync(restoredActive, SplitEnabled ? _activePane : 0);
        // The other pane's tab is not activated, but it gets a view and its navigation, so both
        // panes show content. Home tabs are skipped, as in ActivateTabAsync.
        if (SplitEnabled)
        {
            var other = _paneTabs[1 - _activePane];
            if (other != null && !other.IsHome)
            {
                await EnsureViewAsync(other);
                NavigateCoreIfNeeded(other);
                UpdateVisibility();
                await EnforceResidencyAsync();
            }
        }
    }

    public BrowserTab AddTab(string? url = null, string title = "", bool isPrivate = false, bool isDesktop = false, bool pinned = false, bool muted = false, double? zoom = null, double scrollY = 0, bool isReader = false, string? profileName = null)
    {
        var profile = ProfilePolicy.Sanitize(profileName ?? Settings.ActiveProfile);
        var tab = new BrowserTab(isPrivate, profile)
        {
            Url = string.IsNullOrWhiteSpace(url) ? UrlPolicy.HomeUrl : url,
            Title = title,
            IsDesktop = isDesktop,
            IsPinned = pinned,
            IsMuted = muted,
            ScrollY = scrollY,
            IsReader = isReader
        };
        tab.Zoom = zoom ?? Settings.ZoomFor(tab.Url);
        // Home tabs are never marked as bookmarked.
        tab.IsBookmarked = !tab.IsHome && Bookmarks.Contains(tab.Url);
        tab.PropertyChanged += OnTabPropertyChanged;
        // A pinned tab goes after the leading run of pinned tabs, and others are appended. For
        // example, with [P, P, A] a new pinned tab lands at index 2.
        Tabs.Insert(pinned ? PinnedInsertIndex() : Tabs.Count, tab);
        OnPropertyChanged(nameof(TotalBlocked));
        OnPropertyChanged(nameof(LiveTabCount));
        SaveSessionSoon();
        return tab;
    }

    /// <summary>
    /// Counts only the leading run of pinned tabs, so a pinned tab after an unpinned one does not
    /// move the index.
    /// </summary>
    private int PinnedInsertIndex()
    {
        var index = 0;
        while (index < Tabs.Count && Tabs[index].IsPinned) index++;
        return index;
    }

    public async Task<BrowserTab> NewTabAsync(string? url = null, bool isPrivate = false, bool activate = true, bool openedFromLink = false)
    {
        var tab = AddTab(url, isPrivate: isPrivate);
        tab.OpenedFromLink = openedFromLink;
        if (!tab.IsHome) _newTabs.Add(tab.Id);
        if (activate) await ActivateTabAsync(tab);
        return tab;
    }

    public async Task<BrowserTab> DuplicateTabAsync(BrowserTab source)
    {
        // The copy keeps privacy, zoom, scroll and reader mode. It is never pinned and takes the
        // active profile, since no profile name is passed. It is appended at the end.
        var copy = AddTab(source.Url, source.Title, source.IsPrivate, source.IsDesktop, false, source.IsMuted, source.Zoom, source.ScrollY, source.IsReader);
        await ActivateTabAsync(copy);
        return copy;
    }

    /// <summary>
    /// Gives 0 for a tab never hibernated. A timestamp in the future also gives 0 because of the
    /// clamp. For example, hibernated at 1000 with now at 1090 gives 90.
    /// </summary>
    private static int HibernatedAgeSeconds(BrowserTab tab) =>
        tab.HibernatedAtUnix > 0
            ? (int)Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - tab.HibernatedAtUnix)
            : 0;

    public async Task ActivateTabAsync(BrowserTab tab, int? targetPane = null)
    {
        // Tabs no longer in the list, such as ones already closed, are ignored.
        if (!Tabs.Contains(tab)) return;
        // Outside split mode the pane is always 0. In split mode it defaults to the current pane
        // and is clamped to 0..1.
        var pane = SplitEnabled ? Math.Clamp(targetPane ?? _activePane, 0, 1) : 0;
        AssignTabToPane(tab, pane);
        _activePane = pane;
        _activeTab = tab;
        tab.LastActiveTicks = Stopwatch.GetTimestamp();
        // Exactly one tab is marked active. In split mode the other pane's tab stays visible but
        // inactive.
        foreach (var other in Tabs) other.IsActive = ReferenceEquals(other, tab);
        if (!tab.IsHome)
        {
            // The restore decision is taken before EnsureViewAsync, so it reflects whether a live
            // view existed. A hibernated tab, or one without a core view that NewTabAsync did not
            // just open, counts as a cold restore.
            var hadView = tab.View?.CoreWebView2 != null;
            var coldRestore = tab.IsHibernated || (!_newTabs.Remove(tab.Id) && !hadView);
            var decision = TabRestorePolicy.Evaluate(hadView, coldRestore || tab.ScrollY > 0,
                HibernatedAgeSeconds(tab), false);
            // If the view cannot be created, the method reports and returns before visibility,
            // residency and notifications are updated. The pane and _activeTab have already
            // changed by then.
            if (!await TryEnsureViewAsync(tab)) return;
            NavigateCoreIfNeeded(tab);
            tab.IsStale = decision.ShowsStaleBadge;
            if (decision.RestoresFromSnapshot)
            {
                // A tab restored from its snapshot is added to the history-suppression set, and to
                // the pending-scroll set if it has a saved offset.
                _suppressHistoryFor.Add(tab.Id);
                if (tab.ScrollY > 0) _pendingScroll.Add(tab.Id);
            }
            if (decision.RefreshesAfterRestore) _refreshAfterRestore.Add(tab.Id);
        }
        UpdateVisibility();
        await EnforceResidencyAsync();
        ActiveTabChanged?.Invoke(this, tab);
        PaneLayoutChanged?.Invoke(this, EventArgs.Empty);
        OnPropertyChanged(nameof(ActiveTab));
        OnPropertyChanged(nameof(IsSiteAllowed));
        OnPropertyChanged(nameof(ActiveZoomLabel));
        OnPropertyChanged(nameof(ActiveHost));
        OnPropertyChanged(nameof(ActiveIsSecure));
        SaveSessionSoon();
    }

    /// <summary>
    /// Only moves focus between two tabs already in panes. Unlike ActivateTabAsync, it neither
    /// reassigns panes nor creates views or navigates.
    /// </summary>
    public async Task SetActivePaneAsync(int pane)
    {
        if (!SplitEnabled || pane is < 0 or > 1 || pane == _activePane) return;
        var tab = _paneTabs[pane];
        if (tab == null) return;
        _activePane = pane;
        _activeTab = tab;
        tab.LastActiveTicks = Stopwatch.GetTimestamp();
        foreach (var other in Tabs) other.IsActive = ReferenceEquals(other, tab);
        UpdateVisibility();
        await EnforceResidencyAsync();
        ActiveTabChanged?.Invoke(this, tab);
        PaneLayoutChanged?.Invoke(this, EventArgs.Empty);
        OnPropertyChanged(nameof(ActiveTab));
        OnPropertyChanged(nameof(IsSiteAllowed));
        OnPropertyChanged(nameof(ActiveZoomLabel));
        OnPropertyChanged(nameof(ActiveHost));
        OnPropertyChanged(nameof(ActiveIsSecure));
        SaveSessionSoon();
    }

    public async Task ToggleSplitAsync()
    {
        if (SplitEnabled)
        {
            // The kept tab is the active pane's tab, then pane 0's, then the active tab, then the
            // first tab. Reactivating it in pane 0 moves its view back to the main host.
            var keep = _paneTabs[_activePane] ?? _paneTabs[0] ?? _activeTab ?? Tabs.FirstOrDefault();
            SplitEnabled = false;
            _paneTabs[1] = null;
            _activePane = 0;
            foreach (var tab in Tabs) tab.PaneIndex = -1;
            if (keep != null) await ActivateTabAsync(keep, 0);
            Toast?.Invoke(this, "已退出分屏");
            return;
        }
        // The left pane gets the active or first tab. The right pane gets the first other tab, or
        // a new home tab when only one tab exists.
        if (Tabs.Count == 0) AddTab();
        var left = _activeTab ?? Tabs[0];
        var right = Tabs.FirstOrDefault(tab => !ReferenceEquals(tab, left));
        right ??= AddTab();
        SplitEnabled = true;
        _paneTabs[0] = left; _paneTabs[1] = right;
        // Exactly the two chosen tabs get pane indexes 0 and 1, and every other tab is reset to
        // -1.
        foreach (var tab in Tabs) tab.PaneIndex = ReferenceEquals(tab, left) ? 0 : ReferenceEquals(tab, right) ? 1 : -1;
        _activePane = 0; _activeTab = left;
        left.IsActive = true; right.IsActive = false;
        left.LastActiveTicks = Stopwatch.GetTimestamp();
        // Views are moved before EnsureViewAsync. A tab without a view is skipped by
        // MoveViewToHost.
        MoveViewToHost(left, 0); MoveViewToHost(right, 1);
        if (!left.IsHome) { await EnsureViewAsync(left); NavigateCoreIfNeeded(left); }
        if (!right.IsHome) { await EnsureViewAsync(right); NavigateCoreIfNeeded(right); }
        UpdateVisibility(); await EnforceResidencyAsync();
        ActiveTabChanged?.Invoke(this, left); PaneLayoutChanged?.Invoke(this, EventArgs.Empty);
        OnPropertyChanged(nameof(ActiveTab)); SaveSessionSoon();
        Toast?.Invoke(this, "已开启分屏：右侧可独立浏览");
    }

    /// <summary>
    /// In split mode, moving a tab out of the other pane swaps the two. For example, with A in 0
    /// and B in 1, assigning A to pane 1 puts B in 0. Otherwise the current occupant is dropped
    /// from its pane with PaneIndex -1. Outside split mode the pane is forced to 0.
    /// </summary>
    private void AssignTabToPane(BrowserTab tab, int pane)
    {
        if (!SplitEnabled) pane = 0;
        var occupant = _paneTabs[pane];
        if (ReferenceEquals(occupant, tab) && tab.PaneIndex == pane) return;
        var previousPane = tab.PaneIndex;
        if (SplitEnabled && previousPane >= 0 && previousPane != pane
            && ReferenceEquals(_paneTabs[previousPane], tab))
        {
            if (occupant != null)
            {
                _paneTabs[previousPane] = occupant;
                occupant.PaneIndex = previousPane;
                MoveViewToHost(occupant, previousPane);
            }
            else _paneTabs[previousPane] = null;
        }
        else if (occupant != null && !ReferenceEquals(occupant, tab))
            occupant.PaneIndex = -1;
        _paneTabs[pane] = tab;
        tab.PaneIndex = pane;
        MoveViewToHost(tab, pane);
    }

    /// <summary>
    /// Pane 1 falls back to the main host when no secondary host is set.
    /// </summary>
    private Panel? HostForPane(int pane) => pane == 1 ? _secondaryContentHost ?? _contentHost : _contentHost;

    private void MoveViewToHost(BrowserTab tab, int pane)
    {
        var view = tab.View;
        if (view == null || HostForPane(pane) is not { } host) return;
        // A WPF element can have only one logical parent, so the view is removed from its old
        // panel before it is added to the new host.
        if (view.Parent is Panel old && !ReferenceEquals(old, host)) old.Children.Remove(view);
        if (!host.Children.Contains(view)) host.Children.Add(view);
    }

    /// <summary>
    /// Returns true at once if the pane is already filled. Outside split mode it reports whether
    /// the pane is occupied. Otherwise it takes the first tab that is in no pane.
    /// </summary>
    private async Task<bool> FillPaneAsync(int pane)
    {
        if (!SplitEnabled || _paneTabs[pane] != null) return _paneTabs[pane] != null;
        var other = _paneTabs[1 - pane];
        var candidate = Tabs.FirstOrDefault(tab => !ReferenceEquals(tab, other) && tab.PaneIndex < 0);
        if (candidate == null) return false;
        _paneTabs[pane] = candidate; candidate.PaneIndex = pane;
        MoveViewToHost(candidate, pane);
        if (!candidate.IsHome) { await EnsureViewAsync(candidate); NavigateCoreIfNeeded(candidate); }
        return true;
    }

    public async Task CloseTabAsync(BrowserTab tab)
    {
        // The index is taken before removal, so the next tab takes the closed tab's position. For
        // example, closing index 3 of four tabs clamps to 2.
        var index = Tabs.IndexOf(tab);
        if (index < 0) return;
        var closedPane = tab.PaneIndex;
        // The slot is cleared only when it still points to this tab.
        if (closedPane >= 0 && ReferenceEquals(_paneTabs[closedPane], tab)) _paneTabs[closedPane] = null;
        RememberClosed(tab);
        tab.PropertyChanged -= OnTabPropertyChanged;
        DisposeView(tab);
        Tabs.Remove(tab);
        // Closing the last tab resets the split state and opens a home tab in pane 0.
        if (Tabs.Count == 0)
        {
            SplitEnabled = false; _activePane = 0; _paneTabs[0] = null; _paneTabs[1] = null;
            var home = AddTab();
            await ActivateTabAsync(home, 0);
            return;
        }
        if (SplitEnabled)
        {
            // With fewer than two tabs, both panes cannot be filled, so the split ends.
            if (Tabs.Count < 2) DisableSplitWithoutActivating();
            else
            {
                if (_paneTabs[0] == null) await FillPaneAsync(0);
                if (_paneTabs[1] == null) await FillPaneAsync(1);
                if (_paneTabs[0] == null || _paneTabs[1] == null) DisableSplitWithoutActivating();
            }
        }
        else _activePane = 0;
        // In split mode both panes are filled here, so pane 0 is a non-null fallback for the
        // active pane. Outside it the shown tab stays, unless it was the one closed.
        var next = SplitEnabled
            ? _paneTabs[_activePane] ?? _paneTabs[0]!
            : _paneTabs[0] ?? Tabs[Math.Clamp(index, 0, Tabs.Count - 1)];
        await ActivateTabAsync(next, SplitEnabled ? _activePane : 0);
    }

    /// <summary>
    /// Unlike ToggleSplitAsync, this neither activates a tab nor raises events, and leaves that to
    /// the caller.
    /// </summary>
    private void DisableSplitWithoutActivating()
    {
        SplitEnabled = false; _activePane = 0; _paneTabs[1] = null;
        foreach (var tab in Tabs) tab.PaneIndex = -1;
    }

    public async Task CloseOtherTabsAsync(BrowserTab keep)
    {
        // The list is copied with ToList because CloseTabAsync changes Tabs. Closing the shown tab
        // activates a neighbour, so keep is activated last.
        foreach (var tab in Tabs.Where(tab => !ReferenceEquals(tab, keep)).ToList())
            await CloseTabAsync(tab);
        await ActivateTabAsync(keep);
    }
}
