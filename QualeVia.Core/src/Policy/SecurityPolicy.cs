using System.Text.RegularExpressions;
using QualeVia.Core.Storage;

namespace QualeVia.Core.Policy;

/// <summary>隐私/安全的纯策略：HTTPS 升级、防追踪偏好、退出时清理范围。只读、线程安全。</summary>
public static class SecurityPolicy
{
    private static readonly Regex HttpScheme = new("^http://", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Ipv4 = new("^\\d{1,3}(\\.\\d{1,3}){3}$", RegexOptions.Compiled);
    /// <summary>
    /// Applied only to hosts that already fit the dotted-quad pattern, and covers 10.x, 127.x,
    /// 169.254.x, 192.168.x and 172.16 through 172.31.
    /// </summary>
    private static readonly Regex PrivateIpv4 = new(
        "^(10\\.|127\\.|169\\.254\\.|192\\.168\\.|172\\.(1[6-9]|2\\d|3[01])\\.)", RegexOptions.Compiled);

    /// <summary>HTTPS 自动升级：把 http:// 主动改写成 https://（已是 https 或特殊协议则返回 null）</summary>
    public static string? UpgradeToHttps(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !HttpScheme.IsMatch(url))
        {
            return null;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Host.Length == 0)
        {
            return null;
        }

        // Uri.Host keeps the brackets around IPv6 literals, so the '[' test catches every IPv6
        // host.
        string host = uri.Host;

        // 本机回环、IPv6 字面量与私有网段地址走 HTTP 是常规用法，必须保留。
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
            || host.Equals("127.0.0.1", StringComparison.Ordinal)
            || host == "::1"
            || host.StartsWith('[')
            || Ipv4.IsMatch(host) && PrivateIpv4.IsMatch(host))
        {
            return null;
        }

        // 单段局域网主机名（路由器管理页、NAS 等）保留 HTTP。
        if (!host.Contains('.') && !Ipv4.IsMatch(host))
        {
            return null;
        }

        // 带显式非默认端口的 http 往往是开发环境，不静默改写。
        if (!uri.IsDefaultPort && uri.Port != 80)
        {
            return null;
        }

        var builder = new UriBuilder(uri)
        {
            Scheme = Uri.UriSchemeHttps,
            Port = -1
        };

        return builder.Uri.AbsoluteUri;
    }

    /// <summary>允许临时 HTTP 降级的故障，必须只限于 HTTPS 升级链自身可能引入的连接路径问题。</summary>
    public static bool AllowsCleartextFallback(SecureConnectionFault fault)
    {
        // Any fault value not listed returns false.
        return fault is SecureConnectionFault.ConnectionRefused
            or SecureConnectionFault.ConnectionReset
            or SecureConnectionFault.Timeout
            or SecureConnectionFault.ServerUnreachable
            or SecureConnectionFault.InvalidServerResponse
            or SecureConnectionFault.ProtocolUnsupported;
    }

    /// <summary>
    /// Only the two schemes are checked; hosts and paths are not compared.
    /// </summary>
    public static bool IsHttpsUpgrade(string original, string requested) =>
        HttpScheme.IsMatch(original)
        && requested.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>防追踪偏好：开启时向站点声明不愿被追踪。</summary>
    public static bool ShouldSendDoNotTrack(bool enabled) => enabled;

    /// <summary>精细追踪防护映射到 CoreWebView2PreferredTrackingPreventionLevel。</summary>
    public static int WebViewTrackingLevel(TrackingPreventionLevel level)
    {
        // The enum's number is pinned to 0–3, so an out-of-range value maps to the nearest end.
        return Math.Clamp((int)level, 0, 3);
    }

    /// <summary>
    /// Unknown values show the balanced label.
    /// </summary>
    public static string TrackingLabel(TrackingPreventionLevel level) => level switch
    {
        TrackingPreventionLevel.Off => "关闭",
        TrackingPreventionLevel.Basic => "基本",
        TrackingPreventionLevel.Balanced => "平衡",
        TrackingPreventionLevel.Strict => "严格",
        _ => "平衡"
    };

    /// <summary>退出时清理的范围（只清 Cookie / 缓存 / 站点设置，默认不动历史与表单）。</summary>
    public static BrowsingDataKinds ClearOnExitKinds(bool enabled)
    {
        if (!enabled)
        {
            return BrowsingDataKinds.None;
        }

        return BrowsingDataKinds.Cookies | BrowsingDataKinds.Cache | BrowsingDataKinds.SiteSettings;
    }

    /// <summary>清除浏览与下载数据的全范围：合并全部 BrowsingDataKinds 位。</summary>
    public static BrowsingDataKinds AllKinds()
    {
        return BrowsingDataKinds.Cookies | BrowsingDataKinds.Cache | BrowsingDataKinds.History
               | BrowsingDataKinds.Downloads | BrowsingDataKinds.FormData | BrowsingDataKinds.SiteSettings;
    }

    /// <summary>UI 勾选行用的字面化描述：每行绑定 BrowsingDataKinds 的一位。</summary>
    public static IReadOnlyList<(BrowsingDataKinds Kind, string Label)> ClearKinds { get; } =
    [
        (BrowsingDataKinds.Cookies, "Cookie 与站点登录态"),
        (BrowsingDataKinds.Cache, "网页缓存"),
        (BrowsingDataKinds.History, "浏览记录"),
        (BrowsingDataKinds.Downloads, "下载记录"),
        (BrowsingDataKinds.FormData, "自动填充表单"),
        (BrowsingDataKinds.SiteSettings, "站点权限与缩放")
    ];
}

/// <summary>
/// The snapshot is the raw payload JSON, stored together with its UpdatedAtMs stamp and version
/// number.
/// </summary>
public sealed class SettingsSyncBaseDocument
{
    public long UpdatedAtMs { get; set; }

    public int Version { get; set; }

    public string PayloadJson { get; set; } = string.Empty;

    public bool HasPayload => !string.IsNullOrWhiteSpace(PayloadJson);

    /// <summary>
    /// A null result from the store gives an empty document whose HasPayload is false.
    /// </summary>
    public static SettingsSyncBaseDocument Load(string path) =>
        JsonStore.Load<SettingsSyncBaseDocument>(path) ?? new();

    public void Remember(string payloadJson, long updatedAtMs, int version)
    {
        // A blank payload is ignored and the previous snapshot is kept. Otherwise all three values
        // change together, so the stamp and version always match the stored payload.
        if (string.IsNullOrWhiteSpace(payloadJson)) return;
        PayloadJson = payloadJson;
        UpdatedAtMs = updatedAtMs;
        Version = version;
    }

    public void Save(string path) => JsonStore.Save(path, this);
}
