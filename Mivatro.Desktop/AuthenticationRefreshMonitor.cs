/*
 * A hosted service that, while started, turns system resume, network becoming available and app
 * activation into background refresh requests on the authentication session service. StartAsync
 * subscribes to the signals and then starts automatic refresh monitoring, and it undoes the
 * subscription if that start fails. StopAsync unsubscribes and then stops the session service. The
 * _started flag makes repeated start or stop calls do nothing and turns activation notifications
 * into no-ops outside the started window.
 */
namespace Mivatro.Desktop;

using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Mivatro.Infrastructure;

internal sealed class AuthenticationRefreshMonitor : IHostedService
{
    private readonly AuthenticationSessionService sessions;
    private readonly IAuthenticationRefreshSignals _signals;
    private IDisposable? _subscription;
    private bool _started;

    public AuthenticationRefreshMonitor(
        AuthenticationSessionService sessions,
        IAuthenticationRefreshSignals? signals = null)
    {
        this.sessions = sessions;
        // With no signals supplied, the Windows power and network events are used.
        _signals = signals ?? new WindowsAuthenticationRefreshSignals();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (_started)
        {
            return Task.CompletedTask;
        }

        // The callback is NotifyApplicationActivatedAsync itself, so refreshes triggered by
        // signals also respect _started.
        _subscription = _signals.Subscribe(NotifyApplicationActivatedAsync);
        // The flag is set before monitoring starts, so a signal that arrives during start already
        // leads to a refresh.
        _started = true;
        try
        {
            sessions.StartAutomaticRefreshMonitoring();
        }
        catch
        {
            // The rollback restores the not-started state so a later StartAsync can try again, and
            // the original exception is rethrown.
            _started = false;
            _subscription.Dispose();
            _subscription = null;
            throw;
        }

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (!_started)
        {
            return;
        }

        // The flag is cleared first, so signals arriving while the subscription is disposed or the
        // session stops start no new refreshes.
        _started = false;
        _subscription?.Dispose();
        _subscription = null;
        await sessions.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task NotifyApplicationActivatedAsync()
        => _started
            ? sessions.RefreshIfNeededInBackgroundAsync()
            : Task.CompletedTask;
}

internal sealed class WindowsAuthenticationRefreshSignals : IAuthenticationRefreshSignals
{
    /// <summary>
    /// Each call creates its own subscription attached to the static system events.
    /// </summary>
    public IDisposable Subscribe(Func<Task> refresh)
        => new Subscription(refresh);

    private sealed class Subscription : IDisposable
    {
        private readonly PowerModeChangedEventHandler _power;
        private readonly NetworkAvailabilityChangedEventHandler _network;
        private int _disposed;

        public Subscription(Func<Task> refresh)
        {
            _power = (_, event_) =>
            {
                if (event_.Mode == PowerModes.Resume)
                {
                    // The refresh task is discarded, so its result and any fault are not observed
                    // here.
                    _ = refresh();
                }
            };
            _network = (_, event_) =>
            {
                // Only the change to available triggers a refresh; losing the network is ignored.
                if (event_.IsAvailable)
                {
                    _ = refresh();
                }
            };

            SystemEvents.PowerModeChanged += _power;
            try
            {
                // If this attachment throws, the power handler is detached so no handler is left
                // attached after the failure.
                NetworkChange.NetworkAvailabilityChanged += _network;
            }
            catch
            {
                SystemEvents.PowerModeChanged -= _power;
                throw;
            }
        }

        public void Dispose()
        {
            // Only the first Dispose call detaches the handlers; repeated or concurrent calls
            // return at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            SystemEvents.PowerModeChanged -= _power;
            NetworkChange.NetworkAvailabilityChanged -= _network;
        }
    }
}
