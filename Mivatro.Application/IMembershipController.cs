/*
 * Immutable membership records: minute usage with a clamped progress fraction, a seconds-based
 * quota window with an exhaustion check, and feature and subscription details.
 */
namespace Mivatro.Application;

public sealed record MembershipUsage(int UsedMinutes, int LimitMinutes)
{
    /// <summary>
    /// A zero or negative limit gives 0; 30 used of 20 clamps to 1.
    /// </summary>
    public double Progress => LimitMinutes > 0
        ? Math.Clamp(UsedMinutes / (double)LimitMinutes, 0, 1)
        : 0;
}

public sealed record MembershipQuotaSnapshot(
    bool Unlimited,
    long LimitSeconds,
    long UsedSeconds,
    long RemainingSeconds,
    DateTimeOffset? WindowStart,
    DateTimeOffset? WindowEnd)
{
    /// <summary>
    /// An unlimited quota never counts as exhausted, whatever RemainingSeconds holds.
    /// </summary>
    public bool IsExhausted => !Unlimited && RemainingSeconds <= 0;
}

public sealed record MembershipFeaturesSnapshot(
    IReadOnlyList<string> RewriteStyles,
    bool PrioritySupport,
    bool EarlyAccess);

public sealed record MembershipSubscriptionSnapshot(
    string Provider,
    string Status,
    bool CancelAtPeriodEnd,
    DateTimeOffset? CurrentPeriodEnd);
