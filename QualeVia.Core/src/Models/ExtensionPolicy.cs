/*
 * Path, id and host rules shared by every extension install path. Ids are 32 characters drawn
 * from a–p, derived from a SHA-256 of the identifying text, so the same folder, package or script
 * always gets the same id. Fingerprints are 16 hex characters of the trimmed name and version, so
 * every device computes the same value for the same release.
 */
using System.Security.Cryptography;
using System.Text;

namespace QualeVia.Core.Models;

/// <summary>扩展的路径、标识和站点匹配规则。</summary>
public static class ExtensionPolicy
{
    /// <summary>用户脚本文件大小上限（2 MB）。</summary>
    public const long MaxUserScriptBytes = 2L * 1024 * 1024;

    /// <summary>
    /// Full path without trailing separators; blank or invalid input gives "".
    /// </summary>
    public static string SafeFullPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            return string.Empty;
        }
    }

    public static string ManifestPath(string folder) => Path.Combine(folder, "manifest.json");

    public static bool IsValidFolder(string folder) =>
        !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder) && File.Exists(ManifestPath(folder));

    /// <summary>
    /// The file must exist, end in .js, stay under the size cap and carry a userscript header;
    /// reason holds the text shown to the user otherwise.
    /// </summary>
    public static bool IsValidUserScript(string path, out string reason)
    {
        reason = string.Empty;
        var full = SafeFullPath(path);
        if (full.Length == 0 || !File.Exists(full))
        {
            reason = "找不到脚本文件";
            return false;
        }
        if (!full.EndsWith(".js", StringComparison.OrdinalIgnoreCase))
        {
            reason = "只能安装 .user.js 或 .js 脚本";
            return false;
        }
        try
        {
            var length = new FileInfo(full).Length;
            if (length == 0 || length > MaxUserScriptBytes)
            {
                reason = "脚本大小无效（上限 2 MB）";
                return false;
            }
            if (!File.ReadAllText(full).Contains("// ==UserScript==", StringComparison.Ordinal))
            {
                reason = "脚本缺少 // ==UserScript== 头";
                return false;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            reason = "读取脚本失败：" + ex.Message;
            return false;
        }
        return true;
    }

    /// <summary>
    /// One folder name: invalid characters become '-', leading/trailing dots and spaces go, at
    /// most 64 characters, "extension" when nothing is left.
    /// </summary>
    public static string SafeDirectoryName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder();
        foreach (var letter in name ?? string.Empty)
        {
            builder.Append(invalid.Contains(letter) || letter is '\\' or '/' or ':' ? '-' : letter);
        }
        var cleaned = builder.ToString().Trim().Trim('.', ' ');
        if (cleaned.Length > 64)
        {
            cleaned = cleaned[..64].TrimEnd('.', ' ');
        }
        return cleaned.Length == 0 ? "extension" : cleaned;
    }

    public static string Fingerprint(string name, string version)
    {
        var text = (name ?? string.Empty).Trim() + "\n" + (version ?? string.Empty).Trim();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16].ToLowerInvariant();
    }

    public static string IdForUnpacked(string folderPath) =>
        IdFrom("unpacked:" + SafeFullPath(folderPath).ToLowerInvariant());

    public static string IdForPackage(string manifestName, string packageFileName) =>
        IdFrom("package:" + (manifestName ?? string.Empty).Trim() + "\n" + (packageFileName ?? string.Empty).Trim().ToLowerInvariant());

    public static string IdForUserScript(string? @namespace, string name) =>
        IdFrom("userscript:" + (@namespace ?? string.Empty).Trim() + "\n" + (name ?? string.Empty).Trim());

    /// <summary>
    /// True when the host equals the pattern or is a subdomain of it; a leading "*." is allowed.
    /// </summary>
    public static bool HostMatches(string host, string pattern)
    {
        var target = (host ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
        var rule = (pattern ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
        if (rule.StartsWith("*.", StringComparison.Ordinal))
        {
            rule = rule[2..];
        }
        if (target.Length == 0 || rule.Length == 0)
        {
            return false;
        }
        return target == rule || target.EndsWith("." + rule, StringComparison.Ordinal);
    }

    /// <summary>
    /// Lowercased bare hosts: scheme, path and port stripped, blanks dropped, duplicates removed
    /// with the first kept.
    /// </summary>
    public static List<string> NormalizeHosts(IEnumerable<string> hosts)
    {
        var result = new List<string>();
        foreach (var raw in hosts ?? [])
        {
            var host = (raw ?? string.Empty).Trim().ToLowerInvariant();
            var scheme = host.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                host = host[(scheme + 3)..];
            }
            var end = host.IndexOfAny(['/', '?', '#']);
            if (end >= 0)
            {
                host = host[..end];
            }
            var port = host.LastIndexOf(':');
            if (port >= 0)
            {
                host = host[..port];
            }
            host = host.Trim().TrimEnd('.');
            if (host.Length > 0 && !result.Contains(host))
            {
                result.Add(host);
            }
        }
        return result;
    }

    private static string IdFrom(string text)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        var builder = new StringBuilder(32);
        foreach (var value in hash.AsSpan(0, 16))
        {
            builder.Append((char)('a' + (value >> 4)));
            builder.Append((char)('a' + (value & 0x0F)));
        }
        return builder.ToString();
    }
}
