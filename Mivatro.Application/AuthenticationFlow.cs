/*
 * Immutable records carry a user's authentication state: the current session, a pending refresh
 * and logouts, an account restriction, and the refresh-token lineage and revocation flags. A
 * dedicated exception reports that token rotation cannot proceed.
 */
namespace Mivatro.Application;

/// <summary>
/// Links a refresh token's hash to the hash of the token that succeeded it, for one user.
/// </summary>
public sealed record AuthenticationRefreshLineageLink(
    string SourceRefreshTokenHash,
    string SuccessorRefreshTokenHash,
    string UserId,
    bool IdempotencySupported);

public sealed record AuthenticationState(
    AuthenticationSession Session,
    PendingAuthenticationRefresh PendingRefresh = null,
    IReadOnlyList<PendingAuthenticationLogout> PendingLogouts = null,
    string AccountRestriction = null,
    bool RefreshIdempotencyUnconfirmed = false,
    IReadOnlyList<AuthenticationRefreshLineageLink> RefreshLineage = null,
    bool RefreshRevocationBlocked = false,
    string RefreshRevocationBlockedTokenHash = null,
    IReadOnlyList<string> RefreshRevocationCandidateTokenHashes = null)
{
    /// <summary>
    /// Turns a null PendingLogouts into an empty array, so callers can enumerate the queue without
    /// a null check.
    /// </summary>
    public IReadOnlyList<PendingAuthenticationLogout> LogoutQueue =>
        PendingLogouts ?? Array.Empty<PendingAuthenticationLogout>();
}

public sealed record AuthenticationRefreshResult(
    AuthenticationSession Session,
    bool IdempotencySupported);

public sealed class AuthenticationRotationUnavailableException : InvalidOperationException
{
    public AuthenticationRotationUnavailableException(string reason) : base(reason)
    {
    }
}
