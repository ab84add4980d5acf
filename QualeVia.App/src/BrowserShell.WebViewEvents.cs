/*
 * Handles the WebView2 events of each browser tab and pop-up: navigation start and completion,
 * address and title changes, favicons, context menus, new-window requests, crashes, downloads and
 * pop-up permission requests. Navigation shares the most state. OnNavigationStarting swaps an
 * address for the https form that SecurityPolicy.UpgradeToHttps returns, and records the original
 * in _httpsFallbacks and the tab id in _httpsRetried. OnNavigationCompleted clears both after a
 * success or a stop, or after a failure decides from the error status whether to load the stored
 * address.
 * The collections _suppressHistoryFor, _refreshAfterRestore and _pendingScroll hold per-tab
 * restore flags that the next completed navigation consumes once each. Pop-ups get the same
 * request, download and permission handling through AttachPopupHandlers, and every download is
 * named, possibly confirmed, listed in Downloads and saved unless it is private.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using QualeVia.Core.Models;
using QualeVia.Core.Policy;
using QualeVia.Core.Scripts;

namespace QualeVia.App;

public sealed partial class BrowserShell : INotifyPropertyChanged
{
    /// <summary>
    /// Returns the request's Sec-Fetch-Dest header. If reading the headers throws, it returns the
    /// empty string, so callers can compare the result without their own guard.
    /// </summary>
    private static string FetchDestination(CoreWebView2WebResourceRequestedEventArgs e)
    {
        try
        {
            return e.Request.Headers.GetHeader("Sec-Fetch-Dest");
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Runs before the engine navigates a tab. The home route is cancelled outright. With secure
    /// connections on, the first attempt at an upgradable address is cancelled and sent to its
    /// https form. Any other navigation marks the tab loading and resets its crash flag,
    /// blocked-page tracking and cleanup count.
    /// </summary>
    private void OnNavigationStarting(BrowserTab tab, CoreWebView2 core, CoreWebView2NavigationStartingEventArgs e)
    {
        if (UrlPolicy.IsHomeUrl(e.Uri))
        {
            // The home page is a route, not a URL: the engine never navigates to it.
            e.Cancel = true;
            return;
        }
        if (Settings.AlwaysUseSecureConnections)
        {
            string? secure = SecurityPolicy.UpgradeToHttps(e.Uri);
            // A null result means no secure form is offered, and the navigation goes ahead as
            // asked. The _httpsRetried check matters because the redirected https navigation
            // raises this event again. Finding the tab id there lets that second start proceed
            // instead of being upgraded and cancelled in a loop.
            if (secure is not null && !_httpsRetried.Contains(tab.Id))
            {
                // Try the secure address first; the original address is kept as the fallback.
                e.Cancel = true;
                // Keyed by tab id, so each tab holds at most one pending fallback.
                // OnNavigationCompleted reads it and removes it.
                _httpsFallbacks[tab.Id] = e.Uri;
                _httpsRetried.Add(tab.Id);
                // The cancelled start still completes, as OperationCanceled; its id tells that
                // completion apart from a stop of the https attempt.
                _httpsUpgradeStarts[tab.Id] = e.NavigationId;

                core.Navigate(secure);
                return;
            }
        }

        // Only navigations that actually proceed reach here, so cancelled home and upgrade
        // attempts never change the loading state or reset the tab.
        tab.IsLoading = true;
        // A crashed tab's view was hidden; a navigation that proceeds shows it again.
        if (tab.IsCrashed) { tab.IsCrashed = false; UpdateVisibility(); }
        tab.BeginBlockedPage();
        tab.CleanupCount = 0;
        // These notifications are raised whichever tab started loading, not only the active one,
        // so bindings re-read them on any tab's navigation.
        OnPropertyChanged(nameof(ActiveHost));
        OnPropertyChanged(nameof(ActiveIsSecure));
    }

    /// <summary>
    /// Declared async void because it is an event handler. The awaited script calls sit inside the
    /// try below, so their failures are swallowed rather than thrown to the dispatcher.
    /// </summary>
    private async void OnNavigationCompleted(BrowserTab tab, CoreWebView2 core, CoreWebView2NavigationCompletedEventArgs e)
    {
        tab.IsLoading = false;

        if (!e.IsSuccess)
        {
            // A pending restore id belongs to this page; if it never loads
            // there is no page for it to describe, and a stale id would mark
            // the next navigation as a restore.
            _suppressHistoryFor.Remove(tab.Id);
            _refreshAfterRestore.Remove(tab.Id);

            switch (e.WebErrorStatus)
            {
                // An aborted or cancelled navigation gets no retry and no fallback. Unless it is
                // the http start cancelled for an upgrade, it also drops both https markers, so
                // the next navigation is upgraded afresh and a later failure finds no stale
                // fallback.
                case CoreWebView2WebErrorStatus.ConnectionAborted:
                case CoreWebView2WebErrorStatus.OperationCanceled:
                    if (!(_httpsUpgradeStarts.TryGetValue(tab.Id, out ulong upgradeStart) && upgradeStart == e.NavigationId))
                    {
                        _httpsFallbacks.Remove(tab.Id);
                        _httpsRetried.Remove(tab.Id);
                    }
                    return;
            }

            // Only a navigation set up as an https upgrade has a stored fallback. Remove consumes
            // it, so one failure gets one answer.
            if (_httpsFallbacks.Remove(tab.Id, out string? insecure))
            {
                // The error status is first reduced to a fault class, and SecurityPolicy decides
                // from that class alone. For example, CertificateExpired becomes
                // CertificateInvalid; if the policy refuses that class, the tab stays on the
                // failed https page.
                if (!SecurityPolicy.AllowsCleartextFallback(ClassifySecureConnectionFault(e.WebErrorStatus)))
                {
                    // This fault must not be answered with a plain HTTP load; the http target
                    // is not navigated. The tab id leaves _httpsRetried, so a reload or the same
                    // address entered again is upgraded and refused again, not loaded over HTTP.
                    _httpsRetried.Remove(tab.Id);
                    tab.IsReader = false;
                    Toast?.Invoke(this, "安全连接证书无效，已阻止改用 HTTP 打开");
                    return;
                }

                // Marked before navigating, so the NavigationStarting raised for the http address
                // finds the id and does not upgrade it back to https.
                _httpsRetried.Add(tab.Id);
                // Surface the fallback: a user asking for secure connections must be
                // able to tell it happened.
                Toast?.Invoke(this, "安全连接不可用，已改用 HTTP 打开");
                core.Navigate(insecure);
                return;
            }

            // Plain HTTP back-off or a genuine failure: keep the normal error page.
            tab.IsReader = false;
            return;
        }

        // A successful load clears both https markers, so the next navigation in this tab is
        // upgraded afresh.
        _httpsFallbacks.Remove(tab.Id);
        _httpsRetried.Remove(tab.Id);
        UpdateHistoryCapability(tab, core);
        SyncZoomToHost(tab);

        // Restored tabs were recorded when they were first visited, so recording them
        // again here would move the history entry to more recent.
        if (!tab.IsPrivate && !tab.IsHome && !_suppressHistoryFor.Remove(tab.Id))
        {
            // History is saved on every recorded load, not batched, so an entry reaches disk as
            // soon as its page finishes.
            History.Record(tab.Url, tab.Title);
            History.Save();
            LibraryChanged?.Invoke(this, EventArgs.Empty);
        }

        // Remove both tests and clears the flag. The reload this triggers completes without the
        // flag, so it is not reloaded a second time.
        if (_refreshAfterRestore.Remove(tab.Id))
        {
            // A restored tab is reloaded once so that it actually shows its page.
            try { core.Reload(); } catch (Exception) { }
        }

        try
        {
            // Cookie consent notices; cosmetic only. A host the user has allowed runs nothing at all.
            if (Settings.CosmeticCleanupEnabled
                && !Settings.IsHostAllowed(UrlPolicy.RawHost(tab.Url))
                && !string.IsNullOrEmpty(Scripts.ContentCleanupStandard))
            {
                // The engine returns the script's value JSON-encoded. It passes through
                // UnwrapScriptString before ScriptBundle.ReadCount reads the cookieBanners value,
                // replacing the zero set when navigation started.
                string result = await core.ExecuteScriptAsync(Scripts.ContentCleanupStandard);
                tab.CleanupCount = ScriptBundle.ReadCount(UnwrapScriptString(result), "cookieBanners");
            }

            // The desktop viewport override must run after every document navigation.
            if (tab.IsDesktop && !string.IsNullOrEmpty(Scripts.DesktopViewport))
            {
                await core.ExecuteScriptAsync(Scripts.DesktopViewport);
            }

            // A restored tab scrolls back to where the user left it once the page is loaded.
            if (_pendingScroll.Remove(tab.Id) && tab.ScrollY > 0)
            {
                // Stated in the invariant format rather than interpolated, so a comma-decimal
                // culture yields the number a script expects rather than a comma inside it.
                string y = tab.ScrollY.ToString(
                    "0",
                    System.Globalization.CultureInfo.InvariantCulture);
                // A ScrollY of 1234 gives the script window.scrollTo(0,1234); whatever the user's
                // culture, since the format is invariant.
                await core.ExecuteScriptAsync("window.scrollTo(0," + y + ");");
            }

            if (tab.IsReader)
            {
                // A page the reader script cannot show takes the tab out of reader mode.
                string outcome = UnwrapScriptString(await core.ExecuteScriptAsync(Scripts.ReaderApply(Settings.Reader)));
                // The unwrapped outcome of the reader script is checked with
                // ScriptBundle.IsReaderStatus. Any outcome it does not accept clears IsReader, so
                // the page shows normally.
                if (!ScriptBundle.IsReaderStatus(outcome))
                {
                    tab.IsReader = false;
                }
            }
        }
        catch (Exception)
        {
        }

        // The navigated URL must be on disk before a crash or an unsaved close loses it.
        SaveSessionSoon();
    }

    // Maps the error of a failed navigation to the fault class that decides whether
    // falling back to HTTP is allowed.
    private static SecureConnectionFault ClassifySecureConnectionFault(CoreWebView2WebErrorStatus status)
    {
        switch (status)
        {
            case CoreWebView2WebErrorStatus.CannotConnect:
                return SecureConnectionFault.ConnectionRefused;
            case CoreWebView2WebErrorStatus.ConnectionAborted:
            case CoreWebView2WebErrorStatus.ConnectionReset:
            case CoreWebView2WebErrorStatus.Disconnected:
                return SecureConnectionFault.ConnectionReset;
            case CoreWebView2WebErrorStatus.Timeout:
                return SecureConnectionFault.Timeout;
            case CoreWebView2WebErrorStatus.ServerUnreachable:
                return SecureConnectionFault.ServerUnreachable;
            case CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse:
                return SecureConnectionFault.InvalidServerResponse;
            // All five certificate statuses, including an error in the client certificate, share
            // one class, so the fallback rule treats them alike.
            case CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect:
            case CoreWebView2WebErrorStatus.CertificateExpired:
            case CoreWebView2WebErrorStatus.CertificateIsInvalid:
            case CoreWebView2WebErrorStatus.CertificateRevoked:
            case CoreWebView2WebErrorStatus.ClientCertificateContainsErrors:
                return SecureConnectionFault.CertificateInvalid;
            case CoreWebView2WebErrorStatus.OperationCanceled:
                return SecureConnectionFault.Canceled;
            // Every status not listed above becomes Unknown, and the policy's rule for Unknown
            // decides.
            default:
                return SecureConnectionFault.Unknown;
        }
    }

    /// <summary>
    /// Mirrors the engine's current address into the tab. Empty sources and the home route are
    /// ignored. An unchanged address skips the bookmark lookup, favicon load and notifications. The
    /// comparison is ordinal, so a change in letter case alone counts as a new address.
    /// </summary>
    private void OnSourceChanged(BrowserTab tab, CoreWebView2 core)
    {
        string source = core.Source;
        if (string.IsNullOrEmpty(source) || UrlPolicy.IsHomeUrl(source)) return;

        if (!tab.Url.Equals(source, StringComparison.Ordinal))
        {
            tab.Url = source;
            tab.IsBookmarked = Bookmarks.Contains(source);
            // The cached favicon for the new address is shown until the page reports its own.
            tab.Favicon = FaviconCache.Load(source);
            OnPropertyChanged(nameof(IsSiteAllowed));
            OnPropertyChanged(nameof(ActiveHost));
            OnPropertyChanged(nameof(ActiveIsSecure));
        }
    }

    private void OnDocumentTitleChanged(BrowserTab tab, CoreWebView2 core)
    {
        string title = core.DocumentTitle;
        // Blank or whitespace titles are dropped, so a page that clears its title keeps showing
        // the last one.
        if (string.IsNullOrWhiteSpace(title)) return;

        tab.Title = title;

        // Home and private tabs keep no history.
        if (!tab.IsHome && !tab.IsPrivate)
        {
            // The title is filed under tab.Url, which OnSourceChanged keeps matched to the
            // engine's address.
            History.UpdateTitle(tab.Url, title);
        }
    }

    /// <summary>
    /// Reads the page's own favicon from WebView2 and stores it in the favicon cache, on disk only
    /// for a tab that is not private.
    /// </summary>
    private async Task OnFaviconChangedAsync(BrowserTab tab, CoreWebView2 core)
    {
        try
        {
            string source = core.Source;
            if (string.IsNullOrEmpty(source) || UrlPolicy.IsHomeUrl(source)) return;

            // A null stream means there is no icon to store, and the attempt ends with nothing
            // cached.
            Stream? icon = await core.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png);
            if (icon is null) return;

            // await using disposes the icon stream after SaveAsync has read it, and also when
            // SaveAsync throws.
            await using Stream stream = icon;
            ImageSource? bitmap = await FaviconCache.SaveAsync(source, icon, persist: !tab.IsPrivate);

            // The icon for a page the user navigated away from must not
            // stamp over the one they are now on.
            if (bitmap is not null && tab.Url.Equals(source, StringComparison.Ordinal))
            {
                tab.Favicon = bitmap;
            }
        }
        catch (Exception)
        {
            // Leaves the Browser's built-in icon in place; a page with no favicon is not a failure.
        }
    }

    /// <summary>
    /// Appends this browser's commands after the engine's own items. Each item captures the tab,
    /// the menu target and a PageCommand, and selecting it calls RunPageCommand with those values.
    /// </summary>
    private void OnContextMenuRequested(BrowserTab tab, CoreWebView2 core, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        CoreWebView2Environment environment = core.Environment;
        CoreWebView2ContextMenuTarget target = e.ContextMenuTarget;
        IList<CoreWebView2ContextMenuItem> items = e.MenuItems;

        // Default engine items stay first, followed by the items defined in
        // BrowserShell. Separating the custom group helps users identify the
        // command area.
        items.Add(environment.CreateContextMenuItem(string.Empty, null, CoreWebView2ContextMenuItemKind.Separator));

        // Link commands are added only when the right-clicked target carries a link, and selection
        // commands only when it has selected text.
        if (target.HasLinkUri)
        {
            items.Add(Item("在新标签页中打开链接", PageCommand.OpenInNewTab));
            items.Add(Item("在隐私标签页中打开链接", PageCommand.OpenInPrivateTab));
            items.Add(Item("复制链接地址", PageCommand.CopyLink));
        }

        if (target.HasSelection)
        {
            items.Add(Item("搜索所选内容", PageCommand.SearchSelection));
            items.Add(Item("复制所选内容", PageCommand.CopySelection));
        }

        // Favorites and Reading List are independent: the same URL can be both.
        // This entry always offers the dialog so an existing bookmark can be
        // edited without leaving the page.
        items.Add(Item(tab.IsBookmarked ? "编辑此页收藏…" : "收藏此页", PageCommand.AddToFavorites));
        items.Add(Item("保存到稍后阅读", PageCommand.SaveToReading));

        // Reader mode and per-site blocking are left off the home tab, which shows no site.
        if (!tab.IsHome)
        {
            items.Add(Item(tab.IsReader ? "退出阅读模式" : "进入阅读模式", PageCommand.ReaderMode));

            // The label is chosen from the current allow state of the page's raw host, and
            // ToggleSiteAllow flips that same state.
            bool allowed = Settings.IsHostAllowed(UrlPolicy.RawHost(tab.Url));
            items.Add(Item(allowed ? "恢复此站的广告拦截" : "在此站点暂停拦截", PageCommand.ToggleSiteBlocking));
        }

        // A local function, so every item closes over the same environment, tab and target. No
        // icon stream is given.
        CoreWebView2ContextMenuItem Item(string label, PageCommand command)
        {
            CoreWebView2ContextMenuItem menuItem = environment.CreateContextMenuItem(label, null, CoreWebView2ContextMenuItemKind.Command);
            menuItem.CustomItemSelected += (_, _) => RunPageCommand(tab, target, command);
            return menuItem;
        }
    }

    /// <summary>
    /// The when guards repeat the menu's conditions. A command whose target lacks a link or a
    /// selection matches no case and does nothing.
    /// </summary>
    private void RunPageCommand(BrowserTab tab, CoreWebView2ContextMenuTarget target, PageCommand command)
    {
        switch (command)
        {
            case PageCommand.OpenInNewTab when target.HasLinkUri:
                _ = NewTabAsync(target.LinkUri, isPrivate: false, activate: true, openedFromLink: false);
                break;
            case PageCommand.OpenInPrivateTab when target.HasLinkUri:
                _ = NewTabAsync(target.LinkUri, isPrivate: true, activate: true, openedFromLink: false);
                break;
            case PageCommand.CopyLink when target.HasLinkUri:
                SafeSetClipboard(target.LinkUri);
                break;
            case PageCommand.CopySelection when target.HasSelection:
                SafeSetClipboard(target.SelectionText);
                break;
            case PageCommand.SearchSelection when target.HasSelection:
                // The selected text is handed unchanged to NavigateAsync for this tab.
                _ = NavigateAsync(tab, target.SelectionText);
                break;
            case PageCommand.AddToFavorites:
                // The home tab has nothing to bookmark, so the toast ends the command before
                // anything is added.
                if (tab.IsHome)
                {
                    Toast?.Invoke(this, "请先打开网页");
                    return;
                }

                // An unbookmarked page is added first, so the editor raised through
                // EditBookmarkRequested always has an entry to work on.
                if (!Bookmarks.Contains(tab.Url))
                {
                    AddBookmark(tab, folderId: null, name: "", edit: false);
                }

                LibraryChanged?.Invoke(this, EventArgs.Empty);
                EditBookmarkRequested?.Invoke(this, tab);
                break;
            case PageCommand.SaveToReading:
                _ = CaptureReadingAsync(tab);
                break;
            case PageCommand.ReaderMode:
                _ = ToggleReaderAsync(tab);
                break;
            case PageCommand.ToggleSiteBlocking:
                ToggleSiteAllow(tab);
                break;
        }
    }

    /// <summary>
    /// Clipboard access can fail transiently when another process holds it,
    /// which made the actions appear unresponsive.
    /// </summary>
    private static void SafeSetClipboard(string value)
    {
        try
        {
            Clipboard.SetText(value ?? string.Empty);
        }
        catch (Exception)
        {
            // Clipboard temporarily locked by another process; safe to ignore.

        }
    }

    /// <summary>
    /// A new window either becomes a tab, becomes a pop-up window (OAuth), or is handed to the
    /// OS to launch the app that owns its scheme, depending on the target address.
    /// </summary>
    private void OnNewWindowRequested(BrowserTab tab, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // A missing address is treated as the empty string on every path below.
        string uri = e.Uri ?? string.Empty;
        CoreWebView2WindowFeatures? features = e.WindowFeatures;

        // A blank target opens as a pop-up that the opener navigates itself.
        if (OAuthPolicy.IsBlankTarget(uri))
        {
            _ = OpenWebPopupAsync(tab, e, uri, features, isBlankTarget: true);
            return;
        }

        // Non-web schemes go to the application the operating system has registered for them.
        if (OAuthPolicy.ShouldHandOffToSystem(uri))
        {
            // Handled is set before the prompt is queued. With no NewWindow assigned, the engine
            // opens no window of its own for this request.
            e.Handled = true;
            // Asked from the event loop, so the engine's request is not held by a modal prompt.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                // The scheme's application is started only when the user answers Yes.
                if (ConfirmExternalScheme(uri)) LaunchExternalScheme(uri);
            }));
            return;
        }

        // The requested window features decide between a pop-up, such as a sign-in window,
        // and an ordinary new tab.
        if (OAuthPolicy.ShouldOpenAsPopup(features != null && features.HasSize, features != null && features.HasPosition, features is { ShouldDisplayMenuBar: false }, features is { ShouldDisplayToolbar: false }, features is { ShouldDisplayStatus: false }, uri))
        {
            _ = OpenWebPopupAsync(tab, e, uri, features, isBlankTarget: false);
            return;
        }

        // Anything else opens in a new tab.
        e.Handled = true;
        // The new tab takes the opener's private mode.
        _ = NewTabAsync(uri, tab.IsPrivate, activate: true, openedFromLink: true);
    }

    /// <summary>
    /// Asks the user whether a page may open the application registered for a non-web scheme.
    /// </summary>
    private static bool ConfirmExternalScheme(string uri)
    {
        // The prompt shows the full address under the fixed message and makes No the default
        // button, so pressing Enter declines.
        const string message = "此网页要打开外部应用程序：\n";
        const string caption = "打开外部应用";
        // With a main window the box is owned by it and stays above it; without one it is shown
        // unowned.
        Window? owner = Application.Current?.MainWindow;
        MessageBoxResult answer = owner is not null
            ? MessageBox.Show(owner, message + uri, caption, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            : MessageBox.Show(message + uri, caption, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        return answer == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Starts the operating system's own handler for a non-web scheme.
    /// </summary>
    private static void LaunchExternalScheme(string uri)
    {
        try
        {
            // UseShellExecute passes the address to the shell, which starts whatever application
            // is registered for its scheme.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = uri,
                UseShellExecute = true,
            });
        }
        catch (Exception)
        {
            // No handler installed for this scheme; a failed launch is not an error.
        }
    }

    /// <summary>
    /// Opens a pop-up window that shares the opener's profile. The new-window request is
    /// held by a deferral until the pop-up's WebView2 is ready.
    /// </summary>
    private async Task OpenWebPopupAsync(BrowserTab parent, CoreWebView2NewWindowRequestedEventArgs e, string uri, CoreWebView2WindowFeatures? features, bool isBlankTarget)
    {
        // The deferral keeps the engine waiting for NewWindow until the pop-up's core exists. It
        // is completed in finally on every path, including failure.
        CoreWebView2Deferral deferral = e.GetDeferral();
        try
        {
            // ConfigureAwait(true) keeps each continuation on the UI thread, where the WPF window
            // is created and shown.
            CoreWebView2Environment environment = await GetEnvironmentAsync().ConfigureAwait(true);

            WebPopupWindow popup = new(environment, parent.IsPrivate, features, parent.ProfileName)
            {
                Owner = Application.Current.MainWindow,
            };
            // New-window requests made inside this pop-up go to OpenNestedPopupAsync, with this
            // pop-up as their owner.
            popup.PopupRequested = nested => OpenNestedPopupAsync(popup, nested);
            popup.Show();

            // The window is shown before its core is initialized, and the core is only handed to
            // the engine once InitializeAsync has returned it.
            CoreWebView2 core = await popup.InitializeAsync().ConfigureAwait(true);

            // The pop-up gets the same settings as the tabs; the engine takes settings made before
            // NewWindow is set, and request handling only when it is added after.
            ApplyCoreSettings(core);

            // Assigning NewWindow before the deferral completes gives the requested window to this
            // core instead of one the engine would create.
            e.NewWindow = core;
            e.Handled = true;
            AttachPopupHandlers(core, parent.IsPrivate);

            popup.Activate();
            // A blank target is navigated by its opener, so only a page-requested address is loaded here.
            if (!isBlankTarget && uri.Length > 0) core.Navigate(uri);
        }
        catch (Exception)
        {
            // If the pop-up cannot be created, the address opens in a tab instead.
            e.Handled = true;
            // An empty address opens the home route in the replacement tab.
            _ = NewTabAsync(uri.Length > 0 ? uri : UrlPolicy.HomeUrl, parent.IsPrivate, activate: true, openedFromLink: false);
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// A new window a pop-up itself asks for: the same rule, one level down, opening
    /// from the pop-up rather than the tab it started from.
    /// </summary>
    private async Task OpenNestedPopupAsync(WebPopupWindow owner, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Follows the same deferral pattern as OpenWebPopupAsync. The nested window is owned by
        // the pop-up that asked for it, and takes that pop-up's private mode and profile name.
        CoreWebView2Deferral deferral = e.GetDeferral();
        try
        {
            string uri = e.Uri ?? string.Empty;

            // IsPrivate is the pop-up's mode, inherited from the tab that opened it.
            CoreWebView2Environment environment = await GetEnvironmentAsync().ConfigureAwait(true);

            WebPopupWindow nested = new(environment, owner.IsPrivate, e.WindowFeatures, owner.ProfileName)
            {
                Owner = owner,
            };
            // Each nested pop-up routes its own requests back here with itself as owner, so
            // pop-ups can open pop-ups at any depth.
            nested.PopupRequested = pending => OpenNestedPopupAsync(nested, pending);
            nested.Show();

            CoreWebView2 core = await nested.InitializeAsync().ConfigureAwait(true);
            ApplyCoreSettings(core);

            e.NewWindow = core;
            e.Handled = true;
            AttachPopupHandlers(core, owner.IsPrivate);

            nested.Activate();
            if (!OAuthPolicy.IsBlankTarget(uri)) core.Navigate(uri);
        }
        catch (Exception)
        {
            // On failure Handled is set with no NewWindow, so the request opens nothing here and
            // no tab is opened in its place.
            e.Handled = true;
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// Sets a pop-up core's engine settings and attaches request, download and permission handlers.
    /// Autofill and password saving are off in core.Settings, while at profile level they follow
    /// Settings.AutofillEnabled. The tracking level is SecurityPolicy's mapping of the user's
    /// setting, cast to the engine enum.
    /// </summary>
    public void ConfigurePopupCore(CoreWebView2 core, bool isPrivate)
    {
        ApplyCoreSettings(core);
        AttachPopupHandlers(core, isPrivate);
    }

    /// <summary>The engine settings tabs and pop-ups share.</summary>
    private void ApplyCoreSettings(CoreWebView2 core)
    {
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDevToolsEnabled = true;
        core.Settings.IsSwipeNavigationEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Profile.IsGeneralAutofillEnabled = Settings.AutofillEnabled;
        core.Profile.IsPasswordAutosaveEnabled = Settings.AutofillEnabled;
        core.Profile.PreferredTrackingPreventionLevel = (CoreWebView2TrackingPreventionLevel)SecurityPolicy.WebViewTrackingLevel(Settings.TrackingPrevention);
        _profile = core.Profile;
        ApplyPreferredColorScheme(core);
    }

    private void AttachPopupHandlers(CoreWebView2 core, bool isPrivate)
    {
        // Same request gate the main shell uses.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (_, args) => ApplyRequestPolicy(core, args, null);
        // Pop-up downloads have no origin tab, so the empty-tab cleanup in HandleDownloadStarting
        // never applies to them.
        core.DownloadStarting += (_, args) => HandleDownloadStarting(origin: null, isPrivate: isPrivate, args);
        // A pop-up page that asks for camera or notifications gets an answer as well.
        core.PermissionRequested += (_, args) => OnPopupPermissionRequested(isPrivate, args);
    }

    /// <summary>
    /// Marks the tab, hides its view so the crash overlay shows, and tells the user. The view is
    /// rebuilt later, when ReloadTabForCrash is called.
    /// </summary>
    private void OnProcessFailed(BrowserTab tab, CoreWebView2ProcessFailedEventArgs e)
    {
        tab.IsCrashed = true;
        tab.IsLoading = false;
        UpdateVisibility();

        Toast?.Invoke(this, "页面进程已结束，按刷新重新加载");
    }

    /// <summary>
    /// Clears the crash flag, disposes the dead view, then activates the tab again through
    /// ActivateTabAsync.
    /// </summary>
    public void ReloadTabForCrash(BrowserTab tab)
    {
        tab.IsCrashed = false;
        DisposeView(tab);
        _ = ActivateTabAsync(tab);
    }

    // ---- downloads -------------------------------------------------------

    /// <summary>
    /// Saves every download into the downloads folder under a sanitized, unique file name
    /// and lists it with its progress.
    /// </summary>
    private void HandleDownloadStarting(BrowserTab? origin, bool isPrivate, CoreWebView2DownloadStartingEventArgs e)
    {
        CoreWebView2DownloadOperation operation = e.DownloadOperation;

        // The engine's proposed file name, when there is one, goes to SanitizeFileName together
        // with a name guessed from the download address.
        string suggested = DownloadPolicy.SanitizeFileName(
            string.IsNullOrWhiteSpace(e.ResultFilePath) ? null : Path.GetFileName(e.ResultFilePath),
            DownloadPolicy.GuessFileName(operation.Uri));

        // A candidate counts as taken if a file of that name already exists in the downloads
        // folder, or if a listed download targets that path. The path comparison ignores case. As
        // a result, two downloads started together do not get the same path before either file
        // exists.
        string target = Path.Combine(AppPaths.DownloadsFolder, DownloadPolicy.UniqueName(suggested,
            candidate => File.Exists(Path.Combine(AppPaths.DownloadsFolder, candidate))
                         || Downloads.Any(d => d.Path.Equals(Path.Combine(AppPaths.DownloadsFolder, candidate), StringComparison.OrdinalIgnoreCase))));

        // TotalBytesToReceive is null when the size is unknown, and is stored as 0.
        DownloadRecord record = new()
        {
            SourceUrl = operation.Uri,
            FileName = Path.GetFileName(target),
            FilePath = target,
            State = DownloadState.Downloading,
            TotalBytes = (long)(operation.TotalBytesToReceive ?? 0),
            ReceivedBytes = operation.BytesReceived,
        };

        // Confirmed here, while the download is still held at this event: a download the answer
        // refuses is cancelled before anything is written. Private downloads are asked about too,
        // since they are written to the same folder.
        if (DownloadPolicy.IsPotentiallyDangerous(record.FileName)
            && ConfirmDangerousDownload is { } confirm
            && !confirm(record))
        {
            // Setting Cancel together with Handled drops the download without any engine UI,
            // before a byte is written.
            e.Cancel = true;
            e.Handled = true;
            return;
        }

        // ResultFilePath fixes where the file is written. Handled keeps the engine's own download
        // UI hidden, so this list is the only one shown.
        e.ResultFilePath = target;
        e.Handled = true;

        // Private downloads appear in the list for this session only and are never written to
        // DownloadsStore.
        if (!isPrivate)
        {
            DownloadsStore.Add(record);
            DownloadsStore.Save();
        }

        DownloadRow row = new(record)
        {
            Operation = operation,
            IsPrivate = isPrivate,
        };
        // Inserted at index 0, so the newest download is listed first.
        Downloads.Insert(0, row);

        OnPropertyChanged(nameof(DownloadCount));
        OnPropertyChanged(nameof(ActiveDownloadCount));

        // Both handlers capture the row, the record and the operation for the life of the
        // download.
        operation.BytesReceivedChanged += (_, _) => { UpdateDownloadProgress(row, operation); if (!isPrivate) SaveDownloadsSoon(); };
        operation.StateChanged += (_, _) =>
        {
            // Any engine state other than Completed or Interrupted counts as InProgress.
            DownloadState state = operation.State switch
            {
                CoreWebView2DownloadState.Completed => DownloadState.Completed,
                CoreWebView2DownloadState.Interrupted => DownloadState.Failed,
                _ => DownloadState.Downloading,
            };

            // A download the user paused still reports InProgress.
            if (record.IsUserPaused && state == DownloadState.Downloading)
            {
                state = DownloadState.Paused;
            }

            // DownloadPolicy.Apply combines the stored state with the new one instead of assigning
            // it, so its rules decide which transitions stick.
            record.State = DownloadPolicy.Apply(record.State, state);
            if (state == DownloadState.Completed)
            {
                // The completion time is UTC in Unix seconds, taken when the Completed state is
                // reported.
                record.CompletedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }

            UpdateDownloadProgress(row, operation);
            row.Refresh();

            OnPropertyChanged(nameof(ActiveDownloadCount));
            // Every state change saves the store again for a download that is not private.
            if (!isPrivate) DownloadsStore.Save();
        };

        // A link that opened a fresh tab but turned out to be a download leaves behind an
        // empty, untitled tab that holds the link's address and has shown no page: its engine
        // has committed nothing past about:blank. Closing it from the event loop sidesteps
        // removing a tab that is in the middle of handling its own navigation.
        if (origin is not null && origin.OpenedFromLink && !origin.IsPinned
            && origin.Core?.Source is null or "" or "about:blank"
            && string.IsNullOrWhiteSpace(origin.Title))
        {
            BrowserTab transient = origin;
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                // Checked again when the queued action runs, because the tab may have been closed
                // in the meantime.
                if (Tabs.Contains(transient)) _ = CloseTabAsync(transient);
            }));
        }

        Toast?.Invoke(this, "开始下载：" + record.FileName);
    }

    /// <summary>
    /// Raised for a route the engine cannot act on itself, such as the History page.
    /// </summary>
    public event EventHandler<InternalRoute>? InternalRouteRequested;

    /// <summary>
    /// Routes this browser's own internal pages. Returns false for anything that is
    /// ordinary web content, which carries on with the normal address flow.
    /// </summary>
    public bool TryHandleInternalRoute(string url)
    {
        // Parse maps the address to a route, and None means ordinary web content. Home shows in
        // the active tab when there is one. Every other route is raised through
        // InternalRouteRequested for the window to show.
        InternalRoute route = InternalRoutePolicy.Parse(url);
        switch (route)
        {
            case InternalRoute.None:
                return false;
            case InternalRoute.Home:
                // With no active tab, the home route is still reported as handled, so it never
                // reaches the engine.
                if (_activeTab is not null) ShowHome(_activeTab);
                return true;
            default:
                InternalRouteRequested?.Invoke(this, route);
                return true;
        }
    }

    /// <summary>
    /// Exits the active page's own HTML5 fullscreen. Returns false when the page has no
    /// element in fullscreen.
    /// </summary>
    public bool ExitHtmlFullScreen()
    {
        CoreWebView2? core = _activeTab?.Core;
        if (core is null || !core.ContainsFullScreenElement)
        {
            return false;
        }

        try
        {
            // The script is not awaited, so true is returned as soon as the exit is requested. The
            // script checks for a fullscreen element and an exitFullscreen function before calling
            // it, and otherwise evaluates to 0.
            core.ExecuteScriptAsync("document.fullscreenElement && document.exitFullscreen ? document.exitFullscreen() : 0;");
        }
        catch (Exception)
        {
        }
        return true;
    }

    /// <summary>
    /// Asks the user before an executable, script or shortcut from a page lands on their disk.
    /// The return value is the answer: true lets the download go through, false cancels it
    /// while WebView2 is still waiting on the event.
    /// </summary>
    public Func<DownloadRecord, bool>? ConfirmDangerousDownload { get; set; }

    private static void UpdateDownloadProgress(DownloadRow row, CoreWebView2DownloadOperation operation)
    {
        // The total is only allowed to grow.
        row.Record.TotalBytes = Math.Max(row.Record.TotalBytes, (long)(operation.TotalBytesToReceive ?? 0));
        // Received bytes are clamped to zero or more.
        row.Record.ReceivedBytes = Math.Max(0, operation.BytesReceived);
        row.Refresh();
    }

    // ---- per-site permissions --------------------------------------------

    /// <summary>
    /// Answers a permission request from a pop-up window. A saved answer for the origin settles it
    /// on the spot outside private mode; otherwise the choice goes to the same prompt the tabs use,
    /// and a remembered answer is stored the same way.
    /// </summary>
    private void OnPopupPermissionRequested(bool isPrivate, CoreWebView2PermissionRequestedEventArgs e)
    {
        // The origin is derived from the request address. It is the key under which answers are
        // looked up and saved.
        string origin = SitePermissionPolicy.OriginFromUrl(e.Uri);
        // Only these five engine kinds map to a site permission. Any other kind is denied at once,
        // without a prompt.
        SitePermissionKind? kind = e.PermissionKind switch
        {
            CoreWebView2PermissionKind.Camera => SitePermissionKind.Camera,
            CoreWebView2PermissionKind.Microphone => SitePermissionKind.Microphone,
            CoreWebView2PermissionKind.Geolocation => SitePermissionKind.Location,
            CoreWebView2PermissionKind.Notifications => SitePermissionKind.Notifications,
            CoreWebView2PermissionKind.ClipboardRead => SitePermissionKind.Clipboard,
            _ => null,
        };
        if (kind is null)
        {
            e.State = CoreWebView2PermissionState.Deny;
            return;
        }

        // A saved answer counts only outside private mode, so a private pop-up always goes to the
        // prompt.
        if (!isPrivate && Settings.PermissionFor(origin, kind.Value) is { } standing)
        {
            e.State = standing ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            return;
        }

        EventHandler<PermissionPromptEventArgs>? prompt = PermissionPrompt;
        // With no prompt handler attached, the request is denied rather than left pending.
        if (prompt is null)
        {
            e.State = CoreWebView2PermissionState.Deny;
            return;
        }

        // The deferral holds the engine's request until Answer runs, which may be long after this
        // method returns. Answer sets the state, and outside private mode saves a remembered
        // choice through RememberPermission and SaveSettings. Only then does it complete the
        // deferral.
        CoreWebView2Deferral deferral = e.GetDeferral();
        try
        {
            PermissionPromptEventArgs ask = new()
            {
                Origin = origin,
                Kind = kind.Value,
                IsPrivate = isPrivate,
            };
            ask.Answer = (allowed, remember) =>
            {
                e.State = allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                if (remember && !isPrivate)
                {
                    Settings.RememberPermission(origin, kind.Value, allowed);
                    SaveSettings();
                }
                deferral.Complete();
            };
            prompt(this, ask);
        }
        catch (Exception)
        {
            // If raising the prompt throws, the request is denied and the deferral completed, so
            // it is not left pending.
            e.State = CoreWebView2PermissionState.Deny;
            deferral.Complete();
        }
    }
}
