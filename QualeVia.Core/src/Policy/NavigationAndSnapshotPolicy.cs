/*
 * Route, tab-restore and memory-pressure enumerations; each first member is zero, the value a
 * default field holds.
 */
namespace QualeVia.Core.Policy;

public enum InternalRoute
{
    None = 0,
    Home,
    Settings,
    Extensions,
    Downloads,
    Library
}

public enum TabRestoreStrategy
{
    ReuseLive = 0,
    RestoreScroll,
    RestoreScrollMarkedStale,
    RestoreThenRefresh,
    Reload
}

public enum MemoryPressureLevel
{
    Nominal = 0,
    Warning,
    Critical
}
