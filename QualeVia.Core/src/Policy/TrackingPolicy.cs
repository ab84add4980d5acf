/*
 * Search engine and tracking prevention enumerations; Bing and Off are zero.
 */
namespace QualeVia.Core.Policy;

public enum SearchEngine
{
    Bing = 0,
    Baidu,
    Google,
    DuckDuckGo
}

public enum TrackingPreventionLevel
{
    Off = 0,
    Basic = 1,
    Balanced = 2,
    Strict = 3
}
