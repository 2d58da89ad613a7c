/*
 * Contract for reading, updating, clearing and signing out the current authenticated session and
 * its account, plus an exception for when no session exists. Token retrieval and forced refresh
 * can run with or without an expected account binding. Rejection recovery takes either a user id
 * or an account binding. The three-argument recovery overload and RecordAccountRestrictionAsync
 * have default bodies, so implementers need not provide them.
 */
using System.Collections.Generic;

namespace Mivatro.Application;

public interface IAuthenticationSessionService
{
    AuthenticationSession? CurrentSession { get; }

    AuthenticationAccountSnapshot CurrentAccount { get; }

    IAsyncEnumerable<AuthenticationAccountSnapshot> WatchAccountAsync(
        CancellationToken cancellationToken);

    Task<AuthenticationSession?> LoadAsync(CancellationToken cancellationToken);

    Task UpdateAsync(AuthenticationSession session, CancellationToken cancellationToken);

    Task ClearLocalAsync(string? expectedUserId, CancellationToken cancellationToken);

    Task SignOutAsync(string? expectedUserId, CancellationToken cancellationToken);

    Task<string?> GetCurrentAccessTokenAsync(CancellationToken cancellationToken);

    Task<string?> GetCurrentAccessTokenAsync(
        AuthenticationAccountBinding? expectedAccount,
        CancellationToken cancellationToken);

    Task<string?> ForceRefreshAccessTokenAsync(CancellationToken cancellationToken);

    Task<string?> ForceRefreshAccessTokenAsync(
        AuthenticationAccountBinding? expectedAccount,
        CancellationToken cancellationToken);

    Task<bool> RecoverFromAccessTokenRejectionAsync(
        string? expectedUserId,
        CancellationToken cancellationToken);

    Task<bool> RecoverFromAccessTokenRejectionAsync(
        AuthenticationAccountBinding? expectedAccount,
        CancellationToken cancellationToken);

    /// <summary>
    /// By default the rejected token is ignored and the call goes to the two-argument overload, so
    /// the token has an effect only if an implementer overrides this member.
    /// </summary>
    Task<bool> RecoverFromAccessTokenRejectionAsync(
        AuthenticationAccountBinding? expectedAccount,
        string? rejectedAccessToken,
        CancellationToken cancellationToken) =>
        RecoverFromAccessTokenRejectionAsync(expectedAccount, cancellationToken);

    /// <summary>
    /// By default this does nothing and returns a completed task without looking at any argument.
    /// </summary>
    Task RecordAccountRestrictionAsync(
        AuthenticationAccountBinding? expectedAccount,
        string? accessToken,
        string? code,
        CancellationToken cancellationToken) =>
        Task.CompletedTask;
}

/// <summary>
/// Derives from InvalidOperationException, so handlers that catch that base type also catch this
/// one. Its message is fixed.
/// </summary>
public sealed class AuthenticationSessionUnavailableException : InvalidOperationException
{
    public AuthenticationSessionUnavailableException()
        : base("No current authenticated session is available.")
    {
    }
}
