/*
 * Reads hosts out of addresses and turns typed address-bar text into an address. RawHost keeps the
 * host as the URI gives it (lower case, "www." kept) and DisplayHost drops the "www." prefix for
 * display. NormalizeUrlInput accepts full http(s)/file addresses and host-like text, giving it
 * https unless SecurityPolicy keeps its host on HTTP, and returns "" for anything that reads as a
 * search.
 */
namespace QualeVia.Core.Policy;

public static class UrlPolicy
{
    /// <summary>The address a tab holds while it shows the start page.</summary>
    public const string HomeUrl = "browser://home";

    /// <summary>Lower-case host of an absolute address; "" when there is none.</summary>
    public static string RawHost(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return string.Empty;
        }
        return uri.Host.ToLowerInvariant();
    }

    public static string DisplayHost(string? url)
    {
        var host = RawHost(url);
        return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
    }

    /// <summary>
    /// "example.com/a" gives "https://example.com/a" and "localhost:3000" "http://localhost:3000";
    /// http, https and file addresses are kept; blank text and text that reads as a search give "".
    /// </summary>
    public static string NormalizeUrlInput(string input)
    {
        var text = (input ?? string.Empty).Trim();
        if (text.Length == 0 || text.Any(char.IsWhiteSpace))
        {
            return string.Empty;
        }
        if (Uri.TryCreate(text, UriKind.Absolute, out var absolute)
            && absolute.Scheme is "http" or "https" or "file"
            && (absolute.IsFile || absolute.Host.Length > 0))
        {
            return absolute.AbsoluteUri;
        }
        if (text.Contains("://", StringComparison.Ordinal))
        {
            return string.Empty;
        }
        var hostPart = text.Split('/', '?', '#')[0];
        var host = hostPart.Contains(':') && !hostPart.StartsWith('[') ? hostPart[..hostPart.LastIndexOf(':')] : hostPart;
        var looksLikeHost = host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || (host.Count(letter => letter == '.') == 3 && System.Net.IPAddress.TryParse(host, out _))
            || (host.Contains('.') && !host.StartsWith('.') && !host.EndsWith('.')
                && host.All(letter => char.IsLetterOrDigit(letter) || letter is '.' or '-')
                && host[(host.LastIndexOf('.') + 1)..].Any(char.IsLetter));
        // A host that SecurityPolicy keeps on HTTP (loopback, private IPv4, an explicit port) opens with http.
        var scheme = SecurityPolicy.UpgradeToHttps("http://" + text) is null ? "http://" : "https://";
        if (!looksLikeHost || !Uri.TryCreate(scheme + text, UriKind.Absolute, out var uri))
        {
            return string.Empty;
        }
        return uri.AbsoluteUri.EndsWith('/') && !text.EndsWith('/') && uri.AbsolutePath == "/" && uri.Query.Length == 0 && uri.Fragment.Length == 0
            ? uri.AbsoluteUri[..^1]
            : uri.AbsoluteUri;
    }

    public static bool IsHomeUrl(string? url) =>
        !string.IsNullOrWhiteSpace(url) && url.Trim().TrimEnd('/').Equals(HomeUrl, StringComparison.OrdinalIgnoreCase);

    /// <summary>The engine with the given number; null for a number no engine has.</summary>
    public static SearchEngine? EngineFromRaw(int raw) =>
        Enum.IsDefined(typeof(SearchEngine), raw) ? (SearchEngine)raw : null;
}
