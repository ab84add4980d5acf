/*
 * One saved article of the reading list. ReadAtUnix is the only stored read state (0 = unread);
 * IsRead and the display texts are derived and not written to reading-list.json.
 */
using System.Text.Json.Serialization;
using QualeVia.Core.Policy;

namespace QualeVia.Core.Models;

/// <summary>稍后阅读里的一篇文章。</summary>
public sealed class ReadingArticle
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public string CanonicalUrl { get; set; } = string.Empty;

    /// <summary>Plain article text.</summary>
    public string Text { get; set; } = string.Empty;

    public long CreatedAtUnix { get; set; }

    /// <summary>0 while unread.</summary>
    public long ReadAtUnix { get; set; }

    [JsonIgnore]
    public bool IsRead => ReadAtUnix > 0;

    [JsonIgnore]
    public string DisplayTitle => !string.IsNullOrWhiteSpace(Title)
        ? Title.Trim()
        : UrlPolicy.DisplayHost(SourceUrl) is { Length: > 0 } host ? host : SourceUrl;

    [JsonIgnore]
    public string DisplayAuthor => !string.IsNullOrWhiteSpace(Author) ? Author.Trim() : UrlPolicy.DisplayHost(SourceUrl);

    [JsonIgnore]
    public string StatusText => IsRead ? "已读" : "未读";
}
