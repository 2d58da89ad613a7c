/*
 * Runs the onboarding coordinator's storage commits in the background and hands each outcome back
 * through EnqueueInternal as an apply callback. Each callback carries the root and activation or
 * operation generations captured when the work began. When the caller's own token is cancelled,
 * the method returns and enqueues nothing. Any other exception is turned into a failure result or
 * a failure callback.
 */
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public sealed partial class OnboardingCoordinator : IOnboardingCoordinator, IAsyncDisposable
{
    /// <summary>
    /// Both revision fields default to null when only the generation is supplied.
    /// </summary>
    private sealed record CompletionAttempt(
        long Generation,
        long? CommittedRevision = null,
        long? PublishedRevision = null);

    private readonly record struct CompletionAnalyticsAttempt(
        long RootGeneration,
        long ActivationGeneration,
        long OperationGeneration,
        long? CommittedRevision = null,
        long? PublishedRevision = null);

    /// <summary>
    /// Holds a settings destination that was opened, the permission state before it opened, the
    /// time it opened and the generations then current. Context can be set with an init accessor
    /// after construction.
    /// </summary>
    private sealed record PendingExternalStep(
        Guid Id,
        SettingsDestination Destination,
        OnboardingPermissionState Before,
        long OpenedTimestamp,
        long RootGeneration,
        long ActivationGeneration,
        OnboardingStep Step)
    {
        public AnalyticsContext Context { get; init; }
    }

    private async Task RunPreferenceCommitAsync(
        long expectedRevision,
        CancellationToken token,
        long root,
        long activation,
        Guid? preferenceParent)
    {
        CommitProbedPreferenceResult result;
        try
        {
            // Diagnostics mark any result that is not Committed as a storage failure, and the same
            // result still goes on to the apply step.
            result = await LocalDiagnosticRunner.RunAsync(
                _localDiagnostics,
                DiagnosticFeature.Onboarding,
                DiagnosticStage.CommitPreferences,
                () => _readinessActions.CommitProbedPreferenceAsync(expectedRevision, token),
                value => value.Kind == CommitProbedPreferenceResultKind.Committed
                    ? (DiagnosticKind.Completed, DiagnosticReason.None)
                    : (DiagnosticKind.Failed, DiagnosticReason.Storage),
                preferenceParent).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            result = CommitProbedPreferenceResult.WriteFailed(
                PreferenceWriteFailureCode.UnexpectedWriteFailure);
        }

        // The result is applied through the internal queue rather than directly on this background
        // continuation.
        await EnqueueInternal(() => ApplyPreferenceCommit(
            root, activation, expectedRevision, result)).ConfigureAwait(false);
    }

    private async Task RunCaptureCandidateSaveAsync(
        KeyboardInteractionSession session,
        Mivatro.Domain.Keyboard.ShortcutBinding candidate,
        CancellationToken token,
        long root,
        long activation)
    {
        var saved = false;
        try
        {
            saved = await _keyboardSessions.CommitCaptureCandidateAsync(
                session.Handle,
                candidate,
                token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            saved = false;
        }

        // Only a failed save enqueues a callback; a successful save enqueues nothing here.
        if (!saved)
            await EnqueueInternal(() => ApplyCaptureConfirmFailure(
                root, activation, session.Handle)).ConfigureAwait(false);
    }

    private async Task RunCompletionCommitAsync(
        VoiceAttemptId? tutorialAttempt,
        CancellationToken token,
        long root,
        long operationGeneration,
        Guid? completionParent)
    {
        try
        {
            var result = await LocalDiagnosticRunner.RunAsync(
                _localDiagnostics,
                DiagnosticFeature.Onboarding,
                DiagnosticStage.CompleteOnboarding,
                () => _completionStore.MarkCompletedAsync(token),
                value => value.Kind == DeviceOnboardingCompletionCommitKind.Committed
                    ? (DiagnosticKind.Completed, DiagnosticReason.None)
                    : (DiagnosticKind.Failed, DiagnosticReason.Storage),
                completionParent).ConfigureAwait(false);
            // The completion result is queued before the recovered preference authority is
            // committed.
            await EnqueueInternal(() => ApplyCompletionCommit(
                root,
                operationGeneration,
                result)).ConfigureAwait(false);
            // The authority commit runs only when storage reported Committed and the token is
            // still live.
            if (!token.IsCancellationRequested
                && result.Kind == DeviceOnboardingCompletionCommitKind.Committed)
                await _readinessActions.CommitRecoveredPreferenceAuthorityAsync(
                    token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            await EnqueueInternal(() => ApplyCompletionCleanupFailure(
                root, operationGeneration)).ConfigureAwait(false);
        }
    }
}
