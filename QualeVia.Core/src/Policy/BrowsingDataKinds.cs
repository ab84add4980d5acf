/*
 * Each kind is a distinct bit, so kinds combine with bitwise OR.
 */
namespace QualeVia.Core.Policy;

[Flags]
public enum BrowsingDataKinds
{
    None = 0,
    Cookies = 1 << 0,
    Cache = 1 << 1,
    History = 1 << 2,
    Downloads = 1 << 3,
    FormData = 1 << 4,
    SiteSettings = 1 << 5
}
