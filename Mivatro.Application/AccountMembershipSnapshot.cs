/*
 * Immutable record of one user's membership state: the tier, usage and optional end date are
 * positional, and the source, plan, quota, features, subscription and cache details are optional
 * init-only extras.
 */
namespace Mivatro.Application;

public sealed record AccountMembershipSnapshot(
    string UserId,
    string DisplayName,
    MembershipTier Tier,
    MembershipUsage Usage,
    DateOnly? EndsOn)
{
    /// <summary>
    /// Stays Unknown unless an initializer sets it.
    /// </summary>
    public MembershipSourceKind SourceKind { get; init; } = MembershipSourceKind.Unknown;

    public string SourceKindCode { get; init; }

    public string PlanCode { get; init; }

    public DateTimeOffset? EndsAt { get; init; }

    public MembershipQuotaSnapshot Quota { get; init; }

    public MembershipFeaturesSnapshot Features { get; init; }

    public MembershipSubscriptionSnapshot Subscription { get; init; }

    public bool IsCached { get; init; }
}
