/*
 * Classifies navigation targets for new-window handling. IsOAuthOrLoginUrl runs host, path and
 * query tests in turn; ShouldOpenAsPopup combines window features with that test; and
 * ShouldHandOffToSystem separates browser schemes from those meant for other apps. Nothing is
 * stored between calls, and unparseable text never matches.
 */
namespace QualeVia.Core.Policy;

/// <summary>弹窗与外链策略。识别登录授权（Google / Microsoft / Apple 等）地址，
/// 以便授权流程按弹窗方式打开。</summary>
public static class OAuthPolicy
{
    /// <summary>
    /// Compared exactly against the lowercased host, so subdomains not listed here do not count in
    /// the keyword test.
    /// </summary>
    private static readonly string[] KnownOAuthHosts =
    [
        "accounts.google.com", "appleid.apple.com", "github.com", "gitlab.com",
        "login.microsoftonline.com", "login.live.com", "api.twitter.com", "twitter.com",
        "x.com", "facebook.com", "www.facebook.com", "auth.atlassian.com",
        "accounts.spotify.com", "discord.com", "slack.com"
    ];

    public static bool IsOAuthOrLoginUrl(string url)
    {
        if (!Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out Uri? uri)) return false;
        string host = uri.Host.ToLowerInvariant();
        if (host.Length == 0) return false;
        if (host == "accounts.google.com" || host.EndsWith(".accounts.google.com", StringComparison.Ordinal))
        {
            return true;
        }
        if (host == "appleid.apple.com" || host == "login.microsoftonline.com" || host == "login.live.com")
        {
            return true;
        }

        string path = uri.AbsolutePath.ToLowerInvariant();
        // Google 登录相关的内部路径，命中即认定为 OAuth
        if (path.Contains("/gsi/", StringComparison.Ordinal)) return true;
        // 已知 OAuth 主机 + 命中授权关键词
        if (KnownOAuthHosts.Contains(host) && (
                path.Contains("oauth", StringComparison.Ordinal)
                || path.Contains("signin", StringComparison.Ordinal)
                || path.Contains("login", StringComparison.Ordinal)
                || path.Contains("authorize", StringComparison.Ordinal)
                || path.Contains("single_sign_on", StringComparison.Ordinal)
                || path.Contains("sso", StringComparison.Ordinal)))
        {
            return true;
        }
        // 通用 OAuth 路径
        if (path.EndsWith("/authorize", StringComparison.Ordinal)
            || path.Contains("/oauth2/", StringComparison.Ordinal)
            || path.Contains("/oauth/", StringComparison.Ordinal)
            || path.Contains("/auth/v1/authorize", StringComparison.Ordinal))
        {
            return true;
        }
        // popup 模式授权（Google Sign-In ux_mode=popup）
        string query = uri.Query.ToLowerInvariant();
        // Query tests come last and apply to any host: ?response_type=code&client_id=1 matches,
        // but response_type without client_id or redirect_uri does not.
        if (query.Contains("ux_mode=popup", StringComparison.Ordinal)
            || query.Contains("display=popup", StringComparison.Ordinal))
        {
            return true;
        }
        // client_id / response_type / redirect_uri 是典型授权参数
        if (query.Contains("response_type=", StringComparison.Ordinal)
            && (query.Contains("client_id=", StringComparison.Ordinal)
                || query.Contains("redirect_uri=", StringComparison.Ordinal)))
        {
            return true;
        }
        return false;
    }

    /// <summary>带尺寸、位置或隐藏栏位特征的新窗口请求，或目标为登录/授权地址时，按弹窗打开。</summary>
    public static bool ShouldOpenAsPopup(bool hasSize, bool hasPosition, bool hidesMenuBar,
        bool hidesToolBar, bool hidesStatusBar, string url)
    {
        // Any window feature from the opener is enough; the URL check runs only when none is
        // present, so a plain link to a login page also opens as a popup.
        if (hasSize || hasPosition || hidesMenuBar || hidesToolBar || hidesStatusBar)
        {
            return true;
        }
        if (IsOAuthOrLoginUrl(url))
        {
            return true;
        }
        return false;
    }

    /// <summary>非网页协议（mailto / weixin / alipays / tel 等）交给系统处理；
    /// http(s)、about、file、data、blob 与本浏览器自有协议除外。</summary>
    public static bool ShouldHandOffToSystem(string url)
    {
        // Malformed text is never handed off. Uri lowercases the scheme, so the case-sensitive
        // comparisons below also cover input such as MAILTO: or HTTP:.
        if (!Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out Uri? uri)) return false;
        string scheme = uri.Scheme;
        if (scheme is "http" or "https" or "about" or "file" or "data" or "blob")
        {
            return false;
        }
        // Schemes of one or two letters and any scheme beginning with selsania stay in the
        // browser; for example, mailto:a@b returns true.
        return uri.Scheme.Length > 2 && !uri.Scheme.StartsWith("selsania", StringComparison.Ordinal);
    }

    /// <summary>目标为空或 about:blank 时视为空白目标。</summary>
    public static bool IsBlankTarget(string url)
    {
        // Only surrounding whitespace is ignored, so about:blank#x is not a blank target.
        return string.IsNullOrWhiteSpace(url)
               || url.Trim().Equals("about:blank", StringComparison.OrdinalIgnoreCase);
    }
}
