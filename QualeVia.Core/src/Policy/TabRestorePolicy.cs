/*
 * Decides how a tab comes back when it is activated: a live view is reused; otherwise the page is
 * restored at its saved scroll position, marked stale once it has slept a while, and reloaded
 * after restoring once it has slept long. A tab with nothing to restore is simply loaded.
 */
namespace QualeVia.Core.Policy;

public static class TabRestorePolicy
{
    /// <summary>A tab hibernated at least this long is shown with the stale badge.</summary>
    public const int StaleAfterSeconds = 30 * 60;

    /// <summary>A tab hibernated at least this long is reloaded after it is restored.</summary>
    public const int RefreshAfterSeconds = 6 * 60 * 60;

    public static TabRestoreDecision Evaluate(bool hasLiveView, bool hasRestorableState, int hibernatedAgeSeconds, bool forceReload)
    {
        if (forceReload) return new TabRestoreDecision(TabRestoreStrategy.Reload);
        if (hasLiveView) return new TabRestoreDecision(TabRestoreStrategy.ReuseLive);
        if (!hasRestorableState) return new TabRestoreDecision(TabRestoreStrategy.Reload);
        return new TabRestoreDecision(hibernatedAgeSeconds switch
        {
            >= RefreshAfterSeconds => TabRestoreStrategy.RestoreThenRefresh,
            >= StaleAfterSeconds => TabRestoreStrategy.RestoreScrollMarkedStale,
            _ => TabRestoreStrategy.RestoreScroll,
        });
    }
}

/// <summary>The chosen strategy and what it asks the shell to do.</summary>
public sealed record TabRestoreDecision(TabRestoreStrategy Strategy)
{
    public bool ShowsStaleBadge => Strategy == TabRestoreStrategy.RestoreScrollMarkedStale;

    public bool RestoresFromSnapshot => Strategy is TabRestoreStrategy.RestoreScroll
        or TabRestoreStrategy.RestoreScrollMarkedStale or TabRestoreStrategy.RestoreThenRefresh;

    public bool RefreshesAfterRestore => Strategy == TabRestoreStrategy.RestoreThenRefresh;
}
