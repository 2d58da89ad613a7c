/*
 * Tutorial session state is offered as a snapshot plus a stream. Activation and deactivation are
 * keyed by session id, and deactivation may return a voice attempt id or null.
 */
namespace Mivatro.Application;

public interface IOnboardingVoiceTutorialSession
{
    OnboardingVoiceTutorialSnapshot Current
    {
        get;
    }

    IAsyncEnumerable<OnboardingVoiceTutorialSnapshot> WatchAsync(
        CancellationToken cancellationToken);

    void Activate(Guid sessionId);

    VoiceAttemptId? Deactivate(Guid sessionId);
}
