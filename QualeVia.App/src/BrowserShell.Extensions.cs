/*
 * Manages the shell's installed extensions, its reading list, the color theme and the profile
 * list. Every extension path (unpacked folder, CRX/ZIP package, user script, Chrome import) goes
 * through RegisterExtension to write the stored record. The record is then pushed into each
 * distinct WebView2 profile, and AfterExtensionChangeAsync rebuilds the UI rows and raises change
 * events. The persisted Extensions store is the reference for state, and the runtime profiles are
 * brought in line with it. Reading-list actions save the list, keep one offline HTML file per
 * article, and raise property and library notifications so bound views update.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using QualeVia.Core.Models;
using QualeVia.Core.Policy;

namespace QualeVia.App;

public sealed partial class BrowserShell : INotifyPropertyChanged
{
    /// <summary>Shown when RegisterExtension refuses a new extension.</summary>
    private const string ExtensionLimitMessage = "扩展数量已达上限（32 个）";

    /// <summary>
    /// Creates or updates the stored record for an extension and saves it at once. An existing
    /// record is found first by id and then by name+version fingerprint, so a second install of the
    /// same name and version reuses that record, even under a new id. Callers depend on the record
    /// being saved before they push it into profiles. A new extension is refused with null when
    /// the store already holds 32.
    /// </summary>
    private InstalledExtension? RegisterExtension(
        ExtensionManifest manifest, ExtensionSourceKind source, string folder, string id,
        string? webViewId = null)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Timestamps for extension records are Unix milliseconds, while reading-list entries use
        // seconds.
        var existing = Extensions.FindById(id) ?? Extensions.FindByFingerprint(ExtensionPolicy.Fingerprint(manifest.Name, manifest.Version));
        var record = existing ?? new InstalledExtension();
        // Keeps the first install time across reinstalls, and only a missing or non-positive value
        // falls back to now.
        var installedAt = existing?.InstalledAtMs is > 0 ? existing.InstalledAtMs : now;
        record.Id = id;
        record.Source = source;
        // For unpacked extensions this is the user's own folder, which is not copied, so a later
        // reload reads the manifest from that same place.
        record.DirectoryPath = ExtensionPolicy.SafeFullPath(folder);
        record.RefreshFrom(manifest, now);
        // Assigned after RefreshFrom so that the preserved install time is what remains, whatever
        // RefreshFrom sets.
        record.InstalledAtMs = installedAt;
        // When no WebView id is given, any WebViewId already stored on a reused record is left as
        // it was.
        if (!string.IsNullOrWhiteSpace(webViewId))
        {
            record.WebViewId = webViewId;
        }
        var added = Extensions.AddOrReplace(record);
        Extensions.Save();
        return added;
    }

    public async Task<string?> AddExtensionAsync(string folderPath)
    {
        // The folder is normalized before validation, so the check, the id and the stored path all
        // use one form of the path.
        var safe = ExtensionPolicy.SafeFullPath(folderPath);
        if (!ExtensionPolicy.IsValidFolder(safe))
        {
            Toast?.Invoke(this, "所选文件夹缺少有效的 manifest.json");
            return null;
        }
        var manifest = ExtensionManifest.Load(safe);
        if (manifest is null)
        {
            Toast?.Invoke(this, "manifest.json 无法解析");
            return null;
        }
        // The id comes from the folder path, so loading the same folder again yields the same id
        // and updates the existing record.
        var record = RegisterExtension(manifest, ExtensionSourceKind.Unpacked, safe, ExtensionPolicy.IdForUnpacked(safe));
        if (record is null)
        {
            Toast?.Invoke(this, ExtensionLimitMessage);
            return null;
        }
        await InstallIntoProfilesAsync(record);
        await AfterExtensionChangeAsync();
        Toast?.Invoke(this, $"已加载扩展：{manifest.Name}");
        return record.Id;
    }

    public async Task<string?> InstallExtensionPackageAsync(string packagePath)
    {
        if (!ExtensionPackage.IsPackageFile(packagePath))
        {
            Toast?.Invoke(this, "请选择 CRX 或 ZIP 扩展包");
            return null;
        }
        try
        {
            Directory.CreateDirectory(AppPaths.ExtensionPackagesFolder);
            var sourceName = Path.GetFileNameWithoutExtension(packagePath);
            // The target folder is named from the package file's stem. With overwrite set,
            // reinstalling a package of the same name replaces that folder's contents.
            var destination = Path.Combine(AppPaths.ExtensionPackagesFolder, ExtensionPolicy.SafeDirectoryName(sourceName));
            var installedFolder = ExtensionPackageInstaller.Install(packagePath, destination, overwrite: true);
            var manifest = ExtensionManifest.Load(installedFolder)
                ?? throw new InvalidDataException("扩展包缺少有效 manifest.json");
            // The id comes from the manifest name and the package file name, as ExtensionPackage
            // derives it, not from the extracted folder. Any failure from the installer or the
            // manifest check below ends in the catch, which shows the message and returns null.
            var record = RegisterExtension(manifest, ExtensionSourceKind.Packaged, installedFolder,
                ExtensionPolicy.IdForPackage(manifest.Name, Path.GetFileName(packagePath)))
                ?? throw new InvalidDataException(ExtensionLimitMessage);
            await InstallIntoProfilesAsync(record);
            await AfterExtensionChangeAsync();
            Toast?.Invoke(this, $"已安装扩展包：{manifest.Name}");
            return record.Id;
        }
        catch (Exception ex)
        {
            Toast?.Invoke(this, $"扩展包安装失败：{ex.Message}");
            return null;
        }
    }

    public IReadOnlyList<ChromeExtensionCandidate> DiscoverChromeExtensions()
    {
        // Fingerprints of extensions already installed are passed along so Discover can compare
        // candidates against them, and empty fingerprints are dropped first.
        var installed = Extensions.Entries.Select(record => record.Fingerprint)
            .Where(fingerprint => !string.IsNullOrWhiteSpace(fingerprint)).ToList();
        return ChromeExtensionImportPolicy.Discover(ChromeExtensionImportPolicy.DefaultUserDataRoots(), installed, 32);
    }

    /// <summary>
    /// Each candidate is handled on its own, so one bad candidate only adds to the failed count.
    /// The refresh and events fire once at the end, not per candidate.
    /// </summary>
    public async Task<(int Imported, int Failed)> ImportChromeExtensionsAsync(IEnumerable<ChromeExtensionCandidate> candidates)
    {
        var imported = 0; var failed = 0;
        foreach (var candidate in candidates)
        {
            var manifest = ExtensionManifest.Load(candidate.FolderPath);
            // An unparseable manifest, or a name+version already installed, counts as failed.
            // Because of this check, an import never replaces an existing record through the
            // fingerprint match in RegisterExtension.
            if (manifest is null || Extensions.FindByFingerprint(
                    ExtensionPolicy.Fingerprint(manifest.Name, manifest.Version)) is not null) { failed++; continue; }
            var record = RegisterExtension(manifest, ExtensionSourceKind.Unpacked, candidate.FolderPath,
                ExtensionPolicy.IdForUnpacked(candidate.FolderPath));
            if (record is null) { failed++; continue; }
            await InstallIntoProfilesAsync(record);
            imported++;
        }
        if (imported > 0) await AfterExtensionChangeAsync();
        return (imported, failed);
    }

    public async Task<string?> InstallUserScriptAsync(string scriptPath)
    {
        if (!ExtensionPolicy.IsValidUserScript(scriptPath, out var reason))
        {
            Toast?.Invoke(this, reason);
            return null;
        }
        try
        {
            var safe = ExtensionPolicy.SafeFullPath(scriptPath);
            // The id comes from the script's @namespace and @name, as UserScriptParser derives it,
            // not from the generated folder.
            var parsed = UserScriptParser.Parse(File.ReadAllText(safe));
            var id = ExtensionPolicy.IdForUserScript(parsed.Namespace, parsed.Name);
            // The wrapper folder name is the sanitized script stem, a dash and the id, so the
            // same script lands in the same folder on every run.
            var folder = Path.Combine(AppPaths.BrowserExtensionsFolder,
                ExtensionPolicy.SafeDirectoryName(Path.GetFileNameWithoutExtension(safe)) + "-" + id);
            var installedFolder = ExtensionPackageInstaller.InstallUserScript(safe, folder, overwrite: true);
            var manifest = ExtensionManifest.Load(installedFolder)
                ?? throw new InvalidDataException("脚本包装失败");
            var record = RegisterExtension(manifest, ExtensionSourceKind.UserScript, installedFolder, id)
                ?? throw new InvalidDataException(ExtensionLimitMessage);
            await InstallIntoProfilesAsync(record);
            await AfterExtensionChangeAsync();
            Toast?.Invoke(this, $"已安装脚本：{manifest.Name}");
            return id;
        }
        catch (Exception ex)
        {
            Toast?.Invoke(this, $"安装脚本失败：{ex.Message}");
            return null;
        }
    }

    private async Task InstallIntoProfilesAsync(InstalledExtension record)
    {
        // Several profile keys can map to the same profile object, so Distinct makes each runtime
        // profile get the extension once. ToList snapshots the values before the awaits.
        var distinct = _profiles.Values.Distinct().ToList();
        foreach (var profile in distinct)
        {
            // A private profile only takes extensions allowed in private (ApplyStoredExtensionsAsync).
            if (profile.IsInPrivateModeEnabled && !record.AllowInPrivate) continue;
            try
            {
                await AddToProfileAsync(record, profile);
            }
            catch
            {
                // 单个 profile 失败不阻塞其它。
            }
        }
        // Saved again after every profile has been tried, since AddToProfileAsync can change the
        // record, for example its WebView id.
        Extensions.Save();
    }

    public async Task ReloadExtensionAsync(string id)
    {
        var record = Extensions.FindById(id);
        if (record is null) return;
        var manifest = ExtensionManifest.Load(record.DirectoryPath);
        if (manifest is null)
        {
            // The error is stored and the rows are refreshed, so the list row shows the message.
            // The runtime extensions stay as they were.
            record.LastError = "manifest.json 无法解析";
            Extensions.Save();
            await RefreshExtensionsAsync();
            Toast?.Invoke(this, record.LastError);
            return;
        }
        record.RefreshFrom(manifest, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // 对每个 profile 执行「卸载已有 → 重新添加」；失败不会破坏其它 profile。
        foreach (var profile in _profiles.Values.Distinct().ToList())
        {
            if (profile.IsInPrivateModeEnabled && !record.AllowInPrivate) continue;
            try
            {
                var installed = await profile.GetBrowserExtensionsAsync().ConfigureAwait(true);
                // Runtime extensions are matched by the stored WebViewId using ordinal comparison,
                // so a record without a WebView id matches nothing and is only added.
                var existing = installed.FirstOrDefault(item => item.Id.Equals(record.WebViewId, StringComparison.Ordinal));
                if (existing is not null) await existing.RemoveAsync().ConfigureAwait(true);
                await AddToProfileAsync(record, profile).ConfigureAwait(true);
            }
            catch { }
        }
        Extensions.Save();
        await AfterExtensionChangeAsync();
        Toast?.Invoke(this, "已重新加载扩展");
    }

    /// <summary>
    /// Rebuilds every UI row from the stored records. Where a runtime profile reports an enabled
    /// state for a record's WebView id, that state replaces the stored flag.
    /// </summary>
    public async Task RefreshExtensionsAsync()
    {
        InstalledExtensions.Clear();
        var activeProfiles = _profiles.Values.Distinct().ToList();
        var runtimeState = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var profile in activeProfiles)
        {
            try
            {
                var installed = await profile.GetBrowserExtensionsAsync().ConfigureAwait(true);
                foreach (var item in installed)
                {
                    // When profiles disagree, the last profile enumerated wins. If profile A
                    // reports enabled and B reports disabled for the same id, the row shows B's
                    // value.
                    runtimeState[item.Id] = item.IsEnabled;
                }
            }
            catch { }
        }
        foreach (var record in Extensions.Entries)
        {
            // A record with no WebView id, or one that no profile reports, shows its stored
            // Enabled flag.
            var runtimeEnabled = record.Enabled;
            if (record.WebViewId.Length > 0 && runtimeState.TryGetValue(record.WebViewId, out var on))
            {
                runtimeEnabled = on;
            }
            InstalledExtensions.Add(BuildRow(record, runtimeEnabled));
        }
        // Pending entries come after the installed ones and always show their stored flag, because
        // they have no runtime counterpart.
        foreach (var pending in Extensions.Pending)
        {
            InstalledExtensions.Add(BuildRow(pending, pending.Enabled));
        }
        OnPropertyChanged(nameof(ExtensionCount));
        OnPropertyChanged(nameof(PendingExtensionCount));
        OnPropertyChanged(nameof(ExtensionsSummary));
    }

    /// <summary>
    /// Maps a record to a display row. Pending records get CanRemove false, and DescribeSiteAccess
    /// gives them the not-installed-here text.
    /// </summary>
    private static ExtensionRow BuildRow(InstalledExtension record, bool runtimeEnabled)
        => new()
        {
            Id = record.Id,
            Name = record.Name,
            Version = record.Version,
            Description = record.Description,
            Detail = record.DetailLabel,
            Source = record.SourceLabel,
            Initial = record.Initial,
            Icon = ExtensionIconCache.Load(record.ResolveIconPath()),
            IsEnabled = runtimeEnabled,
            IsPending = record.IsPending,
            FolderPath = record.DirectoryPath,
            PermissionsText = string.Join("\n", DescribePermissions(record)),
            SiteAccessText = DescribeSiteAccess(record),
            WebViewId = record.WebViewId,
            LastError = record.LastError,
            CanRemove = !record.IsPending
        };

    /// <summary>
    /// Yields one line per displayable permission. Host access comes first, then known API
    /// permissions in manifest order.
    /// </summary>
    private static IEnumerable<string> DescribePermissions(InstalledExtension record)
    {
        var hosts = record.HostPermissions;
        if (hosts.Any(pattern => pattern.Equals("<all_urls>", StringComparison.OrdinalIgnoreCase)
            || pattern.Equals("*://*/*", StringComparison.OrdinalIgnoreCase)))
        {
            yield return "读取和更改您在所有网站上的数据";
        }
        else if (hosts.Count > 0)
        {
            // Only the first three host patterns are shown, and there is no marker when more
            // exist, unlike DescribeSiteAccess.
            yield return "读取和更改您在指定网站上的数据（" + string.Join("、", hosts.Take(3)) + "）";
        }
        foreach (var permission in record.Permissions)
        {
            var text = permission switch
            {
                "storage" => "在本地存储扩展配置与偏好数据",
                "tabs" => "访问浏览器标签页的标题与网址状态",
                "activeTab" => "在您点击扩展时临时访问当前活跃标签页",
                "scripting" => "向当前页面动态注入脚本或自定义样式",
                "contextMenus" => "在网页右键上下文菜单中添加快捷操作",
                "notifications" => "显示桌面通知提示",
                "declarativeNetRequest" or "declarativeNetRequestWithHostAccess" or "webRequest" => "拦截或优化网页网络请求规则",
                "clipboardRead" or "clipboardWrite" => "读写系统剪贴板文本内容",
                "cookies" => "读取或修改网站 Cookie",
                _ => string.Empty,
            };
            // Permissions not in the table give an empty string and are skipped. An extension that
            // has only unknown permissions and no hosts therefore yields no lines at all, because
            // the fallback below needs both lists empty.
            if (text.Length > 0)
            {
                yield return text;
            }
        }
        // This fallback line appears only when the manifest declares no host patterns and no
        // permissions.
        if (hosts.Count == 0 && record.Permissions.Count == 0)
        {
            yield return "无需特殊系统权限（仅在您调用时运行）";
        }
    }

    /// <summary>
    /// Returns one summary line for site access, and pending records are checked before any host
    /// pattern.
    /// </summary>
    private static string DescribeSiteAccess(InstalledExtension record)
    {
        if (record.IsPending)
        {
            return "尚未在本机安装";
        }
        var hosts = record.HostPermissions;
        if (hosts.Count == 0)
        {
            return "仅在点击扩展时访问当前页面";
        }
        if (hosts.Any(pattern => pattern.Equals("<all_urls>", StringComparison.OrdinalIgnoreCase)
            || pattern.Equals("*://*/*", StringComparison.OrdinalIgnoreCase)))
        {
            return "在所有网站上读取和更改数据";
        }
        var summary = string.Join("、", hosts.Take(3));
        // With five host patterns, the first three are joined and the "等" suffix is added. With
        // exactly three, the suffix is left off.
        return hosts.Count > 3 ? "在指定网站上读取和更改数据（" + summary + " 等）" : "在指定网站上读取和更改数据（" + summary + "）";
    }

    /// <summary>
    /// Updates the stored flag first, then each profile's runtime extension. Profiles that lack the
    /// extension, or throw, are skipped.
    /// </summary>
    public async Task SetExtensionEnabledAsync(string id, bool enabled)
    {
        var record = Extensions.FindById(id);
        if (record is null) return;
        // The stored value is set even if no profile has the extension, so the row falls back to
        // it after the refresh.
        record.Enabled = enabled;
        record.UpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var profile in _profiles.Values.Distinct().ToList())
        {
            try
            {
                var installed = await profile.GetBrowserExtensionsAsync().ConfigureAwait(true);
                var target = installed.FirstOrDefault(item => item.Id.Equals(record.WebViewId, StringComparison.Ordinal));
                if (target is not null) await target.EnableAsync(enabled).ConfigureAwait(true);
            }
            catch { }
        }
        Extensions.Save();
        await RefreshExtensionsAsync();
        ExtensionStateChanged?.Invoke(this, EventArgs.Empty);
        Toast?.Invoke(this, enabled ? "扩展已启用" : "扩展已停用");
    }

    public async Task RemoveExtensionAsync(string id)
    {
        var record = Extensions.FindById(id);
        if (record is null) return;
        foreach (var profile in _profiles.Values.Distinct().ToList())
        {
            try
            {
                var installed = await profile.GetBrowserExtensionsAsync().ConfigureAwait(true);
                // Removes runtime extensions that match either the WebView id or the display name,
                // ignoring case, so a differently-identified copy with the same name is removed
                // too.
                foreach (var target in installed.Where(item => item.Id.Equals(record.WebViewId, StringComparison.Ordinal)
                    || item.Name.Equals(record.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    await target.RemoveAsync().ConfigureAwait(true);
                }
            }
            catch { }
        }
        // The store entry is removed with a timestamp after the runtime cleanup, whether or not
        // that cleanup succeeded.
        Extensions.Remove(id, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Extensions.Save();
        if (record.Source is ExtensionSourceKind.Packaged or ExtensionSourceKind.UserScript)
        {
            // Only packaged extensions and user-script wrappers own their folder. The trailing
            // separator makes a sibling such as a folder whose name only starts with the owning
            // folder's name fail the check, so only folders inside it are deleted.
            var owner = record.Source == ExtensionSourceKind.Packaged ? AppPaths.ExtensionPackagesFolder : AppPaths.BrowserExtensionsFolder;
            if (record.DirectoryPath.StartsWith(Path.GetFullPath(owner) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                try { Directory.Delete(record.DirectoryPath, recursive: true); }
                catch { }
            }
        }
        await RefreshExtensionsAsync();
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        ExtensionStateChanged?.Invoke(this, EventArgs.Empty);
        Toast?.Invoke(this, "已移除扩展");
    }

    /// <summary>
    /// Shared tail for installs and reloads: rebuild rows, notify listeners, then reload the active
    /// page so newly injected scripts run on it.
    /// </summary>
    private async Task AfterExtensionChangeAsync()
    {
        await RefreshExtensionsAsync();
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        ExtensionStateChanged?.Invoke(this, EventArgs.Empty);
        // 刷新当前页面以便注入脚本生效。
        var tab = _activeTab;
        // The home tab is not reloaded, and a tab without a Core is skipped by the
        // null-conditional call.
        if (tab is not null && !tab.IsHome)
        {
            tab.Core?.Reload();
        }
    }

    // MARK: - 跨设备扩展状态同步（仅 JSON 状态，不含扩展文件）
    public object BuildExtensionsSyncPayload()
        => ExtensionSyncPolicy.BuildPayload(Extensions, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>
    /// Serializes with the store's shared JSON options, so local state can be parsed by the same
    /// Parse used for remote payloads.
    /// </summary>
    private string BuildExtensionsSyncPayloadJson()
        => System.Text.Json.JsonSerializer.Serialize(BuildExtensionsSyncPayload(), Core.Storage.JsonStore.Options);

    public bool MergeRemoteExtensions(string payloadJson)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Local state goes through the same serialize-and-parse path as the remote payload, so
        // Merge compares two values of the same shape.
        var local = ExtensionSyncPolicy.Parse(BuildExtensionsSyncPayloadJson(), now);
        var remote = ExtensionSyncPolicy.Parse(payloadJson, now);
        var merged = ExtensionSyncPolicy.Merge(local, remote, now);
        var result = ExtensionSyncPolicy.Apply(Extensions, merged, now);
        if (result.Changed)
        {
            // The store is saved right away, but runtime enable states are applied in the
            // background. The method returns before WebView2 reflects the merge.
            Extensions.Save();
            // 启用/停用变更需要同步到 WebView2 运行时状态。
            _ = ApplySyncedExtensionStateAsync();
        }
        return result.Changed;
    }

    /// <summary>
    /// For each record and each distinct profile, this fetches the runtime list and toggles the
    /// extension only when its state differs from the stored flag. It then rebuilds the rows.
    /// </summary>
    private async Task ApplySyncedExtensionStateAsync()
    {
        foreach (var record in Extensions.Entries.ToList())
        {
            foreach (var profile in _profiles.Values.Distinct().ToList())
            {
                try
                {
                    var installed = await profile.GetBrowserExtensionsAsync().ConfigureAwait(true);
                    var target = installed.FirstOrDefault(item => item.Id.Equals(record.WebViewId, StringComparison.Ordinal));
                    if (target is not null && target.IsEnabled != record.Enabled)
                        await target.EnableAsync(record.Enabled).ConfigureAwait(true);
                }
                catch { }
            }
        }
        await RefreshExtensionsAsync();
    }

    public void MarkExtensionsSynced(int version)
    {
        // Negative versions are clamped to zero before saving.
        Extensions.SyncedVersion = Math.Max(0, version);
        Extensions.Save();
    }

    public int ReadingCount => ReadingList.Count;
    public int UnreadReadingCount => ReadingList.UnreadCount;

    /// <summary>
    /// Runs the capture script in the tab, parses the result into an article, saves it to the list,
    /// and writes its offline HTML copy.
    /// </summary>
    public async Task<ReadingArticle?> CaptureReadingAsync(BrowserTab tab)
    {
        if (tab.IsHome || tab.Core is not { } core)
        {
            Toast?.Invoke(this, "请先打开一篇文章");
            return null;
        }
        if (string.IsNullOrEmpty(Scripts.ArticleCapture))
        {
            Toast?.Invoke(this, "文章捕获脚本缺失");
            return null;
        }
        try
        {
            // ExecuteScriptAsync returns the script result JSON-encoded, so the string is
            // unwrapped before it is parsed.
            var json = UnwrapScriptString(await core.ExecuteScriptAsync(Scripts.ArticleCapture));
            var payload = ReadingArticlePolicy.Parse(json);
            if (payload is null || !payload.HasContent)
            {
                Toast?.Invoke(this, "此页无法提取正文");
                return null;
            }
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var article = ReadingArticlePolicy.CreateArticle(payload, now);
            // Checked before AddOrReplace and used only to choose between the updated and saved
            // messages. A match on either the source or the canonical URL counts.
            var duplicate = ReadingList.Find(article.SourceUrl) is not null || ReadingList.Find(article.CanonicalUrl) is not null;
            ReadingList.AddOrReplace(article);
            ReadingList.Save();
            // The offline file is written after the list is saved. Opening an article later
            // rewrites the file if it is missing.
            WriteOfflineArticle(article);
            LibraryChanged?.Invoke(this, EventArgs.Empty);
            Toast?.Invoke(this, duplicate ? "已更新稍后阅读" : "已保存到稍后阅读");
            OnPropertyChanged(nameof(ReadingCount));
            OnPropertyChanged(nameof(UnreadReadingCount));
            return article;
        }
        catch (Exception)
        {
            Toast?.Invoke(this, "保存文章失败");
            return null;
        }
    }

    /// <summary>
    /// The path depends only on the article through FileNameFor, so open, remove and clear all find
    /// the same file.
    /// </summary>
    public string ArticlePath(ReadingArticle article)
        => Path.Combine(AppPaths.ArticlesFolder, ReadingArticlePolicy.FileNameFor(article));

    private void WriteOfflineArticle(ReadingArticle article)
    {
        Directory.CreateDirectory(AppPaths.ArticlesFolder);
        File.WriteAllText(ArticlePath(article), ReadingArticlePolicy.BuildOfflineHtml(
            article, ReadingSettings.From(Settings.Reader)));
    }

    public async Task OpenReadingArticleAsync(ReadingArticle article)
    {
        var path = ArticlePath(article);
        if (!File.Exists(path))
        {
            // A missing file is rebuilt from the stored article with the current reader settings,
            // so its look can differ from the first capture.
            try { WriteOfflineArticle(article); }
            catch (Exception)
            {
                Toast?.Invoke(this, "离线文章文件已丢失");
                return;
            }
        }
        // ReadAtUnix of zero means unread, so opening marks the article read only the first time.
        if (article.ReadAtUnix == 0)
        {
            ReadingList.MarkRead(article.Id, true);
            ReadingList.Save();
            OnPropertyChanged(nameof(UnreadReadingCount));
            LibraryChanged?.Invoke(this, EventArgs.Empty);
        }
        await NewTabAsync(new Uri(path).AbsoluteUri, false, true, false);
    }

    public void RemoveReadingArticle(ReadingArticle article)
    {
        ReadingList.Remove(article.Id);
        ReadingList.Save();
        // File.Delete does not throw for a missing file. Only IOException is ignored here, so
        // other failures propagate after the list has been saved.
        try { File.Delete(ArticlePath(article)); } catch (IOException) { }
        OnPropertyChanged(nameof(ReadingCount));
        OnPropertyChanged(nameof(UnreadReadingCount));
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    public void MarkReadingRead(ReadingArticle article, bool read)
    {
        ReadingList.MarkRead(article.Id, read);
        ReadingList.Save();
        OnPropertyChanged(nameof(UnreadReadingCount));
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    public void MarkAllReadingRead()
    {
        // The returned count of newly marked articles chooses the message, and zero gives the "no
        // unread" text.
        var count = ReadingList.MarkAllRead();
        ReadingList.Save();
        OnPropertyChanged(nameof(UnreadReadingCount));
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        Toast?.Invoke(this, count == 0 ? "没有未读文章" : $"已标记 {count} 篇为已读");
    }

    public void ClearReadingList()
    {
        // Files are deleted before the list is cleared, because the path for each file is derived
        // from the entries. ToList snapshots the entries first.
        foreach (var article in ReadingList.Entries.ToList())
        {
            try { File.Delete(ArticlePath(article)); } catch (IOException) { }
        }
        ReadingList.Clear();
        ReadingList.Save();
        OnPropertyChanged(nameof(ReadingCount));
        OnPropertyChanged(nameof(UnreadReadingCount));
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        Toast?.Invoke(this, "已清空稍后阅读");
    }

    public void SetTheme(ThemeMode mode)
    {
        Settings.Theme = mode;
        SaveSettings();
        ThemeService.Apply(mode);
        // IsDark is read after Apply, because a theme mode such as following the system only
        // resolves there.
        _isDark = ThemeService.IsDark;
        OnPropertyChanged(nameof(IsDark));
        ApplyPreferredColorScheme();
    }

    /// <summary>
    /// Returns true only when the active profile actually changes. Subscribers are notified only in
    /// that case.
    /// </summary>
    public bool SetActiveProfile(string name)
    {
        var clean = ProfilePolicy.Sanitize(name);
        var matched = Settings.Profiles.FirstOrDefault(item => item.Equals(clean, StringComparison.OrdinalIgnoreCase));
        // The match ignores case, but the stored spelling is what becomes active. Asking for the
        // profile already active returns false, with no save or notification.
        if (matched is null || matched == Settings.ActiveProfile)
        {
            return false;
        }
        Settings.ActiveProfile = matched;
        SaveSettings();
        OnPropertyChanged(nameof(ActiveProfile));
        OnPropertyChanged(nameof(ProfileInitial));
        OnPropertyChanged(nameof(Settings));
        Toast?.Invoke(this, $"新标签页将使用「{matched}」个人资料");
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public bool CreateProfile(string name)
    {
        // Validation runs on the raw name, and the sanitized form is what gets stored and made
        // active, so new tabs use the new profile right away.
        if (!ProfilePolicy.CanCreate(name, Settings.Profiles))
        {
            Toast?.Invoke(this, "资料名称为空、重复或数量已达上限");
            return false;
        }
        var clean = ProfilePolicy.Sanitize(name);
        Settings.Profiles.Add(clean);
        Settings.ActiveProfile = clean;
        SaveSettings();
        OnPropertyChanged(nameof(ActiveProfile));
        OnPropertyChanged(nameof(ProfileInitial));
        OnPropertyChanged(nameof(Settings));
        Toast?.Invoke(this, $"已创建个人资料「{clean}」");
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
