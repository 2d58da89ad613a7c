/*
 * Contract for the calls that refresh, log out and validate sessions. Only the session-based
 * refresh and the token-only logout have to be implemented. The pending-refresh overload and
 * validation throw NotSupportedException by default. The attempt-aware logout falls back to the
 * plain one when no attempt id is given.
 */
namespace Mivatro.Application;

public interface IAuthenticationApiClient
{
    Task<AuthenticationSession> RefreshAsync(
        AuthenticationSession currentSession,
        CancellationToken cancellationToken);

    Task<AuthenticationRefreshResult> RefreshAsync(
        PendingAuthenticationRefresh pending,
        CancellationToken cancellationToken)
    {
        throw new NotSupportedException(
            "The authentication client does not support idempotent rotation.");
    }

    Task LogoutAsync(
        string refreshToken,
        CancellationToken cancellationToken);

    Task LogoutAsync(
        string refreshToken,
        Guid? attemptId,
        CancellationToken cancellationToken)
    {
        // A default body cannot honour an attempt id, so it throws here instead of quietly running
        // a plain logout. A null id goes to the two-argument overload.
        if (attemptId.HasValue)
        {
            throw new NotSupportedException(
                "The authentication client does not support lineage logout.");
        }

        return LogoutAsync(refreshToken, cancellationToken);
    }

    Task<string> ValidateSessionAsync(
        AuthenticationSession session,
        CancellationToken cancellationToken)
    {
        throw new NotSupportedException(
            "The authentication client does not support account verification.");
    }
}
