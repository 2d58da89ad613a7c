/*
 * Command and event handlers for the onboarding coordinator: cancelling, replacing and resuming
 * keyboard sessions, restarting the keyboard listener, changing the shortcut trigger mode,
 * resetting keyboard settings, completing onboarding, reacting to window lifecycle events, logging
 * out and running recovery actions. Most commands follow one pattern: check state, set _busy,
 * publish, capture _rootGeneration, _activationGeneration and a cancellation token, then Launch
 * background work. That work queues an Apply method through EnqueueInternal, and the Apply method
 * drops the result if the generations or step no longer match. When the captured token is
 * cancelled, the background work returns without queuing anything. Completion also needs the
 * committed revision to equal the published revision before EnterMain runs.
 */
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;
using System.Threading;
using System.Threading.Channels;

namespace Mivatro.Application;

public sealed partial class OnboardingCoordinator : IOnboardingCoordinator, IAsyncDisposable
{
    /// <summary>
    /// Acts only while Matches accepts the captured generations for ShortcutCheck and the open
    /// keyboard session still has the reporting handle. A failure reported for a session that was
    /// already replaced or cancelled therefore changes nothing. Otherwise it drops the capture
    /// candidate and shows a retryable settings-write blocker.
    /// </summary>
    private void ApplyCaptureConfirmFailure(
        long root,
        long activation,
        KeyboardSessionHandle handle)
    {
        if (Matches(root, activation, OnboardingStep.ShortcutCheck) &&
            _keyboardSession?.Handle == handle)
        {
            _busy = false;
            _captureCandidate = null;
            SetBlocker(new OnboardingBlocker(
                OnboardingBlockerOwner.Stage4,
                OnboardingFailureCode.SettingsWriteFailed,
                OnboardingRecoveryAction.UserRetry));
            PublishOnboarding();
        }
    }
    /// <summary>
    /// Swaps a committed capture session for a fresh test session under the current _contextId.
    /// Session, candidate and busy flag are cleared whatever the outcome. On success the new
    /// session is attached and the blocker is cleared directly. On failure the committed session is
    /// cancelled and a ReplaceFailed blocker is shown.
    /// </summary>
    private void ReplaceCommittedCapture(KeyboardSessionHandle committedHandle)
    {
        EnsureVoiceTutorialActive();
        var request = new OnboardingTestRequest(_contextId, TestControlId);
        var result = _keyboardSessions.ReplaceSession(committedHandle, request);
        // Cleared before the result is examined, so the committed handle is never kept as the
        // active session on either branch.
        _keyboardSession = null;
        _captureCandidate = null;
        _busy = false;
        if (result is KeyboardSessionStarted started)
        {
            AttachKeyboardSession(started.Session);
            _blocker = null;
        }
        else
        {
            // The boolean result is discarded, so a refused cancel still leads to the
            // ReplaceFailed blocker.
            _ = _keyboardSessions.CancelSession(committedHandle, KeyboardSessionCancellationReason.CallerCancelled);
            SetBlocker(new OnboardingBlocker(
                OnboardingBlockerOwner.Stage4,
                OnboardingFailureCode.ReplaceFailed,
                OnboardingRecoveryAction.UserRetry));
        }
        PublishOnboarding();
    }
    /// <summary>
    /// Handles two cases. With no open session, a capture that is still starting must be stopped by
    /// CancelCaptureBegin, or the command is rejected. With an open session, the session service
    /// decides: a false return means the handle is stale, and nothing is changed. Only cancelling a
    /// capture records the Cancelled analytics event and restarts the test session. Cancelling a
    /// test session leaves no session open.
    /// </summary>
    private OnboardingCommandResult CancelKeyboardSession()
    {
        if (_exiting)
            return OnboardingCommandResult.RejectedUnavailable;
        if (_keyboardSession is null)
        {
            // A false result means there was neither a session nor a capture being started, so
            // there is nothing to cancel.
            if (!CancelCaptureBegin())
                return OnboardingCommandResult.RejectedUnavailable;
            _busy = false;
            _passed = null;
            _keyboardProgress = null;
            _captureCandidate = null;
            _analytics?.Capture(new OnboardingShortcutCaptureAnalytics(
                OnboardingShortcutCaptureAction.Cancelled));
            PublishOnboarding();
            // Called after publishing, so observers first see the cleared state and then the new
            // test session.
            EnsureTestSession();
            return OnboardingCommandResult.Accepted;
        }
        // Read before _keyboardSession is nulled below, because the analytics and restart decision
        // depend on it afterwards.
        var mode = _keyboardSession.Handle.Mode;
        var cancelled = _keyboardSessions.CancelSession(
            _keyboardSession.Handle,
            KeyboardSessionCancellationReason.UserRequested);
        if (cancelled)
        {
            _keyboardSession = null;
            _passed = null;
            _keyboardProgress = null;
            _captureCandidate = null;
            PublishOnboarding();
            if (mode == KeyboardInteractionMode.Capture)
            {
                _analytics?.Capture(new OnboardingShortcutCaptureAnalytics(
                    OnboardingShortcutCaptureAction.Cancelled));
                EnsureTestSession();
            }
        }
        return cancelled
            ? OnboardingCommandResult.Accepted
            : OnboardingCommandResult.RejectedStale;
    }
    /// <summary>
    /// The engine epoch is read in the guard and passed to the restart, so the restart refers to
    /// the engine as it was seen when the command was accepted.
    /// </summary>
    private OnboardingCommandResult RestartKeyboardListener()
    {
        if (_current is not Onboarding ||
            _step != OnboardingStep.ShortcutCheck ||
            _busy ||
            _exiting ||
            GetEngineEpoch(_keyboardCapability.Engine) is not { } epoch)
        {
            return OnboardingCommandResult.RejectedUnavailable;
        }

        _busy = true;
        PublishOnboarding();
        var root = _rootGeneration;
        var activation = _activationGeneration;
        // With no activation source, the shutdown token is used instead, so the restart then ends
        // only at shutdown.
        var token = _activationCancellation?.Token ?? _shutdown.Token;
        Launch(async () =>
        {
            // Cancellation through our own token returns without queuing a result. Any other
            // exception counts as a failure, so ApplyKeyboardRecovery still clears _busy and shows
            // a blocker.
            bool succeeded;
            try
            {
                succeeded = await _keyboardRecovery
                    .RestartKeyboardListenerAsync(epoch, token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                succeeded = false;
            }

            // Runs through the coordinator's queue with the captured generations, so a result
            // arriving after navigation or reactivation is discarded by Matches.
            await EnqueueInternal(() => ApplyKeyboardRecovery(root, activation, succeeded))
                .ConfigureAwait(false);
        });
        return OnboardingCommandResult.Accepted;
    }
    /// <summary>
    /// Changes the voice shortcut trigger mode, committing against the configuration revision read
    /// in the guard. If the current bindings already use the requested mode, the command is
    /// accepted without doing any work.
    /// </summary>
    private OnboardingCommandResult SelectShortcutTriggerMode(
        VoiceShortcutTriggerMode triggerMode)
    {
        // Enum.IsDefined rejects integer values cast to the enum type. The mode cannot change
        // during a capture, and the configuration must expose both a document revision and a
        // trusted binding set.
        if (!Enum.IsDefined(triggerMode) ||
            _current is not Onboarding ||
            _step != OnboardingStep.ShortcutCheck ||
            _busy ||
            _exiting ||
            !_windowActive ||
            _activationCancellation is null ||
            _keyboardSession?.Handle.Mode == KeyboardInteractionMode.Capture ||
            _keyboardCapability.Configuration.DocumentRevision is not { } revision ||
            _keyboardCapability.Configuration.TrustedBindingSet is not { } bindings)
        {
            return OnboardingCommandResult.RejectedUnavailable;
        }
        if (bindings.TriggerMode == triggerMode)
            return OnboardingCommandResult.Accepted;

        // Before the update, the keyboard test is marked active, the local diagnostic step is
        // finished as Completed, and the voice tutorial is deactivated. The returned attempt id is
        // what the background work waits on.
        _runtimeEligibility?.SetOnboardingKeyboardTestActive(true);
        _localStep?.Finish(
            DiagnosticKind.Completed,
            DiagnosticReason.None,
            DiagnosticExceptionKind.None);
        _localStep = null;
        var tutorialAttempt = DeactivateVoiceTutorial(false);
        ClearPassedAndSession();
        // A new context id, so test requests made after the mode change carry a different context
        // from earlier sessions.
        _contextId = Guid.NewGuid();
        _busy = true;
        _blocker = null;
        PublishOnboarding();
        var root = _rootGeneration;
        var activation = _activationGeneration;
        // Taken directly from the activation source, which the guard checked is non-null.
        // Cancelling that activation abandons the update.
        var token = _activationCancellation.Token;
        Launch(async () =>
        {
            KeyboardConfigurationCommitResult? result = null;
            var cleanupTimedOut = false;
            try
            {
                // The configuration is only updated once tutorial cleanup is confirmed. A
                // timed-out cleanup is flagged so the blocker can name it instead of a
                // configuration failure.
                if (await WaitForVoiceTutorialCleanupAsync(
                    tutorialAttempt,
                    token).ConfigureAwait(false))
                {
                    result = await _keyboardConfiguration
                        .UpdateVoiceShortcutTriggerModeAsync(
                            triggerMode,
                            revision,
                            token)
                        .ConfigureAwait(false);
                }
                else
                {
                    cleanupTimedOut = true;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
            }
            // An exception other than our own cancellation leaves result null, which
            // ApplyShortcutTriggerMode reports as ConfigurationUnavailable.
            await EnqueueInternal(() => ApplyShortcutTriggerMode(
                root,
                activation,
                result,
                cleanupTimedOut)).ConfigureAwait(false);
        });
        return OnboardingCommandResult.Accepted;
    }
    /// <summary>
    /// Refreshes the capability snapshot from the provider on both outcomes, so later guards read
    /// the post-update configuration. A Committed result clears the blocker and starts a test
    /// session. A null or non-committed result shows a retryable blocker, using the cleanup-timeout
    /// code when that was the cause.
    /// </summary>
    private void ApplyShortcutTriggerMode(
        long root,
        long activation,
        KeyboardConfigurationCommitResult? result,
        bool cleanupTimedOut)
    {
        if (!Matches(root, activation, OnboardingStep.ShortcutCheck))
            return;

        _busy = false;
        _keyboardCapability = _keyboardCapabilities.Current;
        if (result?.Kind == KeyboardConfigurationCommitKind.Committed)
        {
            _blocker = null;
            EnsureTestSession();
        }
        else
        {
            SetBlocker(new OnboardingBlocker(
                OnboardingBlockerOwner.Stage4,
                cleanupTimedOut
                    ? OnboardingFailureCode.VoiceTutorialCleanupTimedOut
                    : OnboardingFailureCode.ConfigurationUnavailable,
                OnboardingRecoveryAction.UserRetry));
        }
        PublishOnboarding();
    }
    /// <summary>
    /// The last guard clause reads as (!CanResetKeyboard &amp;&amp; session is null), because
    /// &amp;&amp; binds tighter than ||. A reset is rejected only when the capability forbids it
    /// and onboarding holds no session of its own.
    /// </summary>
    private OnboardingCommandResult ResetKeyboardSettings()
    {
        // Onboarding's own test or capture session sets the UI mode that clears CanResetKeyboard,
        // so it does not block the reset; ApplyKeyboardReset replaces that session.
        if (_current is not Onboarding ||
            _step != OnboardingStep.ShortcutCheck ||
            _busy ||
            _exiting ||
            _keyboardCapability.Configuration.DocumentRevision is not { } revision ||
            !_keyboardCapability.CanResetKeyboard && _keyboardSession is null)
        {
            return OnboardingCommandResult.RejectedUnavailable;
        }

        _busy = true;
        PublishOnboarding();
        var root = _rootGeneration;
        var activation = _activationGeneration;
        // Same fallback as the listener restart: without an activation source, only shutdown
        // cancels the reset.
        var token = _activationCancellation?.Token ?? _shutdown.Token;
        Launch(async () =>
        {
            KeyboardConfigurationCommitResult? result = null;
            try
            {
                result = await _keyboardConfiguration
                    .ResetKeyboardToDefaultsAsync(revision, token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
            }

            // A null result, left by any exception other than our own cancellation, reaches
            // ApplyKeyboardReset as a failure.
            await EnqueueInternal(() => ApplyKeyboardReset(root, activation, result))
                .ConfigureAwait(false);
        });
        return OnboardingCommandResult.Accepted;
    }
    /// <summary>
    /// Records the restart outcome before acting on it. On success it refreshes the capability and
    /// starts a test session. On failure it keeps the capability it already held, so the blocker is
    /// mapped from that engine state.
    /// </summary>
    private void ApplyKeyboardRecovery(long root, long activation, bool succeeded)
    {
        if (!Matches(root, activation, OnboardingStep.ShortcutCheck))
            return;

        _busy = false;
        _analytics?.Capture(new OnboardingRecoveryActionAnalytics(
            _step,
            OnboardingRecoveryAction.RestartKeyboardListener,
            succeeded
                ? OnboardingRecoveryActionResult.Succeeded
                : OnboardingRecoveryActionResult.Failed));
        if (succeeded)
        {
            _keyboardCapability = _keyboardCapabilities.Current;
            _blocker = null;
            EnsureTestSession();
        }
        else
        {
            SetBlocker(MapEngineBlocker(GetEngineFailure(_keyboardCapability.Engine), _keyboardCapability.Engine));
            PublishOnboarding();
        }
    }
    /// <summary>
    /// A result counts as committed only when its Kind is Committed, so a null result is a failure.
    /// On success the pass and session are also cleared, so no pass earned under the old bindings
    /// survives the reset. On failure the blocker comes from the configuration in the result, or
    /// from the current capability when there is none.
    /// </summary>
    private void ApplyKeyboardReset(
        long root,
        long activation,
        KeyboardConfigurationCommitResult? result)
    {
        if (!Matches(root, activation, OnboardingStep.ShortcutCheck))
            return;

        _busy = false;
        var committed = result?.Kind == KeyboardConfigurationCommitKind.Committed;
        _analytics?.Capture(new OnboardingRecoveryActionAnalytics(
            _step,
            OnboardingRecoveryAction.ResetKeyboardSettings,
            committed
                ? OnboardingRecoveryActionResult.Succeeded
                : OnboardingRecoveryActionResult.Failed));
        if (committed)
        {
            _keyboardCapability = _keyboardCapabilities.Current;
            _blocker = null;
            ClearPassedAndSession();
            EnsureTestSession();
        }
        else
        {
            SetBlocker(MapConfigurationBlocker(
                result?.Configuration ?? _keyboardCapability.Configuration));
            PublishOnboarding();
        }
    }

    /// <summary>
    /// Accepts completion only if the pass is still valid, a ready snapshot exists and evaluates as
    /// ready, and a root cancellation source exists. Otherwise the pass is dropped and
    /// RejectedStale is returned. Each accepted attempt takes a new operation generation. For
    /// example, if attempt 1 is abandoned and attempt 2 starts, a late result tagged 1 fails the
    /// Generation checks in ApplyCompletionCleanupFailure and ApplyCompletionCommit.
    /// </summary>
    private OnboardingCommandResult BeginCompletion()
    {
        if (!IsPassedStillValid() ||
            GetReadySnapshot() is not { } snapshot ||
            !OverallReadinessEvaluator.Evaluate(snapshot).IsReady ||
            _rootCancellation is null)
        {
            _passed = null;
            PublishOnboarding();
            return OnboardingCommandResult.RejectedStale;
        }
        _runtimeEligibility?.SetOnboardingKeyboardTestActive(false);
        var tutorialAttempt = DeactivateVoiceTutorial(false);

        var operationGeneration = ++_completionOperationGeneration;
        _step = OnboardingStep.Completing;
        _busy = true;
        _completionAttempt = new CompletionAttempt(operationGeneration);
        _completionAnalyticsAttempt = new CompletionAnalyticsAttempt(
            _rootGeneration,
            _activationGeneration,
            operationGeneration);
        // Any previous completion source is disposed before it is replaced. The new one is linked
        // to the root token, so invalidating the root also cancels the completion.
        _completionCancellation?.Dispose();
        _completionCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            _rootCancellation.Token);
        _analytics?.Capture(new OnboardingStageTransitionAnalytics(
            OnboardingStep.Completing,
            OnboardingStep.ShortcutCheck,
            OnboardingStep.Completing,
            OnboardingTransitionReason.Continue));
        PublishOnboarding();
        var root = _rootGeneration;
        var token = _completionCancellation.Token;
        // The diagnostic operation id is read before launching, because _localStep can change
        // before the background work reaches the commit.
        var completionParent = _localStep?.Context.OperationId;
        Launch(async () =>
        {
            try
            {
                // A cleanup timeout is handed back to the queue, which returns the flow to
                // ShortcutCheck with a blocker.
                if (!await WaitForVoiceTutorialCleanupAsync(
                        tutorialAttempt,
                        token).ConfigureAwait(false))
                {
                    await EnqueueInternal(() =>
                        ApplyCompletionCleanupFailure(root, operationGeneration))
                        .ConfigureAwait(false);
                    return;
                }

                // The commit runs only if the token is still live and the queued
                // HasLatestCompletionContext check returns true for this root and attempt.
                if (token.IsCancellationRequested ||
                    await EnqueueInternal(() => HasLatestCompletionContext(
                        root,
                        operationGeneration)).ConfigureAwait(false) is not true)
                    return;

                await RunCompletionCommitAsync(tutorialAttempt, token, root, operationGeneration, completionParent)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        });
        return OnboardingCommandResult.Accepted;
    }
    /// <summary>
    /// Returns true at once when there is no attempt. Otherwise it asks for the attempt to be
    /// cancelled and then watches its state until cleanup completes. Only the internal five-second
    /// timeout yields false. Cancellation of the caller's token propagates as an exception. If the
    /// watch sequence ends without a match, the current state decides the result.
    /// </summary>
    private async Task<bool> WaitForVoiceTutorialCleanupAsync(
        VoiceAttemptId? attemptId,
        CancellationToken cancellationToken)
    {
        if (attemptId is not { } activeAttempt)
            return true;
        if (_voiceAttemptCommands is not null)
            await _voiceAttemptCommands.RequestCancelAsync(
                activeAttempt,
                cancellationToken).ConfigureAwait(false);
        if (_voiceAttemptState is null || IsVoiceAttemptCleanupComplete(activeAttempt))
            return true;
        // The linked source ends the watch when either the caller cancels or five seconds pass.
        // The filter below tells the two apart by checking which token fired.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            timeout.Token);
        try
        {
            await foreach (var attempt in _voiceAttemptState.WatchAsync(linked.Token)
                .ConfigureAwait(false))
            {
                if (attempt.AttemptId == activeAttempt && attempt.CleanupCompleted)
                    return true;
            }
        }
        catch (OperationCanceledException) when (
            timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        return IsVoiceAttemptCleanupComplete(activeAttempt);
    }
    /// <summary>
    /// Looks in both the current and last attempt slots and returns true if either holds this
    /// attempt id with cleanup completed.
    /// </summary>
    private bool IsVoiceAttemptCleanupComplete(VoiceAttemptId attemptId)
    {
        var current = _voiceAttemptState?.CurrentAttempt;
        if (current is { CleanupCompleted: true } && current.AttemptId == attemptId)
            return true;
        var last = _voiceAttemptState?.LastAttempt;
        return last is { CleanupCompleted: true } && last.AttemptId == attemptId;
    }
    /// <summary>
    /// Ignored unless the result is for the current root and the current completion attempt and the
    /// step is still Completing. Otherwise the diagnostic step ends as TimedOut, the completion
    /// state is dropped, and the flow returns to ShortcutCheck without a pass, with a retryable
    /// blocker and a restarted test session.
    /// </summary>
    private void ApplyCompletionCleanupFailure(long root, long operationGeneration)
    {
        if (root != _rootGeneration ||
            _completionAttempt?.Generation != operationGeneration ||
            _step != OnboardingStep.Completing)
            return;
        _localStep?.Finish(
            DiagnosticKind.TimedOut,
            DiagnosticReason.Timeout,
            DiagnosticExceptionKind.None);
        _localStep = null;
        _completionCancellation?.Dispose();
        _completionCancellation = null;
        _completionAttempt = null;
        _busy = false;
        _step = OnboardingStep.ShortcutCheck;
        _passed = null;
        SetBlocker(new OnboardingBlocker(
            OnboardingBlockerOwner.Stage4,
            OnboardingFailureCode.VoiceTutorialCleanupTimedOut,
            OnboardingRecoveryAction.UserRetry));
        PublishOnboarding();
        EnsureTestSession();
    }
    /// <summary>
    /// Analytics tracking runs before the staleness guard, so stale results are still tracked. An
    /// unsupported schema ends in a root failure offering logout or close. Any other non-committed
    /// result, or one with no revision, returns the flow to ShortcutCheck. A committed revision is
    /// stored, and TryFinishCompletion decides whether Main can be entered.
    /// </summary>
    private void ApplyCompletionCommit(
        long root,
        long operationGeneration,
        DeviceOnboardingCompletionCommitResult result)
    {
        TrackCompletionCommitForAnalytics(root, operationGeneration, result);
        if (root != _rootGeneration ||
            _completionAttempt?.Generation != operationGeneration ||
            _step != OnboardingStep.Completing)
            return;
        // Once the result is known to belong to the current attempt, the completion source is
        // released on every outcome.
        _completionCancellation?.Dispose();
        _completionCancellation = null;
        if (result.Kind == DeviceOnboardingCompletionCommitKind.UnsupportedDocumentSchema)
        {
            _localStep?.Finish(
                DiagnosticKind.Failed,
                DiagnosticReason.Invalid,
                DiagnosticExceptionKind.None);
            _localStep = null;
            EnterRootFailure(
                RootResolutionFailureCode.UnsupportedDocumentSchema,
                [RootRecoveryAction.Logout, RootRecoveryAction.CloseApplication]);
            return;
        }
        if (result.Kind != DeviceOnboardingCompletionCommitKind.Committed ||
            result.DocumentRevision is not { } revision)
        {
            _localStep?.Finish(
                DiagnosticKind.Failed,
                DiagnosticReason.Storage,
                DiagnosticExceptionKind.None);
            _localStep = null;
            // A deterministic storage failure always drops the pass and offers CloseApplication. A
            // transient one keeps the pass only while IsPassedStillValid holds, and offers
            // UserRetry.
            var deterministic = IsDeterministicStorageFailure(result.Failure);
            _busy = false;
            _step = OnboardingStep.ShortcutCheck;
            _completionAttempt = null;
            if (deterministic || !IsPassedStillValid())
                _passed = null;
            SetBlocker(new OnboardingBlocker(
                OnboardingBlockerOwner.SettingsStore,
                MapCompletionFailure(result.Failure),
                deterministic
                    ? OnboardingRecoveryAction.CloseApplication
                    : OnboardingRecoveryAction.UserRetry));
            PublishOnboarding();
            EnsureVoiceTutorialActive();
            return;
        }

        _completionAttempt = _completionAttempt with
        {
            CommittedRevision = revision
        };
        TryFinishCompletion();
    }
    /// <summary>
    /// Does nothing unless the attempt has both a committed and a published revision, the two are
    /// equal, and a session exists. It can therefore be called repeatedly. For example, with
    /// committed 7 and published 6 it returns, and it finishes only once both read 7.
    /// </summary>
    private void TryFinishCompletion()
    {
        if (_completionAttempt is not
            {
                CommittedRevision: { } committedRevision,
                PublishedRevision: { } publishedRevision
            } ||
            committedRevision != publishedRevision ||
            _session is null)
        {
            return;
        }

        // Emitted while _completionAttempt is still set, before the attempt is cleared on the next
        // line.
        TryEmitSetupCompletedAnalytics();
        _completionAttempt = null;
        _completionCancellation?.Dispose();
        _completionCancellation = null;
        _analytics?.Capture(new OnboardingStageTransitionAnalytics(
            OnboardingStep.Completing,
            OnboardingStep.Completing,
            OnboardingStep.Completing,
            OnboardingTransitionReason.CompletionCommitted));
        EnterMain();
    }

    /// <summary>
    /// In Main with a session, the route is published at once, keeping Main's root generation.
    /// Otherwise it is kept as _pendingRoute, which ApplyLogoutResult uses when it rebuilds Main.
    /// Routes are ignored while exiting.
    /// </summary>
    private void ApplyRoute(AppMainRoute route)
    {
        if (_exiting)
            return;
        if (_current is Main current && _session is not null)
            Publish(new Main(current.RootGeneration, _session.User, route));
        else
            _pendingRoute = route;
    }

    private void ApplyLifecycle(OnboardingLifecycleEvent lifecycleEvent)
    {
        switch (lifecycleEvent)
        {
            case OnboardingLifecycleEvent.WindowShownAndActivated:
                // Only the change from inactive to active restores anything, so repeated show
                // events are ignored.
                if (!_windowActive)
                {
                    _windowActive = true;
                    RestoreOrResumeActivation();
                }
                break;
            case OnboardingLifecycleEvent.ApplicationActivated:
                var wasWindowActive = _windowActive;
                _windowActive = true;
                // A pending external step for the current root resumes activation without starting
                // a step operation, and BeginSettingsReturn takes over. A pending step from
                // another root, or one found outside onboarding, is discarded and recorded as
                // Superseded with a bucketed elapsed time.
                if (_pendingExternalStep is { } external &&
                    external.RootGeneration == _rootGeneration &&
                    _current is Onboarding)
                {
                    RestoreOrResumeActivation(beginStepOperation: false);
                    BeginSettingsReturn(external);
                }
                else if (_pendingExternalStep is { } stale)
                {
                    _pendingExternalStep = null;
                    Volatile.Write(ref _pendingExternalStepRootGeneration, 0);
                    _analytics?.Capture(new OnboardingExternalStepReturnedAnalytics(
                        stale.Step,
                        stale.Id,
                        stale.Destination,
                        OnboardingExternalReturnResult.Superseded,
                        stale.Before,
                        CurrentPermissionState(),
                        Bucket(_timeProvider.GetElapsedTime(stale.OpenedTimestamp)))
                    {
                        Context = stale.Context
                    });
                }
                else if (_current is Onboarding)
                {
                    // Onboarding with no pending step: a missing or cancelled activation is
                    // restored without starting a step operation. A live activation is resumed
                    // only when the window had been inactive and the step is ShortcutCheck.
                    var activationIsActive = _activationCancellation is { IsCancellationRequested: false };
                    if (!activationIsActive)
                    {
                        RestoreActivation(beginStepOperation: false);
                    }
                    else if (!wasWindowActive && _step == OnboardingStep.ShortcutCheck)
                    {
                        RestoreOrResumeActivation();
                    }
                }
                else RestoreOrResumeActivation();
                break;
            // During onboarding outside Completing the step is suspended. In any other state, open
            // UI keyboard sessions are cancelled instead.
            case OnboardingLifecycleEvent.WindowDeactivated:
                if (_windowActive)
                {
                    _windowActive = false;
                    if (_current is Onboarding && _step != OnboardingStep.Completing)
                        SuspendForWindowDeactivation();
                    else
                        CancelAnyUiSession(KeyboardSessionCancellationReason.CallerCancelled);
                }
                break;
            // Minimize and hide get the same handling as deactivation, and only on the change from
            // active to inactive.
            case OnboardingLifecycleEvent.WindowMinimized:
            case OnboardingLifecycleEvent.WindowHidden:
                if (_windowActive)
                {
                    _windowActive = false;
                    if (_current is Onboarding && _step != OnboardingStep.Completing)
                        SuspendForWindowDeactivation();
                    else
                        CancelAnyUiSession(KeyboardSessionCancellationReason.CallerCancelled);
                }
                break;
            // Runs even when the window was already inactive, and invalidates the activation
            // outright instead of suspending it.
            case OnboardingLifecycleEvent.OnboardingPageReplaced:
                _windowActive = false;
                if (_current is Onboarding && _step != OnboardingStep.Completing)
                {
                    InvalidateActivation();
                    PublishOnboarding();
                }
                else CancelAnyUiSession(KeyboardSessionCancellationReason.CallerCancelled);
                break;
            // _exiting is set first, so command guards reject from this point on. Then the root is
            // invalidated and the runtime and voice lifecycle are told the application is
            // stopping.
            case OnboardingLifecycleEvent.ExitRequested:
                _exiting = true;
                InvalidateRoot();
                _runtimeEligibility?.SetApplicationRunning(false);
                _voiceRootLifecycle?.SetMainActive(false);
                break;
        }
    }
    /// <summary>
    /// Both begin-cancellations always run: CancelCaptureBegin is called into a variable first, and
    /// CancelKeyboardBegin is evaluated first in the || expression. A stopped capture begin or open
    /// capture session sets the flag that makes RestoreOrResumeActivation restart capture. An open
    /// test session sets it back to false. _busy is cleared only if something was cancelled.
    /// </summary>
    private void SuspendForWindowDeactivation()
    {
        var suspendedCapture = CancelCaptureBegin();
        var cancelled = CancelKeyboardBegin() || suspendedCapture;
        // Read before any state is cleared, because the tutorial deactivation below depends on
        // whether a pass existed at suspension.
        var hadPass = _passed is not null;
        if (suspendedCapture)
            _restoreCaptureAfterFocusLoss = true;
        if (_keyboardSession is { } active)
        {
            // The handle is remembered before the session is cancelled and the field is nulled.
            _focusSuspendedKeyboardSession = active.Handle;
            _restoreCaptureAfterFocusLoss =
                active.Handle.Mode == KeyboardInteractionMode.Capture;
            CancelAnyUiSession(KeyboardSessionCancellationReason.CallerCancelled);
            _keyboardSession = null;
            cancelled = true;
        }
        if (_step == OnboardingStep.ShortcutCheck)
        {
            if (!hadPass)
                _passed = null;
            _keyboardProgress = null;
            _captureCandidate = null;
            _runtimeEligibility?.SetOnboardingKeyboardTestActive(false);
            DeactivateVoiceTutorial(hadPass);
        }
        if (cancelled)
            _busy = false;
        if (_step == OnboardingStep.ShortcutCheck || cancelled)
            PublishOnboarding();
    }
    /// <summary>
    /// Does nothing outside onboarding or while completing. A missing or cancelled activation is
    /// handed to RestoreActivation. Otherwise, if beginStepOperation is true, it restarts capture
    /// when the focus-loss flag is set, the step is ShortcutCheck, no session is open and nothing
    /// is busy. In every other case it resumes the current step. The flag is cleared on both paths.
    /// </summary>
    private void RestoreOrResumeActivation(bool beginStepOperation = true)
    {
        if (_current is not Onboarding ||
            _step == OnboardingStep.Completing)
        {
            return;
        }
        if (_activationCancellation is not { IsCancellationRequested: false })
        {
            RestoreActivation(beginStepOperation);
            return;
        }
        if (beginStepOperation)
        {
            if (_restoreCaptureAfterFocusLoss &&
                _step == OnboardingStep.ShortcutCheck &&
                _keyboardSession is null &&
                !_busy)
            {
                _restoreCaptureAfterFocusLoss = false;
                BeginCapture();
            }
            else
            {
                _restoreCaptureAfterFocusLoss = false;
                ResumeCurrentStep();
            }
        }
        PublishOnboarding();
    }

    /// <summary>
    /// Starts a new activation only when none is live. It publishes before any step operation, and
    /// the step operation runs only when requested.
    /// </summary>
    private void RestoreActivation(bool beginStepOperation = true)
    {
        if (_current is not Onboarding ||
            _step == OnboardingStep.Completing ||
            _activationCancellation is { IsCancellationRequested: false })
        {
            return;
        }
        StartActivation();
        PublishOnboarding();
        if (!beginStepOperation)
            return;
        ResumeCurrentStep();
    }
    /// <summary>
    /// Permissions and MicrophoneCheck re-evaluate readiness, ShortcutCheck reopens the test
    /// session, and any other step is left alone.
    /// </summary>
    private void ResumeCurrentStep()
    {
        switch (_step)
        {
            case OnboardingStep.Permissions:
                ApplyReadinessForCurrentStep();
                break;
            case OnboardingStep.MicrophoneCheck:
                ApplyReadinessForCurrentStep();
                break;
            case OnboardingStep.ShortcutCheck:
                EnsureTestSession();
                break;
        }
    }
    /// <summary>
    /// _authenticationAttemptGeneration is incremented on every path, including the early
    /// EnterLogin. With a session, the old root is invalidated and both generations advance before
    /// ResolvingRoot is published. Sign-out then runs on a new root token linked to shutdown. A
    /// sign-out error counts as a failure, and the previous state is restored.
    /// </summary>
    private void BeginLogout()
    {
        _authenticationAttemptGeneration++;
        if (_session is null || _exiting)
        {
            EnterLogin();
            return;
        }
        // Kept so that ApplyLogoutResult can restore the session and root state if sign-out fails.
        var previousSession = _session;
        var previousRoot = _current;
        InvalidateRoot();
        _activationGeneration++;
        _rootGeneration++;
        _rootCancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        _runtimeEligibility?.SetAuthenticated(false);
        Publish(new ResolvingRoot(_rootGeneration, previousSession.User));
        var generation = _rootGeneration;
        var token = _rootCancellation.Token;
        Launch(async () =>
        {
            var succeeded = false;
            try
            {
                await _authentication.SignOutAsync(token).ConfigureAwait(false);
                succeeded = true;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
            }
            await EnqueueInternal(() =>
                ApplyLogoutResult(generation, previousSession, previousRoot, succeeded))
                .ConfigureAwait(false);
        });
    }
    /// <summary>
    /// Ignored if another root generation has started or the app is exiting. A successful sign-out
    /// clears the session and shows login. A failed one restores the session and authenticated
    /// flag, then rebuilds the root from the completion snapshot and the root state saved before
    /// logout.
    /// </summary>
    private void ApplyLogoutResult(
        long generation,
        AuthenticationSession previousSession,
        AppRootState previousRoot,
        bool succeeded)
    {
        if (generation != _rootGeneration || _exiting)
            return;
        if (succeeded)
        {
            _session = null;
            EnterLogin();
            return;
        }
        _session = previousSession;
        _runtimeEligibility?.SetAuthenticated(true);
        // IsCompleted != true also holds when the snapshot is null, hence the separate non-null
        // check. Onboarding interrupted during Completing is rolled back to ShortcutCheck without
        // a pass, and activation restarts only if the window is active.
        if (_completionSnapshot?.IsCompleted != true &&
            previousRoot is Onboarding onboarding &&
            _completionSnapshot is not null)
        {
            if (onboarding.Flow.Step == OnboardingStep.Completing)
            {
                _step = OnboardingStep.ShortcutCheck;
                _passed = null;
                _keyboardProgress = null;
                _captureCandidate = null;
                _blocker = null;
            }
            if (_windowActive)
                StartActivation();
            Publish(CreateOnboardingState());
            EmitStageShown();
            if (_windowActive)
                ResumeCurrentStep();
        }
        else if (_completionSnapshot?.IsCompleted == true)
        {
            // The route comes from the pending route first, then the previous Main's route, then
            // the enum default.
            var resumed = new Main(
                _rootGeneration,
                previousSession.User,
                _pendingRoute ?? (previousRoot is Main main ? main.Route : default));
            _pendingRoute = null;
            Publish(resumed);
        }
        else
        {
            // Otherwise the previous Main or RootResolutionFailed is reissued under the new
            // generation. Failing that, onboarding is rebuilt if a snapshot exists, and
            // ResolvingRoot is used as the last resort.
            AppRootState recovered = previousRoot is Main mainCurrent
                ? new Main(
                    _rootGeneration,
                    previousSession.User,
                    mainCurrent.Route)
                : previousRoot is RootResolutionFailed failed
                    ? new RootResolutionFailed(
                        _rootGeneration,
                        previousSession.User,
                        failed.FailureCode,
                        failed.RecoveryActions)
                    : _completionSnapshot is not null
                        ? CreateOnboardingState()
                        : new ResolvingRoot(_rootGeneration, previousSession.User);
            if (recovered is Main)
                _pendingRoute = null;
            Publish(recovered);
        }
    }
    /// <summary>
    /// Only actions offered by the current root-failure state are accepted, and none while exiting.
    /// </summary>
    private OnboardingCommandResult RecoverRoot(RootRecoveryAction action)
    {
        if (_current is not RootResolutionFailed failed ||
            !failed.RecoveryActions.Contains(action) ||
            _exiting)
        {
            return OnboardingCommandResult.RejectedUnavailable;
        }
        switch (action)
        {
            case RootRecoveryAction.RetryRootResolution:
                BeginRootResolution(OnboardingEntrypoint.ExternalActivation);
                break;
            case RootRecoveryAction.Logout:
                BeginLogout();
                break;
            case RootRecoveryAction.CloseApplication:
                // CloseApplication persists no root/onboarding/keyboard state,
                // mutates no activation capability, and has no failure mode.
                // Supervisor window/process exit remains external to Application.
                break;
        }
        return OnboardingCommandResult.Accepted;
    }
    /// <summary>
    /// Only actions that RecoveryActionsFor lists for the current blocker are accepted. Handlers
    /// such as RestartKeyboardListener and ResetKeyboardSettings apply their own guards and can
    /// still reject.
    /// </summary>
    private OnboardingCommandResult RecoverOnboarding(
        OnboardingRecoveryAction action)
    {
        if (_current is not Onboarding ||
            _busy ||
            _exiting ||
            !RecoveryActionsFor(_blocker).Contains(action))
        {
            return OnboardingCommandResult.RejectedUnavailable;
        }
        return action switch
        {
            OnboardingRecoveryAction.UserRetry => Retry(),
            OnboardingRecoveryAction.OpenPrivacySettings =>
                OpenSettings(SettingsDestination.MicrophonePrivacy),
            OnboardingRecoveryAction.OpenSoundSettings =>
                OpenSettings(SettingsDestination.SoundInput),
            OnboardingRecoveryAction.RestartKeyboardListener =>
                RestartKeyboardListener(),
            OnboardingRecoveryAction.ResetKeyboardSettings =>
                ResetKeyboardSettings(),
            OnboardingRecoveryAction.Logout =>
                AcceptLogoutRecovery(),
            OnboardingRecoveryAction.RestartApplication or
            OnboardingRecoveryAction.CloseApplication =>
                AcceptProcessRecovery(action),
            _ => OnboardingCommandResult.RejectedUnavailable
        };
    }
    /// <summary>
    /// The action is recorded as Accepted, not as succeeded, because the sign-out outcome only
    /// arrives later in ApplyLogoutResult.
    /// </summary>
    private OnboardingCommandResult AcceptLogoutRecovery()
    {
        _analytics?.Capture(new OnboardingRecoveryActionAnalytics(
            _step,
            OnboardingRecoveryAction.Logout,
            OnboardingRecoveryActionResult.Accepted));
        BeginLogout();
        return OnboardingCommandResult.Accepted;
    }
}
