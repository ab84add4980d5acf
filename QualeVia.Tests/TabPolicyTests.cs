/*
 * Tab residency (which background tabs keep a live page) and the restore decision on activation.
 */
using QualeVia.Core.Policy;

namespace QualeVia.Tests;

public sealed class TabPolicyTests
{
    /// <summary>
    /// Each candidate is an id, a flag set only on the home tab, and a recency value where higher
    /// means more recent (home 50, then b, c, d, a).
    /// </summary>
    private static readonly TabResidencyCandidate[] Tabs =
    [
        new("home", true, 50),
        new("a", false, 10),
        new("b", false, 40),
        new("c", false, 30),
        new("d", false, 20),
    ];

    [Fact]
    public void ResidencyPlanKeepsActiveAndMostRecentWithinBudget()
    {
        // With a active and a budget of 2, the two places go to a and b; home is kept on top of
        // the budget, and c and d hibernate.
        var plan = TabResidencyPolicy.Evaluate(Tabs, "a", 2, MemoryPressureLevel.Nominal, true);
        Assert.Equal(["a", "b", "home"], plan.KeepAlive.Order());
        Assert.Equal(["c", "d"], plan.Hibernate.Order());
        Assert.Equal(2, plan.EffectiveBudget);
    }

    [Fact]
    public void PressureDisabledAndOutOfRangeBudgetsAreApplied()
    {
        // Critical pressure cuts the budget of 8 down to the active tab plus home. Warning cuts 4
        // so that only d, the least recent tab, hibernates.
        Assert.Equal(["b", "c", "d"], TabResidencyPolicy.Evaluate(Tabs, "a", 8, MemoryPressureLevel.Critical, true).Hibernate.Order());
        Assert.Equal(["d"], TabResidencyPolicy.Evaluate(Tabs, "a", 4, MemoryPressureLevel.Warning, true).Hibernate.Order());
        // A budget of 0 is raised to 1.
        Assert.Equal(1, TabResidencyPolicy.Evaluate(Tabs, "a", 0, MemoryPressureLevel.Nominal, true).EffectiveBudget);
        // With a home tab active every place goes to the most recent pages.
        Assert.Equal(["a", "d"], TabResidencyPolicy.Evaluate(Tabs, "home", 2, MemoryPressureLevel.Nominal, true).Hibernate.Order());
        // When the policy is disabled, nothing hibernates, whatever the pressure or budget.
        Assert.Empty(TabResidencyPolicy.Evaluate(Tabs, "a", 1, MemoryPressureLevel.Critical, false).Hibernate);
    }

    /// <summary>
    /// Each threshold constant is passed as the exact age, so a tab at StaleAfterSeconds is already
    /// stale and one at RefreshAfterSeconds already refreshes. A live view is reused at any age,
    /// and one that cannot be restored reloads.
    /// </summary>
    [Theory]
    [InlineData(true, true, 99_999, TabRestoreStrategy.ReuseLive, false, false, false)]
    [InlineData(false, true, 0, TabRestoreStrategy.RestoreScroll, false, true, false)]
    [InlineData(false, true, TabRestorePolicy.StaleAfterSeconds, TabRestoreStrategy.RestoreScrollMarkedStale, true, true, false)]
    [InlineData(false, true, TabRestorePolicy.RefreshAfterSeconds, TabRestoreStrategy.RestoreThenRefresh, false, true, true)]
    [InlineData(false, false, 0, TabRestoreStrategy.Reload, false, false, false)]
    public void RestoreDecisionFollowsViewStateAndAge(bool live, bool restorable, int age, TabRestoreStrategy strategy, bool stale, bool fromSnapshot, bool refresh)
    {
        var decision = TabRestorePolicy.Evaluate(live, restorable, age, false);
        Assert.Equal((strategy, stale, fromSnapshot, refresh),
            (decision.Strategy, decision.ShowsStaleBadge, decision.RestoresFromSnapshot, decision.RefreshesAfterRestore));
        // Setting the last argument to true forces Reload in every row.
        Assert.Equal(TabRestoreStrategy.Reload, TabRestorePolicy.Evaluate(live, restorable, age, true).Strategy);
    }
}
