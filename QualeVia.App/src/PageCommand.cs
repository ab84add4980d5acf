/*
 * Names the actions that can be run on page content such as links or selected text.
 */
namespace QualeVia.App;

public enum PageCommand
{
    OpenInNewTab,
    OpenInPrivateTab,
    CopyLink,
    CopySelection,
    SearchSelection,
    AddToFavorites,
    SaveToReading,
    ToggleSiteBlocking,
    ReaderMode
}
