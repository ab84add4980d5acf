/*
 * The reader styling an offline article is written with: font size, line-height factor, paper
 * and that paper's colours, taken from the current ReaderSettings.
 */
namespace QualeVia.Core.Models;

/// <summary>离线文章使用的排版设置。</summary>
public sealed class ReadingSettings
{
    public int FontSize { get; init; } = 17;

    /// <summary>Line height as a factor of the font size, e.g. 1.7.</summary>
    public double LineHeight { get; init; } = 1.7;

    public ReaderPaper Paper { get; init; }
    public ReaderTheme Theme { get; init; } = ReaderTheme.For(ReaderPaper.White);

    /// <summary>Out-of-range reader values are clamped first, as ReaderSettings.Normalized does.</summary>
    public static ReadingSettings From(ReaderSettings reader)
    {
        var clean = (reader ?? new ReaderSettings()).Normalized();
        return new ReadingSettings
        {
            FontSize = clean.FontSize,
            LineHeight = clean.LineHeight,
            Paper = clean.Paper,
            Theme = ReaderTheme.For(clean.Paper),
        };
    }
}
