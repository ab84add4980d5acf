/*
 * Runs a fixed, non-interactive script of checks against a live BrowserShell and MainWindow, then
 * exits the application with code 0 when nothing failed and 1 otherwise. RunAsync drives every
 * step in order on one shared tab, plus short-lived tabs, loopback servers and fixture files that
 * it writes into the smoke folder under the state folder. Each check writes a value into the
 * results dictionary and, if it fails, adds a message to the failures list. Both collections are
 * serialized to smoke.json at the end, even when a step throws. Later steps depend on state left
 * by earlier ones, such as the installed marker extension, the captured article and the saved
 * bookmark, so steps should not be reordered casually.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using QualeVia.Core.Models;
using QualeVia.Core.Policy;
using QualeVia.Core.Storage;

namespace QualeVia.App;

/// <summary>
/// 非交互冒烟：界面渲染 + 精简规则集下拦截 + 阅读模式，输出 state/smoke/smoke.json。
/// </summary>
public static partial class SmokeRunner
{
    /// <summary>
    /// Must run on the UI thread, because it reads Application.Current resources and windows and
    /// drives WPF panels between awaits. It never throws to its caller: any exception is recorded
    /// as a failure, the report is written, and the application shuts down with the matching exit
    /// code.
    /// </summary>
    public static async Task RunAsync(BrowserShell shell, MainWindow window)
    {
        // Keys are stable report field names. Values are booleans, counts, strings or paths, so
        // the final JSON is flat apart from the failures array.
        var results = new Dictionary<string, object?>();
        // The final "ok" field and the process exit code are both derived only from this list
        // being empty, so recorded values never fail the run by themselves.
        var failures = new List<string>();

        // Every fixture, screenshot and the report land in this one folder. Files from a previous
        // run are overwritten by name rather than cleared first.
        var smokeFolder = Path.Combine(AppPaths.StateFolder, "smoke");
        Directory.CreateDirectory(smokeFolder);

        // A single try around all steps: the first exception ends the remaining checks, but the
        // code after the catch still writes smoke.json and shuts down.
        try
        {
            // 任何残留的下载落盘（上次运行遗留）都会让下载桥接弹出保存对话框卡住冒烟。
            shell.SetMemorySaver(false);
            // Turning the memory saver off with a budget of four live tabs keeps background tabs
            // from hibernating during the early steps. The saver is enabled with a budget of one
            // only for the dedicated hibernation check further down.
            shell.SetLiveTabBudget(4);
            // A missing downloads folder makes EnumerateFiles throw DirectoryNotFoundException,
            // which derives from IOException. That case and a locked file are both swallowed here,
            // so cleanup never fails the run.
            try
            {
                foreach (var leftover in Directory.EnumerateFiles(
                             AppPaths.DownloadsFolder, "smoke-download*.txt"))
                {
                    File.Delete(leftover);
                }
            }
            catch (IOException)
            {
            }

            // These counts are recorded whatever their value. Only the rule count below is gated,
            // at a floor of 1000 rules.
            results["ruleCount"] = shell.Rules.RuleCount;
            results["hostCount"] = shell.Rules.HostCount;
            results["sourceFiles"] = shell.Scripts.Names.Count;
            if (shell.Rules.RuleCount < 1000) failures.Add("rule set did not load");
            // A null lookup for this script name means the bundled script snapshot did not load;
            // the run continues and only records the failure.
            if (shell.Scripts.Get("reader-extraction-core.js") == null) failures.Add("core/js snapshot missing");

            // 自更新端到端：本地文件清单 + 载荷，走完「清单 → 下载 → SHA-256」链路。
            var payloadPath = Path.Combine(smokeFolder, "update-payload.bin");
            // The payload content is arbitrary; what matters is that the manifest's sha256 is
            // computed from this exact file, so the later hash comparison has a known match.
            File.WriteAllText(payloadPath, "qualevia-update-fixture");
            var manifestPath = Path.Combine(smokeFolder, "update.json");
            // The manifest points at the payload through a file URI. The update check, download
            // and hash steps therefore run without any network server.
            File.WriteAllText(
                manifestPath,
                JsonSerializer.Serialize(new
                {
                    version = "99.0.0",
                    url = new Uri(payloadPath).AbsoluteUri,
                    sha256 = UpdatePolicy.ComputeSha256(payloadPath),
                    notes = "smoke fixture",
                }));
            // The service is given the manifest's own file URI as its feed address, so CheckAsync
            // reads the JSON written just above.
            var updates = new UpdateService(new Uri(manifestPath).AbsoluteUri);
            var (updateManifest, updateError) = await updates.CheckAsync();
            results["updateManifestFound"] = updateManifest != null;
            // When the manifest does not parse, the download and hash steps are skipped, and
            // updateDownloaded and updateVerified are absent from the report.
            if (updateManifest == null)
            {
                failures.Add($"update manifest was not parsed: {updateError}");
            }
            else
            {
                var (downloadedPath, downloadError) = await updates.DownloadAsync(updateManifest);
                results["updateDownloaded"] = downloadedPath != null;
                // The hash is only compared when a file came back; a failed download records false
                // here and the download error below, not a hash mismatch.
                results["updateVerified"] = downloadedPath != null &&
                    UpdatePolicy.MatchesHash(downloadedPath, updateManifest.Sha256);
                if (downloadedPath == null)
                {
                    failures.Add($"update download failed: {downloadError}");
                }
            }

            // The local account fixture server picks a port and reports it through the out
            // parameter; every AccountService in this block targets that loopback address.
            var authServer = StartAuthServer(out var authPort);
            try
            {
                // 账户：登录 → 设置上云 → 取回；令牌经 DPAPI 保存后真实往返一次。
                var account = new AccountService($"http://127.0.0.1:{authPort}");
                // Steps in this block do not stop on a failed login; each later call still runs
                // and records its own failure message, so one bad login can yield several entries.
                var (loggedIn, loginMessage) = await account.LoginAsync("smoke@example.com", "secret");
                results["accountLogin"] = loggedIn;
                if (!loggedIn) failures.Add($"account login failed: {loginMessage}");

                var (pulled, pullMessage) = await account.PullSettingsAsync();
                // The pull counts as success only if a snapshot came back and its payload contains
                // the adBlockEnabled key, which proves the settings body was really returned.
                results["accountPull"] = pulled != null &&
                                         pulled.PayloadJson.Contains("adBlockEnabled", StringComparison.Ordinal);
                if (results["accountPull"] is not true) failures.Add($"settings pull failed: {pullMessage}");

                var (pushed, _, _, pushMessage) = await account.PushSettingsAsync(
                    new { adBlockEnabled = true, updatedAt = 1_700_000_000_000L }, pulled?.Version ?? 0);
                results["accountPush"] = pushed;
                if (!pushed) failures.Add($"settings push failed: {pushMessage}");

                // 整箱书签：version 0 是建档值，首次必须能推上去。
                var (bmPulled, bmPullMessage) = await account.PullBookmarksAsync();
                // Bookmark sync uses the same pull-then-push pattern as settings; the pull must
                // return a payload that contains an "items" property.
                results["accountBookmarksPull"] = bmPulled != null &&
                                                  bmPulled.PayloadJson.Contains("\"items\"", StringComparison.Ordinal);
                if (results["accountBookmarksPull"] is not true)
                    failures.Add($"bookmark pull failed: {bmPullMessage}");

                // An empty folder and item list is enough to exercise the push path; the base
                // version again comes from the pull, or 0 when there is none.
                var (bmPushed, _, _, bmPushMessage) = await account.PushBookmarksAsync(
                    new { version = 3, folders = Array.Empty<object>(), items = Array.Empty<object>() },
                    bmPulled?.Version ?? 0);
                results["accountBookmarksPush"] = bmPushed;
                if (!bmPushed) failures.Add($"bookmark push failed: {bmPushMessage}");

                // 令牌必须真的落盘：新建一个服务实例重新读取。
                var fresh = new AccountService($"http://127.0.0.1:{authPort}");
                results["accountTokenPersisted"] = fresh.IsLoggedIn;
                if (!fresh.IsLoggedIn) failures.Add("DPAPI account token did not survive a reload");
                // Signing out clears the stored token, so the fixture account is not left behind.
                await account.LogoutAsync();
            }
            finally
            {
                // Stopping an already-closed listener can raise SocketException; it is ignored so
                // teardown never masks the result of the checks above.
                try { authServer.Stop(); } catch (SocketException) { }
            }

            // The original tab is reused by most later steps. Without one there is nothing to
            // test, so the exception goes straight to the outer catch and ends the run.
            var tab = shell.ActiveTab ?? throw new InvalidOperationException("no active tab");

            // The short delay lets the home page finish layout before the window is rendered to a
            // PNG.
            await Task.Delay(400);
            CaptureWindow(window, Path.Combine(smokeFolder, "01-home.png"));
            results["homeScreenshot"] = Path.Combine(smokeFolder, "01-home.png");
            // 起始页：快捷方式必须真的渲染出砖块。
            var home = window.HomeForSmoke;
            results["homeQuickSites"] = home.QuickSiteCount;
            results["homeWallpaperBackground"] = home.HasWallpaperBackground;
            results["defaultTheme"] = shell.Settings.Theme.ToString();
            // The new-tab page must show at least six quick-access tiles and a wallpaper layer,
            // and a fresh profile must default to the light theme.
            if (home.QuickSiteCount < QuickSitePolicy.DefaultSlots) failures.Add("new-tab page did not seed quick-access tiles");
            if (!home.HasWallpaperBackground) failures.Add("new-tab page painted no wallpaper layer");
            if (shell.Settings.Theme != ThemeMode.Light) failures.Add("default theme is not light");

            // 夜间模式：切换必须真的换掉整块界面——先记下浅色下的一块底色，切暗后它必须不同。
            var lightPage = ((SolidColorBrush)Application.Current.Resources["Brush_page_background"]).Color;
            shell.SetTheme(ThemeMode.Dark);
            await Task.Delay(200);
            var darkPage = ((SolidColorBrush)Application.Current.Resources["Brush_page_background"]).Color;
            results["themeSwitchApplies"] = darkPage != lightPage;
            if (darkPage == lightPage) failures.Add("theme switch did not repaint the chrome");
            CaptureWindow(window, Path.Combine(smokeFolder, "01c-dark.png"));
            // Switching back to light before continuing keeps the later screenshots in the default
            // theme; the IsDark check confirms the restore really took effect.
            shell.SetTheme(ThemeMode.Light);
            await Task.Delay(200);
            if (ThemeService.IsDark) failures.Add("light theme did not restore");

            // 自定义壁纸：选图后进设置、再铺到起始页。
            var wallpaperFixture = Path.Combine(smokeFolder, "wallpaper-fixture.png");
            // The wallpaper image is generated locally, so this check needs no bundled asset.
            // RefreshHomeForSmoke is called after each wallpaper change because the home view is
            // redrawn only on request.
            WriteWallpaperFixture(wallpaperFixture);
            shell.SetWallpaper(WallpaperMode.Custom, wallpaperFixture);
            window.RefreshHomeForSmoke();
            await Task.Delay(300);
            results["customWallpaperShown"] = window.HomeForSmoke.HasWallpaperImage;
            if (!window.HomeForSmoke.HasWallpaperImage)
                failures.Add("custom wallpaper was not painted on the new-tab page");
            CaptureWindow(window, Path.Combine(smokeFolder, "01d-wallpaper.png"));
            // Setting the mode to None with an empty path clears the custom image, so the home
            // screenshots that follow are not affected by it.
            shell.SetWallpaper(WallpaperMode.None, string.Empty);
            window.RefreshHomeForSmoke();

            // 自定义快速访问：添加后必须排在最前，删除后必须消失。
            if (!shell.AddQuickSite("示例站点", "example.com"))
                failures.Add("quick-access add failed");
            window.RefreshHomeForSmoke();
            await Task.Delay(200);
            var quickSites = shell.QuickSites;
            // Both the recorded value and the failure test guard against an empty list before
            // indexing, so an empty grid counts as a failure rather than throwing.
            results["quickSiteAddedFirst"] = quickSites.Count > 0 && quickSites[0].Title == "示例站点";
            if (quickSites.Count <= 0 || quickSites[0].Title != "示例站点")
                failures.Add("custom quick site did not lead the grid");
            shell.RemoveQuickSite("https://example.com");
            window.RefreshHomeForSmoke();
            await Task.Delay(150);
            results["quickSiteRemoved"] = shell.QuickSites.All(site => site.Title != "示例站点");
            if (!shell.QuickSites.All(site => site.Title != "示例站点"))
                failures.Add("quick-site removal did not take effect");

            // 新建标签页：标签条空白处双击。
            var tabsBefore = shell.Tabs.Count;
            window.StartNewTabFromStripForSmoke();
            // The bool from the wait is ignored; the count is read again afterwards, so a timeout
            // simply becomes a recorded failure.
            await WaitUntilAsync(() => shell.Tabs.Count == tabsBefore + 1, 8_000);
            results["tabStripDoubleClickOpensTab"] = shell.Tabs.Count == tabsBefore + 1;
            if (shell.Tabs.Count != tabsBefore + 1) failures.Add("tab strip double-click did not open a tab");
            var blank = shell.ActiveTab;
            // The blank tab is closed only if it became active and is not the original tab. The
            // original is then reactivated so later steps act on the expected tab.
            if (blank != null && blank.Id != tab.Id)
            {
                await shell.CloseTabAsync(blank);
                await shell.ActivateTabAsync(tab);
                window.RefreshHomeForSmoke();
            }

            var articlePath = Path.Combine(smokeFolder, "fixture-article.html");
            File.WriteAllText(articlePath, ArticleFixture);
            // The same local fixture article is reused throughout. A fragment such as #profile or
            // #scroll, or a query such as ?private=1, tells tabs apart in checks and in
            // session.json.
            var tabFixturePath = new Uri(articlePath).AbsoluteUri;

            // If the profile cannot be created, every profile check is skipped and only one
            // failure is recorded.
            if (shell.CreateProfile("工作"))
            {
                var profileTab = await shell.NewTabAsync(tabFixturePath + "#profile");
                await WaitUntilAsync(() => profileTab.Core != null, 15_000);
                await Task.Delay(400);
                results["profileTabName"] = profileTab.ProfileName;
                // The tab's own profile name and the name reported by the WebView2 runtime are
                // checked separately. The first must equal the new profile name exactly; the
                // second only has to be non-empty.
                results["profileRuntimeName"] = profileTab.Core?.Profile.ProfileName ?? string.Empty;
                if (!profileTab.ProfileName.Equals("工作", StringComparison.Ordinal))
                    failures.Add("new tab did not use the active profile");
                if (string.IsNullOrEmpty(results["profileRuntimeName"] as string))
                    failures.Add("profile was not applied to the WebView2 controller");
                window.OpenProfileForSmoke();
                await Task.Delay(500);
                // Popups are captured through ScreenCapture rather than by rendering the main
                // window; the bool it returns is recorded and does not create a failure.
                results["profilePanelCaptured"] = ScreenCapture.TryCapturePopup(
                    window.ProfileForSmoke,
                    Path.Combine(smokeFolder, "01b-profile.png"));
                window.ClosePanelsForSmoke();
                await Task.Delay(200);

                // 持久化：手动触发一次保存刷入 session.json。
                shell.SaveSessionNow();
                // Save is forced and the file read back at once, so the check does not rely on any
                // background save timer.
                var profilePersisted = JsonStore.Load<SessionSnapshot>(AppPaths.SessionPath);
                results["profileInSession"] = profilePersisted?.Tabs.Any(item => item.ProfileName == "工作") == true;
                if (results["profileInSession"] is not true) failures.Add("profile name did not reach session.json");

                // The profile tab is closed before the default profile is restored; setting the
                // active profile back keeps later tabs on the default profile.
                await shell.CloseTabAsync(profileTab);
            }
            else failures.Add("profile creation failed");

            results["profileRestored"] = shell.SetActiveProfile(ProfilePolicy.DefaultName);
            // The step ends by removing the profile, so the next run on this data folder can
            // create it again.
            results["profileRemoved"] = await shell.RemoveProfileAsync("工作");
            if (results["profileRemoved"] is not true) failures.Add("profile removal failed");
            await Task.Delay(300);

            // Navigation goes through the shell so the blocking rules apply. The fixture must
            // trigger at least one blocked request; that count is the only proof that blocking
            // works here.
            await shell.LoadUrlAsync(tab, tabFixturePath);
            if (!await WaitUntilAsync(() => tab.BlockedCount > 0 && tab.Core != null, 20_000))
                failures.Add("article navigation timed out");
            // 阅读模式蒸馏基于 innerText，留出渲染余量再开启。
            await Task.Delay(1200);
            // The runtime version is read from the environment of the page's web view and falls
            // back to "unknown" when the core is still missing.
            results["webViewRuntime"] = tab.Core?.Environment.BrowserVersionString ?? "unknown";
            results["blockedCount"] = tab.BlockedCount;
            results["title"] = tab.Title;
            results["url"] = tab.Url;
            if (tab.BlockedCount < 1) failures.Add("network blocking did not fire on the fixture");
            CaptureWindow(window, Path.Combine(smokeFolder, "02-article.png"));

            // 浏览器扩展（注入层）：写一个最小扩展 → 安装 → content script 真的在页面里跑起来。
            var markerDir = Path.Combine(smokeFolder, "smoke-extension");
            Directory.CreateDirectory(markerDir);
            File.WriteAllText(Path.Combine(markerDir, "manifest.json"), """
            {
              "manifest_version": 3,
              "name": "Smoke Marker",
              "version": "1.2.0",
              "description": "冒烟测试扩展",
              "permissions": ["storage"],
              "host_permissions": ["<all_urls>"],
              "content_scripts": [
                {
                  "matches": ["<all_urls>"],
                  "js": ["content.js"],
                  "run_at": "document_start"
                }
              ]
            }
            """);
            File.WriteAllText(Path.Combine(markerDir, "content.js"),
                "document.documentElement.setAttribute('data-selsania-smoke-extension', '1');");
            // The install result is a nullable id. The wait below also requires a 32-character id
            // registered with the shell and a live core, but its result is not used; the script
            // probe decides pass or fail.
            var extensionId = await shell.AddExtensionAsync(markerDir);
            results["extensionId"] = extensionId ?? string.Empty;
            await WaitUntilAsync(() =>
                extensionId != null && tab.Core != null &&
                extensionId.Length == 32 &&
                shell.Extensions.FindById(extensionId) != null, 15_000);
            await Task.Delay(900);
            var core = tab.Core;
            // ExecuteScriptAsync returns a JSON-encoded value, such as "1" in quotes when the
            // attribute is set or null when it is not; the "null" fallback for a missing core is
            // treated the same way.
            var extensionMarker = core == null
                ? "null"
                : await core.ExecuteScriptAsync("document.documentElement.getAttribute('data-selsania-smoke-extension')");
            // The check only looks for the character 1 in the returned text: the quoted string "1"
            // passes, and the null result does not.
            results["extensionRuns"] = extensionMarker.Contains('1');
            if (extensionId == null || results["extensionRuns"] is not true)
                failures.Add("extension did not load or its content script did not run");

            // 元数据：版本、安装来源、派生得到的匹配规则与指纹都应落进记录里。
            if (extensionId != null)
            {
                var info = shell.Extensions.FindById(extensionId);
                results["extensionVersion"] = info?.Version ?? string.Empty;
                results["extensionSource"] = info?.Source.ToString() ?? string.Empty;
                results["extensionFingerprint"] = info?.Fingerprint ?? string.Empty;
                // The manifest gave version 1.2.0 and host_permissions for all URLs. The shell
                // must keep that version, mark the source as a directory install, store a
                // 16-character fingerprint and keep at least one host permission.
                if (info == null || info.Version != "1.2.0" || info.Source != ExtensionSourceKind.Unpacked ||
                    info.Fingerprint.Length != 16 || info.HostPermissions.Count == 0)
                    failures.Add("extension manifest metadata was not recorded");

                await shell.RefreshExtensionsAsync();
                window.ShowExtensionsForSmoke();
                await Task.Delay(600);
                results["extensionRows"] = window.ExtensionRowCountForSmoke;
                if (window.ExtensionRowCountForSmoke == 0) failures.Add("extension manager listed no rows");
                results["extensionDetailShown"] = window.ShowExtensionDetailForSmoke(extensionId);
                await Task.Delay(300);
                // The overlay is captured after the detail view has been asked to open. Whether
                // the detail was shown is recorded separately, so a missing detail does not fail
                // the run.
                results["extensionPanelCaptured"] = ScreenCapture.TryCapturePopup(window.OverlayForSmoke,
                    Path.Combine(smokeFolder, "02b-extensions.png"));
                window.ClosePanelsForSmoke();
                await Task.Delay(200);

                // 停用应真的去注册；再启用一次，后面的冒烟不受影响。
                await shell.SetExtensionEnabledAsync(extensionId, false);
                await shell.RefreshExtensionsAsync();
                results["extensionTogglePersists"] = shell.Extensions.FindById(extensionId)?.Enabled == false;
                if (results["extensionTogglePersists"] is not true) failures.Add("extension enable toggle did not persist");
                await shell.SetExtensionEnabledAsync(extensionId, true);

                // 扩展设置云端同步：本地快照里的扩展必须进入同步载荷。
                var extSyncPayload = JsonSerializer.Serialize(shell.BuildExtensionsSyncPayload(),
                    JsonStore.Options);
                var extSync = ExtensionSyncPolicy.Parse(extSyncPayload, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                results["extensionSyncRecorded"] = extSync.Extensions.Any(record => record.Id == extensionId);
                if (results["extensionSyncRecorded"] is not true)
                    failures.Add("extension sync payload did not include the installed extension");

                // 远程记录也要真的落进运行时快照，成为待选行。
                var remoteNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // A 32-character id made of one repeated letter matches the id length required of
                // local extensions, and cannot collide with the generated id of the marker
                // extension.
                var remoteRecordId = new string('z', 32);
                var remoteJson = JsonSerializer.Serialize(new
                {
                    extensions = new[] { new
                    {
                        // The record is disabled, comes from a source other than this machine, and
                        // has a fingerprint derived from its own name and version through the same
                        // ExtensionPolicy function.
                        id = remoteRecordId, name = "来自 Mac 的扩展", version = "3.0.0", source = "built_in",
                        enabled = false, hostAccess = "on_all_sites",
                        fingerprint = ExtensionPolicy.Fingerprint("来自 Mac 的扩展", "3.0.0"),
                        installedAt = remoteNow,
                        updatedAt = remoteNow,
                    } },
                    tombstones = Array.Empty<object>(),
                    updatedAt = remoteNow,
                });
                // Merging a remote-only record must not install anything; it must show up in the
                // Pending collection, which the manager panel then lists as a row to choose.
                shell.MergeRemoteExtensions(remoteJson);
                results["extensionPendingFromRemote"] = shell.Extensions.Pending.Any(item => item.Id == remoteRecordId);
                if (results["extensionPendingFromRemote"] is not true)
                    failures.Add("remote-only extension did not become a pending row");
                window.ShowExtensionsForSmoke();
                await Task.Delay(400);
                // This row check is recorded but never added to failures; only the Pending check
                // above can fail the run.
                results["extensionPendingRowListed"] = shell.InstalledExtensions.Any(row => row.Id == remoteRecordId);
                window.ClosePanelsForSmoke();
                await Task.Delay(200);
            }

            // 扩展同步作用域：拉取 → 合并 → 过期版本推送触发冲突 → 用权威版本重试。
            var syncServer = StartAuthServer(out var syncPort, out var accountFixture);
            try
            {
                var account = new AccountService($"http://127.0.0.1:{syncPort}");
                var (syncLoggedIn, _) = await account.LoginAsync("smoke@example.com", "secret");
                results["extensionSyncLogin"] = syncLoggedIn;
                var (extPulled, extPullMessage) = await account.PullExtensionsAsync();
                // The fixture is expected to answer with version 5 and a record named Remote Only;
                // both must match for the pull to pass.
                results["extensionSyncPull"] = extPulled != null && extPulled.Version == 5 &&
                                               extPulled.PayloadJson.Contains("Remote Only", StringComparison.Ordinal);
                if (results["extensionSyncPull"] is not true) failures.Add($"extensions scope pull failed: {extPullMessage}");

                // Merging the pulled payload is what makes Remote Only pending, and the later
                // local install of an extension with that name relies on this.
                if (extPulled != null && extPulled.PayloadJson.Length > 0) shell.MergeRemoteExtensions(extPulled.PayloadJson);
                results["extensionSyncPullPending"] = shell.Extensions.Pending.Any(item => item.Name == "Remote Only");
                if (results["extensionSyncPullPending"] is not true)
                    failures.Add("pulled extension record did not become pending");

                if (extensionId != null)
                {
                    // Pushing with the pulled version must come back with a conflict from this
                    // fixture, and the conflict carries the authoritative version used for the
                    // retry.
                    var (_, _, extConflict, _) = await account.PushExtensionsAsync(
                        shell.BuildExtensionsSyncPayload(), extPulled?.Version ?? 0);
                    results["extensionSyncConflict"] = extConflict != null;
                    if (extConflict == null)
                    {
                        failures.Add("extension push did not report the fixture conflict");
                    }
                    else
                    {
                        var (retryPushed, _, _, _) = await account.PushExtensionsAsync(
                            shell.BuildExtensionsSyncPayload(), extConflict.Version);
                        results["extensionSyncPushed"] = retryPushed;
                        // The retried body must contain both the local marker extension and the
                        // merged remote record, which shows the merge survived into the outgoing
                        // payload.
                        results["extensionSyncPushBody"] = accountFixture.LastPushBody.Contains("Smoke Marker",
                            StringComparison.Ordinal) && accountFixture.LastPushBody.Contains("Remote Only",
                            StringComparison.Ordinal) && accountFixture.LastPushBody.Contains("\"extensions\"",
                            StringComparison.Ordinal);
                        if (!retryPushed || results["extensionSyncPushBody"] is not true)
                            failures.Add("extension push payload was not accepted or lost records");
                    }
                }
                await account.LogoutAsync();
            }
            finally
            {
                try { syncServer.Stop(); } catch (SocketException) { }
            }

            // 真实 Worker 往返（SELSANIA_LOCAL_WORKER_URL）：注册 → 推送 → 读取 → 冲突重试。
            var workerUrl = Environment.GetEnvironmentVariable("SELSANIA_LOCAL_WORKER_URL");
            // This step only runs when the environment variable names a worker and the marker
            // extension is installed; otherwise none of the worker fields appear in the report.
            if (!string.IsNullOrWhiteSpace(workerUrl) && extensionId != null)
            {
                var account = new AccountService(workerUrl.Trim());
                // A fresh random address per run, using the Guid N format of 32 hex digits, avoids
                // a duplicate account on a worker that keeps data between runs.
                var (registered, registerMessage) = await account.RegisterAsync(
                    $"smoke-{Guid.NewGuid():N}@example.com", "Smoke!Pass123", "Smoke Worker");
                results["extensionSyncWorkerRegister"] = registered;
                if (registered)
                {
                    // A new account has no stored extensions, so pushing from base version 0 must
                    // produce version 1.
                    var (workerPushed, workerVersion, _, _) = await account.PushExtensionsAsync(
                        shell.BuildExtensionsSyncPayload(), 0);
                    results["extensionSyncWorkerPush"] = workerPushed && workerVersion == 1;
                    var (workerPulled, workerPullMessage) = await account.PullExtensionsAsync();
                    results["extensionSyncWorkerPull"] = workerPulled != null && workerPulled.Version == 1 &&
                                                         workerPulled.PayloadJson.Contains("Smoke Marker",
                                                             StringComparison.Ordinal);
                    // 过期版本推一次应触发冲突，随后用权威版本重试即可通过。
                    var stalePush = await account.PushExtensionsAsync(shell.BuildExtensionsSyncPayload(), 0);
                    results["extensionSyncWorkerConflict"] = stalePush.Conflict != null;
                    // When no conflict came back, the stale result is reused as the retry result;
                    // its version is not 2, so the retry check fails as well.
                    var retryPush = stalePush.Conflict is { } authority
                        ? await account.PushExtensionsAsync(shell.BuildExtensionsSyncPayload(), authority.Version)
                        : stalePush;
                    results["extensionSyncWorkerRetry"] = retryPush.Success && retryPush.Version == 2;
                    if (results["extensionSyncWorkerPush"] is not true || results["extensionSyncWorkerPull"] is not true
                                                                       || results["extensionSyncWorkerConflict"] is not true
                                                                       || results["extensionSyncWorkerRetry"] is not true)
                        failures.Add("local Worker integration check failed: " +
                                     (workerPullMessage ?? registerMessage ?? string.Empty));
                    await account.LogoutAsync();
                }
                else
                {
                    failures.Add("local Worker registration failed: " + registerMessage);
                }
            }

            // 本地安装同名扩展应当采纳待选记录。
            var remoteOnlyDir = Path.Combine(smokeFolder, "smoke-remote-only");
            Directory.CreateDirectory(remoteOnlyDir);
            // The manifest name matches the pending Remote Only record, so installing this folder
            // exercises adoption of a pending remote choice.
            File.WriteAllText(Path.Combine(remoteOnlyDir, "manifest.json"),
                """{"manifest_version":3,"name":"Remote Only","version":"1.0.0"}""");
            var remoteOnlyId = await shell.AddExtensionAsync(remoteOnlyDir);
            var remoteOnlyLocal = remoteOnlyId != null ? shell.Extensions.FindById(remoteOnlyId) : null;
            // The adopted install must keep the disabled state of the pending record; the test
            // extension is removed right afterwards.
            results["extensionPendingAdopted"] = remoteOnlyLocal is { Enabled: false }
                                                 && shell.Extensions.Pending.All(item => item.Id != "eeeeeeeeeeeeeeeeeeeeeeeeeeeeeeee");
            if (results["extensionPendingAdopted"] is not true)
                failures.Add("pending extension choices were not adopted on local install");
            if (remoteOnlyId != null) await shell.RemoveExtensionAsync(remoteOnlyId);

            // Chrome/Edge 扩展导入：用本地伪造的用户数据目录，取每个扩展的最新版本。
            var chromeRoot = Path.Combine(smokeFolder, "chrome-user-data");

            // Each call creates a profile/Extensions/id/version folder with its own manifest.
            // Every call rewrites the same Local State file with identical profile names, so the
            // call order does not matter.
            void SeedChromeSource(string profileDirectory, string sourceExtensionId, string version, string name)
            {
                var versionFolder = Path.Combine(chromeRoot, profileDirectory, "Extensions", sourceExtensionId, version);
                Directory.CreateDirectory(versionFolder);
                File.WriteAllText(Path.Combine(chromeRoot, "Local State"), """
                {"profile":{"info_cache":{"Default":{"name":"Work"},"Profile 1":{"name":"Research"}}}}
                """);
                File.WriteAllText(Path.Combine(versionFolder, "manifest.json"),
                    $$"""{"manifest_version":3,"name":"{{name}}","version":"{{version}}"}""");
            }

            // Two versions are seeded for one id and one version for another. Discovery should
            // therefore return two candidates, and the first id must resolve to its newest
            // version, 2.0.0.
            SeedChromeSource("Default", new string('a', 32), "1.0.0", "Chrome Fixture");
            SeedChromeSource("Default", new string('a', 32), "2.0.0", "Chrome Fixture");
            SeedChromeSource("Profile 1", new string('b', 32), "1.2.0", "Chrome Profile Only");
            // The variable is saved before the user-data root is pointed at the fixture folder and
            // restored in finally. If it was unset, restoring with null removes it again.
            var previousChromeRoot = Environment.GetEnvironmentVariable("QUALEVIA_CHROME_USER_DATA");
            Environment.SetEnvironmentVariable("QUALEVIA_CHROME_USER_DATA", chromeRoot);
            try
            {
                var importCandidates = shell.DiscoverChromeExtensions();
                results["chromeImportCandidates"] = importCandidates.Count;
                results["chromeImportNewest"] = importCandidates.Any(candidate =>
                    candidate.Name == "Chrome Fixture" && candidate.Version == "2.0.0");
                var (importedCount, skippedInstalled) = await shell.ImportChromeExtensionsAsync(importCandidates);
                // Both candidates must be imported and none skipped. Discovering again must then
                // find nothing, because every candidate is already installed.
                results["chromeImportInstalled"] = importedCount == 2 && skippedInstalled == 0;
                results["chromeImportSkipsInstalled"] = shell.DiscoverChromeExtensions().Count == 0;
                if (results["chromeImportNewest"] is not true || results["chromeImportInstalled"] is not true ||
                    results["chromeImportSkipsInstalled"] is not true)
                {
                    failures.Add("Chrome/Edge extension import failed");
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("QUALEVIA_CHROME_USER_DATA", previousChromeRoot);
            }
            // ToList copies the matches first, because removing entries changes the collection
            // while it is being enumerated.
            foreach (var imported in shell.Extensions.Entries
                         .Where(item => item.Name is "Chrome Fixture" or "Chrome Profile Only").ToList())
            {
                await shell.RemoveExtensionAsync(imported.Id);
            }
            // Extension changes can recreate the page's core, so the run waits for it again before
            // the next step that needs the tab.
            await WaitUntilAsync(() => tab.Core != null, 15_000);
            await Task.Delay(400);

            var packagePath = Path.Combine(smokeFolder, "smoke-extension.zip");
            // The using block disposes the archive, which finishes writing the zip, before any
            // install tries to read it. Create mode refuses an existing file, so a previous run's
            // zip is deleted first.
            File.Delete(packagePath);
            using (var packageArchive = ZipFile.Open(packagePath, ZipArchiveMode.Create))
            {
                WriteZipEntry(packageArchive, "smoke-pack/manifest.json", """
                {"manifest_version":3,"name":"Smoke Package","version":"2.0.0",
                 "content_scripts":[{"matches":["<all_urls>"],"js":["pack.js"]}]}
                """);
                WriteZipEntry(packageArchive, "smoke-pack/pack.js", "void 0;");
            }
            var packagedId = await shell.InstallExtensionPackageAsync(packagePath);
            // A direct install into a separate folder records its own result and error for
            // diagnosis; only the install through the shell can add a failure.
            var packageResult = ExtensionPackage.Install(packagePath,
                Path.Combine(smokeFolder, "pkg-direct"), out var packageError);
            results["extensionPackageDirect"] = packageResult != null;
            results["extensionPackageError"] = packageError;
            var packaged = packagedId != null ? shell.Extensions.FindById(packagedId) : null;
            // The packaged install must be recorded with the Packaged source, and its manifest must
            // exist in the folder the registry points to.
            results["extensionPackagedInstalled"] = packaged is { Source: ExtensionSourceKind.Packaged } &&
                                                    File.Exists(Path.Combine(packaged.DirectoryPath, "manifest.json"));
            if (results["extensionPackagedInstalled"] is not true) failures.Add("packaged extension install failed");

            // 删除应从注册表摘掉条目并留下墓碑。
            if (packagedId != null)
            {
                await shell.RemoveExtensionAsync(packagedId);
                // Removal must both drop the entry and leave a tombstone with the same id; the
                // tombstone lets sync carry the deletion to other devices.
                results["extensionPackagedRemoved"] = shell.Extensions.FindById(packagedId) == null &&
                                                      shell.Extensions.Tombstones.Any(stone => stone.Id == packagedId);
                if (results["extensionPackagedRemoved"] is not true)
                    failures.Add("packaged extension removal did not tombstone the record");
            }

            var userScriptPath = Path.Combine(smokeFolder, "smoke-marker.user.js");
            // The user script header sets a version of 1.4.0 and matches every URL. Its body sets
            // a second marker attribute, read back below the same way as the extension marker.
            File.WriteAllText(userScriptPath, """
            // ==UserScript==
            // @name        Smoke UserScript
            // @namespace   https://selsania.test/smoke
            // @version     1.4.0
            // @description 冒烟测试用户脚本
            // @match       <all_urls>
            // @run-at      document-end
            // ==/UserScript==
            document.documentElement.setAttribute('data-selsania-smoke-userscript', '1');
            """);
            var userScriptId = await shell.InstallUserScriptAsync(userScriptPath);
            var scripted = userScriptId != null ? shell.Extensions.FindById(userScriptId) : null;
            // The property pattern passes only when the installed entry is a user script with
            // exactly version 1.4.0 from its header; a null entry fails the pattern.
            results["userScriptInstalled"] = scripted is { Source: ExtensionSourceKind.UserScript, Version: "1.4.0" };
            if (results["userScriptInstalled"] is not true) failures.Add("user script import failed");

            if (userScriptId != null)
            {
                // The run waits for the core and pauses after the install, because the script runs
                // at document-end and the page may have reloaded.
                await WaitUntilAsync(() => tab.Core != null, 15_000);
                await Task.Delay(800);
                var scriptCore = tab.Core;
                var scriptResult = scriptCore == null
                    ? "null"
                    : await scriptCore.ExecuteScriptAsync("document.documentElement.getAttribute('data-selsania-smoke-userscript')");
                results["userScriptRuns"] = scriptResult.Contains('1');
                if (results["userScriptRuns"] is not true) failures.Add("user script content script did not run");
                results["userScriptId"] = userScriptId;
                await shell.RemoveExtensionAsync(userScriptId);
            }

            // The marker extension stays installed through all the extension steps above and is
            // removed only here.
            if (extensionId != null) await shell.RemoveExtensionAsync(extensionId);

            // The rendering delay before this step gives reader extraction text to work with; the
            // fixed pause lets the reader view draw before IsReader is read.
            await shell.ToggleReaderAsync(tab);
            await Task.Delay(700);
            results["readerActive"] = tab.IsReader;
            if (!tab.IsReader) failures.Add("reader mode did not activate");
            CaptureWindow(window, Path.Combine(smokeFolder, "03-reader.png"));

            // The font size is fixed at 17 first, so Grow always starts from the same known size;
            // only the bool returned by Grow is checked.
            shell.UpdateReaderSettings(settings => settings.WithFontSize(17));
            var grew = shell.UpdateReaderSettings(settings => settings.Grow());
            await Task.Delay(300);
            results["readerFontGrew"] = grew;
            if (!grew) failures.Add("reader font size did not change");

            // 电脑版样式
            await shell.ToggleDesktopAsync(tab);
            await WaitUntilAsync(() => tab.IsDesktop, 15_000);
            await Task.Delay(500);
            results["desktopMode"] = tab.IsDesktop;

            // 离线文章捕获：阅读模式下点「存文章」，验证落盘 + 入库。
            var captured = await shell.CaptureReadingAsync(tab);
            results["readingCaptured"] = captured != null;
            if (captured == null)
            {
                failures.Add("article capture produced no reading-list entry");
            }
            else
            {
                var articleFile = shell.ArticlePath(captured);
                results["readingFileExists"] = File.Exists(articleFile);
                results["readingListCount"] = shell.ReadingCount;
                results["readingHtmlSize"] = File.Exists(articleFile) ? new FileInfo(articleFile).Length : 0L;
                if (!File.Exists(articleFile)) failures.Add("offline article file was not written");
                // The captured text must contain a word expected in the fixture article, which
                // shows that the article text was really extracted.
                if (!captured.Text.Contains("浏览", StringComparison.Ordinal))
                    failures.Add("captured article text is missing");
            }

            // 私密标签页：不落会话。
            var privateTab = await shell.NewTabAsync(isPrivate: true);
            await shell.LoadUrlAsync(privateTab, tabFixturePath + "?private=1");
            await WaitUntilAsync(() => privateTab.Core != null, 15_000);
            await Task.Delay(600);
            shell.SaveSessionNow();
            await Task.Delay(200);
            results["privateTabLoaded"] = privateTab.Core != null;
            // A missing session file counts as "not persisted" here, so this check alone cannot
            // tell a missing file from a correct one.
            var sessionOnDisk = File.Exists(AppPaths.SessionPath)
                ? File.ReadAllText(AppPaths.SessionPath)
                : string.Empty;
            results["privateNotPersisted"] = !sessionOnDisk.Contains("private=1", StringComparison.Ordinal);
            if (results["privateNotPersisted"] is not true) failures.Add("private tab leaked into session.json");
            CaptureWindow(window, Path.Combine(smokeFolder, "04-private.png"));

            // 设置面板
            window.Activate();
            window.ShowSettingsForSmoke();
            await Task.Delay(600);
            results["settingsPanelCaptured"] = ScreenCapture.TryCapturePopup(
                window.OverlayForSmoke,
                Path.Combine(smokeFolder, "05-settings.png"));
            window.ClosePanelsForSmoke();
            await Task.Delay(300);
            // The main menu and the site popup are only opened and closed, so a throw while
            // opening them is the only way they can fail the run.
            window.OpenMainMenuForSmoke();
            await Task.Delay(350);
            window.ClosePanelsForSmoke();
            window.OpenSitePopupForSmoke();
            await Task.Delay(350);
            window.ClosePanelsForSmoke();
            await shell.ActivateTabAsync(tab);
            results["tabMenuOpened"] = window.OpenActiveTabMenuForSmoke();
            await Task.Delay(350);
            window.ClosePanelsForSmoke();
            await Task.Delay(200);
            if (results["tabMenuOpened"] is not true) failures.Add("tab context menu did not open");

            // 收藏 / 文件夹
            var bookmarkFolder = shell.Bookmarks.Folders.FirstOrDefault(item => item.Name == "冒烟测试")
                            ?? shell.CreateBookmarkFolder("冒烟测试");
            shell.AddBookmark(tab, "平台工程实践", bookmarkFolder?.Id ?? string.Empty, isFavorite: true);
            results["favoriteCount"] = shell.Bookmarks.Favorites.Count;
            results["bookmarkFolders"] = shell.Bookmarks.Folders.Count;
            if (shell.Bookmarks.Favorites.Count == 0) failures.Add("favorite bookmark was not saved");
            await shell.ActivateTabAsync(tab);
            window.OpenStarForSmoke();
            await Task.Delay(500);
            results["starPanelCaptured"] = ScreenCapture.TryCapturePopup(
                window.StarForSmoke,
                Path.Combine(smokeFolder, "06-star.png"));
            window.ClosePanelsForSmoke();
            await Task.Delay(300);

            // 刷新首页以展示收藏
            var refreshTab = await shell.NewTabAsync();
            await Task.Delay(500);
            window.RefreshHomeForSmoke();
            await Task.Delay(400);
            CaptureWindow(window, Path.Combine(smokeFolder, "07-home-favorites.png"));

            // 壁纸渲染
            shell.SetWallpaper(WallpaperMode.Accent, string.Empty);
            window.RefreshHomeForSmoke();
            await Task.Delay(500);
            CaptureWindow(window, Path.Combine(smokeFolder, "07b-wallpaper.png"));
            // This value is always true; the wallpaper result is only visible in the screenshot
            // taken above.
            results["wallpaperRendered"] = true;
            shell.SetWallpaper(WallpaperMode.None, string.Empty);
            window.RefreshHomeForSmoke();
            await Task.Delay(300);

            // 分屏浏览：先渲染可见的分屏窗格，再关闭以校验单窗格路径同样成立。
            await shell.ToggleSplitAsync();
            await Task.Delay(800);
            results["splitEnabled"] = shell.SplitEnabled;
            results["splitPane0"] = shell.PaneTab(0)?.DisplayTitle ?? string.Empty;
            results["splitPane1"] = shell.PaneTab(1)?.DisplayTitle ?? string.Empty;
            if (!shell.SplitEnabled || shell.PaneTab(0) == null || shell.PaneTab(1) == null)
                failures.Add("split view did not create two occupied panes");
            CaptureWindow(window, Path.Combine(smokeFolder, "07d-split.png"));

            await shell.SetActivePaneAsync(1);
            await Task.Delay(500);
            results["splitActivePane"] = shell.ActivePane;
            if (shell.ActivePane != 1) failures.Add("split active pane did not switch to the right pane");
            CaptureWindow(window, Path.Combine(smokeFolder, "07e-split-active.png"));

            shell.SaveSessionNow();
            var splitPersisted = JsonStore.Load<SessionSnapshot>(AppPaths.SessionPath);
            // The saved snapshot must keep split mode and place at least one tab in pane 1, so the
            // layout can be rebuilt on restart.
            results["splitInSession"] = splitPersisted?.SplitEnabled == true &&
                                        splitPersisted.Tabs.Any(item => item.Pane == 1);
            if (results["splitInSession"] is not true) failures.Add("split layout did not reach session.json");

            // Split view is closed again and only recorded, so the remaining checks run on a
            // single pane.
            await shell.ToggleSplitAsync();
            await Task.Delay(500);
            results["splitClosed"] = !shell.SplitEnabled;

            // 侧栏列表：前面已收藏一条，列表至少应有一项。
            window.OpenSidebarForSmoke();
            await Task.Delay(500);
            results["sidebarItems"] = window.SidebarItemCountForSmoke;
            // The bookmark saved above is the reason a non-empty list is required here.
            results["sidebarOpened"] = window.SidebarItemCountForSmoke > 0;
            if (window.SidebarItemCountForSmoke == 0) failures.Add("docked sidebar did not list the saved bookmark");
            CaptureWindow(window, Path.Combine(smokeFolder, "07c-sidebar.png"));
            window.CloseSidebarForSmoke();
            await Task.Delay(300);

            // 库面板
            window.ShowLibraryForSmoke();
            await Task.Delay(600);
            results["libraryPanelCaptured"] = ScreenCapture.TryCapturePopup(
                window.OverlayForSmoke,
                Path.Combine(smokeFolder, "08-library.png"));
            window.ClosePanelsForSmoke();
            await Task.Delay(300);

            // 阅读列表面板，再离线打开捕获的文章
            window.ShowReadingLibraryForSmoke();
            await Task.Delay(600);
            results["readingPanelCaptured"] = ScreenCapture.TryCapturePopup(
                window.OverlayForSmoke,
                Path.Combine(smokeFolder, "08b-reading.png"));
            window.ClosePanelsForSmoke();
            await Task.Delay(300);

            if (captured != null)
            {
                // Opening the captured article should load the saved file from disk, so the active
                // tab's address must use the file scheme; the read flag is recorded but not gated.
                await shell.OpenReadingArticleAsync(captured);
                await WaitUntilAsync(() => shell.ActiveTab?.Core != null, 15_000);
                await Task.Delay(700);
                results["offlineArticleOpened"] = shell.ActiveTab?.Url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ?? false;
                results["offlineArticleMarkedRead"] = captured.IsRead;
                CaptureWindow(window, Path.Combine(smokeFolder, "08c-offline-article.png"));
                if (results["offlineArticleOpened"] is not true) failures.Add("offline article did not open");

                // The tab opened for the article is closed. A null active tab is skipped, so this
                // step cannot throw.
                var articleTab = shell.ActiveTab;
                if (articleTab != null)
                {
                    await shell.CloseTabAsync(articleTab);
                }
                await Task.Delay(300);
            }

            await shell.CloseTabAsync(refreshTab);

            // 下载（本地回环服务 + 真实 WebView2 DownloadStarting）
            var fixturePayload = Encoding.UTF8.GetBytes(
                "QualeVia download fixture\n" + new string('x', 4096));
            var downloadServer = StartDownloadServer(fixturePayload, out var downloadPort);
            try
            {
                // Navigating a normal tab to the loopback address makes WebView2 start a real
                // download; the stale files deleted at the start keep this from stopping at a save
                // dialog.
                var downloadTab = await shell.NewTabAsync(
                    $"http://127.0.0.1:{downloadPort}/smoke-download.txt");
                var downloadStarted = await WaitUntilAsync(() => shell.Downloads.Count > 0, 15_000);
                results["downloadStarted"] = downloadStarted;
                if (!downloadStarted) failures.Add("download did not start");

                var downloadSucceeded = await WaitUntilAsync(() =>
                    shell.Downloads.Any(item => item.Record.State == DownloadState.Completed), 20_000);
                results["downloadCompleted"] = downloadSucceeded;
                if (!downloadSucceeded)
                {
                    failures.Add("download did not complete");
                }
                else
                {
                    // First is safe here because the wait above only succeeded once a completed
                    // row existed.
                    var row = shell.Downloads.First(item => item.Record.State == DownloadState.Completed);
                    results["downloadFileExists"] = File.Exists(row.Record.FilePath);
                    results["downloadBytes"] = row.Record.ReceivedBytes;
                    // Reading the download store again from disk checks that the completed record
                    // was persisted, not just held in memory.
                    var persisted = DownloadStore.Load(AppPaths.DownloadsPath);
                    results["downloadPersisted"] = persisted.Entries.Any(item => item.Id == row.Record.Id);
                    if (!File.Exists(row.Record.FilePath)) failures.Add("downloaded file is missing");
                    window.ShowDownloadsForSmoke();
                    await Task.Delay(600);
                    results["downloadsPanelCaptured"] = ScreenCapture.TryCapturePopup(
                        window.OverlayForSmoke,
                        Path.Combine(smokeFolder, "10-downloads.png"));
                    window.ClosePanelsForSmoke();
                    await Task.Delay(300);
                    try
                    {
                        // The downloaded file is deleted and finished rows are cleared, so later
                        // runs start with an empty list; a locked file is ignored.
                        File.Delete(row.Record.FilePath);
                    }
                    catch (IOException)
                    {
                    }
                    shell.ClearFinishedDownloads();
                }

                // 关闭当前标签（释放服务端连接）
                await shell.CloseTabAsync(downloadTab);
            }
            finally
            {
                try { downloadServer.Stop(); } catch (SocketException) { }
            }

            // window.open(url,'_blank','width=420,height=320') 应打开真实的弹出窗口。
            var popupUrl = tabFixturePath + "#popup";
            var popupCore = tab.Core;
            if (popupCore != null)
            {
                // The DevTools Runtime.evaluate call runs with userGesture set to true, so
                // window.open is treated as user-initiated and is not blocked as an unrequested
                // popup.
                var popupScript = JsonSerializer.Serialize(new
                {
                    expression = $"window.open('{popupUrl}','_blank','width=420,height=320')",
                    userGesture = true,
                });
                await popupCore.CallDevToolsProtocolMethodAsync("Runtime.evaluate", popupScript);
                var popupOpened = await WaitUntilAsync(
                    () => Application.Current.Windows.OfType<WebPopupWindow>().Any(), 10_000);
                results["popupOpened"] = popupOpened;
                if (popupOpened)
                {
                    // First is safe because the wait required at least one popup window; the popup
                    // must then navigate to the fragment it was opened with.
                    var popup = Application.Current.Windows.OfType<WebPopupWindow>().First();
                    var popupNavigated = await WaitUntilAsync(
                        () => popup.Url.Contains("#popup", StringComparison.Ordinal), 10_000);
                    results["popupNavigated"] = popupNavigated;
                    if (!popupNavigated) failures.Add("popup did not navigate to the requested URL");
                    CaptureWindow(popup, Path.Combine(smokeFolder, "11-popup.png"));
                    popup.Close();
                    await Task.Delay(300);
                }
                else
                {
                    failures.Add("window.open with size features did not create a popup");
                }
            }

            // 内存节省：只留一个活动标签，后台标签应被冻结并记住滚动位置，激活后唤醒。
            shell.SetMemorySaver(true);
            // A budget of one live tab means that opening the second tab should hibernate the
            // first and release its view.
            shell.SetLiveTabBudget(1);
            var first = await shell.NewTabAsync(tabFixturePath + "#scroll");
            await WaitUntilAsync(() => first.Core != null, 15_000);
            await Task.Delay(400);
            var firstCore = first.Core;
            if (firstCore != null)
            {
                // The page is scrolled to 260 before freezing; the check accepts anything from 200
                // up, which allows for a page that cannot scroll all the way.
                await firstCore.ExecuteScriptAsync("window.scrollTo(0,260);");
            }
            await Task.Delay(400);
            var second = await shell.NewTabAsync(tabFixturePath + "#second");
            await WaitUntilAsync(() => second.Core != null, 15_000);
            await Task.Delay(700);
            // A tab counts as frozen only if it is both hibernated and has no view, so a flag set
            // without releasing the view does not count.
            var frozen = shell.Tabs.Count(item => item.IsHibernated && item.View == null);
            results["memorySaverFrozen"] = frozen;
            results["frozenScroll"] = first.ScrollY;
            if (frozen < 1) failures.Add("memory saver did not freeze a background tab");
            if (first.ScrollY < 200d) failures.Add("scroll offset was not captured before freezing");
            CaptureWindow(window, Path.Combine(smokeFolder, "12-memory-saver.png"));
            // Activating the frozen tab must rebuild its view and clear the hibernated flag; the
            // restored scroll offset is recorded but not gated.
            await shell.ActivateTabAsync(first);
            await WaitUntilAsync(() => first.View != null && !first.IsHibernated, 15_000);
            await Task.Delay(800);
            results["restoredAfterFreeze"] = first.View != null && !first.IsHibernated;
            results["restoredScroll"] = first.ScrollY;
            if (results["restoredAfterFreeze"] is not true) failures.Add("frozen tab did not wake on activation");
            CaptureWindow(window, Path.Combine(smokeFolder, "13-restored-tab.png"));
            // The earlier settings are restored before the two test tabs are closed, so later
            // steps run with several live tabs again.
            shell.SetMemorySaver(false);
            shell.SetLiveTabBudget(4);
            await shell.CloseTabAsync(first);
            await shell.CloseTabAsync(second);
            await Task.Delay(300);

            // 真实网络导航（离线环境下只记录结果，不计失败）
            var webTab = await shell.NewTabAsync("https://example.com");
            var networkNavigation = await WaitUntilAsync(() =>
                webTab.Core != null && webTab.Url.StartsWith("https://example.com", StringComparison.OrdinalIgnoreCase), 20_000);
            results["networkNavigation"] = networkNavigation;
            if (networkNavigation) CaptureWindow(window, Path.Combine(smokeFolder, "14-web.png"));
            await shell.CloseTabAsync(webTab);

            // 会话：置顶与缩放必须写进 session.json。
            await shell.ActivateTabAsync(tab);
            // TogglePin flips the current state, so the check expects the tab to be unpinned
            // before this call. Zoom is recorded from the first tab in the snapshot, which may not
            // be this tab.
            shell.TogglePin(tab);
            shell.ZoomIn(tab);
            shell.SaveSessionNow();
            var session = JsonStore.Load<SessionSnapshot>(AppPaths.SessionPath);
            results["sessionTabs"] = session?.Tabs.Count ?? -1;
            results["sessionPinned"] = session?.Tabs.Any(item => item.IsPinned) == true;
            results["sessionZoom"] = session?.Tabs.FirstOrDefault()?.Zoom ?? 0d;
            // A missing snapshot and a missing pinned tab are reported as separate, exclusive
            // failures.
            if (session == null)
            {
                failures.Add("session.json was not written");
            }
            else if (results["sessionPinned"] is not true)
            {
                failures.Add("pinned state did not reach session.json");
            }

            results["tabCount"] = shell.Tabs.Count;
            results["liveTabs"] = shell.Tabs.Count(item => item.View != null);
            results["memoryState"] = shell.MemoryStateLabel;
            // The private tab stays open through the session checks above and is only closed here,
            // before the final home screenshot.
            await shell.CloseTabAsync(privateTab);
            shell.ShowHome(tab);
            await Task.Delay(500);
            CaptureWindow(window, Path.Combine(smokeFolder, "15-home-restored.png"));
        }
        catch (Exception ex)
        {
            // ToString keeps the exception type and stack trace in the report, and the steps after
            // the throw are skipped without their own entries.
            failures.Add(ex.ToString());
        }

        results["failures"] = failures;
        results["ok"] = failures.Count == 0;
        // The O format writes a round-trip timestamp that includes the local offset.
        results["finishedAt"] = DateTimeOffset.Now.ToString("O");
        File.WriteAllText(Path.Combine(smokeFolder, "smoke.json"),
            JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
        // The short pause lets pending UI work settle before shutdown; the exit code is 1 when any
        // failure was recorded and 0 otherwise.
        await Task.Delay(200);
        Application.Current.Shutdown(failures.Count != 0 ? 1 : 0);
    }
}
