/*
 * Checks text against the extension match-pattern grammar: "<all_urls>" or scheme://host/path,
 * where the scheme is one the grammar names or '*', the host is '*', "*.domain" or a plain domain
 * (empty for file:), and the path starts with '/'.
 */
namespace QualeVia.Core.Models;

public static class ExtensionMatchPattern
{
    private static readonly string[] Schemes = ["*", "http", "https", "file", "ftp", "ws", "wss", "urn"];

    public static bool IsValid(string pattern)
    {
        var value = (pattern ?? string.Empty).Trim();
        if (value == "<all_urls>")
        {
            return true;
        }
        var separator = value.IndexOf("://", StringComparison.Ordinal);
        if (separator <= 0 || !Schemes.Contains(value[..separator]))
        {
            return false;
        }
        var rest = value[(separator + 3)..];
        var slash = rest.IndexOf('/');
        if (slash < 0)
        {
            return false;
        }
        var host = rest[..slash];
        if (value.StartsWith("file:", StringComparison.Ordinal))
        {
            return host.Length == 0 || host == "*";
        }
        if (host == "*")
        {
            return true;
        }
        if (host.StartsWith("*.", StringComparison.Ordinal))
        {
            host = host[2..];
        }
        var colon = host.LastIndexOf(':');
        if (colon >= 0)
        {
            host = host[..colon];
        }
        return host.Length > 0 && !host.Contains('*') && !host.Any(char.IsWhiteSpace);
    }
}
