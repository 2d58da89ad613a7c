using System.Collections.Concurrent;

namespace Mivatro.Application;

/// <summary>
/// Keeps snapshots in memory for the life of the app, per user and account epoch, so a later
/// sign-in never sees the snapshot of an earlier one. A loaded snapshot is marked as cached.
/// </summary>
public sealed class MembershipSnapshotCache : IMembershipSnapshotCache
{
    private readonly ConcurrentDictionary<(string UserId, long AccountEpoch), AccountMembershipSnapshot> _snapshots = new();

    public Task<AccountMembershipSnapshot?> LoadAsync(AuthenticationAccountBinding account, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(account);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_snapshots.TryGetValue((account.UserId, account.AccountEpoch), out var snapshot)
            ? snapshot with { IsCached = true }
            : null);
    }

    public Task SaveAsync(AuthenticationAccountBinding account, AccountMembershipSnapshot snapshot, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(snapshot);
        cancellationToken.ThrowIfCancellationRequested();
        _snapshots[(account.UserId, account.AccountEpoch)] = snapshot;
        return Task.CompletedTask;
    }
}
