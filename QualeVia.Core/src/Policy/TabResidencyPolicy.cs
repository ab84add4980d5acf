/*
 * Records of candidate tabs and a plan splitting tab ids into keep-alive and hibernate sets, and
 * the policy that makes the plan from the live-tab budget and the memory pressure.
 */
namespace QualeVia.Core.Policy;

public sealed record TabResidencyCandidate(string Id, bool IsHome, long LastActiveTicks);

public sealed record TabResidencyPlan(
    IReadOnlySet<string> KeepAlive,
    IReadOnlySet<string> Hibernate,
    int EffectiveBudget);

public static class TabResidencyPolicy
{
    public const int MinBudget = 1;
    public const int MaxBudget = 8;

    /// <summary>
    /// With hibernation off every tab stays alive. Otherwise the budget, clamped to 1..8, is
    /// lowered by one under Warning pressure and to 1 under Critical pressure. The active tab
    /// always stays and takes one place; the other non-home tabs keep the remaining places in
    /// order of most recent activity and the rest are hibernated. Home tabs hold no page, so
    /// they are never hibernated and take no place.
    /// </summary>
    public static TabResidencyPlan Evaluate(
        IReadOnlyList<TabResidencyCandidate> candidates,
        string? activeId,
        int liveTabBudget,
        MemoryPressureLevel pressure,
        bool hibernationEnabled)
    {
        var budget = Math.Clamp(liveTabBudget, MinBudget, MaxBudget);
        budget = pressure switch
        {
            MemoryPressureLevel.Critical => MinBudget,
            MemoryPressureLevel.Warning => Math.Max(MinBudget, budget - 1),
            _ => budget,
        };
        var keep = new HashSet<string>(StringComparer.Ordinal);
        var hibernate = new HashSet<string>(StringComparer.Ordinal);
        if (!hibernationEnabled)
        {
            foreach (var candidate in candidates) keep.Add(candidate.Id);
            return new TabResidencyPlan(keep, hibernate, candidates.Count(candidate => !candidate.IsHome));
        }

        var places = budget;
        foreach (var candidate in candidates)
        {
            if (candidate.IsHome || candidate.Id == activeId)
            {
                if (keep.Add(candidate.Id) && !candidate.IsHome) places--;
            }
        }
        foreach (var candidate in candidates
                     .Where(candidate => !keep.Contains(candidate.Id))
                     .OrderByDescending(candidate => candidate.LastActiveTicks))
        {
            if (places-- > 0) keep.Add(candidate.Id);
            else hibernate.Add(candidate.Id);
        }
        return new TabResidencyPlan(keep, hibernate, budget);
    }
}
