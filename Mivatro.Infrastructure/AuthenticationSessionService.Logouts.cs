using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed partial class AuthenticationSessionService
{
    /// <summary>
    /// Sends the queued logouts one at a time. The started mark is saved before a logout is sent,
    /// so a login for that token waits; an answered logout leaves the queue, which is saved again.
    /// A logout whose credential is still held waits, and a failed send stays queued for the next pass.
    /// </summary>
    private async Task DrainLogoutsAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            PendingAuthenticationLogout? logout;
            await _mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                lock (_stateLock)
                {
                    var held = GetHeldCredentialHashesLocked();
                    logout = _state.LogoutQueue.FirstOrDefault(x => CanDispatchLogoutLocked(x, held));
                    if (logout is null) return;
                    var started = logout with { RevocationStarted = true };
                    if (!logout.RevocationStarted)
                    {
                        _state = _state with { PendingLogouts = _state.LogoutQueue.Select(x => x.Id == started.Id ? started : x).ToArray() };
                        _persistenceDirty = true;
                    }
                    _logoutInFlight = logout = started;
                }
                await RepairUnderGateAsync(cancellationToken).ConfigureAwait(false);
            }
            finally { _mutationGate.Release(); }
            try
            {
                await SendLogoutAsync(logout, cancellationToken).ConfigureAwait(false);
            }
            catch (AuthenticationApiException exception) when (exception.InvalidatesAuthentication)
            {
                // The service no longer knows the token, so it is already logged out.
            }
            catch (Exception exception)
            {
                lock (_stateLock) _logoutInFlight = null;
                if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested) throw;
                return;
            }
            await _mutationGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                lock (_stateLock)
                {
                    _state = _state with { PendingLogouts = _state.LogoutQueue.Where(x => x.Id != logout.Id).ToArray() };
                    _persistenceDirty = true;
                    _logoutInFlight = null;
                }
                await RepairUnderGateAsync(CancellationToken.None).ConfigureAwait(false);
            }
            finally { _mutationGate.Release(); }
        }
    }
}
