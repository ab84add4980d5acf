/*
 * Reader-view styling: font size in pixels, an index into the line-height table and the paper.
 * It is a record, so two settings with the same values are equal and an edit can be made on a
 * copy with `with`; the copy helpers clamp the font size to the supported range.
 */
namespace QualeVia.Core.Models;

/// <summary>阅读模式的字号、行高和纸面。</summary>
public sealed record ReaderSettings
{
    public const int MinFontSize = 15;
    public const int MaxFontSize = 21;

    /// <summary>
    /// Line heights in percent of the font size, as the settings sync payload carries them
    /// ("readerLineHeight").
    /// </summary>
    public static int[] LineHeights { get; } = [150, 170, 190];

    public int FontSize { get; set; } = 17;
    public int LineHeightIndex { get; set; } = 1;
    public ReaderPaper Paper { get; set; } = ReaderPaper.White;

    /// <summary>The line height as a factor of the font size, e.g. 1.7.</summary>
    public double LineHeight => LineHeights[Math.Clamp(LineHeightIndex, 0, LineHeights.Length - 1)] / 100.0;

    public ReaderSettings WithFontSize(int px) => this with { FontSize = Math.Clamp(px, MinFontSize, MaxFontSize) };

    public ReaderSettings Grow() => WithFontSize(FontSize + 1);

    public ReaderSettings Shrink() => WithFontSize(FontSize - 1);

    /// <summary>A copy with every value inside its range; unknown papers become White.</summary>
    public ReaderSettings Normalized() => this with
    {
        FontSize = Math.Clamp(FontSize, MinFontSize, MaxFontSize),
        LineHeightIndex = Math.Clamp(LineHeightIndex, 0, LineHeights.Length - 1),
        Paper = Enum.IsDefined(Paper) ? Paper : ReaderPaper.White,
    };
}
