/*
 * One row of the address-bar suggestion list: what kind it is, the address it opens, its title and
 * detail line, and the inline completion appended to the typed text.
 */
namespace QualeVia.Core.Suggestions;

/// <summary>地址栏建议。</summary>
public sealed class OmniSuggestion
{
    public SuggestionKind Kind { get; init; }

    /// <summary>The address navigated to when the row is chosen.</summary>
    public string Url { get; init; } = string.Empty;

    /// <summary>
    /// The suffix that completes the typed text, e.g. "hub.com" after "git"; "" for none.
    /// </summary>
    public string Completion { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
}
