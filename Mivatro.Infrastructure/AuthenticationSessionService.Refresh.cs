using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed partial class AuthenticationSessionService
{
    private static readonly TimeSpan MaximumRefreshBackoff = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Saves the refresh journal before the request, so an unanswered attempt is resumed with the
    /// same attempt id; then records the rotation in the lineage and commits the successor as the
    /// adopted result of this operation. Failures set the retry backoff; a rejected token ends the login.
    /// </summary>
    private async Task<AuthenticationSession> PerformRefreshAsync(
        AuthenticationSession source, long generation, CredentialLineage lineage, LocalDiagnosticOperation local)
    {
        // Another caller's refresh of this source and generation is adopted instead of sending a
        // second request.
        if (HasSharedAdoption(source, generation))
            return await CompleteSharedAdoptionAsync(source, generation).ConfigureAwait(false);
        var token = _shutdown.Token;
        PendingAuthenticationRefresh pending;
        await _mutationGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            lock (_stateLock)
            {
                EnsureRefreshOwnershipLocked(source, generation);
                if (IsDirectRevocationStartedLocked(source) || _state.RefreshRevocationBlocked)
                    throw new AuthenticationRotationUnavailableException("These credentials are being revoked.");
                // An owned journal is reused, so a retry sends the same attempt id; otherwise a
                // new one records the source token's hash.
                pending = _state.PendingRefresh is { } journal && HasCurrentJournalOwnershipLocked(journal)
                    ? journal
                    : new PendingAuthenticationRefresh(source, Guid.NewGuid(), TokenHash(source.RefreshToken), source.User.Id, _timeProvider.GetUtcNow());
                // The state is marked dirty only when the journal changed.
                if (_state.PendingRefresh != pending)
                {
                    _state = _state with { PendingRefresh = pending };
                    _persistenceDirty = true;
                }
            }
            // The journal is persisted before the request, so an unanswered attempt can be resumed
            // after a restart.
            await RepairUnderGateAsync(token).ConfigureAwait(false);
        }
        finally { _mutationGate.Release(); }

        AuthenticationRefreshResult result;
        try
        {
            result = await StartRefreshRequest(source, generation, pending, token).ConfigureAwait(false);
        }
        catch (AuthenticationApiException exception) when (exception.InvalidatesAuthentication)
        {
            // CancellationToken.None lets the local clear finish even while shutting down.
            await ClearLocalAsync(source.User.Id, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !token.IsCancellationRequested)
        {
            lock (_stateLock)
            {
                _failureCount++;
                // The delay doubles per failure: 1 failure gives 2 s, 3 give 8 s, 8 or more give
                // 256 s.
                var delay = TimeSpan.FromSeconds(Math.Pow(2, Math.Min(_failureCount, 8)));
                _retryAt = _timeProvider.GetUtcNow() + (delay < MaximumRefreshBackoff ? delay : MaximumRefreshBackoff);
                _lastRefreshError = exception;
            }
            throw;
        }

        // Not cancellable: a token the server already issued must be committed or queued for
        // logout.
        await _mutationGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            lock (_stateLock)
            {
                // The rotation is recorded before ownership is checked, so the lineage has it even
                // when the result is rejected.
                RecordRefreshLineageLocked(pending, result);
                var successorHash = TokenHash(result.Session.RefreshToken);
                if (!HasRefreshOwnershipLocked(source, generation) || result.Session.User.Id != source.User.Id
                    || _state.RefreshRevocationBlockedTokenHash is { } blocked && IsBlockedRefreshResultLocked(blocked, successorHash))
                {
                    // A successor no live login owns is queued for logout, so it cannot stay valid unseen.
                    if (!HasSuccessorOwnerLocked(result.Session, pending, lineage))
                    {
                        _state = _state with
                        {
                            PendingLogouts = [.. _state.LogoutQueue, new PendingAuthenticationLogout(
                                Guid.NewGuid(), result.Session.RefreshToken, pending.AttemptId, result.Session.User.Id)]
                        };
                        _persistenceDirty = true;
                    }
                    throw new AuthenticationSessionUnavailableException();
                }
                _state = _state with
                {
                    Session = result.Session,
                    RefreshIdempotencyUnconfirmed = _state.RefreshIdempotencyUnconfirmed && !result.IdempotencySupported
                };
                _refreshOperation!.AdoptedSession = result.Session;
                _currentSession = result.Session;
                _adoptedRefresh = true;
                _persistenceDirty = true;
                ResetBackoffLocked();
            }
            await RepairUnderGateAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally { _mutationGate.Release(); }
        return result.Session;
    }
}
