/*
 * Turns the article-capture script's JSON result into a reading-list article and writes that
 * article as a standalone offline HTML page styled with the reader settings. Every piece of
 * article text is HTML-escaped.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QualeVia.Core.Models;
using QualeVia.Core.Storage;

namespace QualeVia.Core.Policy;

public static class ReadingArticlePolicy
{
    /// <summary>
    /// Reads a JSON object such as {"url","canonicalUrl","title","author","text"} (names in any
    /// case). Blank text, malformed JSON or a value that is not an object gives null.
    /// </summary>
    public static ReadingCapture? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            return document.RootElement.Deserialize<ReadingCapture>(JsonStore.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A new unread article created at nowUnixSeconds. The canonical URL falls back to the page
    /// URL; text values are trimmed.
    /// </summary>
    public static ReadingArticle CreateArticle(ReadingCapture capture, long nowUnixSeconds)
    {
        var source = (capture.Url ?? string.Empty).Trim();
        var canonical = (capture.CanonicalUrl ?? string.Empty).Trim();
        return new ReadingArticle
        {
            SourceUrl = source,
            CanonicalUrl = canonical.Length > 0 ? canonical : source,
            Title = (capture.Title ?? string.Empty).Trim(),
            Author = (capture.Author ?? string.Empty).Trim(),
            Text = (capture.Text ?? string.Empty).Trim(),
            CreatedAtUnix = nowUnixSeconds,
            ReadAtUnix = 0,
        };
    }

    /// <summary>
    /// "{Id}.html" using only the letters, digits, '-' and '_' of the Id; an Id with none of them
    /// uses a hash of the source URL instead, so the name depends on the article alone.
    /// </summary>
    public static string FileNameFor(ReadingArticle article)
    {
        var id = new string((article.Id ?? string.Empty).Where(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_').ToArray());
        if (id.Length == 0)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(article.SourceUrl ?? string.Empty));
            id = Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
        }
        return id + ".html";
    }

    /// <summary>
    /// A complete UTF-8 page: title, author and a link to the source, then the text with each
    /// blank-line-separated block as a paragraph, in the reader's font size, line height and
    /// paper colours.
    /// </summary>
    public static string BuildOfflineHtml(ReadingArticle article, ReadingSettings settings)
    {
        var theme = settings.Theme;
        var title = article.DisplayTitle;
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html>\n<html lang=\"zh-CN\">\n<head>\n<meta charset=\"utf-8\">\n")
            .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
            .Append("<title>").Append(WebUtility.HtmlEncode(title)).Append("</title>\n<style>\n")
            .Append(CultureInfo.InvariantCulture,
                $"body{{margin:0;background:{theme.Background};color:{theme.Body};font-size:{settings.FontSize}px;line-height:{settings.LineHeight:0.##};")
            .Append("font-family:\"Segoe UI\",\"Microsoft YaHei\",sans-serif;}\n")
            .Append("main{max-width:720px;margin:0 auto;padding:48px 24px;}\n")
            .Append(CultureInfo.InvariantCulture, $"h1{{color:{theme.Title};font-size:1.6em;line-height:1.3;margin:0 0 12px;}}\n")
            .Append(CultureInfo.InvariantCulture, $".meta{{color:{theme.TextSecondary};font-size:0.85em;border-bottom:1px solid {theme.Border};padding-bottom:16px;margin-bottom:24px;}}\n")
            .Append(CultureInfo.InvariantCulture, $"a{{color:{theme.Accent};}}\n")
            .Append("</style>\n</head>\n<body>\n<main>\n")
            .Append("<h1>").Append(WebUtility.HtmlEncode(title)).Append("</h1>\n<div class=\"meta\">");
        var author = article.DisplayAuthor;
        if (author.Length > 0) html.Append(WebUtility.HtmlEncode(author)).Append(" · ");
        html.Append("<a href=\"").Append(WebUtility.HtmlEncode(article.SourceUrl)).Append("\">查看原文</a></div>\n");

        var blocks = (article.Text ?? string.Empty).Replace("\r\n", "\n")
            .Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var block in blocks)
        {
            html.Append("<p>").Append(WebUtility.HtmlEncode(block).Replace("\n", "<br>")).Append("</p>\n");
        }
        return html.Append("</main>\n</body>\n</html>\n").ToString();
    }
}

/// <summary>文章捕获脚本返回的内容。</summary>
public sealed class ReadingCapture
{
    public string Url { get; set; } = string.Empty;
    public string CanonicalUrl { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;

    /// <summary>A page URL and some non-blank text are both needed to save an article.</summary>
    public bool HasContent => !string.IsNullOrWhiteSpace(Url) && !string.IsNullOrWhiteSpace(Text);
}
