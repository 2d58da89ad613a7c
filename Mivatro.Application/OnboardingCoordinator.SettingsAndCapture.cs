/*
 * Runs the microphone-check and shortcut-check stages of first-run onboarding: committing a probed
 * preference, opening system settings and handling the return, starting the keyboard test session,
 * and running shortcut capture and confirmation. Each command validates coordinator state, sets
 * _busy, publishes, and snapshots the root and activation generations plus a cancellation token.
 * It then launches async work whose outcome is posted back through EnqueueInternal to a matching
 * Apply method. Apply methods first re-check that snapshot, through Matches or a reference
 * comparison on the begin cancellation source, and drop stale results or cancel any session they
 * started. The shared fields _busy, _blocker, _keyboardSession, _passed, _captureCandidate and
 * _keyboardProgress carry state between the steps.
 */
using System.Collections.Immutable;
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

/// <summary>
/// Async-serialized first-run owner for root admission, activation, readiness,
/// preference commit, settings return, and keyboard-session authority.
/// </summary>
public sealed partial class OnboardingCoordinator : IOnboardingCoordinator, IAsyncDisposable
{
    /// <summary>
    /// Applies a full readiness check's outcome on the serialized path. A result whose root,
    /// activation and step no longer match is dropped before _busy is cleared. A thrown failure,
    /// any result kind other than Started, or no ready snapshot yields a Stage3 CheckFailed blocker
    /// with UserRetry. Otherwise the permission state is recorded in analytics and the blocker is
    /// recomputed for the current step.
    /// </summary>
    private void ApplyFullCheckResult(
        long root,
        long activation,
        OnboardingStep step,
        FullCheckReason reason,
        RunFullCheckResult? result,
        Exception? failure)
    {
        if (!Matches(root, activation, step)) return;
        _busy = false;
        // Refreshes the cached readiness from its source first, so GetReadySnapshot reads the
        // latest state and not the one from before the check.
        _readiness = _readinessSource.Current;
        var ready = GetReadySnapshot();
        // A null result gives a null Kind, which also fails the Started comparison, so a missing
        // result is treated as a failed check.
        if (failure is not null || result?.Kind != RunFullCheckResultKind.Started || ready is null)
        {
            SetBlocker(new OnboardingBlocker(OnboardingBlockerOwner.Stage3, OnboardingFailureCode.CheckFailed,
                OnboardingRecoveryAction.UserRetry));
            PublishOnboarding();
            return;
        }

        // FirstUse and SettingsReturn map directly to their triggers. Every other reason,
        // CandidateSelection included, is reported as UserRetry.
        _analytics?.Capture(new OnboardingPermissionStateCheckedAnalytics(_step,
            MapPermissionState(ready.MicrophoneAccess.Kind), reason switch
            {
                FullCheckReason.FirstUse => OnboardingCheckTrigger.FirstUse,
                FullCheckReason.SettingsReturn => OnboardingCheckTrigger.SettingsReturn,
                _ => OnboardingCheckTrigger.UserRetry,
            }));
        ApplyReadinessForCurrentStep();
    }

    /// <summary>
    /// Commits the probed preference in the background, but only while an activation cancellation
    /// source exists. It captures the generations and token before launching, so the apply step can
    /// tell whether the activation changed meanwhile. A cancellation raised by this token posts
    /// nothing back.
    /// </summary>
    private void BeginPreferenceCommit(long expectedRevision)
    {
        if (_activationCancellation is null) return;
        _busy = true;
        PublishOnboarding();
        var root = _rootGeneration;
        var activation = _activationGeneration;
        var token = _activationCancellation.Token;
        var preferenceParent = _localStep?.Context.OperationId;
        Launch(async () =>
        {
            CommitProbedPreferenceResult result;
            try
            {
                result = await _readinessActions.CommitProbedPreferenceAsync(
                    expectedRevision,
                    token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // Any other exception is turned into a WriteFailed result, so
                // ApplyPreferenceCommit still runs, clears _busy and sets a blocker.
                result = CommitProbedPreferenceResult.WriteFailed(PreferenceWriteFailureCode.UnexpectedWriteFailure);
            }

            await EnqueueInternal(() => ApplyPreferenceCommit(root, activation, expectedRevision, result))
                .ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Advances to ShortcutCheck only when all four conditions hold: the write was Committed, the
    /// latest snapshot has the expected revision, that snapshot came from CandidateSelection, and
    /// it evaluates as ready. Otherwise it sets a Stage3 blocker with UserRetry. For example, a
    /// StaleRevision result maps to OnboardingFailureCode.StaleRevision, NotReady maps to NotReady,
    /// and any other kind maps to PreferenceWriteFailed.
    /// </summary>
    private void ApplyPreferenceCommit(
        long root,
        long activation,
        long expectedRevision,
        CommitProbedPreferenceResult result)
    {
        if (!Matches(root, activation, OnboardingStep.MicrophoneCheck)) return;
        _busy = false;
        _readiness = _readinessSource.Current;
        var latest = GetLatestReadinessSnapshot();
        // When latest is null, latest?.Revision == expectedRevision is false, so the later uses of
        // latest in this condition never see null.
        if (result.Kind == CommitProbedPreferenceResultKind.Committed && latest?.Revision == expectedRevision &&
            latest.CheckReason == FullCheckReason.CandidateSelection &&
            OverallReadinessEvaluator.Evaluate(latest).IsReady)
        {
            TransitionTo(OnboardingStep.ShortcutCheck, OnboardingTransitionReason.Continue);
            // TransitionTo has just cleared the keyboard progress and blocker, and the step is now
            // ShortcutCheck, so the keyboard test can start right away if the window is active.
            EnsureTestSession();
            return;
        }

        SetBlocker(new OnboardingBlocker(OnboardingBlockerOwner.Stage3,
            result.Kind switch
            {
                CommitProbedPreferenceResultKind.StaleRevision => OnboardingFailureCode.StaleRevision,
                CommitProbedPreferenceResultKind.NotReady => OnboardingFailureCode.NotReady,
                _ => OnboardingFailureCode.PreferenceWriteFailed,
            }, OnboardingRecoveryAction.UserRetry));
        PublishOnboarding();
    }

    /// <summary>
    /// Once the guard passes, marks busy, records the accepted recovery action and publishes. It
    /// then snapshots the identity, the permission state at open time, a new external id and a
    /// frozen analytics context. ApplySettingsOpened and, later, BeginSettingsReturn compare
    /// against that snapshot.
    /// </summary>
    private OnboardingCommandResult OpenSettings(SettingsDestination destination)
    {
        // Settings can only open when nothing else is in flight and no earlier external step is
        // awaiting return. Privacy settings are offered on MicrophoneCheck, sound input settings
        // on MicrophoneCheck or ShortcutCheck, and either on any step whose blocker offers it.
        if (_current is not Onboarding || _busy || _exiting || _pendingExternalStep is not null ||
            destination == SettingsDestination.PrivacyMicrophone && _step != OnboardingStep.MicrophoneCheck &&
            _blocker?.RecoveryAction != OnboardingRecoveryAction.OpenPrivacySettings ||
            destination == SettingsDestination.SoundInput &&
            _step is not (OnboardingStep.MicrophoneCheck or OnboardingStep.ShortcutCheck) &&
            _blocker?.RecoveryAction != OnboardingRecoveryAction.OpenSoundSettings)
            return OnboardingCommandResult.RejectedUnavailable;

        _busy = true;
        _analytics?.Capture(new OnboardingRecoveryActionAnalytics(_step,
            destination == SettingsDestination.PrivacyMicrophone ? OnboardingRecoveryAction.OpenMicrophonePrivacy : OnboardingRecoveryAction.OpenSoundSettings,
            OnboardingRecoveryActionResult.Accepted));
        PublishOnboarding();
        var root = _rootGeneration;
        var activation = _activationGeneration;
        var step = _step;
        var before = CurrentPermissionState();
        var externalId = Guid.NewGuid();
        var settingsContext = _analytics?.FreezeContext();
        // When no activation source exists, the shutdown token is used instead, so the settings
        // launch can still be cancelled when the coordinator shuts down.
        var token = _activationCancellation?.Token ?? _shutdown.Token;
        Launch(async () =>
        {
            OpenSystemSettingsResult result;
            try { result = await _readinessActions.OpenSystemSettingsAsync(destination, token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception) { result = OpenSystemSettingsResult.LaunchFailed(SettingsLaunchFailureCode.PlatformCallFailed); }
            await EnqueueInternal(() => ApplySettingsOpened(root, activation, step, externalId,
                destination, before, result, settingsContext)).ConfigureAwait(false);
        });
        return OnboardingCommandResult.Accepted;
    }

    /// <summary>
    /// Records the opened-step analytics before any identity check, so even a stale outcome is
    /// logged with its Accepted flag. An Opened result only needs the activation identity to match,
    /// while a failed launch needs Matches to pass. On success the pending external step is stored
    /// with its open timestamp. On failure a Stage3 blocker offers reopening the same destination:
    /// Unsupported maps to SettingsUnsupported, and every other failure maps to
    /// SettingsLaunchFailed.
    /// </summary>
    private void ApplySettingsOpened(
        long root,
        long activation,
        OnboardingStep step,
        Guid externalId,
        SettingsDestination destination,
        OnboardingPermissionState before,
        OpenSystemSettingsResult result,
        AnalyticsContext? settingsContext)
    {
        _analytics?.Capture(new OnboardingExternalStepOpenedAnalytics(step, externalId, destination, before)
        { Accepted = result.Kind == OpenSystemSettingsResultKind.Opened, Context = settingsContext });
        if (!(result.Kind == OpenSystemSettingsResultKind.Opened
            ? MatchesActivationIdentity(root, activation, step)
            : Matches(root, activation, step))) return;
        _busy = false;
        if (result.Kind == OpenSystemSettingsResultKind.Opened)
        {
            _pendingExternalStep = new PendingExternalStep(externalId, destination, before,
                _timeProvider.GetTimestamp(), root, activation, step)
            { Context = settingsContext };
            // Unlike the other fields, this generation is written with Volatile.Write, so a read
            // on another thread sees the new value. BeginSettingsReturn resets it to 0 when the
            // step completes.
            Volatile.Write(ref _pendingExternalStepRootGeneration, root);
            PublishOnboarding();
            return;
        }
        SetBlocker(new OnboardingBlocker(OnboardingBlockerOwner.Stage3,
            result.Kind == OpenSystemSettingsResultKind.Unsupported ? OnboardingFailureCode.SettingsUnsupported : OnboardingFailureCode.SettingsLaunchFailed,
            destination == SettingsDestination.PrivacyMicrophone ? OnboardingRecoveryAction.OpenMicrophonePrivacy : OnboardingRecoveryAction.OpenSoundSettings));
        PublishOnboarding();
    }

    /// <summary>
    /// Completes a pending external step synchronously. It clears the pending record and its
    /// generation, refreshes readiness and reads the permission state after the return. The return
    /// result depends on that state: Unavailable when readiness is not ReadyState, StatusUnchanged
    /// when the permission state matches the one at open time, and Succeeded otherwise. The elapsed
    /// time since opening is bucketed before being recorded, and the step's blocker is then
    /// recomputed.
    /// </summary>
    private void BeginSettingsReturn(PendingExternalStep pending)
    {
        if (_activationCancellation is null) return;
        _pendingExternalStep = null;
        Volatile.Write(ref _pendingExternalStepRootGeneration, 0);
        _busy = false;
        _readiness = _readinessSource.Current;
        var after = CurrentPermissionState();
        var ready = _readiness is EnvironmentReadinessState.ReadyState;
        _analytics?.Capture(new OnboardingExternalStepReturnedAnalytics(pending.Step, pending.Id, pending.Destination,
            ready ? after == pending.Before ? OnboardingExternalReturnResult.StatusUnchanged : OnboardingExternalReturnResult.Succeeded : OnboardingExternalReturnResult.Unavailable,
            pending.Before, after, Bucket(_timeProvider.GetElapsedTime(pending.OpenedTimestamp))) { Context = pending.Context, Satisfied = SettingsReturnSatisfied(pending.Destination, after) });
        _analytics?.Capture(new OnboardingPermissionStateCheckedAnalytics(pending.Step, after,
            OnboardingCheckTrigger.SettingsReturn));
        ApplyReadinessForCurrentStep();
    }

    /// <summary>
    /// Returns a three-state answer: true when the destination's goal is met, false when it is not,
    /// and null when that cannot be judged. Privacy returns are judged by the permission alone,
    /// with any state other than Allowed, Denied or NotDetermined giving null. Sound input returns
    /// use the overall readiness evaluation instead.
    /// </summary>
    private bool? SettingsReturnSatisfied(SettingsDestination destination, OnboardingPermissionState permission)
    {
        if (destination == SettingsDestination.PrivacyMicrophone)
            return permission switch
            {
                OnboardingPermissionState.Allowed => true,
                OnboardingPermissionState.Denied or OnboardingPermissionState.NotDetermined => false,
                _ => null,
            };

        var snapshot = GetReadySnapshot();
        if (snapshot is null) return null;
        var overall = OverallReadinessEvaluator.Evaluate(snapshot);
        if (overall.IsReady) return true;
        var blocker = overall.PrimaryBlocker;
        // The NoCandidate, Unknown and ExactSelectionFailed blockers leave the outcome undecided
        // and give null. Any other blocker means the sound settings visit did not help, so it
        // gives false.
        return blocker is ReadinessBlocker.NoCandidate or ReadinessBlocker.Unknown or ReadinessBlocker.ExactSelectionFailed ? null : false;
    }

    /// <summary>
    /// Recomputes the blocker from the current ready snapshot. No snapshot gives a CheckFailed
    /// blocker. A ready evaluation clears the blocker. Not ready maps the primary blocker, or
    /// CheckFailed when none is reported. Every path publishes.
    /// </summary>
    private void ApplyReadinessForCurrentStep()
    {
        var ready = GetReadySnapshot();
        if (ready is null)
        {
            SetBlocker(new OnboardingBlocker(OnboardingBlockerOwner.Stage3, OnboardingFailureCode.CheckFailed,
                OnboardingRecoveryAction.UserRetry));
            PublishOnboarding();
            return;
        }

        var evaluation = OverallReadinessEvaluator.Evaluate(ready);
        if (evaluation.IsReady)
        {
            _blocker = null;
        }
        else
        {
            SetBlocker(MapReadinessBlocker(evaluation.PrimaryBlocker ?? ReadinessBlocker.CheckFailed));
        }

        PublishOnboarding();
    }

    /// <summary>
    /// Closes the local diagnostic step as completed and resets the per-step state before moving
    /// on. It leaves _keyboardSession and _passed untouched.
    /// </summary>
    private void TransitionTo(OnboardingStep next, OnboardingTransitionReason reason)
    {
        _localStep?.Finish(DiagnosticKind.Completed, DiagnosticReason.None, DiagnosticExceptionKind.None);
        _localStep = null;
        var previous = _step;
        _step = next;
        _busy = false;
        _blocker = null;
        _keyboardProgress = null;
        _captureCandidate = null;
        _analytics?.Capture(new OnboardingStageTransitionAnalytics(next, previous, next, reason));
        PublishOnboarding();
    }

    /// <summary>
    /// Starts the keyboard test only on an active ShortcutCheck window with no work in flight and a
    /// live activation. The voice tutorial is ensured even when a session or a passed result
    /// already exists; only then is a new begin launched. The begin uses its own linked
    /// cancellation source, which is stored so that apply steps and CancelKeyboardBegin can
    /// recognise this attempt by reference.
    /// </summary>
    private void EnsureTestSession()
    {
        if (_current is not Onboarding || _step != OnboardingStep.ShortcutCheck || !_windowActive || _busy ||
            _activationCancellation is null) return;
        EnsureVoiceTutorialActive();
        if (_keyboardSession is not null || _passed is not null) return;
        _runtimeEligibility?.SetOnboardingKeyboardTestActive(true);
        _busy = true;
        PublishOnboarding();
        var root = _rootGeneration;
        var activation = _activationGeneration;
        // Linking means cancelling the activation also cancels this begin, and the begin can still
        // be cancelled on its own without ending the activation.
        var keyboardBeginCancellation = CancellationTokenSource.CreateLinkedTokenSource(_activationCancellation.Token);
        _keyboardBeginCancellation = keyboardBeginCancellation;
        var token = keyboardBeginCancellation.Token;
        var request = new OnboardingTestRequest(_contextId, TestControlId);
        _diagnostics?.Information(
            "Onboarding keyboard test begin requested. Root: {Root}; Activation: {Activation}; Engine: {Engine}; BaseMode: {BaseMode}; EffectiveMode: {EffectiveMode}; CanStart: {CanStart}",
            [root, activation, _keyboardCapability.Engine, _keyboardCapability.BaseMode, _keyboardCapability.EffectiveMode,
                _keyboardCapability.CanStartOnboardingTest]);
        Launch(async () =>
        {
            try
            {
                BeginKeyboardSessionResult result;
                try
                {
                    result = await _keyboardSessions.BeginOnboardingTestAsync(request, token)
                        .ConfigureAwait(false);
                    _diagnostics?.Information(
                        "Onboarding keyboard test begin returned. Result: {Result}; Engine: {Engine}; BaseMode: {BaseMode}; EffectiveMode: {EffectiveMode}; CanStart: {CanStart}",
                        [result.GetType().Name, _keyboardCapability.Engine, _keyboardCapability.BaseMode,
                            _keyboardCapability.EffectiveMode, _keyboardCapability.CanStartOnboardingTest]);
                    // The source instance travels with the result, so ApplyKeyboardBeginResult can
                    // tell whether a newer begin or a capture has replaced this one.
                    await EnqueueInternal(() => ApplyKeyboardBeginResult(root, activation,
                        keyboardBeginCancellation, result)).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    _diagnostics?.Warning(
                        "Onboarding keyboard test begin cancelled. Root: {Root}; Activation: {Activation}; ActivationCancelled: {ActivationCancelled}; BeginCancelled: {BeginCancelled}",
                        [root, activation, _activationCancellation?.IsCancellationRequested,
                            keyboardBeginCancellation.IsCancellationRequested]);
                    // Unlike the preference commit, a cancellation is posted back here, so the
                    // apply step can clear _busy and possibly restart the test.
                    await EnqueueInternal(() => ApplyKeyboardBeginCancellation(root, activation,
                        keyboardBeginCancellation)).ConfigureAwait(false);
                    return;
                }
                catch (Exception exception)
                {
                    _diagnostics?.Warning(
                        "Onboarding keyboard test begin threw. Root: {Root}; Activation: {Activation}; Exception: {Exception}",
                        [root, activation, exception.ToString()]);
                    // A thrown exception is treated as KeyboardSessionInvalidRequest, which
                    // ApplyBeginSession maps to an InvalidSessionRequest blocker.
                    await EnqueueInternal(() => ApplyKeyboardBeginResult(root, activation,
                        keyboardBeginCancellation, new KeyboardSessionInvalidRequest())).ConfigureAwait(false);
                    return;
                }
            }
            finally
            {
                // The source is disposed in the finally block, on every path, once the background
                // work ends.
                keyboardBeginCancellation.Dispose();
            }
        });
    }

    /// <summary>
    /// If the stored begin source is no longer this instance, the result is stale. Any session it
    /// started is cancelled so that nothing holds it. Otherwise the begin is marked complete and
    /// the result goes through ApplyBeginSession, which also checks the step.
    /// </summary>
    private void ApplyKeyboardBeginResult(
        long root,
        long activation,
        CancellationTokenSource keyboardBeginCancellation,
        BeginKeyboardSessionResult result)
    {
        if (!ReferenceEquals(_keyboardBeginCancellation, keyboardBeginCancellation))
        {
            CancelStaleKeyboardBeginResult(result);
            return;
        }

        CompleteKeyboardBegin(keyboardBeginCancellation);
        _diagnostics?.Information("Applying onboarding keyboard test begin result. Result: {Result}; Root: {Root}; Activation: {Activation}",
            [result.GetType().Name, root, activation]);
        ApplyBeginSession(root, activation, result);
    }

    /// <summary>
    /// Ignored unless this begin is still the current one. If the shortcut step is still active
    /// with the window open and not exiting, it clears _busy and the blocker and retries through
    /// EnsureTestSession. Otherwise it only clears _busy and publishes.
    /// </summary>
    private void ApplyKeyboardBeginCancellation(
        long root,
        long activation,
        CancellationTokenSource keyboardBeginCancellation)
    {
        if (!ReferenceEquals(_keyboardBeginCancellation, keyboardBeginCancellation)) return;
        CompleteKeyboardBegin(keyboardBeginCancellation);

        if (Matches(root, activation, OnboardingStep.ShortcutCheck) && _windowActive && !_exiting)
        {
            _busy = false;
            _blocker = null;
            EnsureTestSession();
            return;
        }

        _busy = false;
        PublishOnboarding();
    }

    /// <summary>
    /// Shared by the test begin, the capture begin and the synchronous session replacement in
    /// BeginCapture. A result that arrives after the step changed cancels any session it started.
    /// Started attaches the session and clears the blocker. Busy, engine-unavailable,
    /// configuration-unavailable and every other result become Stage4 blockers.
    /// </summary>
    private void ApplyBeginSession(long root, long activation, BeginKeyboardSessionResult result)
    {
        if (!Matches(root, activation, OnboardingStep.ShortcutCheck))
        {
            CancelStaleKeyboardBeginResult(result);
            return;
        }

        _busy = false;
        switch (result)
        {
            case KeyboardSessionStarted started:
                AttachKeyboardSession(started.Session);
                _blocker = null;
                break;
            case KeyboardSessionBusy:
                SetBlocker(new OnboardingBlocker(OnboardingBlockerOwner.Stage4, OnboardingFailureCode.KeyboardBusy,
                    OnboardingRecoveryAction.UserRetry));
                break;
            case KeyboardSessionEngineUnavailable unavailable:
                SetBlocker(MapEngineBlocker(unavailable.Failure, _keyboardCapabilities.Current.Engine));
                break;
            case KeyboardSessionConfigurationUnavailable unavailable:
                SetBlocker(MapConfigurationBlocker(unavailable.Configuration));
                break;
            default:
                SetBlocker(new OnboardingBlocker(OnboardingBlockerOwner.Stage4, OnboardingFailureCode.InvalidSessionRequest,
                    OnboardingRecoveryAction.UserRetry));
                break;
        }

        PublishOnboarding();
    }

    /// <summary>
    /// Only a started session holds a handle that must be released; other result kinds are ignored.
    /// </summary>
    private void CancelStaleKeyboardBeginResult(BeginKeyboardSessionResult result)
    {
        if (result is KeyboardSessionStarted started)
            _keyboardSessions.CancelSession(started.Session.Handle, KeyboardSessionCancellationReason.CallerCancelled);
    }

    /// <summary>
    /// Makes the session current in the Armed state and starts two background watchers, one on its
    /// progress stream and one on its completion. Both post with the session handle, so their apply
    /// steps discard events from a session that has since been replaced or cleared.
    /// </summary>
    private void AttachKeyboardSession(KeyboardInteractionSession session)
    {
        _keyboardSession = session;
        _keyboardProgress = KeyboardSessionProgressKind.Armed;
        var root = _rootGeneration;
        var activation = _activationGeneration;
        var token = _activationCancellation?.Token ?? _shutdown.Token;
        Launch(async () =>
        {
            try
            {
                // The loop ends when the stream ends. A cancellation is swallowed only when this
                // token caused it.
                await foreach (var progress in session.WatchProgressAsync(token).ConfigureAwait(false))
                {
                    await EnqueueInternal(() => ApplySessionProgress(root, activation, session.Handle, progress))
                        .ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        });
        Launch(async () =>
        {
            KeyboardSessionCompletion completion;
            try
            {
                completion = await session.Completion.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Any exception from awaiting completion, cancellation included, is mapped to a
                // SettingsWriteFailed failure, so ApplySessionCompletion always receives a
                // completion.
                completion = new KeyboardSessionFailed(UiSessionFailureCode.SettingsWriteFailed, null);
            }
            await EnqueueInternal(() => ApplySessionCompletion(root, activation, session.Handle, completion))
                .ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Applies a progress event only for the current session on ShortcutCheck. The capture
    /// candidate is kept only for CandidateReady and CapturePendingCommit; every other kind clears
    /// it. Analytics are recorded only for CandidateReady.
    /// </summary>
    private void ApplySessionProgress(
        long root,
        long activation,
        KeyboardSessionHandle handle,
        KeyboardSessionProgress progress)
    {
        if (!Matches(root, activation, OnboardingStep.ShortcutCheck) || _keyboardSession?.Handle != handle) return;
        _keyboardProgress = progress.Kind;
        _captureCandidate = progress.Kind is KeyboardSessionProgressKind.CandidateReady or KeyboardSessionProgressKind.CapturePendingCommit
            ? progress.Candidate
            : null;
        if (progress.Kind == KeyboardSessionProgressKind.CandidateReady)
            _analytics?.Capture(new OnboardingShortcutCaptureAnalytics(OnboardingShortcutCaptureAction.CandidateReady));
        PublishOnboarding();
    }

    /// <summary>
    /// Settles the current session's completion. A valid pass stores evidence made of the handle,
    /// the keyboard revision, the readiness revision, the activation and the frozen bindings, then
    /// moves progress to PhysicalCleanupPending. An invalid pass or an unrecognised kind gives a
    /// SessionInvalidated blocker, and a failure maps to its own blocker. Cancellations and
    /// invalidations reset the session and restart the test when conditions allow.
    /// </summary>
    private void ApplySessionCompletion(
        long root,
        long activation,
        KeyboardSessionHandle handle,
        KeyboardSessionCompletion completion)
    {
        if (!Matches(root, activation, OnboardingStep.ShortcutCheck) || _keyboardSession?.Handle != handle) return;
        switch (completion)
        {
            case KeyboardTestPassed passed:
                if (IsValidPassed(handle, passed))
                {
                    _passed = new PassedEvidence(handle, passed.KeyboardRevision, CurrentReadinessRevision()!.Value,
                        activation, _keyboardSession!.FrozenBindingSnapshot);
                    _keyboardProgress = KeyboardSessionProgressKind.PhysicalCleanupPending;
                    _keyboardSession = null;
                    _captureCandidate = null;
                    _blocker = null;
                }
                else
                {
                    _keyboardSession = null;
                    _captureCandidate = null;
                    SetBlocker(new OnboardingBlocker(OnboardingBlockerOwner.Stage4, OnboardingFailureCode.SessionInvalidated,
                        OnboardingRecoveryAction.UserRetry));
                }
                break;
            // A committed capture hands over to ReplaceCommittedCapture and returns early, so the
            // PublishOnboarding at the end does not run on this path.
            case KeyboardCaptureCommitted:
                _analytics?.Capture(new OnboardingShortcutCaptureAnalytics(OnboardingShortcutCaptureAction.Changed));
                ReplaceCommittedCapture(handle);
                return;
            case KeyboardSessionFailed failed:
                _diagnostics?.Warning("Onboarding keyboard test failed. Handle: {Handle}; Failure: {Failure}; SettingsFailure: {SettingsFailure}",
                    [handle, failed.Failure, failed.SettingsFailure]);
                _keyboardSession = null;
                _captureCandidate = null;
                SetBlocker(MapSessionFailure(failed));
                break;
            // This guarded pattern must come before the general KeyboardSessionCancelled case,
            // which would otherwise match first. It handles only a caller cancellation of the
            // session recorded as suspended for focus. That path keeps _passed and restarts the
            // test once the window is active again.
            case KeyboardSessionCancelled
            {
                Reason: KeyboardSessionCancellationReason.CallerCancelled,
            } when _focusSuspendedKeyboardSession == handle:
                _keyboardSession = null;
                _keyboardProgress = null;
                _captureCandidate = null;
                _focusSuspendedKeyboardSession = null;
                _blocker = null;
                if (_windowActive)
                    EnsureTestSession();
                break;
            case KeyboardSessionCancelled:
                _diagnostics?.Warning(
                    "Onboarding keyboard test cancelled. Handle: {Handle}; Completion: {Completion}; CapabilityEngine: {Engine}; EffectiveMode: {EffectiveMode}",
                    [handle, completion, _keyboardCapability.Engine, _keyboardCapability.EffectiveMode]);
                _keyboardSession = null;
                _passed = null;
                _keyboardProgress = null;
                _captureCandidate = null;
                _blocker = null;
                // A general cancellation also drops any passed result, so the test must be passed
                // again.
                if (_windowActive && !_exiting) EnsureTestSession();
                break;
            case KeyboardSessionInvalidated invalidated:
                _diagnostics?.Warning(
                    "Onboarding keyboard test invalidated. Handle: {Handle}; Reason: {Reason}; CapabilityEngine: {Engine}; EffectiveMode: {EffectiveMode}",
                    [handle, invalidated.Reason, _keyboardCapability.Engine, _keyboardCapability.EffectiveMode]);
                _keyboardSession = null;
                _passed = null;
                _keyboardProgress = null;
                _captureCandidate = null;
                _blocker = null;
                // A Shutdown invalidation resets state without restarting the test; any other
                // reason restarts it when the window is active and the coordinator is not exiting.
                if (invalidated.Reason != KeyboardSessionInvalidationReason.Shutdown && _windowActive && !_exiting)
                    EnsureTestSession();
                break;
            default:
                _keyboardSession = null;
                _captureCandidate = null;
                SetBlocker(new OnboardingBlocker(OnboardingBlockerOwner.Stage4, OnboardingFailureCode.SessionInvalidated,
                    OnboardingRecoveryAction.UserRetry));
                break;
        }

        PublishOnboarding();
    }

    /// <summary>
    /// Opens shortcut capture on ShortcutCheck. It marks the test active, deactivates the voice
    /// tutorial without preserving its snapshot, and clears any passed result and candidate. An
    /// existing session is replaced synchronously and applied at once. Without one, the capture
    /// begins asynchronously through a separate _captureBeginCancellation source, following the
    /// same stale-check pattern as the test begin.
    /// </summary>
    private OnboardingCommandResult BeginCapture()
    {
        // Example: when _busy is true and _keyboardBeginCancellation is set, that begin is
        // cancelled and capture proceeds. When _busy is true and no begin source is set, the
        // command returns RejectedUnavailable.
        var replacingKeyboardBegin = _busy && _keyboardBeginCancellation is not null;
        if (_current is not Onboarding || _step != OnboardingStep.ShortcutCheck ||
            (_busy && !replacingKeyboardBegin) || _exiting || _activationCancellation is null)
        {
            return OnboardingCommandResult.RejectedUnavailable;
        }

        if (replacingKeyboardBegin)
        {
            CancelKeyboardBegin();
            _busy = false;
        }

        _runtimeEligibility?.SetOnboardingKeyboardTestActive(true);
        DeactivateVoiceTutorial(preserveSnapshot: false);
        _passed = null;
        _captureCandidate = null;
        var request = new OnboardingCaptureRequest(_contextId, CaptureControlId);
        var current = _keyboardSession;
        if (current is not null)
        {
            var replacement = _keyboardSessions.ReplaceSession(current.Handle, request);
            // The session is cleared before applying, so a failed replacement leaves no session. A
            // started replacement is attached again inside ApplyBeginSession.
            _keyboardSession = null;
            ApplyBeginSession(_rootGeneration, _activationGeneration, replacement);
            if (replacement is KeyboardSessionStarted)
                _analytics?.Capture(new OnboardingShortcutCaptureAnalytics(OnboardingShortcutCaptureAction.Opened));
            // On this synchronous path the command is accepted only when the replacement started.
            return replacement is KeyboardSessionStarted
                ? OnboardingCommandResult.Accepted
                : OnboardingCommandResult.RejectedUnavailable;
        }

        _busy = true;
        PublishOnboarding();
        var root = _rootGeneration;
        var activation = _activationGeneration;
        var captureBeginCancellation = CancellationTokenSource.CreateLinkedTokenSource(_activationCancellation.Token);
        _captureBeginCancellation = captureBeginCancellation;
        var token = captureBeginCancellation.Token;
        Launch(async () =>
        {
            try
            {
                try
                {
                    var result = await _keyboardSessions.BeginOnboardingCaptureAsync(request, token)
                        .ConfigureAwait(false);
                    await EnqueueInternal(() => ApplyCaptureBeginResult(root, activation,
                        captureBeginCancellation, result)).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    await EnqueueInternal(() => ApplyCaptureBeginCancellation(root, activation,
                        captureBeginCancellation)).ConfigureAwait(false);
                    return;
                }
                catch (Exception)
                {
                    await EnqueueInternal(() => ApplyCaptureBeginResult(root, activation,
                        captureBeginCancellation, new KeyboardSessionInvalidRequest())).ConfigureAwait(false);
                    return;
                }
            }
            finally
            {
                captureBeginCancellation.Dispose();
            }
        });
        // On the asynchronous path the Opened event is recorded as soon as the begin is launched,
        // before its result is known.
        _analytics?.Capture(new OnboardingShortcutCaptureAnalytics(OnboardingShortcutCaptureAction.Opened));
        return OnboardingCommandResult.Accepted;
    }

    /// <summary>
    /// After the stale check, even a started capture is rejected if its completion has already
    /// finished, the keyboard engine is no longer available, or the capture authority no longer
    /// matches the current capability. Such a session is cancelled and the result is replaced by
    /// KeyboardSessionInvalidRequest, which gives an InvalidSessionRequest blocker.
    /// </summary>
    private void ApplyCaptureBeginResult(
        long root,
        long activation,
        CancellationTokenSource captureBeginCancellation,
        BeginKeyboardSessionResult result)
    {
        if (!ReferenceEquals(_captureBeginCancellation, captureBeginCancellation))
        {
            CancelStaleKeyboardBeginResult(result);
            return;
        }

        CompleteCaptureBegin(captureBeginCancellation);
        var capability = _keyboardCapabilities.Current;
        if (result is KeyboardSessionStarted startedCapture &&
            (startedCapture.Session.Completion.IsCompleted ||
             capability.Engine is not KeyboardEngineAvailable ||
             !KeyboardCaptureAuthorityMatches(startedCapture.Session.Handle, capability)))
        {
            CancelStaleKeyboardBeginResult(result);
            result = new KeyboardSessionInvalidRequest();
        }

        ApplyBeginSession(root, activation, result);
    }

    /// <summary>
    /// Ignored unless this capture begin is still current. It clears _busy, then falls back to
    /// starting the keyboard test when the shortcut step is still active with the window open;
    /// otherwise it publishes.
    /// </summary>
    private void ApplyCaptureBeginCancellation(
        long root,
        long activation,
        CancellationTokenSource captureBeginCancellation)
    {
        if (!ReferenceEquals(_captureBeginCancellation, captureBeginCancellation)) return;
        CompleteCaptureBegin(captureBeginCancellation);
        _busy = false;
        if (Matches(root, activation, OnboardingStep.ShortcutCheck) && _windowActive && !_exiting)
        {
            _blocker = null;
            EnsureTestSession();
            return;
        }

        PublishOnboarding();
    }

    /// <summary>
    /// Confirms the pending candidate on an idle ShortcutCheck. It requires a Capture-mode session
    /// and a candidate, both captured into locals by the patterns, so the background call uses the
    /// pair present at confirm time.
    /// </summary>
    private OnboardingCommandResult ConfirmCapture()
    {
        if (_current is not Onboarding || _step != OnboardingStep.ShortcutCheck || _busy || _exiting ||
            _activationCancellation is null || _keyboardSession is not { } session ||
            session.Handle.Mode != KeyboardInteractionMode.Capture || _captureCandidate is not { } candidate)
            return OnboardingCommandResult.RejectedUnavailable;
        _busy = true;
        PublishOnboarding();
        var root = _rootGeneration;
        var activation = _activationGeneration;
        var token = _activationCancellation.Token;
        Launch(async () =>
        {
            // Requested is the default. The apply step ignores a Requested result and leaves _busy
            // set.
            var result = KeyboardCaptureCommitResult.Requested;
            try
            {
                result = await session.ConfirmCaptureAsync(candidate, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                result = KeyboardCaptureCommitResult.Cancelled;
            }
            catch (Exception)
            {
                result = KeyboardCaptureCommitResult.InvalidRequest;
            }

            await EnqueueInternal(() =>
            {
                // Applied only if the same session instance is still current. Cancelled marks the
                // attempt stale. Busy maps to KeyboardBusy, InvalidCandidate maps to
                // StaleCaptureCandidate, and any other result maps to InvalidSessionRequest.
                if (Matches(root, activation, OnboardingStep.ShortcutCheck) &&
                    ReferenceEquals(_keyboardSession, session) && result != KeyboardCaptureCommitResult.Requested)
                {
                    _busy = false;
                    if (result == KeyboardCaptureCommitResult.Cancelled)
                        IgnoreStaleCaptureAttempt(session.Handle);
                    else
                        SetBlocker(new OnboardingBlocker(OnboardingBlockerOwner.Stage4,
                            result == KeyboardCaptureCommitResult.Busy ? OnboardingFailureCode.KeyboardBusy :
                            result == KeyboardCaptureCommitResult.InvalidCandidate ? OnboardingFailureCode.StaleCaptureCandidate :
                            OnboardingFailureCode.InvalidSessionRequest, OnboardingRecoveryAction.UserRetry));
                    PublishOnboarding();
                }
            }).ConfigureAwait(false);
        });
        return OnboardingCommandResult.Accepted;
    }
}
