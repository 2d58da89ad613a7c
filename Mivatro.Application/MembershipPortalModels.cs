/*
 * Records passed back from membership actions: an upgrade plan choice, an operation outcome with
 * an optional error code and external link, and a redemption outcome that adds a snapshot and
 * grant details.
 */
namespace Mivatro.Application;

public sealed record UpgradePlanOption(
    string Id,
    UpgradeBillingPeriod Period,
    string DisplayPrice,
    string PriceDetail,
    int? SavingsPercent)
{
    public string PlanCode { get; init; }

    public string IntervalUnit { get; init; }

    public int? IntervalCount { get; init; }
}

public sealed record MembershipOperationResult(
    bool Succeeded,
    MembershipFailure Failure)
{
    public string ErrorCode { get; init; }

    public Uri? ExternalUri { get; init; }

    public bool ExternalCopied { get; init; }

    public static MembershipOperationResult Success() =>
        new(true, MembershipFailure.None);

    /// <summary>
    /// A None failure becomes ServiceUnavailable, so Failed(MembershipFailure.None) still reports a
    /// concrete reason.
    /// </summary>
    public static MembershipOperationResult Failed(MembershipFailure failure) =>
        new(false, failure == MembershipFailure.None ? MembershipFailure.ServiceUnavailable : failure);
}

public sealed record MembershipRedemptionResult(
    MembershipOperationResult Operation,
    AccountMembershipSnapshot? Snapshot)
{
    public int? GrantedDays { get; init; }

    public DateTimeOffset? MembershipExpiresAt { get; init; }

    public DateTimeOffset? RedeemedAt { get; init; }
}
