/*
 * Two immutable records for refresh and logout bookkeeping. A logout record can embed a refresh
 * record. Its optional members default to null or false, so callers need only pass the id and the
 * refresh token.
 */
namespace Mivatro.Application;

public sealed record PendingAuthenticationRefresh(
    AuthenticationSession SourceSession,
    Guid AttemptId,
    string SourceRefreshTokenHash,
    string UserId,
    DateTimeOffset StartedAt);

public sealed record PendingAuthenticationLogout(
    Guid Id,
    string RefreshToken,
    Guid? AttemptId,
    string? UserId,
    string? ProtectedSessionRefreshTokenHash = null,
    bool RevocationStarted = false,
    PendingAuthenticationRefresh? RefreshJournal = null,
    bool RefreshIdempotencyUnconfirmed = false)
{
}
