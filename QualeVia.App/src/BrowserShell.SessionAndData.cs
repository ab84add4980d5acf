/*
 * Answers WebView2 permission requests: it uses a remembered per-origin answer when there is one,
 * and otherwise raises a prompt event whose callback settles the request later. It also saves
 * non-private tabs as a session snapshot, puts background tabs chosen by a residency policy to
 * sleep, clears selected browsing data in every known WebView2 profile, and installs extension
 * packages. The parts share Tabs, _activeTab, _paneTabs and Settings. A permission request stays
 * pending until its deferral is completed. The residency pass is guarded against re-entry.
 * Clearing may create a hidden temporary view, which is always disposed at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using QualeVia.Core.Models;
using QualeVia.Core.Policy;
using QualeVia.Core.Storage;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace QualeVia.App
{
    public sealed partial class BrowserShell : INotifyPropertyChanged
    {
        /// <summary>
        /// Only five WebView2 permission kinds are mapped. For those, private tabs skip stored
        /// answers, and the final state comes from either the stored answer or the prompt's Answer
        /// callback.
        /// </summary>
        private void OnPermissionRequested(BrowserTab tab, CoreWebView2PermissionRequestedEventArgs e)
        {
            string origin = SitePermissionPolicy.OriginFromUrl(e.Uri);
            SitePermissionKind? kind = e.PermissionKind switch
            {
                CoreWebView2PermissionKind.Notifications => SitePermissionKind.Notifications,
                CoreWebView2PermissionKind.Camera => SitePermissionKind.Camera,
                CoreWebView2PermissionKind.Microphone => SitePermissionKind.Microphone,
                CoreWebView2PermissionKind.Geolocation => SitePermissionKind.Location,
                CoreWebView2PermissionKind.ClipboardRead => SitePermissionKind.Clipboard,
                _ => null
            };
            // Any other permission kind is denied at once, with no prompt and nothing stored.
            if (kind == null) { e.State = CoreWebView2PermissionState.Deny; return; }
            // Private tabs never read remembered answers, so they are always prompted when a
            // handler exists.
            if (!tab.IsPrivate)
            {
                bool? remembered = Settings.PermissionFor(origin, kind.Value);
                // A stored true allows and a stored false denies; null means no decision yet, so
                // control falls through to the prompt.
                if (remembered is { } allowed) { e.State = allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny; return; }
            }
            // Copying the event into a local means the null check and the call use the same
            // delegate.
            EventHandler<PermissionPromptEventArgs> prompt = PermissionPrompt;
            // With no subscriber the request is denied rather than left pending.
            if (prompt == null) { e.State = CoreWebView2PermissionState.Deny; return; }
            // The deferral lets the answer arrive after this handler returns; the request stays
            // open until Complete is called.
            CoreWebView2Deferral deferral = e.GetDeferral();
            try
            {
                PermissionPromptEventArgs args = new()
                {
                    Origin = origin, Kind = kind.Value, IsPrivate = tab.IsPrivate,
                    Answer = (allowed, remember) =>
                    {
                        e.State = allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                        // A remember request is ignored for private tabs; otherwise the choice is
                        // stored and settings are written at once.
                        if (remember && !tab.IsPrivate) { Settings.RememberPermission(origin, kind.Value, allowed); SaveSettings(); }
                        deferral.Complete();
                    }
                };
                // If a subscriber throws, the catch denies the request and completes the deferral,
                // so the request is not left pending.
                prompt(this, args);
            }
            catch (Exception) { e.State = CoreWebView2PermissionState.Deny; deferral.Complete(); }
        }

        /// <summary>
        /// Stop followed by Start restarts the timer's interval, so repeated calls keep pushing its
        /// next tick back.
        /// </summary>
        public void SaveSessionSoon() { _saveTimer.Stop(); _saveTimer.Start(); }
        /// <summary>
        /// Cancels any pending tick before writing the session at once.
        /// </summary>
        public void SaveSessionNow() { _saveTimer.Stop(); PersistSession(); }

        private void PersistSession()
        {
            // Private tabs are never written to the session file.
            List<BrowserTab> persistent = Tabs.Where(tab => !tab.IsPrivate).ToList();
            // The index refers to the filtered list. Tabs [A, P (private), B] with B active give
            // persistent [A, B] and index 1. A private active tab, or an IndexOf of -1, gives 0.
            int activeIndex = _activeTab != null && !_activeTab.IsPrivate
                ? Math.Max(0, persistent.IndexOf(_activeTab)) : 0;
            // The Sanitized() result, not the raw snapshot, is what gets saved.
            SessionSnapshot snapshot = new SessionSnapshot
            {
                Tabs = persistent.Select(tab => new TabSnapshot { Url = tab.Url, Title = tab.Title, IsDesktop = tab.IsDesktop,
                    IsPinned = tab.IsPinned, IsMuted = tab.IsMuted, IsReader = tab.IsReader, Zoom = tab.Zoom, ScrollY = tab.ScrollY, ProfileName = tab.ProfileName, Pane = tab.PaneIndex }).ToList(),
                ActiveIndex = activeIndex,
                SplitEnabled = SplitEnabled,
                ActivePane = _activePane,
                Window = WindowBounds,
                ClosedTabs = _closedTabs.ToList()
            }.Sanitized();
            JsonStore.Save(AppPaths.SessionPath, snapshot);
        }

        private void OnTabPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is not BrowserTab tab) return;
            // The bookmark flag is recomputed on every URL change, and home tabs never count as
            // bookmarked.
            if (e.PropertyName == nameof(BrowserTab.Url)) tab.IsBookmarked = !tab.IsHome && Bookmarks.Contains(tab.Url);
            // A change in one tab's blocked count is re-raised as a change of the shell's
            // TotalBlocked.
            if (e.PropertyName == nameof(BrowserTab.BlockedCount)) OnPropertyChanged(nameof(TotalBlocked));
        }

        /// <summary>
        /// Skips home tabs and tabs without a live core. It navigates only when the core's source
        /// differs by ordinal comparison, so an unchanged URL is not reloaded; navigation errors
        /// are ignored.
        /// </summary>
        private void NavigateCoreIfNeeded(BrowserTab tab)
        {
            CoreWebView2 core = tab.Core;
            if (core == null || tab.IsHome) return;
            try
            {
                if (!core.Source.Equals(tab.Url, StringComparison.Ordinal)) core.Navigate(tab.Url);
            }
            catch (Exception) { }
        }

        private void UpdateHistoryCapability(BrowserTab tab, CoreWebView2 core)
        {
            tab.CanGoBack = core.CanGoBack;
            tab.CanGoForward = core.CanGoForward;
        }

        private void UpdateVisibility()
        {
            // A view is Visible only for a non-home, uncrashed tab shown in pane 0, or in pane 1
            // while split view is on; every other view is Hidden, so the crash overlay shows.
            foreach (BrowserTab tab in Tabs)
                if (tab.View != null)
                    tab.View.Visibility = !tab.IsHome && !tab.IsCrashed && (tab == _paneTabs[0] || (SplitEnabled && tab == _paneTabs[1])) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Applies automatic RAM residency without closing tabs: background
        /// tabs chosen by the residency policy have their scroll position
        /// recorded for restoration, then their WPF + WebView2 controls are
        /// disposed.
        /// </summary>
        public Task RefreshResidencyAsync() => EnforceResidencyAsync();

        /// <summary>The rule-driven residency pass. It never closes a tab.</summary>
        private async Task EnforceResidencyAsync()
        {
            // The flag makes a call that starts while a pass is suspended in an await return at
            // once instead of running a second pass.
            if (_enforcingResidency) return;
            _enforcingResidency = true;
            try
            {
                MemoryPressureLevel pressure = MemoryPressureMonitor.Sample();
                List<TabResidencyCandidate> candidates = Tabs.Select(tab => new TabResidencyCandidate(
                    tab.Id.ToString(), tab.IsHome, tab.LastActiveTicks)).ToList();
                // The policy chooses which ids to hibernate from the candidates, the active id,
                // the live-tab budget, the sampled memory pressure and the hibernation setting.
                TabResidencyPlan plan = TabResidencyPolicy.Evaluate(
                    candidates, _activeTab?.Id.ToString(), Settings.LiveTabBudget, pressure, Settings.TabHibernationEnabled);
                // Tabs showing in either pane are protected even if the plan lists them.
                HashSet<string> protectedIds = _paneTabs.Where(tab => tab != null)
                    .Select(tab => tab.Id.ToString()).ToHashSet(StringComparer.Ordinal);
                foreach (string id in plan.Hibernate)
                {
                    BrowserTab tab = Tabs.FirstOrDefault(candidate => candidate.Id.ToString() == id);
                    // Skips ids whose tab has since closed, tabs that already have no view, and
                    // pane tabs.
                    if (tab == null || tab.View == null || protectedIds.Contains(id)) continue;
                    // Scroll is read before disposal because the script needs the live core.
                    await CaptureScrollAsync(tab).ConfigureAwait(true);
                    // A tab put into a pane while the capture was awaited is showing now.
                    if (_paneTabs.Contains(tab)) continue;
                    DisposeView(tab);
                    tab.IsHibernated = true;
                    tab.HibernatedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                }
            }
            finally { _enforcingResidency = false; }
            // These notifications are raised only after a pass finishes without throwing, not on
            // the early re-entry return.
            OnPropertyChanged(nameof(LiveTabCount));
            OnPropertyChanged(nameof(MemoryStateLabel));
        }

        private async Task CaptureScrollAsync(BrowserTab tab)
        {
            CoreWebView2 core = tab.Core;
            if (core == null) return;
            try
            {
                // ExecuteScriptAsync returns JSON, so the string result arrives quoted, such as
                // "\"240\"". It is unwrapped to 240 and parsed with the invariant culture. Any
                // failure leaves ScrollY unchanged.
                string raw = await core.ExecuteScriptAsync("String(Math.max(0, Math.round(window.scrollY || 0)))").ConfigureAwait(true);
                if (double.TryParse(UnwrapScriptString(raw), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    tab.ScrollY = value;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Clears tab.View first and then detaches the control from its parent panel and both
        /// content hosts before disposing it; dispose errors are ignored.
        /// </summary>
        public void DisposeView(BrowserTab tab)
        {
            if (tab.View == null) return;
            WebView2 view = tab.View;
            tab.View = null;
            if (view.Parent is Panel parentPanel) parentPanel.Children.Remove(view);
            _contentHost?.Children.Remove(view);
            _secondaryContentHost?.Children.Remove(view);
            try { view.Dispose(); } catch (Exception) { }
        }

        public async Task ClearBrowsingDataAsync(BrowsingDataKinds kinds)
        {
            // An empty selection does nothing and shows no toast.
            if (kinds == BrowsingDataKinds.None) return;
            List<CoreWebView2Profile> profiles = KnownProfiles();
            WebView2 temporary = null;
            try
            {
                // When no profile is reachable, a hidden temporary view is created so the active
                // profile's store can still be cleared.
                if (profiles.Count == 0)
                {
                    temporary = await CreateTemporaryViewAsync().ConfigureAwait(true);
                    CoreWebView2Profile profile = temporary?.CoreWebView2?.Profile;
                    if (profile != null) profiles.Add(profile);
                }
                // This early return still runs the finally block, which disposes the temporary
                // view.
                if (profiles.Count == 0) { Toast?.Invoke(this, "没有可清除的浏览数据"); return; }
                int cleared = 0;
                foreach (CoreWebView2Profile profile in profiles)
                {
                    // The selection is applied to every known profile store.
                    try { await profile.ClearBrowsingDataAsync(ToWebKinds(kinds)).ConfigureAwait(true); cleared++; }
                    catch (Exception) { }
                }
                // The app's own stores are touched only if at least one profile was cleared.
                if (cleared == 0) { Toast?.Invoke(this, "清除浏览数据失败"); return; }
                // The local history, download list, site settings and favicon cache mirror the
                // WebView2 kinds that were cleared.
                if (kinds.HasFlag(BrowsingDataKinds.History)) { History.Clear(); History.Save(); }
                if (kinds.HasFlag(BrowsingDataKinds.Downloads)) { DownloadsStore.ClearAll(); Downloads.Clear(); DownloadsStore.Save(); }
                // Clearing site settings drops every remembered permission answer, so
                // OnPermissionRequested prompts again.
                if (kinds.HasFlag(BrowsingDataKinds.SiteSettings))
                {
                    // Zoom and origin permissions are cleared only when site
                    // settings are selected.
                    Settings.PermissionGrants.Clear(); Settings.SiteZoomLevels.Clear(); SaveSettings();
                }
                if (kinds.HasFlag(BrowsingDataKinds.Cookies)) FaviconCache.Clear();
                LibraryChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged(nameof(DownloadCount));
                OnPropertyChanged(nameof(ActiveDownloadCount));
                // With 3 profiles and 2 cleared, the partial-failure message is shown; with 3 of
                // 3, the message includes the count 3; with 1 profile, the plain message is shown.
                Toast?.Invoke(this, cleared < profiles.Count ? "部分个人资料未能清除" : profiles.Count > 1 ? $"已清除所选浏览数据（{profiles.Count} 个资料）" : "已清除所选浏览数据");
            }
            finally
            {
                // On every exit path the temporary view is removed from its parent, or from the
                // main host, and then disposed.
                if (temporary != null)
                {
                    if (temporary.Parent is Panel parentPanel) parentPanel.Children.Remove(temporary);
                    else _contentHost?.Children.Remove(temporary);
                    try { temporary.Dispose(); } catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Collects tab profiles first, then _profile, then the named profiles; AddProfile drops
        /// nulls and duplicates.
        /// </summary>
        private List<CoreWebView2Profile> KnownProfiles()
        {
            List<CoreWebView2Profile> result = new();
            foreach (BrowserTab tab in Tabs) AddProfile(tab.Core?.Profile, result);
            AddProfile(_profile, result);
            foreach (CoreWebView2Profile profile in _profiles.Values) AddProfile(profile, result);
            return result;
        }

        private async Task<WebView2> CreateTemporaryViewAsync()
        {
            // The temporary view needs a host panel and prefers the main one; with no host it
            // returns null.
            Panel host = _contentHost ?? _secondaryContentHost;
            if (host == null) return null;
            WebView2 view = new() { Visibility = System.Windows.Visibility.Hidden };
            try
            {
                CoreWebView2Environment environment = await GetEnvironmentAsync().ConfigureAwait(true);
                // The view is added to the host before EnsureCoreWebView2Async runs.
                host.Children.Add(view);
                CoreWebView2ControllerOptions options = environment.CreateCoreWebView2ControllerOptions();
                // When RuntimeProfileName returns null, ProfileName is left at its default.
                string profileName = ProfilePolicy.RuntimeProfileName(Settings.ActiveProfile, ProfilePolicy.DefaultName);
                if (profileName != null) options.ProfileName = profileName;
                await view.EnsureCoreWebView2Async(environment, options).ConfigureAwait(true);
                return view;
            }
            catch (Exception)
            {
                // On failure the view is detached and disposed, and null is returned, so the
                // caller shows the nothing-to-clear toast.
                host.Children.Remove(view); view.Dispose(); return null;
            }
        }

        /// <summary>
        /// One app kind can set several WebView2 flags. Cookies | Cache gives Cookies,
        /// AllDomStorage, CacheStorage, IndexedDb, ServiceWorkers and DiskCache. None gives 0.
        /// </summary>
        private static CoreWebView2BrowsingDataKinds ToWebKinds(BrowsingDataKinds kinds)
        {
            CoreWebView2BrowsingDataKinds result = 0;
            if (kinds.HasFlag(BrowsingDataKinds.Cookies)) result |= CoreWebView2BrowsingDataKinds.Cookies | CoreWebView2BrowsingDataKinds.AllDomStorage | CoreWebView2BrowsingDataKinds.CacheStorage | CoreWebView2BrowsingDataKinds.IndexedDb | CoreWebView2BrowsingDataKinds.ServiceWorkers;
            if (kinds.HasFlag(BrowsingDataKinds.Cache)) result |= CoreWebView2BrowsingDataKinds.DiskCache;
            if (kinds.HasFlag(BrowsingDataKinds.History)) result |= CoreWebView2BrowsingDataKinds.BrowsingHistory;
            if (kinds.HasFlag(BrowsingDataKinds.Downloads)) result |= CoreWebView2BrowsingDataKinds.DownloadHistory;
            if (kinds.HasFlag(BrowsingDataKinds.FormData)) result |= CoreWebView2BrowsingDataKinds.PasswordAutosave | CoreWebView2BrowsingDataKinds.GeneralAutofill;
            if (kinds.HasFlag(BrowsingDataKinds.SiteSettings)) result |= CoreWebView2BrowsingDataKinds.Settings;
            return result;
        }

        public async Task ApplyClearOnExitAsync()
        {
            if (!Settings.ClearOnExit) return;
            // Uses the kinds that SecurityPolicy returns for true, through the same clearing path,
            // toasts included.
            await ClearBrowsingDataAsync(SecurityPolicy.ClearOnExitKinds(true)).ConfigureAwait(true);
        }

        /// <summary>
        /// Empty, whitespace or the literal null become an empty string, which fails the later
        /// number parse. A non-string JSON value such as 42 throws JsonException, and raw is
        /// returned as is.
        /// </summary>
        private static string UnwrapScriptString(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw) || raw == "null") return string.Empty;
            try { return JsonSerializer.Deserialize<string>(raw) ?? raw; }
            catch (JsonException) { return raw; }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private static void AddProfile(CoreWebView2Profile profile, List<CoreWebView2Profile> profiles)
        {
            // Reference equality means a profile object reached through several tabs is listed,
            // and cleared, once.
            if (profile != null && !profiles.Any(existing => ReferenceEquals(existing, profile))) profiles.Add(profile);
        }

        /// <summary>
        /// Installs one user-selected .crx/.zip extension into every profile.
        /// </summary>
        public async Task<string> InstallPackageAsync(string packagePath)
        {
            // A file failing the package-type check is rejected before anything is installed.
            if (!ExtensionPackage.IsPackageFile(packagePath)) { Toast?.Invoke(this, "请选择 .zip 或 .crx 扩展程序包"); return null; }
            // Install returns null on failure, and its error text is shown as the toast.
            ExtensionPackage.Result install = ExtensionPackage.Install(packagePath, AppPaths.ExtensionPackagesFolder, out string error);
            if (install == null) { Toast?.Invoke(this, error); return null; }
            // The extension id is derived from the manifest name and the package's file name.
            InstalledExtension extension = RegisterExtension(install.Manifest, ExtensionSourceKind.Packaged,
                install.FolderPath, ExtensionPolicy.IdForPackage(install.Manifest.Name, Path.GetFileName(packagePath)));
            if (extension == null) { Toast?.Invoke(this, ExtensionLimitMessage); return null; }
            // Profile installation and the change handling both finish before the success toast,
            // and the new id is returned; failure paths return null.
            await InstallIntoProfilesAsync(extension).ConfigureAwait(true);
            await AfterExtensionChangeAsync().ConfigureAwait(true);
            Toast?.Invoke(this, $"已安装扩展：{install.Manifest.Name}");
            return extension.Id;
        }
    }
}
