/*
 * Describes one extension as this device knows it: its identity, install folder, manifest
 * metadata, the user's choices about where it may run, and its timestamps. Create builds a record
 * and fills the manifest fields through RefreshFrom. A reinstall calls RefreshFrom again, so user
 * choices such as Enabled, the host lists and InstalledAtMs are kept. The JsonIgnore properties
 * are computed for display and are not stored. CanRunOn combines the enabled, pending,
 * private-window and host settings into one decision per address.
 */
using System.Text.Json.Serialization;
using QualeVia.Core.Policy;

namespace QualeVia.Core.Models;

/// <summary>
/// 一个已安装扩展的本机记录。
/// </summary>
public sealed class InstalledExtension
{
    public string Id { get; set; } = string.Empty;

    public ExtensionSourceKind Source { get; set; } = ExtensionSourceKind.Unpacked;

    /// <summary>manifest.json 所在的目录。</summary>
    public string DirectoryPath { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = "0";
    public string Description { get; set; } = string.Empty;
    public int ManifestVersion { get; set; } = 3;

    public string WebViewId { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    /// <summary>无痕窗口默认不跑扩展，只有你单独同意才跑。</summary>
    public bool AllowInPrivate { get; set; }

    public bool PinnedToToolbar { get; set; } = true;

    public ExtensionHostAccess HostAccess { get; set; }
    public List<string> AllowedHosts { get; set; } = new();
    public List<string> BlockedHosts { get; set; } = new();

    /// <summary>
    /// manifest.json 里声明的权限。
    /// </summary>
    public List<string> Permissions { get; set; } = new();

    public List<string> HostPermissions { get; set; } = new();
    public string IconPath { get; set; } = string.Empty;

    public string ActionTitle { get; set; } = string.Empty;
    public string ActionPopup { get; set; } = string.Empty;
    public string OptionsPage { get; set; } = string.Empty;

    public long InstalledAtMs { get; set; }
    public long UpdatedAtMs { get; set; }

    /// <summary>
    /// 同步过来、本机还没装上的记录。
    /// </summary>
    public bool IsPending { get; set; }

    /// <summary>
    /// 由扩展名称加版本算出来。
    /// </summary>
    public string Fingerprint { get; set; } = string.Empty;

    public string LastError { get; set; } = string.Empty;

    /// <summary>工具栏按钮的标题，没有就用名称。</summary>
    [JsonIgnore]
    public string DisplayTitle => !string.IsNullOrWhiteSpace(ActionTitle) ? ActionTitle.Trim() : Name;

    /// <summary>扩展按钮的首字母；没有可显示的字符时用中文「扩」。</summary>
    [JsonIgnore]
    public string Initial
    {
        // Takes the first non-whitespace character of DisplayTitle in upper case, so a title of "
        // ad block" gives "A". An empty or all-blank title falls through to the fixed fallback
        // character.
        get
        {
            var title = DisplayTitle;
            for (var i = 0; i < title.Length; i++)
            {
                var letter = title[i];
                if (!char.IsWhiteSpace(letter))
                {
                    return char.ToUpperInvariant(letter).ToString();
                }
            }
            return "扩";
        }
    }

    /// <summary>
    /// Unpacked, and any value not listed below, maps to the developer-folder label.
    /// </summary>
    [JsonIgnore]
    public string SourceLabel => Source switch
    {
        ExtensionSourceKind.BuiltIn => "内置精选",
        ExtensionSourceKind.Packaged => "扩展程序包",
        ExtensionSourceKind.UserScript => "用户脚本",
        _ => "开发者目录",
    };

    /// <summary>
    /// A disabled packaged record at version 1.2 gives "v1.2 · 扩展程序包 · 已停用". Each of the two
    /// suffixes is added only when the record is disabled or pending.
    /// </summary>
    [JsonIgnore]
    public string DetailLabel => "v" + Version + " · " + SourceLabel
        + (Enabled ? string.Empty : " · 已停用")
        + (IsPending ? " · 尚未在本机安装" : string.Empty);

    /// <summary>
    /// InstalledAtMs is set only here. RefreshFrom then sets UpdatedAtMs to the same nowMs, so a
    /// fresh record has both times equal.
    /// </summary>
    public static InstalledExtension Create(
        ExtensionManifest manifest,
        ExtensionSourceKind source,
        string directoryPath,
        string id,
        long nowMs,
        string webViewId = "")
    {
        var entry = new InstalledExtension
        {
            Id = id,
            Source = source,
            DirectoryPath = directoryPath,
            WebViewId = webViewId,
            InstalledAtMs = nowMs,
        };
        entry.RefreshFrom(manifest, nowMs);
        return entry;
    }

    /// <summary>覆盖安装：按新的 manifest 刷新名称、版本、权限等元数据。</summary>
    public void RefreshFrom(ExtensionManifest manifest, long updatedAtMs)
    {
        Name = manifest.Name;
        Version = manifest.Version;
        Description = manifest.Description;
        ManifestVersion = manifest.ManifestVersion;
        // ToList gives the record lists of its own, so later edits to the record's permission
        // lists do not reach the manifest object.
        Permissions = manifest.Permissions.ToList();
        HostPermissions = manifest.AllHostPatterns.ToList();
        IconPath = manifest.PreferredIconPath;
        ActionTitle = manifest.ActionTitle;
        ActionPopup = manifest.ActionPopup;
        OptionsPage = manifest.OptionsPage;
        // The fingerprint is recomputed from the new name and version. The store matches pending
        // synced records against installed ones by this value.
        Fingerprint = ExtensionPolicy.Fingerprint(Name, Version);
        UpdatedAtMs = updatedAtMs;
        // A successful refresh clears any earlier error, such as the one migration leaves on a
        // folder without a manifest.
        LastError = string.Empty;
    }

    /// <summary>拼出图标的本机路径，文件不存在就返回空。</summary>
    public string ResolveIconPath()
    {
        if (string.IsNullOrWhiteSpace(IconPath) || string.IsNullOrWhiteSpace(DirectoryPath))
        {
            return string.Empty;
        }
        try
        {
            // Manifest icon paths use forward slashes, so they are converted to the local
            // separator before being joined to the folder.
            var candidate = Path.Combine(DirectoryPath, IconPath.Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(candidate) ? candidate : string.Empty;
        }
        catch (Exception)
        {
            // Any failure while building or probing the path is treated as no icon.
            return string.Empty;
        }
    }

    /// <summary>
    /// 某个地址下这条扩展跑不跑的最终判断。无痕窗口按扩展自己那份选择放行。
    /// </summary>
    public bool CanRunOn(string url, bool isPrivateTab)
    {
        // Disabled and pending records never run, whatever their host settings say.
        if (!Enabled || IsPending)
        {
            return false;
        }
        if (isPrivateTab && !AllowInPrivate)
        {
            return false;
        }
        var host = UrlPolicy.RawHost(url ?? string.Empty);
        // The block list is checked before the access mode, so a block wins even under AllSites.
        // When the address has no host, the block list is skipped.
        if (host.Length > 0 && BlockedHosts.Any(blocked => ExtensionPolicy.HostMatches(host, blocked)))
        {
            return false;
        }
        // SpecificSites needs a host and a match in AllowedHosts. AllSites returns true even for
        // an address with no host. Any other access mode returns false.
        return HostAccess switch
        {
            ExtensionHostAccess.AllSites => true,
            ExtensionHostAccess.SpecificSites =>
                host.Length > 0 && AllowedHosts.Any(allowed => ExtensionPolicy.HostMatches(host, allowed)),
            _ => false,
        };
    }
}
