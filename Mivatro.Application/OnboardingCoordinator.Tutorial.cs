using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public sealed partial class OnboardingCoordinator
{
    /// <summary>
    /// True while a tutorial dictation is starting, recording or processing.
    /// </summary>
    private bool IsVoiceTutorialAttemptActive() =>
        _voiceTutorialSnapshot.AttemptId is not null &&
        _voiceTutorialSnapshot.Phase is OnboardingVoiceTutorialPhase.Starting
            or OnboardingVoiceTutorialPhase.Recording
            or OnboardingVoiceTutorialPhase.Processing;

    private void ApplyVoiceTutorialSnapshot(OnboardingVoiceTutorialSnapshot snapshot)
    {
        // Snapshots of another onboarding context, or after the tutorial was deactivated, are stale.
        if (snapshot.SessionId != _contextId || _voiceTutorialSnapshot.SessionId != _contextId ||
            Equals(_voiceTutorialSnapshot, snapshot))
            return;
        _voiceTutorialSnapshot = snapshot;
        // Readiness changes dropped while the attempt ran are applied once it has ended.
        if (!IsVoiceTutorialAttemptActive()) ApplyReadinessState(_readinessSource.Current);
        if (_current is Onboarding) PublishOnboarding();
    }

    /// <summary>
    /// A cancelled capture commit leaves the session open; its candidate is dropped so the user
    /// records the shortcut again.
    /// </summary>
    private void IgnoreStaleCaptureAttempt(KeyboardSessionHandle handle)
    {
        if (_keyboardSession?.Handle != handle) return;
        _captureCandidate = null;
    }

    private bool HasLatestCompletionContext(long root, long operationGeneration) =>
        !_disposed && root == _rootGeneration && _step == OnboardingStep.Completing &&
        _completionAttempt?.Generation == operationGeneration;

    /// <summary>
    /// Runs a query on the coordinator's queue and returns its answer; default when the
    /// coordinator is disposed.
    /// </summary>
    private Task<T?> EnqueueInternal<T>(Func<T> query)
    {
        var completion = new TaskCompletionSource<T?>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_disposed || !_events.Writer.TryWrite(() =>
            {
                completion.TrySetResult(query());
                return ValueTask.CompletedTask;
            }))
            completion.TrySetResult(default);
        return completion.Task;
    }
}
