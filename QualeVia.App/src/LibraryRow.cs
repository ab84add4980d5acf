/*
 * Rows of the library overlay and of the sidebar (reading list, bookmarks and history entries),
 * each with the site glyph drawn beside it. A glyph shows the cached favicon when there is one,
 * else a letter on one of SiteTint's colours.
 */
using System.Windows.Media;
using QualeVia.Core.Models;

namespace QualeVia.App;

/// <summary>资料库中的一行；Group 决定它所在的分组标题。</summary>
public sealed class LibraryRow
{
    public string Title { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public string Group { get; init; } = string.Empty;
    public bool IsReading { get; init; }
    public bool IsBookmark { get; init; }
    /// <summary>Set for reading-list rows.</summary>
    public ReadingArticle? Article { get; init; }
    public SiteGlyph Glyph { get; init; } = new();
}

/// <summary>侧边栏中的一行。</summary>
public sealed class SidebarRow
{
    public string Title { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public bool IsReading { get; init; }
    /// <summary>Set for reading-list rows.</summary>
    public ReadingArticle? Article { get; init; }
    public SiteGlyph Glyph { get; init; } = new();
}

/// <summary>站点图标：网站图标，或字母加配色。</summary>
public sealed class SiteGlyph
{
    public ImageSource? Icon { get; init; }
    public string Letter { get; init; } = string.Empty;
    public int TintIndex { get; init; }
    public string Host { get; init; } = string.Empty;
    public Brush Tint => SiteTint.BrushFor(TintIndex);
    public Brush SoftTint => SiteTint.SoftFor(TintIndex);
}
