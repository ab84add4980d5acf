namespace QualeVia.Core.Policy;

public static class InternalRoutePolicy
{
    public const string Scheme = "selsania://";

    /// <summary>是否为本浏览器识别的内部页入口（selsania:// 或 chrome://）。</summary>
    public static bool LooksInternal(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return false;
        string value = input.TrimStart();
        return value.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("chrome://", StringComparison.OrdinalIgnoreCase);
    }

    public static InternalRoute Parse(string? input)
    {
        string value = (input ?? string.Empty).Trim();
        // Blank or null input yields None rather than Home; only a recognized scheme with an empty
        // page name reaches Home.
        if (value.Length == 0)
        {
            return InternalRoute.None;
        }

        string target;
        if (value.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            target = value[Scheme.Length..];
        }
        else if (value.StartsWith("chrome://", StringComparison.OrdinalIgnoreCase))
        {
            target = value["chrome://".Length..];
        }
        else
        {
            return InternalRoute.None;
        }

        int cut = target.IndexOfAny(['/', '?', '#']);
        if (cut >= 0)
        {
            target = target[..cut];
        }

        return target.Trim().ToLowerInvariant() switch
        {
            "home" or "newtab" or "start" or "" => InternalRoute.Home,
            "settings" or "preferences" => InternalRoute.Settings,
            "extensions" => InternalRoute.Extensions,
            "downloads" => InternalRoute.Downloads,
            "bookmarks" or "library" or "history" => InternalRoute.Library,
            _ => InternalRoute.None
        };
    }

    /// <summary>把外部或系统传入的文本转成可在地址栏继续规范化的目标。普通搜索文本仍返回 null，
    /// 由调用方按既有规则处理；内部协议、网址与本地文件则保留为明确入口。</summary>
    public static string? FromArgument(string? argument)
    {
        // Whitespace is trimmed before quotes, so a quoted path passed by the shell still reaches
        // File.Exists.
        string value = (argument ?? string.Empty).Trim().Trim('"');
        if (value.Length == 0) return null;
        if (LooksInternal(value)) return value;
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) return value;
        try
        {
            // An existing local path becomes an absolute file URI; exceptions from malformed paths
            // give null.
            return File.Exists(value) ? new Uri(Path.GetFullPath(value)).AbsoluteUri : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
