namespace Mivatro.Application;

/// <summary>
/// Last membership snapshot the server returned for an account, kept so a failed refresh can fall
/// back to it.
/// </summary>
public interface IMembershipSnapshotCache
{
    /// <summary>
    /// Null when nothing is kept for this exact account binding.
    /// </summary>
    Task<AccountMembershipSnapshot?> LoadAsync(AuthenticationAccountBinding account, CancellationToken cancellationToken);

    Task SaveAsync(AuthenticationAccountBinding account, AccountMembershipSnapshot snapshot, CancellationToken cancellationToken);
}
