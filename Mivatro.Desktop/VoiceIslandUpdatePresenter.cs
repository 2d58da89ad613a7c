using Microsoft.Extensions.Hosting;
using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>
/// Shows the island's update prompt once per version (kept in IUpdatePromptStateStore, as the
/// shell's prompt is): when the update state turns available or ready with a version not yet
/// prompted, the prompt is submitted with its actions. Update now and Restart run the update's
/// primary action; Later needs nothing, the coordinator dismisses the prompt.
/// </summary>
internal sealed class VoiceIslandUpdatePresenter(
    IUpdateService updates,
    IUpdatePromptStateStore promptState,
    IIslandPresentationSink island,
    IIslandActionRegistration actions,
    IAuthenticationSessionService authentication) : IHostedService, IIslandActionHandler
{
    private readonly object _sync = new();
    private long _islandGeneration;
    private IslandPresentationIdentity? _identity;
    private IslandActionRegistrationLease? _registration;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        updates.StateChanged += OnStateChanged;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        updates.StateChanged -= OnStateChanged;
        lock (_sync)
        {
            _registration?.Dispose();
            _registration = null;
            _identity = null;
        }
        return Task.CompletedTask;
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        var snapshot = updates.Current;
        if (snapshot.Availability is UpdateAvailability.None || string.IsNullOrWhiteSpace(snapshot.Version))
            return;
        lock (_sync)
        {
            // A prompt still on screen keeps its registration alive; a new one would take it from it.
            if (_registration is { LifetimeCancellation.IsCancellationRequested: false } ||
                string.Equals(promptState.LoadPromptedVersion(), snapshot.Version, StringComparison.Ordinal))
                return;
            // Each prompt is a fresh identity with a higher generation, as the shortcut reminder's.
            IslandPresentationIdentity identity = new(IslandPresentationOwnerKind.Update, Guid.NewGuid(), ++_islandGeneration);
            var registration = actions.RegisterActionHandler(identity, this);
            if (registration.Lease is null)
                return;
            var ready = snapshot.Availability is UpdateAvailability.Ready;
            var result = island.Submit(new IslandPresentationRequest(
                identity,
                1,
                authentication.CurrentAccount.AuthenticatedAccount,
                IslandPresentationPriority.Standard,
                ready ? new IslandUpdateReadyContent(snapshot.Version) : new IslandUpdateAvailableContent(snapshot.Version),
                IslandAutoHidePolicy.None,
                [new IslandActionRequest(Guid.NewGuid(), ready ? IslandActionKind.Restart : IslandActionKind.UpdateNow),
                    new IslandActionRequest(Guid.NewGuid(), IslandActionKind.Later)]));
            // The prompt counts as shown only once the island took it; otherwise a later change tries again.
            if (result.Kind is not IslandSubmissionKind.Accepted)
            {
                registration.Lease.Dispose();
                return;
            }
            _registration?.Dispose();
            _registration = registration.Lease;
            _identity = identity;
            promptState.SavePromptedVersion(snapshot.Version);
        }
    }

    public async ValueTask HandleAsync(IslandActionInvocation invocation, CancellationToken registrationLifetimeCancellation)
    {
        lock (_sync)
        {
            if (invocation.PresentationIdentity != _identity)
                return;
        }
        if (invocation.Kind is IslandActionKind.UpdateNow or IslandActionKind.Restart)
            await updates.PerformPrimaryActionAsync(registrationLifetimeCancellation).ConfigureAwait(false);
    }
}
