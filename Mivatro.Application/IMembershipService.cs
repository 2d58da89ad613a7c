/*
 * Membership operations that read the account snapshot, list upgrade plans, redeem a code, begin
 * an upgrade for a plan id and create an invite. All of them are asynchronous and cancellable.
 */
namespace Mivatro.Application;

public interface IMembershipService
{
    Task<AccountMembershipSnapshot> GetAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<UpgradePlanOption>> GetUpgradePlansAsync(CancellationToken cancellationToken);

    Task<MembershipRedemptionResult> RedeemAsync(string code, CancellationToken cancellationToken);

    Task<MembershipOperationResult> BeginUpgradeAsync(string planId, CancellationToken cancellationToken);

    Task<MembershipOperationResult> CreateInviteAsync(CancellationToken cancellationToken);
}
