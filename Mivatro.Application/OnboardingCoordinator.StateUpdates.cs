/*
 * Folds incoming device-completion, environment-readiness and keyboard-capability updates into the
 * coordinator's private fields and republishes the onboarding root state from them. Each Apply
 * method stores the new value, then decides whether the current step is reset, its in-flight work
 * cancelled, or the state only republished, usually ending in PublishOnboarding. Publish swaps
 * _current under _publishedLock, writes the new state to every subscriber channel, and brackets
 * the swap with main-active signals and per-step diagnostic operations. Activation and root
 * invalidation cancel begin attempts, UI sessions and the voice tutorial before generations or
 * tokens change. The setup-completed event is emitted only after a matching commit revision and
 * published revision meet.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Mivatro.Domain;
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public sealed partial class OnboardingCoordinator : IOnboardingCoordinator, IAsyncDisposable
{
    /// <summary>
    /// Records the recovery action as accepted in analytics before the exit request, and reports
    /// Accepted whatever ApplyLifecycle then does.
    /// </summary>
    private OnboardingCommandResult AcceptProcessRecovery(OnboardingRecoveryAction action)
    {
        _analytics?.Capture(new OnboardingRecoveryActionAnalytics(_step, action, OnboardingRecoveryActionResult.Accepted));
        ApplyLifecycle(OnboardingLifecycleEvent.ExitRequested);
        return OnboardingCommandResult.Accepted;
    }

    private void ApplyCompletionState(DeviceOnboardingCompletionState state)
    {
        // A redelivered equal state returns here, so the analytics, TryFinishCompletion and
        // EnterMain steps below run at most once per distinct state.
        if (Equals(_completionState, state)) return;
        _completionState = state;
        _completionSnapshot = GetCompletionSnapshot(state);
        if (state is DeviceOnboardingCompletionState.AvailableState available &&
            available.Snapshot is { IsCompleted: true })
        {
            CompletionAnalyticsAttempt? analyticsAttempt = _completionAnalyticsAttempt;
            if (analyticsAttempt is not null)
            {
                // The analytics attempt and the completion attempt are both stamped with the
                // published document revision; TryEmitSetupCompletedAnalytics only fires once the
                // committed revision from TrackCompletionCommitForAnalytics equals it, so commit
                // and publish may arrive in either order.
                _completionAnalyticsAttempt = analyticsAttempt.Value with
                {
                    PublishedRevision = available.Snapshot.DocumentRevision
                };
                TryEmitSetupCompletedAnalytics();
            }
            _runtimeEligibility?.SetDeviceOnboardingCompleted(true);
            // With an attempt of its own, completion finishes through TryFinishCompletion; without
            // one, a completed state seen while onboarding with a session moves straight to main.
            if (_completionAttempt is not null)
            {
                _completionAttempt = _completionAttempt with { PublishedRevision = available.Snapshot.DocumentRevision };
                TryFinishCompletion();
            }
            else if (_session is not null && _current is Onboarding)
            {
                EnterMain();
            }
        }
        else if (_current is Onboarding)
        {
            // States that are not a completed AvailableState only refresh the onboarding view.
            PublishOnboarding();
        }
    }

    private void ApplyReadinessState(EnvironmentReadinessState state)
    {
        if (Equals(_readiness, state)) return;
        // While a voice tutorial attempt runs on ShortcutCheck the update is dropped without being
        // stored, so _readiness keeps its older value.
        if (_current is Onboarding && _step == OnboardingStep.ShortcutCheck && IsVoiceTutorialAttemptActive()) return;
        // A Ready state arriving during a busy first-run Permissions step is likewise discarded
        // unstored, leaving the step unchanged.
        if (_current is Onboarding && _busy && _step == OnboardingStep.Permissions &&
            _completionSnapshot?.EntryKind == DeviceOnboardingEntryKind.FirstRun &&
            state is EnvironmentReadinessState.ReadyState)
        {
            return;
        }
        // The PreviousSnapshot test applies only to RefreshFailedState, so any CheckingState
        // matches. When the latest snapshot has a NotObserved microphone, the refresh's fallback
        // snapshot is replaced with that latest one, keeping the NotObserved result visible during
        // the refresh.
        if (_current is Onboarding && _step == OnboardingStep.ShortcutCheck)
        {
            EnvironmentReadinessSnapshot? previousSnapshot = GetLatestReadinessSnapshot();
            if (previousSnapshot is { MicrophoneAccess.Kind: MicrophoneAccessKind.NotObserved }
                && state is EnvironmentReadinessState.CheckingState or EnvironmentReadinessState.RefreshFailedState
                {
                    PreviousSnapshot: not null
                })
            {
                state = state is EnvironmentReadinessState.RefreshFailedState refreshFailed
                    ? refreshFailed with { PreviousSnapshot = previousSnapshot }
                    : EnvironmentReadinessState.Checking(previousSnapshot);
            }
        }
        // A passive refresh after a device topology change, with capture devices available, no
        // check reason, and the same effective capture target, keeps the latest snapshot as the
        // Ready payload instead of the new one.
        if (_current is Onboarding && _step == OnboardingStep.ShortcutCheck)
        {
            EnvironmentReadinessSnapshot? notObservedSnapshot = GetLatestReadinessSnapshot();
            if (notObservedSnapshot is { MicrophoneAccess.Kind: MicrophoneAccessKind.NotObserved }
                && state is EnvironmentReadinessState.ReadyState { Snapshot: { } readySnapshot }
                && readySnapshot.MicrophoneAccess is
                {
                    Kind: MicrophoneAccessKind.NotObserved,
                    NotObservedReason: MicrophoneAccessNotObservedReason.DeviceTopologyChanged
                }
                && readySnapshot.LocalProbe is
                {
                    Kind: LocalProbeKind.NotRun,
                    NotRunReason: ProbeNotRunReason.PassiveRefreshAfterDeviceChange
                }
                && readySnapshot.CaptureDevices is { Kind: CaptureDevicesKind.Available }
                && readySnapshot.CheckReason is null
                && notObservedSnapshot.EffectiveCaptureTarget is not null
                && notObservedSnapshot.EffectiveCaptureTarget.Equals(readySnapshot.EffectiveCaptureTarget))
            {
                state = EnvironmentReadinessState.Ready(notObservedSnapshot);
            }
        }
        // Taken before the assignment so the reset block below can tell whether this state changed
        // the readiness revision.
        long? previousRevision = CurrentReadinessRevision();
        _readiness = state;
        // Outside onboarding the state is stored but nothing is published.
        if (_current is not Onboarding) return;
        // As above, any CheckingState matches here; refreshes only republish and never reset the
        // step.
        if (state is EnvironmentReadinessState.CheckingState or EnvironmentReadinessState.RefreshFailedState
            {
                PreviousSnapshot: not null
            })
        {
            PublishOnboarding();
            return;
        }
        // Busy Permissions or MicrophoneCheck work is left untouched; the view is only refreshed.
        if (_busy && _step is OnboardingStep.Permissions or OnboardingStep.MicrophoneCheck)
        {
            PublishOnboarding();
            return;
        }
        long? currentRevision = CurrentReadinessRevision();
        // A revision change on ShortcutCheck or Completing sends the flow back. Example: revision
        // 4 becomes 5 on ShortcutCheck, so evidence and session are cleared and the step becomes
        // MicrophoneCheck if the microphone is NotObserved, otherwise Permissions.
        if (_step is OnboardingStep.ShortcutCheck or OnboardingStep.Completing &&
            previousRevision != currentRevision)
        {
            if (_step == OnboardingStep.Completing)
            {
                // Once completion is completed or committed, readiness changes can no longer roll
                // the step back.
                if (_completionSnapshot is { IsCompleted: true } ||
                    _completionAttempt?.CommittedRevision is not null)
                {
                    PublishOnboarding();
                    return;
                }
                // An uncommitted completion is cancelled and dropped before stepping back, so its
                // later result finds no attempt.
                _completionCancellation?.Cancel();
                _completionCancellation?.Dispose();
                _completionCancellation = null;
                _completionAttempt = null;
            }
            _busy = false;
            ClearPassedAndSession();
            _step = GetReadySnapshot()?.MicrophoneAccess?.Kind == MicrophoneAccessKind.NotObserved
                ? OnboardingStep.MicrophoneCheck
                : OnboardingStep.Permissions;
        }
        // Paths that did not return here hand off to step-specific handling.
        ApplyReadinessForCurrentStep();
    }

    private void TrackCompletionCommitForAnalytics(long root, long operationGeneration,
        DeviceOnboardingCompletionCommitResult result)
    {
        CompletionAnalyticsAttempt? attempt = _completionAnalyticsAttempt;
        // A null attempt also returns here, since null differs from any root; results from an
        // older root or operation generation are ignored.
        if (attempt?.RootGeneration != root || attempt.Value.OperationGeneration != operationGeneration) return;
        if (result.Kind == DeviceOnboardingCompletionCommitKind.Committed &&
            result.DocumentRevision is { } revision)
        {
            _completionAnalyticsAttempt = attempt.Value with { CommittedRevision = revision };
            TryEmitSetupCompletedAnalytics();
            return;
        }
        // Any other outcome, including a commit without a revision, drops the attempt so it can
        // never emit.
        _completionAnalyticsAttempt = null;
    }

    private void TryEmitSetupCompletedAnalytics()
    {
        // Example: committed 7 and published 7 emit; committed 7 with published 6 returns and
        // keeps the attempt for the later publish.
        if (_completionAnalyticsAttempt is not
            {
                CommittedRevision: { } committed,
                PublishedRevision: { } published
            } attempt ||
            committed != published)
            return;
        _completionAnalyticsAttempt = null;
        // The attempt is cleared first, so while the flag stays set later matching attempts are
        // discarded without a second event.
        if (_setupCompletedSent) return;
        _setupCompletedSent = true;
        _analytics?.Capture(new OnboardingSetupCompletedAnalytics(
            OnboardingStep.Completing,
            OnboardingCompletionReason.AllRequiredStagesSatisfied,
            OnboardingStep.ShortcutCheck));
    }

    private void ApplyKeyboardCapability(KeyboardCapabilitySnapshot snapshot)
    {
        // The snapshot is always stored; the reactions below only run on ShortcutCheck.
        KeyboardCapabilitySnapshot previous = _keyboardCapability;
        _keyboardCapability = snapshot;
        if (_current is not Onboarding || _step != OnboardingStep.ShortcutCheck)
        {
            return;
        }
        // Promoting first turns a finished test into passed evidence before any branch below can
        // clear the session.
        PromoteCompletedShortcutTest();
        // While a begin is pending, or a busy voice execution or capture session is active (a
        // capture commit publishes its configuration before it completes), capability changes only
        // republish. Restarting the test here would race the in-flight operation.
        if (_busy && _keyboardBeginCancellation is not null)
        {
            PublishOnboarding();
            return;
        }
        // With a capture begin pending and the engine in one of these states, an unchanged
        // configuration type and keyboard revision only republish; otherwise handling falls
        // through and may reset the test.
        if (_busy && _captureBeginCancellation is not null &&
            snapshot.Engine is
                KeyboardEngineStopped or
                KeyboardEngineStarting or
                KeyboardEngineRecovering or
                KeyboardEngineAvailable &&
            previous.Configuration.GetType() == snapshot.Configuration.GetType() &&
            previous.Configuration.TrustedBindingSet?.KeyboardRevision ==
            snapshot.Configuration.TrustedBindingSet?.KeyboardRevision)
        {
            PublishOnboarding();
            return;
        }
        if (_busy && _keyboardSession is { Handle.Mode: KeyboardInteractionMode.VoiceExecution or KeyboardInteractionMode.Capture })
        {
            PublishOnboarding();
            return;
        }
        // A non-busy voice execution session is kept while its capture authority still matches the
        // new capability.
        if (_keyboardSession is { Handle: { Mode: KeyboardInteractionMode.VoiceExecution } handle } &&
            KeyboardCaptureAuthorityMatches(handle, snapshot))
        {
            PublishOnboarding();
            return;
        }
        if (KeyboardAuthorityChanged(previous, snapshot))
        {
            // Without evidence, or after a configuration type or keyboard revision change, the
            // test restarts: the cleared state is published before EnsureTestSession opens a new
            // session. Evidence under the same configuration survives.
            if (_passed is null ||
                previous.Configuration.GetType() != snapshot.Configuration.GetType() ||
                previous.Configuration.TrustedBindingSet?.KeyboardRevision !=
                snapshot.Configuration.TrustedBindingSet?.KeyboardRevision)
            {
                ClearPassedAndSession();
                PublishOnboarding();
                EnsureTestSession();
                return;
            }
            PublishOnboarding();
            return;
        }
        PublishOnboarding();
    }

    private void PromoteCompletedShortcutTest()
    {
        // Only a successfully completed TestInteraction session whose result is KeyboardTestPassed
        // becomes evidence, and only when none exists yet and IsValidPassed holds.
        if (_passed is not null ||
            _keyboardSession is not
                {
                    Handle.Mode: KeyboardInteractionMode.TestInteraction,
                    Completion.IsCompletedSuccessfully: true
                } session ||
            session.Completion.Result is not KeyboardTestPassed passed ||
            !IsValidPassed(session.Handle, passed))
        {
            return;
        }
        // IsValidPassed has just required a non-null readiness revision, which backs the
        // null-forgiving Value here.
        _passed = new PassedEvidence(session.Handle, passed.KeyboardRevision, CurrentReadinessRevision()!.Value,
            _activationGeneration, session.FrozenBindingSnapshot);
        // The session is released to cleanup; the handle and frozen bindings now live in the
        // evidence.
        _keyboardProgress = KeyboardSessionProgressKind.PhysicalCleanupPending;
        _keyboardSession = null;
        _captureCandidate = null;
    }

    private void PublishOnboarding()
    {
        // These guards are what make the null-forgiving operators in CreateOnboardingState hold.
        if (_session is null || _completionSnapshot is null || _current is not Onboarding) return;
        AppRootState state = CreateOnboardingState();
        Publish(state);
        EmitStageShown();
    }

    /// <summary>
    /// Handle and frozen bindings come from the live session, else from the evidence; the passed
    /// flag is reported only while IsPassedStillValid holds.
    /// </summary>
    private Onboarding CreateOnboardingState() =>
        new(_rootGeneration, _session!.User, new OnboardingFlowSnapshot(_activationGeneration, _step, _readiness,
            _keyboardCapability, _completionSnapshot!, _keyboardSession?.Handle ?? _passed?.Handle,
            _keyboardSession?.FrozenBindingSnapshot ?? _passed?.FrozenBindingSnapshot, _keyboardProgress,
            _captureCandidate,
            _passed is not null && IsPassedStillValid(), _busy, _blocker,
            RecoveryActionsFor(_blocker), _voiceTutorialSnapshot));

    private void Publish(AppRootState state)
    {
        AppRootState previous;
        lock (_publishedLock)
        {
            // Equal states are dropped before any side effect, so subscribers never see duplicates
            // of the current state.
            if (Equals(_current, state)) return;
            previous = _current;
        }
        // Leaving main is signalled outside the lock, before subscribers receive the new state.
        if (previous is Main && state is not Main) _voiceRootLifecycle?.SetMainActive(false);
        lock (_publishedLock)
        {
            _current = state;
            foreach (Channel<AppRootState> subscriber in _subscribers.Values) subscriber.Writer.TryWrite(state);
        }
        if (state is Onboarding)
        {
            // A step change finishes the old diagnostic operation as Cancelled/Stale and opens one
            // tagged with the new step.
            if (_localStep?.Context.OnboardingStep != _step)
            {
                _localStep?.Finish(DiagnosticKind.Cancelled, DiagnosticReason.Stale, DiagnosticExceptionKind.None);
                _localStep = new LocalDiagnosticOperation(_localDiagnostics, DiagnosticFeature.Onboarding,
                    DiagnosticStage.LocalReceiver, onboardingStep: _step);
            }
        }
        else if (_localStep is not null)
        {
            // Leaving onboarding counts as success only when entering Main with a completed
            // snapshot; any other exit is recorded as cancelled.
            _localStep.Finish(
                state is Main && _completionSnapshot?.IsCompleted == true
                    ? DiagnosticKind.Succeeded
                    : DiagnosticKind.Cancelled,
                state is Main && _completionSnapshot?.IsCompleted == true
                    ? DiagnosticReason.CompositionComplete
                    : DiagnosticReason.Cancelled,
                DiagnosticExceptionKind.None);
            _localStep = null;
        }
        // Entering main is signalled only after the swap and diagnostics.
        if (previous is not Main && state is Main) _voiceRootLifecycle?.SetMainActive(true);
    }

    private void EmitStageShown()
    {
        // Dedupe key, e.g. "3:ShortcutCheck:False:none:Allowed:True"; a stage-shown event is sent
        // only the first time a combination appears.
        string key = string.Concat(
            _activationGeneration, ":", _step, ":", _busy, ":",
            _blocker?.FailureCode.ToString() ?? "none", ":",
            CurrentPermissionState(), ":", _passed is not null && IsPassedStillValid());
        if (!_shownKeys.Add(key)) return;
        _analytics?.Capture(new OnboardingStageShownAnalytics(
            _step,
            _step switch
            {
                OnboardingStep.Permissions => 1,
                OnboardingStep.MicrophoneCheck => 2,
                OnboardingStep.ShortcutCheck => 3,
                _ => 3
            },
            _step == OnboardingStep.Completing
                ? OnboardingStageStatus.Completing
                : _blocker is not null
                    ? OnboardingStageStatus.Failed
                    : _busy
                        ? OnboardingStageStatus.Opening
                        : OnboardingStageStatus.Presented)
        {
            // Satisfied is always false while busy or blocked, and for steps without an arm.
            Satisfied = !_busy && _blocker is null && _step switch
            {
                OnboardingStep.Permissions => CurrentPermissionState() == OnboardingPermissionState.Allowed,
                OnboardingStep.MicrophoneCheck => !_busy &&
                                                  GetReadySnapshot() is { } snapshot &&
                                                  OverallReadinessEvaluator.Evaluate(snapshot).IsReady,
                OnboardingStep.ShortcutCheck => _passed is not null && IsPassedStillValid(),
                _ => false
            }
        });
    }

    private void SetBlocker(OnboardingBlocker blocker)
    {
        // The failure code is recorded numerically in the current diagnostic step before the
        // blocker is stored.
        _localStep?.Record(DiagnosticStage.Readiness, DiagnosticKind.Observed, DiagnosticReason.Unavailable,
            (long)blocker.FailureCode);
        _blocker = blocker;
        string key = string.Concat(_rootGeneration, ":", _activationGeneration, ":", _step, ":", blocker.Owner, ":",
            blocker.FailureCode, ":", blocker.RecoveryAction);
        // Only the last key is remembered: the same blocker repeated emits once, but alternating
        // blockers A, B, A emit three events.
        if (!string.Equals(key, _lastBlockedKey, StringComparison.Ordinal))
        {
            _lastBlockedKey = key;
            _analytics?.Capture(new OnboardingStageBlockedAnalytics(_step, blocker));
        }
    }

    private void StartActivation()
    {
        // The old activation is torn down first, so its token is cancelled before the generation
        // changes.
        InvalidateActivation();
        _activationGeneration++;
        // Linked to the root token, or the shutdown token with no root, so cancelling either
        // cancels this activation.
        _activationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_rootCancellation?.Token ??
            _shutdown.Token);
        // A fresh context id gives the voice tutorial a new session, since
        // EnsureVoiceTutorialActive compares its SessionId against this value.
        _contextId = Guid.NewGuid();
        _passed = null;
        _keyboardSession = null;
        _focusSuspendedKeyboardSession = null;
        _keyboardProgress = null;
        _captureCandidate = null;
        _restoreCaptureAfterFocusLoss = false;
    }

    /// <summary>
    /// Tutorial, begin attempts and UI sessions are stopped before the token is cancelled;
    /// deactivation uses the current _contextId, which StartActivation replaces only afterwards.
    /// </summary>
    private void InvalidateActivation()
    {
        _runtimeEligibility?.SetOnboardingKeyboardTestActive(false);
        DeactivateVoiceTutorial();
        CancelKeyboardBegin();
        CancelCaptureBegin();
        CancelAnyUiSession(KeyboardSessionCancellationReason.CallerCancelled);
        _activationCancellation?.Cancel();
        _activationCancellation?.Dispose();
        _activationCancellation = null;
        _passed = null;
        _keyboardSession = null;
        _focusSuspendedKeyboardSession = null;
        _keyboardProgress = null;
        _captureCandidate = null;
        _restoreCaptureAfterFocusLoss = false;
        _busy = false;
    }

    private VoiceAttemptId? DeactivateVoiceTutorial(bool preserveSnapshot = false)
    {
        // The cancel request for an active attempt is launched without waiting, so deactivation
        // returns before it completes.
        VoiceAttemptId? activeAttempt = _voiceTutorial?.Deactivate(_contextId);
        _suppressReadinessRefreshForVoiceTutorial = false;
        // preserveSnapshot leaves the last tutorial snapshot in the published view.
        if (!preserveSnapshot) _voiceTutorialSnapshot = OnboardingVoiceTutorialSnapshot.Inactive;
        _runtimeEligibility?.SetOnboardingVoiceTutorialActive(false);
        _onboardingVoiceRuntime?.SetOnboardingVoiceActive(false);
        if (activeAttempt is { } attempt && _voiceAttemptCommands is not null)
        {
            Launch(async () => await _voiceAttemptCommands.RequestCancelAsync(attempt).ConfigureAwait(false));
        }
        return activeAttempt;
    }

    private void EnsureVoiceTutorialActive()
    {
        // Activation needs the ShortcutCheck step, an active window and a live, uncancelled
        // activation token.
        if (_voiceTutorial is null || _current is not Onboarding || _step != OnboardingStep.ShortcutCheck ||
            !_windowActive || _activationCancellation is not { IsCancellationRequested: false })
        {
            return;
        }
        // Activating only when the session id differs lets repeated calls refresh flags without
        // restarting the tutorial.
        if (_voiceTutorial.Current.SessionId != _contextId) _voiceTutorial.Activate(_contextId);
        _voiceTutorialSnapshot = _voiceTutorial.Current;
        _runtimeEligibility?.SetOnboardingVoiceTutorialActive(true);
        _onboardingVoiceRuntime?.SetOnboardingVoiceActive(true);
    }

    private void InvalidateRoot()
    {
        // The activation is cleared before the root token it is linked to, then any completion
        // attempt is cancelled; the blocker is also reset here.
        InvalidateActivation();
        _rootCancellation?.Cancel();
        _rootCancellation?.Dispose();
        _rootCancellation = null;
        _completionCancellation?.Cancel();
        _completionCancellation?.Dispose();
        _completionCancellation = null;
        _completionAttempt = null;
        _busy = false;
        _blocker = null;
    }

    private void ClearPassedAndSession()
    {
        CancelKeyboardBegin();
        CancelCaptureBegin();
        CancelAnyUiSession(KeyboardSessionCancellationReason.CallerCancelled);
        _passed = null;
        _keyboardSession = null;
        _focusSuspendedKeyboardSession = null;
        _keyboardProgress = null;
        _captureCandidate = null;
    }

    private bool CancelKeyboardBegin()
    {
        CancellationTokenSource? attempt = _keyboardBeginCancellation;
        // The field is cleared before cancelling, so code running on cancellation already sees no
        // pending begin.
        _keyboardBeginCancellation = null;
        if (attempt is null) return false;
        try { attempt.Cancel(); }
        catch (ObjectDisposedException) { }
        return true;
    }

    private void CompleteKeyboardBegin(CancellationTokenSource keyboardBeginCancellation)
    {
        // The reference check stops an older begin finishing late from clearing a newer begin's
        // source.
        if (ReferenceEquals(_keyboardBeginCancellation, keyboardBeginCancellation)) _keyboardBeginCancellation = null;
    }

    private bool CancelCaptureBegin()
    {
        CancellationTokenSource? attempt = _captureBeginCancellation;
        _captureBeginCancellation = null;
        if (attempt is null) return false;
        // Unlike CancelKeyboardBegin, a cancelled capture begin also clears _busy.
        _busy = false;
        try { attempt.Cancel(); }
        catch (ObjectDisposedException) { }
        return true;
    }

    private void CompleteCaptureBegin(CancellationTokenSource captureBeginCancellation)
    {
        if (ReferenceEquals(_captureBeginCancellation, captureBeginCancellation)) _captureBeginCancellation = null;
    }

    private void CancelAnyUiSession(KeyboardSessionCancellationReason reason)
    {
        if (_keyboardSession?.Handle is { } handle)
        {
            _keyboardSessions.CancelSession(handle, reason);
        }
        // A session the concrete coordinator reports active but this class does not hold is
        // cancelled too; other implementations only get the first cancel.
        if (_keyboardSessions is KeyboardInteractionSessionCoordinator coordinator &&
            coordinator.ActiveHandle is { } active && active != _keyboardSession?.Handle)
        {
            _keyboardSessions.CancelSession(active, reason);
        }
    }

    private bool IsValidPassed(KeyboardSessionHandle handle, KeyboardTestPassed passed)
    {
        // Example: a handle started at keyboard revision 12 whose pass reports revision 13 is
        // rejected, as is any pass while readiness is not evaluated ready.
        return _current is Onboarding && _step == OnboardingStep.ShortcutCheck && _windowActive &&
               handle.Mode == KeyboardInteractionMode.TestInteraction &&
               handle.StartingKeyboardRevision == passed.KeyboardRevision &&
               CurrentReadinessRevision() is not null &&
               GetLatestReadinessSnapshot() is { } snapshot && OverallReadinessEvaluator.Evaluate(snapshot).IsReady &&
               KeyboardHandleMatchesCapability(handle, _keyboardCapability);
    }
}
