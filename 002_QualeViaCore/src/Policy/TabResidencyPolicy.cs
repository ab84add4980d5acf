/*
 * Records of candidate tabs and a plan splitting tab ids into keep-alive and hibernate sets.
 */
namespace QualeVia.Core.Policy;

public sealed record TabResidencyCandidate(string Id, bool IsHome, long LastActiveTicks);

public sealed record TabResidencyPlan(
    IReadOnlySet<string> KeepAlive,
    IReadOnlySet<string> Hibernate,
    int EffectiveBudget);
