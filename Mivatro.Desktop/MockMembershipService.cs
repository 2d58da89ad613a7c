/*
 * Serves a settable membership snapshot and a list of plans, records the arguments of redeem,
 * upgrade and invite calls, and returns results that can be configured. GetAsync counts each call
 * and signals LoadStarted. It then throws if FailLoads is set, or waits on LoadBlocker if one is
 * present, so a caller can watch a load in progress and release it later. A redemption replaces
 * the stored snapshot only when its result succeeds and carries a snapshot, so the next GetAsync
 * returns the redeemed state.
 */
using System.Threading.Tasks;
using Mivatro.Application;

namespace Mivatro.Desktop;

internal sealed class MockMembershipService : IMembershipService
{
    internal bool FailLoads { get; set; }
    internal bool FailPlanLoads { get; set; }
    internal TaskCompletionSource<bool>? LoadStarted { get; set; }
    internal TaskCompletionSource<bool>? LoadBlocker { get; set; }
    internal int LoadCount { get; private set; }
    internal string? LastRedeemCode { get; private set; }
    internal string? LastUpgradePlanId { get; private set; }
    internal bool InviteRequested { get; private set; }
    internal AccountMembershipSnapshot Snapshot { get; set; } = CreateFreeSnapshot();
    internal IReadOnlyList<UpgradePlanOption> UpgradePlans { get; set; } = CreatePlans();
    internal MembershipOperationResult NextOperationResult { get; set; } = MembershipOperationResult.Success();
    /// <summary>
    /// By default a redemption succeeds and carries the Pro snapshot, so redeeming without further
    /// setup moves the stored snapshot to the Pro tier.
    /// </summary>
    internal MembershipRedemptionResult NextRedemptionResult { get; set; } = new(
        MembershipOperationResult.Success(),
        CreateProSnapshot());

    public async Task<AccountMembershipSnapshot> GetAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The count and the start signal come before the failure check, so a failed load is still
        // counted and still signals that it started.
        LoadCount++;
        // TrySetResult does not throw if the source has already completed, so loads after the
        // first one pass through quietly.
        LoadStarted?.TrySetResult(true);
        if (FailLoads)
        {
            throw new InvalidOperationException("membership_load_failed");
        }

        if (LoadBlocker is not null)
        {
            // WaitAsync lets cancellation end the wait by throwing even if the blocker never
            // completes.
            await LoadBlocker.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        return Snapshot;
    }

    public Task<IReadOnlyList<UpgradePlanOption>> GetUpgradePlansAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (FailPlanLoads)
        {
            throw new InvalidOperationException("upgrade_prices_failed");
        }

        return Task.FromResult(UpgradePlans);
    }

    public Task<MembershipRedemptionResult> RedeemAsync(string code, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        LastRedeemCode = code;
        // A failed result or a missing snapshot leaves Snapshot unchanged, while the result is
        // still returned to the caller.
        if (NextRedemptionResult?.Operation is { Succeeded: true } && NextRedemptionResult.Snapshot is not null)
        {
            Snapshot = NextRedemptionResult.Snapshot;
        }

        return Task.FromResult(NextRedemptionResult);
    }

    public Task<MembershipOperationResult> BeginUpgradeAsync(string planId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(planId);
        LastUpgradePlanId = planId;
        // Upgrade and invite share NextOperationResult, so one setting controls both outcomes.
        return Task.FromResult(NextOperationResult);
    }

    public Task<MembershipOperationResult> CreateInviteAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        InviteRequested = true;
        return Task.FromResult(NextOperationResult);
    }

    internal static IReadOnlyList<UpgradePlanOption> CreatePlans()
    {
        return
        [
            new UpgradePlanOption(
                "yearly",
                UpgradeBillingPeriod.Yearly,
                "$20 / Monthly",
                "$240 / year",
                58),
            new UpgradePlanOption(
                "monthly",
                UpgradeBillingPeriod.Monthly,
                "$30 / Monthly",
                "$30 / month",
                null)
        ];
    }

    internal static AccountMembershipSnapshot CreateFreeSnapshot()
    {
        return new AccountMembershipSnapshot(
            "8829-X01-MNLTH",
            "user@mail.example",
            MembershipTier.Free,
            new MembershipUsage(42, 200),
            null);
    }

    /// <summary>
    /// Keeps the same identity fields as the free snapshot and differs in tier, zeroed usage and a
    /// non-null date.
    /// </summary>
    internal static AccountMembershipSnapshot CreateProSnapshot()
    {
        return new AccountMembershipSnapshot(
            "8829-X01-MNLTH",
            "user@mail.example",
            MembershipTier.Pro,
            new MembershipUsage(0, 0),
            new DateOnly(2026, 12, 12));
    }
}
