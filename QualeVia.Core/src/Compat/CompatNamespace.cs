/*
 * Declares the QualeVia.Core.Compat namespace that BookmarkStore imports; nothing in it is used yet.
 */
namespace QualeVia.Core.Compat;

internal static class CompatNamespace
{
}
