/*
 * Creates each tab's WebView2 and drives what a tab shows. EnsureViewAsync builds the control in the
 * pane host, creates its core from the one shared environment (in private mode for private tabs,
 * otherwise under the tab's runtime profile), applies the shared engine settings and subscribes the
 * tab's WebView2 events to the handlers in BrowserShell.WebViewEvents.cs and
 * BrowserShell.SessionAndData.cs, including request blocking through ApplyRequestPolicy. The navigation members turn address text into a route, an address or
 * a search, and the tab members select, move, pin, mute, close and reopen tabs. Page tools cover
 * find, zoom, print and save. Zoom set here, in the view or by a site's stored level keeps tab.Zoom,
 * the engine zoom and Settings.SiteZoomLevels in step; _suppressZoomPersist marks the shell's own
 * writes to the view so they are not stored back as a user choice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QualeVia.Core.Blocking;
using QualeVia.Core.Models;
using QualeVia.Core.Policy;
using QualeVia.Core.Scripts;
using QualeVia.Core.Suggestions;

namespace QualeVia.App;

public sealed partial class BrowserShell : INotifyPropertyChanged
{
    /// <summary>
    /// The installed WebView2 runtime's version, or null when no runtime is installed.
    /// </summary>
    public static string? RuntimeVersion
    {
        get
        {
            try { return CoreWebView2Environment.GetAvailableBrowserVersionString(null); }
            catch (WebView2RuntimeNotFoundException) { return null; }
        }
    }

    /// <summary>Raised when a tab's view cannot be created.</summary>
    public event EventHandler<Exception>? RuntimeFailure;
    /// <summary>Keys pressed inside a page, handed on so the window's shortcut table runs.</summary>
    public event EventHandler<System.Windows.Input.KeyEventArgs>? ShortcutRequested;
    /// <summary>Raised with true when a page enters HTML fullscreen and false when it leaves.</summary>
    public event EventHandler<bool>? FullScreenElementChanged;

    /// <summary>View creations still running, keyed by tab id, so two callers share one.</summary>
    private readonly Dictionary<Guid, Task> _viewCreations = [];
    private bool _findCaseSensitive;

    /// <summary>
    /// One environment serves every tab, pop-up and temporary view. A failed creation is forgotten,
    /// so the next call tries again.
    /// </summary>
    private Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        if (_environmentTask is { IsFaulted: true } or { IsCanceled: true }) _environmentTask = null;
        return _environmentTask ??= CoreWebView2Environment.CreateAsync(null, AppPaths.WebViewDataFolder,
            new CoreWebView2EnvironmentOptions { AreBrowserExtensionsEnabled = true });
    }

    /// <summary>
    /// Private views run in the engine's private mode with no profile name, as private pop-ups do,
    /// so a private tab and the pop-ups it opens share one session. Other views take the tab's
    /// runtime profile; the default profile leaves the name unset.
    /// </summary>
    private static CoreWebView2ControllerOptions ControllerOptionsFor(CoreWebView2Environment environment, BrowserTab tab)
    {
        var options = environment.CreateCoreWebView2ControllerOptions();
        if (tab.IsPrivate) options.IsInPrivateModeEnabled = true;
        else if (ProfilePolicy.RuntimeProfileName(tab.ProfileName, ProfilePolicy.DefaultName) is { } runtime) options.ProfileName = runtime;
        return options;
    }

    /// <summary>
    /// Gives the tab a live view without navigating it; callers navigate and update visibility
    /// afterwards. A tab that already has a core returns at once, and a creation already under way
    /// is awaited rather than started twice.
    /// </summary>
    private async Task EnsureViewAsync(BrowserTab tab)
    {
        if (tab.View?.CoreWebView2 != null) return;
        if (!_viewCreations.TryGetValue(tab.Id, out var creation))
        {
            creation = CreateViewAsync(tab);
            _viewCreations[tab.Id] = creation;
        }
        try { await creation; }
        finally { _viewCreations.Remove(tab.Id); }
    }

    private async Task CreateViewAsync(BrowserTab tab)
    {
        // The view is set on the tab and placed in its pane's host before the core exists, so
        // DisposeView can clean up and the split code can move it meanwhile.
        var view = new WebView2 { Visibility = Visibility.Hidden };
        DisposeView(tab);
        tab.View = view;
        MoveViewToHost(tab, Math.Max(0, tab.PaneIndex));
        try
        {
            var environment = await GetEnvironmentAsync().ConfigureAwait(true);
            await view.EnsureCoreWebView2Async(environment, ControllerOptionsFor(environment, tab)).ConfigureAwait(true);
            // A tab closed or hibernated while the core was being made has dropped this view.
            if (!ReferenceEquals(tab.View, view)) return;
            var core = view.CoreWebView2;
            ConfigureTabCore(tab, view, core);
            var key = tab.IsPrivate ? InPrivateProfileKey : tab.ProfileName;
            _profiles[key] = core.Profile;
            if (_extensionsApplied.Add(key)) await ApplyStoredExtensionsAsync(core.Profile, tab.IsPrivate).ConfigureAwait(true);
        }
        catch (Exception) when (!ReferenceEquals(tab.View, view))
        {
            // The view was disposed under the creation; there is nothing left to report.
            return;
        }
        catch (Exception)
        {
            DisposeView(tab);
            throw;
        }
        tab.IsHibernated = false;
        tab.HibernatedAtUnix = 0;
        OnPropertyChanged(nameof(LiveTabCount));
        OnPropertyChanged(nameof(MemoryStateLabel));
    }

    /// <summary>
    /// Applies the engine settings pop-ups get too and the tab's mute and zoom state, and
    /// subscribes every tab handler once for this core.
    /// </summary>
    private void ConfigureTabCore(BrowserTab tab, WebView2 view, CoreWebView2 core)
    {
        ApplyCoreSettings(core);
        core.IsMuted = tab.IsMuted;
        SetViewZoom(tab);

        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (_, e) => ApplyRequestPolicy(core, e, tab);
        core.NavigationStarting += (_, e) => OnNavigationStarting(tab, core, e);
        core.NavigationCompleted += (_, e) => OnNavigationCompleted(tab, core, e);
        core.SourceChanged += (_, _) => OnSourceChanged(tab, core);
        core.HistoryChanged += (_, _) => UpdateHistoryCapability(tab, core);
        core.DocumentTitleChanged += (_, _) => OnDocumentTitleChanged(tab, core);
        core.FaviconChanged += (_, _) => _ = OnFaviconChangedAsync(tab, core);
        core.ContextMenuRequested += (_, e) => OnContextMenuRequested(tab, core, e);
        core.NewWindowRequested += (_, e) => OnNewWindowRequested(tab, e);
        core.ProcessFailed += (_, e) => OnProcessFailed(tab, e);
        core.DownloadStarting += (_, e) => HandleDownloadStarting(tab, tab.IsPrivate, e);
        core.PermissionRequested += (_, e) => OnPermissionRequested(tab, e);
        core.ContainsFullScreenElementChanged += (_, _) => FullScreenElementChanged?.Invoke(this, core.ContainsFullScreenElement);
        view.KeyDown += (_, e) => ShortcutRequested?.Invoke(this, e);
        view.ZoomFactorChanged += (_, _) => OnViewZoomChanged(tab, view);
    }

    /// <summary>
    /// Puts the stored extensions into a runtime profile seen for the first time. Ones the profile
    /// already reports are skipped, and a private profile only takes extensions allowed in private.
    /// </summary>
    private async Task ApplyStoredExtensionsAsync(CoreWebView2Profile profile, bool isPrivate)
    {
        HashSet<string> present;
        try
        {
            present = (await profile.GetBrowserExtensionsAsync().ConfigureAwait(true))
                .Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        }
        catch (Exception) { return; }
        foreach (var record in Extensions.Entries.ToList())
        {
            if (isPrivate && !record.AllowInPrivate) continue;
            if (record.WebViewId.Length > 0 && present.Contains(record.WebViewId)) continue;
            try { await AddToProfileAsync(record, profile).ConfigureAwait(true); }
            catch (Exception) { }
        }
        Extensions.Save();
    }

    /// <summary>
    /// Adds one stored extension to a runtime profile and records the engine's id for it. Pending
    /// records and missing folders are skipped. A failure is stored on the record and rethrown.
    /// </summary>
    private async Task AddToProfileAsync(InstalledExtension record, CoreWebView2Profile profile)
    {
        if (record.IsPending || !Directory.Exists(record.DirectoryPath)) return;
        try
        {
            var extension = await profile.AddBrowserExtensionAsync(record.DirectoryPath).ConfigureAwait(true);
            record.WebViewId = extension.Id;
            record.LastError = string.Empty;
            if (!record.Enabled) await extension.EnableAsync(false).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            record.LastError = ex.Message;
            throw;
        }
    }

    /// <summary>
    /// Answers a blocked request with 403 and counts it on the tab. Pop-ups pass no tab and are
    /// judged by their own address. Do Not Track is added to every request when the setting is on.
    /// </summary>
    private void ApplyRequestPolicy(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e, BrowserTab? tab)
    {
        var request = e.Request;
        if (SecurityPolicy.ShouldSendDoNotTrack(Settings.SendDoNotTrack)) request.Headers.SetHeader("DNT", "1");
        var pageHost = UrlPolicy.RawHost(tab?.Url ?? core.Source);
        if (!BlockingPolicy.ShouldBlock(Settings.AdsBlockEnabled, Rules.RuleCount,
                e.ResourceContext == CoreWebView2WebResourceContext.Document, FetchDestination(e),
                Settings.IsHostAllowed(pageHost), Rules.IsBlocked(request.Uri))) return;
        e.Response = core.Environment.CreateWebResourceResponse(null, BlockingPolicy.BlockedStatusCode,
            BlockingPolicy.BlockedReasonPhrase, "Content-Type: " + BlockingPolicy.BlockedContentType);
        tab?.RecordBlocked();
    }

    /// <summary>Follows the system for the System theme, otherwise the resolved light or dark.</summary>
    private CoreWebView2PreferredColorScheme PreferredColorScheme => Settings.Theme == ThemeMode.System
        ? CoreWebView2PreferredColorScheme.Auto
        : _isDark ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;

    private void ApplyPreferredColorScheme()
    {
        foreach (var profile in KnownProfiles()) profile.PreferredColorScheme = PreferredColorScheme;
    }

    private void ApplyPreferredColorScheme(CoreWebView2 core) => core.Profile.PreferredColorScheme = PreferredColorScheme;

    // ---- navigation ------------------------------------------------------

    /// <summary>
    /// Takes typed text, a suggestion's address or selected page text. The home address shows the
    /// start page in this tab, another internal route goes to TryHandleInternalRoute, an address is
    /// loaded and anything else is searched with the chosen engine.
    /// </summary>
    public async Task NavigateAsync(BrowserTab tab, string input)
    {
        var text = (input ?? string.Empty).Trim();
        if (text.Length == 0) return;
        if (UrlPolicy.IsHomeUrl(text)) { ShowHome(tab); return; }
        if (TryHandleInternalRoute(text)) return;
        var url = UrlPolicy.NormalizeUrlInput(text);
        await LoadUrlAsync(tab, url.Length > 0 ? url : SearchUrl(Settings.Engine, text));
    }

    /// <summary>The engine's results page for the query.</summary>
    private static string SearchUrl(SearchEngine engine, string query)
    {
        var escaped = Uri.EscapeDataString(query);
        return engine switch
        {
            SearchEngine.Baidu => "https://www.baidu.com/s?wd=" + escaped,
            SearchEngine.Google => "https://www.google.com/search?q=" + escaped,
            SearchEngine.DuckDuckGo => "https://duckduckgo.com/?q=" + escaped,
            _ => "https://www.bing.com/search?q=" + escaped,
        };
    }

    private static string EngineName(SearchEngine engine) => engine switch
    {
        SearchEngine.Baidu => "百度",
        SearchEngine.Google => "Google",
        SearchEngine.DuckDuckGo => "DuckDuckGo",
        _ => "必应",
    };

    /// <summary>
    /// Loads an address that is already resolved into the tab, the start page included. A view
    /// that cannot be created is reported as ActivateTabAsync reports it.
    /// </summary>
    public async Task LoadUrlAsync(BrowserTab tab, string url)
    {
        if (!Tabs.Contains(tab)) return;
        if (UrlPolicy.IsHomeUrl(url)) { ShowHome(tab); return; }
        tab.Url = url;
        tab.Zoom = Settings.ZoomFor(url);
        if (!await TryEnsureViewAsync(tab)) return;
        SetViewZoom(tab);
        NavigateCoreIfNeeded(tab);
        UpdateVisibility();
        await EnforceResidencyAsync();
        PaneLayoutChanged?.Invoke(this, EventArgs.Empty);
        RaiseActivePageChanged();
        SaveSessionSoon();
    }

    /// <summary>Creates the tab's view; a failure is shown and reported, and gives false.</summary>
    private async Task<bool> TryEnsureViewAsync(BrowserTab tab)
    {
        try { await EnsureViewAsync(tab); return true; }
        catch (Exception ex)
        {
            Toast?.Invoke(this, "无法创建页面视图：" + ex.Message);
            RuntimeFailure?.Invoke(this, ex);
            return false;
        }
    }

    private void RaiseActivePageChanged()
    {
        OnPropertyChanged(nameof(IsSiteAllowed));
        OnPropertyChanged(nameof(ActiveZoomLabel));
        OnPropertyChanged(nameof(ActiveHost));
        OnPropertyChanged(nameof(ActiveIsSecure));
    }

    public void GoBack(BrowserTab tab)
    {
        if (tab.Core is { CanGoBack: true } core) core.GoBack();
    }

    public void GoForward(BrowserTab tab)
    {
        if (tab.Core is { CanGoForward: true } core) core.GoForward();
    }

    public void Stop(BrowserTab tab)
    {
        tab.Core?.Stop();
        tab.IsLoading = false;
    }

    /// <summary>
    /// A crashed tab gets a fresh view, a live one reloads, and a hibernated one wakes through
    /// ActivateTabAsync, which loads its address again.
    /// </summary>
    public void Reload(BrowserTab tab)
    {
        if (tab.IsCrashed) ReloadTabForCrash(tab);
        else if (tab.Core is { } core) core.Reload();
        else if (!tab.IsHome) _ = ActivateTabAsync(tab);
    }

    /// <summary>
    /// Turns the tab into the start page. Its view is released, which also stops whatever the page
    /// was playing.
    /// </summary>
    public void ShowHome(BrowserTab tab)
    {
        tab.Url = UrlPolicy.HomeUrl;
        tab.Title = string.Empty;
        tab.IsReader = false;
        tab.IsLoading = false;
        tab.IsCrashed = false;
        tab.Favicon = null;
        tab.Zoom = Settings.ZoomFor(tab.Url);
        DisposeView(tab);
        UpdateVisibility();
        PaneLayoutChanged?.Invoke(this, EventArgs.Empty);
        RaiseActivePageChanged();
        OnPropertyChanged(nameof(LiveTabCount));
        OnPropertyChanged(nameof(MemoryStateLabel));
        SaveSessionSoon();
    }

    /// <summary>
    /// Rows for the address box: the typed text as an address when it reads as one, matching
    /// bookmarks, then history, then a search row. Empty when suggestions are turned off.
    /// </summary>
    public IReadOnlyList<OmniSuggestion> Suggest(string text)
    {
        var query = (text ?? string.Empty).Trim();
        if (!Settings.AddressSuggestionsEnabled || query.Length == 0) return [];
        var rows = new List<OmniSuggestion>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var direct = UrlPolicy.NormalizeUrlInput(query);
        if (direct.Length > 0 && seen.Add(direct))
            rows.Add(new OmniSuggestion { Kind = SuggestionKind.Url, Url = direct, Title = direct, Detail = "打开网址" });
        foreach (var bookmark in Bookmarks.Entries.Where(item => item.Url.Contains(query, StringComparison.OrdinalIgnoreCase)
                     || item.Title.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(3))
        {
            if (!seen.Add(bookmark.Url)) continue;
            rows.Add(new OmniSuggestion { Kind = SuggestionKind.Bookmark, Url = bookmark.Url, Title = bookmark.Title,
                Detail = UrlPolicy.DisplayHost(bookmark.Url), Completion = CompletionFor(query, bookmark.Url) });
        }
        foreach (var entry in History.Search(query, 8))
        {
            if (rows.Count >= 8) break;
            if (!seen.Add(entry.Url)) continue;
            rows.Add(new OmniSuggestion { Kind = SuggestionKind.History, Url = entry.Url,
                Title = string.IsNullOrWhiteSpace(entry.Title) ? entry.Url : entry.Title,
                Detail = UrlPolicy.DisplayHost(entry.Url), Completion = CompletionFor(query, entry.Url) });
        }
        rows.Add(new OmniSuggestion { Kind = SuggestionKind.Search, Url = SearchUrl(Settings.Engine, query), Title = query,
            Detail = "使用" + EngineName(Settings.Engine) + "搜索" });
        return rows;
    }

    /// <summary>
    /// The rest of the address after the typed text: "git" before github.com gives "hub.com". Text
    /// without a slash completes a host, with or without "www."; text with one completes the address
    /// without its scheme. "" when the address does not start with the text.
    /// </summary>
    private static string CompletionFor(string typed, string url)
    {
        var schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
        var bare = schemeEnd < 0 ? url : url[(schemeEnd + 3)..];
        var forms = typed.Contains('/')
            ? new[] { bare.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? bare[4..] : bare, bare }
            : new[] { UrlPolicy.DisplayHost(url), UrlPolicy.RawHost(url) };
        foreach (var form in forms.Select(form => form.TrimEnd('/')))
        {
            if (form.Length > typed.Length && form.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                return form[typed.Length..];
        }
        return string.Empty;
    }

    // ---- tabs --------------------------------------------------------------

    /// <summary>Steps through the tabs, wrapping at both ends.</summary>
    public async Task SelectRelativeTabAsync(int delta)
    {
        if (Tabs.Count == 0) return;
        var index = _activeTab is null ? 0 : Math.Max(0, Tabs.IndexOf(_activeTab));
        await ActivateTabAsync(Tabs[((index + delta) % Tabs.Count + Tabs.Count) % Tabs.Count]);
    }

    /// <summary>Position 1 is the first tab; a position past the end does nothing.</summary>
    public async Task SelectTabAtAsync(int position)
    {
        if (position < 1 || position > Tabs.Count) return;
        await ActivateTabAsync(Tabs[position - 1]);
    }

    /// <summary>
    /// Pinned tabs move only among the pinned run at the start, and other tabs only after it.
    /// </summary>
    public void MoveTab(BrowserTab tab, int newIndex)
    {
        var from = Tabs.IndexOf(tab);
        if (from < 0) return;
        var pinned = Tabs.Count(other => other.IsPinned);
        var to = tab.IsPinned ? Math.Clamp(newIndex, 0, pinned - 1) : Math.Clamp(newIndex, pinned, Tabs.Count - 1);
        if (to == from) return;
        Tabs.Move(from, to);
        SaveSessionSoon();
    }

    /// <summary>
    /// A newly pinned tab goes to the end of the pinned run and an unpinned one right after it;
    /// both land at the count of the other pinned tabs.
    /// </summary>
    public void TogglePin(BrowserTab tab)
    {
        var from = Tabs.IndexOf(tab);
        if (from < 0) return;
        tab.IsPinned = !tab.IsPinned;
        var to = Tabs.Count(other => other.IsPinned && !ReferenceEquals(other, tab));
        if (to != from) Tabs.Move(from, to);
        SaveSessionSoon();
    }

    public void ToggleMute(BrowserTab tab)
    {
        tab.IsMuted = !tab.IsMuted;
        if (tab.Core is { } core) core.IsMuted = tab.IsMuted;
        SaveSessionSoon();
    }

    public async Task CloseTabsToRightAsync(BrowserTab keep)
    {
        var index = Tabs.IndexOf(keep);
        if (index < 0) return;
        // ToList copies the list, since CloseTabAsync changes Tabs.
        foreach (var tab in Tabs.Skip(index + 1).ToList()) await CloseTabAsync(tab);
        await ActivateTabAsync(keep);
    }

    /// <summary>
    /// Keeps the newest closed tabs for reopening. Private tabs and the start page are not kept.
    /// </summary>
    private void RememberClosed(BrowserTab tab)
    {
        if (tab.IsPrivate || tab.IsHome) return;
        _closedTabs.Insert(0, new ClosedTabSnapshot
        {
            Url = tab.Url, Title = tab.Title, ProfileName = tab.ProfileName, Zoom = tab.Zoom,
            ScrollY = tab.ScrollY, IsReader = tab.IsReader, IsDesktop = tab.IsDesktop,
        });
        if (_closedTabs.Count > SessionSnapshot.ClosedTabLimit)
            _closedTabs.RemoveRange(SessionSnapshot.ClosedTabLimit, _closedTabs.Count - SessionSnapshot.ClosedTabLimit);
        OnPropertyChanged(nameof(CanReopenClosed));
    }

    /// <summary>Opens the most recently closed tab again and activates it; null when none is kept.</summary>
    public async Task<BrowserTab?> ReopenClosedTabAsync()
    {
        if (_closedTabs.Count == 0) return null;
        var closed = _closedTabs[0];
        _closedTabs.RemoveAt(0);
        OnPropertyChanged(nameof(CanReopenClosed));
        var tab = AddTab(closed.Url, closed.Title, false, closed.IsDesktop, false, false, closed.Zoom, closed.ScrollY,
            closed.IsReader, string.IsNullOrWhiteSpace(closed.ProfileName) ? null : closed.ProfileName);
        await ActivateTabAsync(tab);
        return tab;
    }

    /// <summary>
    /// Desktop mode forces the desktop viewport: entering runs the script on the page now, and every
    /// later load runs it again (OnNavigationCompleted). Leaving reloads the page without it.
    /// </summary>
    public async Task ToggleDesktopAsync(BrowserTab tab)
    {
        if (tab.IsHome)
        {
            Toast?.Invoke(this, "请先打开网页");
            return;
        }
        tab.IsDesktop = !tab.IsDesktop;
        SaveSessionSoon();
        if (tab.Core is not { } core) return;
        try
        {
            if (!tab.IsDesktop) core.Reload();
            else if (!string.IsNullOrEmpty(Scripts.DesktopViewport)) await core.ExecuteScriptAsync(Scripts.DesktopViewport);
        }
        catch (Exception) { }
        Toast?.Invoke(this, tab.IsDesktop ? "已切换到电脑版网页" : "已恢复默认网页样式");
    }

    /// <summary>
    /// Leaves reader view through the exit script, or enters it through the reader script with the
    /// current reader settings; the tab is in reader mode only when that script says so.
    /// </summary>
    public async Task ToggleReaderAsync(BrowserTab tab)
    {
        if (tab.IsHome || tab.Core is not { } core)
        {
            Toast?.Invoke(this, "请先打开一篇文章");
            return;
        }
        try
        {
            if (tab.IsReader)
            {
                await core.ExecuteScriptAsync(Scripts.ReaderExit);
                tab.IsReader = false;
            }
            else
            {
                tab.IsReader = ScriptBundle.IsReaderStatus(UnwrapScriptString(
                    await core.ExecuteScriptAsync(Scripts.ReaderApply(Settings.Reader))));
                if (!tab.IsReader) Toast?.Invoke(this, "此页无法进入阅读模式");
            }
        }
        catch (Exception)
        {
            Toast?.Invoke(this, "阅读模式切换失败");
        }
        SaveSessionSoon();
    }

    /// <summary>
    /// Pauses or resumes blocking for the page's host. Resuming drops every list entry that covers
    /// the host, parent domains included, since IsHostAllowed matches those too.
    /// </summary>
    public void ToggleSiteAllow(BrowserTab tab)
    {
        var host = UrlPolicy.RawHost(tab.Url);
        if (host.Length == 0)
        {
            Toast?.Invoke(this, "请先打开网页");
            return;
        }
        var allowed = Settings.IsHostAllowed(host);
        if (allowed) Settings.BlockAllowHosts.RemoveAll(entry => host == entry || host.EndsWith("." + entry, StringComparison.Ordinal));
        else Settings.BlockAllowHosts.Add(host);
        SaveSettings();
        OnPropertyChanged(nameof(IsSiteAllowed));
        tab.Core?.Reload();
        Toast?.Invoke(this, allowed ? "已恢复此站的广告拦截" : "已在此站点暂停拦截");
    }

    // ---- zoom ------------------------------------------------------------

    /// <summary>
    /// After a load the tab takes the zoom stored for its host, or the default.
    /// </summary>
    private void SyncZoomToHost(BrowserTab tab)
    {
        tab.Zoom = Settings.ZoomFor(tab.Url);
        SetViewZoom(tab);
        if (ReferenceEquals(tab, _activeTab)) OnPropertyChanged(nameof(ActiveZoomLabel));
    }

    /// <summary>Writes tab.Zoom into the view without it counting as a user change.</summary>
    private void SetViewZoom(BrowserTab tab)
    {
        if (tab.View is not { } view) return;
        _suppressZoomPersist = true;
        try { view.ZoomFactor = tab.Zoom; }
        finally { _suppressZoomPersist = false; }
    }

    /// <summary>
    /// A zoom the user made in the page (Ctrl+wheel, Ctrl+plus) is taken into the tab and stored
    /// for the host. A change equal to the tab's zoom is the shell's own write arriving late.
    /// </summary>
    private void OnViewZoomChanged(BrowserTab tab, WebView2 view)
    {
        if (_suppressZoomPersist) return;
        var zoom = SiteZoomPolicy.Clamp(view.ZoomFactor);
        if (Math.Abs(zoom - tab.Zoom) < 0.001) return;
        tab.Zoom = zoom;
        StoreHostZoom(tab);
        if (ReferenceEquals(tab, _activeTab)) OnPropertyChanged(nameof(ActiveZoomLabel));
        SaveSessionSoon();
    }

    /// <summary>Private tabs and pages without a host leave the stored levels alone.</summary>
    private void StoreHostZoom(BrowserTab tab)
    {
        var host = UrlPolicy.RawHost(tab.Url);
        if (tab.IsPrivate || host.Length == 0) return;
        Settings.SiteZoomLevels[host] = tab.Zoom;
        Settings.SiteZoomLevels = SiteZoomPolicy.Normalize(Settings.SiteZoomLevels);
        SaveSettings();
    }

    public void ZoomIn(BrowserTab? tab = null) => ChangeZoom(tab, SiteZoomPolicy.StepUp);
    public void ZoomOut(BrowserTab? tab = null) => ChangeZoom(tab, SiteZoomPolicy.StepDown);
    public void ResetZoom(BrowserTab? tab = null) => ChangeZoom(tab, _ => SiteZoomPolicy.Reset());

    /// <summary>Without a tab the active one is zoomed.</summary>
    private void ChangeZoom(BrowserTab? tab, Func<double, double> step)
    {
        tab ??= _activeTab;
        if (tab is null) return;
        tab.Zoom = step(tab.Zoom);
        SetViewZoom(tab);
        StoreHostZoom(tab);
        if (ReferenceEquals(tab, _activeTab)) OnPropertyChanged(nameof(ActiveZoomLabel));
        SaveSessionSoon();
    }

    // ---- find, print, save ------------------------------------------------

    /// <summary>Searches the active page, with case sensitivity as last set.</summary>
    public void Find(string text, bool highlightAll = true)
    {
        if (_activeTab?.Core is not { } core) return;
        var options = core.Environment.CreateFindOptions();
        options.FindTerm = text;
        options.IsCaseSensitive = _findCaseSensitive;
        options.ShouldHighlightAllMatches = highlightAll;
        options.SuppressDefaultFindDialog = true;
        _ = core.Find.StartAsync(options);
    }

    public void FindNext() => _activeTab?.Core?.Find.FindNext();
    public void FindPrevious() => _activeTab?.Core?.Find.FindPrevious();
    public void StopFind() => _activeTab?.Core?.Find.Stop();
    public void SetFindCaseSensitive(bool caseSensitive) => _findCaseSensitive = caseSensitive;

    public void PrintActive()
    {
        if (_activeTab?.Core is { } core) core.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
        else Toast?.Invoke(this, "请先打开网页");
    }

    public void SavePageActive()
    {
        if (_activeTab?.Core is { } core) _ = core.ShowSaveAsUIAsync();
        else Toast?.Invoke(this, "请先打开网页");
    }
}
