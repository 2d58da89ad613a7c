/*
 * Covers both sides of keyboard interaction sessions. The service starts onboarding test,
 * onboarding capture and voice shortcut capture sessions, and each returns a
 * BeginKeyboardSessionResult. It then lets callers replace, cancel, snapshot or commit a capture
 * candidate by session handle. The sink takes handle-keyed reports: it publishes progress,
 * completes a test gesture, commits a candidate, or ends a session through invalidation or
 * failure, and each report returns a boolean.
 */
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public interface IKeyboardInteractionSessionService
{
    Task<BeginKeyboardSessionResult> BeginOnboardingTestAsync(OnboardingTestRequest request, CancellationToken cancellationToken);

    Task<BeginKeyboardSessionResult> BeginOnboardingCaptureAsync(OnboardingCaptureRequest request, CancellationToken cancellationToken);

    Task<BeginKeyboardSessionResult> BeginVoiceShortcutCaptureAsync(
        VoiceShortcutCaptureRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Replacement is synchronous and takes the current handle plus a new request, unlike the
    /// asynchronous Begin calls.
    /// </summary>
    BeginKeyboardSessionResult ReplaceSession(KeyboardSessionHandle currentHandle, KeyboardInteractionRequest replacementRequest);

    Task<bool> CommitCaptureCandidateAsync(KeyboardSessionHandle handle, ShortcutBinding candidate, CancellationToken cancellationToken);

    /// <summary>
    /// The reason defaults to UserRequested when the caller omits it.
    /// </summary>
    bool CancelSession(KeyboardSessionHandle handle, KeyboardSessionCancellationReason reason = KeyboardSessionCancellationReason.UserRequested);

    KeyboardInteractionSessionSnapshot GetSessionSnapshot(KeyboardSessionHandle handle);
}

public interface IKeyboardInteractionSessionSink
{
    bool TryPublishProgress(
        KeyboardSessionHandle handle,
        KeyboardSessionProgress progress);

    bool CompleteTest(
        KeyboardSessionHandle handle,
        Guid gestureId);

    Task<bool> CommitCaptureCandidateAsync(
        KeyboardSessionHandle handle,
        ShortcutBinding candidate,
        CancellationToken cancellationToken);

    bool InvalidateSession(
        KeyboardSessionHandle handle,
        KeyboardSessionInvalidationReason reason);

    /// <summary>
    /// settingsFailure defaults to null, which covers failures that carry no settings write failure
    /// code.
    /// </summary>
    bool FailSession(
        KeyboardSessionHandle handle,
        UiSessionFailureCode failure,
        SettingsWriteFailureCode? settingsFailure = null);
}
