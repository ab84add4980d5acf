/*
 * Supplies the full set of reading-mode colours for a chosen paper. For builds the White and Night
 * sets explicitly and gives every other paper the default light set. Colours are kept as hex
 * strings exactly as written.
 */
namespace QualeVia.Core.Models;

/// <summary>
/// 阅读模式按纸面给出的一整套前景/背景/边框色。
/// </summary>
public sealed class ReaderTheme
{
    /// <summary>
    /// Every colour except Accent is required, so a theme cannot be built without them.
    /// </summary>
    public required string Background { get; init; }
    public required string PillBackground { get; init; }
    public required string PillBorder { get; init; }
    public required string TextPrimary { get; init; }
    public required string TextSecondary { get; init; }
    public required string Border { get; init; }
    public required string Body { get; init; }
    public required string Title { get; init; }

    /// <summary>是否深色纸面。</summary>
    public bool IsDark { get; init; }

    /// <summary>点缀色。</summary>
    public string Accent { get; init; } = "#2E6B5C";

    /// <summary>
    /// Every call builds a new theme object. Only Night sets IsDark, and no branch sets Accent, so
    /// all papers share the default accent colour.
    /// </summary>
    public static ReaderTheme For(ReaderPaper paper)
    {
        // Any ReaderPaper value other than White and Night falls to the last branch.
        return paper switch
        {
            ReaderPaper.White => new ReaderTheme
            {
                Background = "#FFFFFF",
                PillBackground = "#F4F3EF",
                PillBorder = "#E6E3DC",
                TextPrimary = "#1A1A18",
                TextSecondary = "#7A7870",
                Border = "#EAE7E1",
                Body = "#3A3934",
                Title = "#1A1A18",
            },
            ReaderPaper.Night => new ReaderTheme
            {
                Background = "#26251F",
                PillBackground = "#33322B",
                PillBorder = "#424037",
                TextPrimary = "#F5F3EE",
                TextSecondary = "#8E8B82",
                Border = "#383630",
                Body = "#C9C6BE",
                Title = "#F5F3EE",
                IsDark = true,
            },
            _ => new ReaderTheme
            {
                Background = "#F1EFEA",
                PillBackground = "#E6E3DC",
                PillBorder = "#D8D4CA",
                TextPrimary = "#1A1A18",
                TextSecondary = "#7A7870",
                Border = "#E2DDD5",
                Body = "#3A3934",
                Title = "#1A1A18",
            },
        };
    }
}
