/*
 * Suggestion kinds; Url is zero, the value of an unset field.
 */
namespace QualeVia.Core.Suggestions;

public enum SuggestionKind
{
    Url = 0,
    History = 1,
    Bookmark = 2,
    Search = 3
}
