/*
 * Passes the voice-input active flag to the voice attempt and presentation coordinators, together
 * with the currently authenticated account. As a hosted service, it also watches account changes
 * and pushes each new account to the presentation coordinator with the latest flag. `_sync` guards
 * the flag, the cancellation source and the watch task, so the watcher and both setters see one
 * consistent value. `StartAsync` starts the watch once. `StopAsync` cancels it and waits for it to
 * end, while `Quiesce` cancels it without waiting and clears the root context.
 */
using Microsoft.Extensions.Hosting;
using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>Binds voice lifetime and provisional account routing to the root.</summary>
internal sealed class DesktopVoiceRootLifecycle(VoiceAttemptCoordinator voiceAttempts,
    IslandPresentationCoordinator presentations,
    IAuthenticationSessionService authentication)
    : IVoiceRootLifecycle, IOnboardingVoiceRuntimeLifecycle, IHostedService
{
    private IAuthenticationSessionService Authentication { get; } = authentication
        ?? throw new ArgumentNullException(nameof(authentication));
    private readonly object _sync = new();
    private CancellationTokenSource? _lifetime;
    private Task? _watchTask;
    private bool _voiceInputActive;

    public void SetMainActive(bool active) => SetVoiceInputActive(active);

    public void SetOnboardingVoiceActive(bool active) => SetVoiceInputActive(active);

    /// <summary>
    /// Main and onboarding callers share one flag, so the latest call wins. The flag is written and
    /// the account read under the lock, but the coordinators are called outside it.
    /// </summary>
    private void SetVoiceInputActive(bool active)
    {
        AuthenticationAccountBinding? account;
        lock (_sync)
        {
            _voiceInputActive = active;
            account = Authentication.CurrentAccount.AuthenticatedAccount;
        }
        voiceAttempts.SetMainActive(active);
        presentations.SetRootContext(active, account);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // A start while a watch task exists does nothing. `StopAsync` and `Quiesce` do not
            // reset `_watchTask`, so a later start does not begin a new watch.
            if (_watchTask is not null) return Task.CompletedTask;
            // The linked source lets either the host's token or a later `Stop` or `Quiesce` cancel
            // the watch.
            _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _watchTask = WatchAccountsAsync(_lifetime.Token);
            return Task.CompletedTask;
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        Task? observation;
        lock (_sync)
        {
            _lifetime?.Cancel();
            observation = _watchTask;
        }
        if (observation is not null)
        {
            // The wait is bounded by the stop token, and cancellation from either token is
            // swallowed here.
            try { await observation.WaitAsync(cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Leaves `_voiceInputActive` and the voice attempt coordinator unchanged and only resets the
    /// presentation to inactive with no account.
    /// </summary>
    internal void Quiesce()
    {
        lock (_sync)
        {
            _lifetime?.Cancel();
        }
        presentations.SetRootContext(mainActive: false, accountBinding: null);
    }

    private async Task WatchAccountsAsync(CancellationToken cancellationToken)
    {
        try
        {
            var enumerator = Authentication.WatchAccountAsync(cancellationToken)
                .ConfigureAwait(false).GetAsyncEnumerator();
            try
            {
                while (await enumerator.MoveNextAsync())
                {
                    var account = enumerator.Current;
                    bool active;
                    // The flag is re-read under the lock for each account, so an update carries
                    // the activity state current at that moment.
                    lock (_sync) active = _voiceInputActive;
                    presentations.SetRootContext(active, account.AuthenticatedAccount);
                }
            }
            finally { await enumerator.DisposeAsync(); }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
    }
}
