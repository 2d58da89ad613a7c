/*
 * Drives onboarding and the app root. Current holds the root state, WatchAsync streams root
 * states, and StartAsync begins from an entrypoint. The user-facing commands (authenticate,
 * continue, retry, microphone probe, system settings, keyboard capture, listener restart, keyboard
 * reset, shortcut trigger mode and recovery) each return an OnboardingCommandResult. Route
 * requests, lifecycle events, logout and root recovery act on the same coordinator, which is
 * asynchronously disposable. Every method except WatchAsync gives its token a default.
 */
namespace Mivatro.Application;

public interface IOnboardingCoordinator : IAsyncDisposable
{
    AppRootState Current
    {
        get;
    }

    IAsyncEnumerable<AppRootState> WatchAsync(CancellationToken cancellationToken);

    Task StartAsync(
        OnboardingEntrypoint entrypoint,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a finished authentication session and returns a plain Task, unlike AuthenticateAsync,
    /// which takes a provider and returns a command result.
    /// </summary>
    Task NotifyAuthenticationCompletedAsync(
        AuthenticationSession session,
        CancellationToken cancellationToken = default);

    Task<OnboardingCommandResult> AuthenticateAsync(
        AuthenticationProvider provider,
        CancellationToken cancellationToken = default);

    Task<OnboardingCommandResult> ContinueAsync(
        CancellationToken cancellationToken = default);

    Task<OnboardingCommandResult> RetryAsync(
        CancellationToken cancellationToken = default);

    Task<OnboardingCommandResult> ProbeMicrophoneCandidateAsync(
        MicrophoneProbeTarget target,
        CancellationToken cancellationToken = default);

    Task<OnboardingCommandResult> OpenSystemSettingsAsync(
        SettingsDestination destination,
        CancellationToken cancellationToken = default);

    Task<OnboardingCommandResult> StartCaptureAsync(
        CancellationToken cancellationToken = default);

    Task<OnboardingCommandResult> ConfirmCaptureAsync(
        CancellationToken cancellationToken = default);

    Task<OnboardingCommandResult> CancelKeyboardSessionAsync(
        CancellationToken cancellationToken = default);

    Task<OnboardingCommandResult> RestartKeyboardListenerAsync(
        CancellationToken cancellationToken = default);

    Task<OnboardingCommandResult> ResetKeyboardSettingsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Uses the fully qualified domain type because this file has no using directive for the
    /// keyboard domain namespace.
    /// </summary>
    Task<OnboardingCommandResult> SelectShortcutTriggerModeAsync(
        Mivatro.Domain.Keyboard.VoiceShortcutTriggerMode triggerMode,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes an onboarding-level recovery action, while RecoverRootAsync below takes a root-level
    /// one.
    /// </summary>
    Task<OnboardingCommandResult> RecoverOnboardingAsync(
        OnboardingRecoveryAction action,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronous flag that tells whether a return from external system settings is still pending.
    /// </summary>
    bool HasPendingExternalSettingsReturn
    {
        get;
    }

    Task RequestRouteAsync(
        AppMainRoute route,
        CancellationToken cancellationToken = default);

    Task NotifyLifecycleAsync(
        OnboardingLifecycleEvent lifecycleEvent,
        CancellationToken cancellationToken = default);

    Task LogoutAsync(CancellationToken cancellationToken = default);

    Task<OnboardingCommandResult> RecoverRootAsync(
        RootRecoveryAction action,
        CancellationToken cancellationToken = default);
}
