using Mivatro.Domain;

namespace Mivatro.Application;

/// <summary>
/// Immutable onboarding voice coordinator view. Session and attempt identifiers
/// remain distinct; phases describe the first-run attempt without treating the
/// attempt lifecycle as a navigation state machine.
/// </summary>
public sealed record OnboardingVoiceTutorialSnapshot(
    Guid? SessionId,
    VoiceAttemptId? AttemptId,
    OnboardingVoiceTutorialPhase Phase,
    string Text,
    OnboardingVoiceTutorialFailureKind? Failure = null)
{
    /// <summary>
    /// Shared default with no session or attempt, Waiting phase, empty text and no failure.
    /// </summary>
    public static OnboardingVoiceTutorialSnapshot Inactive { get; } = new(
        null,
        null,
        OnboardingVoiceTutorialPhase.Waiting,
        string.Empty);
}

/// <summary>
/// Observes a generic voice attempt without exposing the tutorial coordinator
/// to hotkey, settings, history, or clipboard implementations.
/// </summary>
public interface IVoiceAttemptTutorialObserver
{
    /// <summary>
    /// Returns whether the operation was accepted as the tutorial attempt.
    /// </summary>
    bool TryRegisterOnboardingAttempt(VoiceOperationIdentity operation);

    void Observe(VoiceAttemptSnapshot snapshot);

    void ObserveDeliveryResult(VoiceDeliveryResult result);

    /// <summary>
    /// The default member reports inactive, so implementations that do not override it never report
    /// onboarding as active.
    /// </summary>
    bool IsOnboardingActive => false;
}
