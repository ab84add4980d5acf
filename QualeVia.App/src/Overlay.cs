/*
 * The panel laid over the page area; None, the default, means no panel is open.
 */
namespace QualeVia.App;

public enum Overlay
{
    None,
    Settings,
    Library,
    Downloads,
    Extensions
}
