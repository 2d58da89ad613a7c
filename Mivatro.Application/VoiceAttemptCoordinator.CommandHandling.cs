/*
 * Handles runtime keyboard commands and registers speculative capture candidates for the voice
 * attempt coordinator. A command envelope is checked under `_sync` in a fixed order: deadline,
 * consumer, protocol identity, then a second deadline and runtime-revision check. Only then is its
 * explicit action applied. Follow-up work found while holding the lock is not run there; it is
 * packed into a `DeferredSideEffects` delegate on the acknowledgement. The protocol identity
 * snapshot is published with `Volatile.Write` and read with `Volatile.Read`, so checks see a whole
 * snapshot without taking a lock.
 */
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public sealed partial class VoiceAttemptCoordinator :
    IRuntimeKeyboardIntentSink,
    IRuntimeKeyboardCommandIdentitySink,
    IVoiceAttemptStateSource,
    IVoiceAttemptCommands,
    IVoiceAttemptLifecycle,
    IVoiceRootLifecycle,
    IVoiceDeliveryResultSink,
    IVoiceOverlayKeyboardBridge,
    IRuntimeKeyboardCandidateSink,
    IAsyncDisposable,
    IOverlayDismissRequestSink
{
    /// <summary>
    /// Builds the candidate runtime and adds it to `_speculativeCandidates` and the diagnostics,
    /// then wires cancellation. It may start capture. The runtime is returned on every path, so
    /// callers tell the outcomes apart by which of `StartTask` or `AdmissionFailure` is set. If the
    /// gesture is unconfirmed and already expired, neither is set.
    /// </summary>
    private SpeculativeCaptureRuntime RegisterSpeculativeCandidateLocked(
        RuntimeKeyboardCandidateEnvelope candidate,
        VoiceOperationIdentity operation,
        CancellationToken generationLifetimeCancellation,
        AuthenticationAccountBinding account,
        bool gestureConfirmed,
        long gestureStartedTimestamp,
        VoiceAttemptStartSource startSource = VoiceAttemptStartSource.Shortcut)
    {
        // Manual starts authorize feedback at once. Every other start source begins with the
        // promotion hold lease active instead.
        var runtime = new SpeculativeCaptureRuntime(
            candidate,
            operation,
            generationLifetimeCancellation,
            candidate.RuntimePolicyLifetimeCancellation,
            account.LifetimeCancellation,
            _options.CaptureStopTimeout,
            gestureStartedTimestamp)
        {
            GestureConfirmed = gestureConfirmed,
            StartSource = startSource,
            FeedbackAuthorized = startSource == VoiceAttemptStartSource.Manual,
            PromotionHoldLeaseActive = startSource != VoiceAttemptStartSource.Manual
        };
        runtime.Diagnostics.Record = note => RecordLocalNote(operation.AttemptId, note);
        // `_localContexts` is guarded by its own `_localGate`, not by the caller's lock; the
        // existing context is copied with the gesture id added.
        lock (_localGate)
        {
            _localContexts[operation.AttemptId.Value] = LocalContext(operation.AttemptId) with { GestureId = candidate.GestureId };
        }
        _localDiagnostics.TryRecord(new LocalDiagnosticEvent(DiagnosticFeature.Runtime, DiagnosticStage.Intake, DiagnosticKind.RuntimeAdmission,
            new DiagnosticContext(operation.AttemptId.Value, GestureId: candidate.GestureId, OwnerGeneration: operation.OwnerGeneration, Generation: candidate.HelperInstanceGeneration)));
        _speculativeCandidates.Add(candidate.GestureId, runtime);
        VoiceStartupTrace.Record("candidate_registered", candidate.GestureId, operation.AttemptId.Value, _timeProvider);
        if (gestureConfirmed)
        {
            // The indexer assumes an analytics flow already exists for this attempt id.
            _analyticsFlows[operation.AttemptId].Confirm();
        }
        // Registering on a token that is already cancelled runs the callback at once. A lifetime
        // that has already ended therefore schedules cancellation during registration.
        runtime.GenerationInvalidation = generationLifetimeCancellation.Register(() =>
            ScheduleSpeculativeCancellation(runtime, DiagnosticCode.CandidateLifetimeExpired));
        runtime.RuntimePolicyInvalidation = candidate.RuntimePolicyLifetimeCancellation.Register(() =>
            ScheduleSpeculativeCancellation(runtime, DiagnosticCode.CandidatePolicyInvalidated));
        // Of the three invalidations, only losing the account lifetime carries a failure,
        // `AuthenticationRequired`.
        runtime.AccountInvalidation = account.LifetimeCancellation.Register(() =>
            ScheduleSpeculativeCancellation(
                runtime,
                DiagnosticCode.CandidateAuthenticationInvalidated,
                new VoiceAttemptFailed(VoiceAttemptFailureReason.AuthenticationRequired)));
        if (!gestureConfirmed)
        {
            // Only unconfirmed gestures get a watchdog, which runs on the thread pool.
            runtime.GestureWatchdogTask = Task.Run(() => WatchSpeculativeGestureAsync(runtime));
        }
        // Expiry is checked after the watchdog starts. An already expired gesture schedules
        // cancellation and returns before capture or the quota check.
        if (!gestureConfirmed && IsGestureExpired(runtime.GestureStartedTimestamp))
        {
            ScheduleSpeculativeCancellationLocked(runtime, DiagnosticCode.CandidateConfirmationTimeout);
            return runtime;
        }
        // When no quota state is present, the quota check is skipped. When the quota is exhausted,
        // the runtime carries a failure and capture never starts.
        if (_membershipQuotaState?.GetState(account) == MembershipQuotaPreflightState.Exhausted)
        {
            runtime.AdmissionFailure = new VoiceAttemptFailed(VoiceAttemptFailureReason.MembershipQuotaExceeded);
            return runtime;
        }
        runtime.StartTask = Task.Run(() => RunSpeculativeCaptureAsync(runtime));
        return runtime;
    }

    /// <summary>
    /// All eight identity fields must be equal. `RuntimeRevision` and the cancellation token are
    /// not compared here.
    /// </summary>
    private static bool MatchesPendingCandidate(
        PendingStart pending,
        RuntimeKeyboardCandidateEnvelope candidate) =>
        pending.Candidate.GestureId == candidate.GestureId &&
        pending.Candidate.GestureKind == candidate.GestureKind &&
        pending.Candidate.EngineEpoch == candidate.EngineEpoch &&
        pending.Candidate.KeyboardRevision == candidate.KeyboardRevision &&
        pending.Candidate.ControlRevision == candidate.ControlRevision &&
        pending.Candidate.HelperInstanceGeneration == candidate.HelperInstanceGeneration &&
        pending.Candidate.ConsumerId == candidate.ConsumerId &&
        pending.Candidate.ConsumerGeneration == candidate.ConsumerGeneration;

    /// <summary>
    /// Requires a runtime lease and a current gate whose consumer, generation and runtime revision
    /// equal the candidate's. Unlike command handling, a missing identity snapshot makes this
    /// false.
    /// </summary>
    private bool MatchesRuntimeCandidateLocked(RuntimeKeyboardCandidateEnvelope candidate)
    {
        if (_runtimeLease is null || _currentGate is not
            {
                ConsumerId: var consumer,
                ConsumerGeneration: var generation,
                RuntimeRevision: var revision
            } ||
            consumer != candidate.ConsumerId ||
            generation != candidate.ConsumerGeneration ||
            revision != candidate.RuntimeRevision)
        {
            return false;
        }
        // Pairs with the `Volatile.Write` in `UpdateRuntimeCommandIdentity`.
        var identity = Volatile.Read(in _runtimeCommandIdentity);
        return identity is not null && identity.Matches(
            candidate.EngineEpoch,
            candidate.KeyboardRevision,
            candidate.ControlRevision,
            candidate.HelperInstanceGeneration);
    }

    /// <summary>
    /// Always returns an already completed `ValueTask`. The `ref` locals below are filled by
    /// `ApplyExplicitRuntimeCommandLocked` and carry deferred work out of the lock.
    /// </summary>
    private ValueTask<RuntimeKeyboardAcknowledgement> HandleCommandCoreAsync(
        RuntimeKeyboardCommandEnvelope envelope,
        CancellationToken generationLifetimeCancellation)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        AttemptRuntime? admitted = null;
        AttemptRuntime? finish = null;
        AttemptRuntime? deferredCancel = null;
        SpeculativeCaptureRuntime? deferredPromotion = null;
        PendingStart? pendingToAuthorize = null;
        Guid? pendingHoldToClose = null;
        var handled = false;
        RuntimeKeyboardAcknowledgement response;
        lock (_sync)
        {
            // Converts the monotonic timestamp to seconds. For example, timestamp 30,000,000 at
            // frequency 10,000,000 gives 3 s, and a deadline of exactly 3 s is rejected because
            // the test is `<=`.
            var now = TimeSpan.FromSeconds((double)_timeProvider.GetTimestamp() / _timeProvider.TimestampFrequency);
            if (envelope.DeadlineMonotonic <= now)
            {
                return ValueTask.FromResult(Acknowledge(
                    envelope,
                    GateForRejectedEnvelopeLocked(envelope),
                    RuntimeKeyboardAcknowledgementOutcome.Blocked,
                    false,
                    KeyboardRejectionReason.DeadlineExpired));
            }
            // Reason precedence: a cancelled policy lifetime means invalidated, otherwise a
            // cancelled generation means replaced, otherwise a plain mismatch.
            if (!MatchesRuntimeConsumerLocked(envelope, generationLifetimeCancellation))
            {
                return ValueTask.FromResult(Acknowledge(
                    envelope,
                    GateForRejectedEnvelopeLocked(envelope),
                    RuntimeKeyboardAcknowledgementOutcome.Blocked,
                    false,
                    envelope.RuntimePolicyLifetimeCancellation.IsCancellationRequested
                        ? KeyboardRejectionReason.ConsumerInvalidated
                        : generationLifetimeCancellation.IsCancellationRequested
                            ? KeyboardRejectionReason.ConsumerReplaced
                            : KeyboardRejectionReason.ConsumerMismatch));
            }
            var identity = Volatile.Read(in _runtimeCommandIdentity);
            // A null snapshot lets every envelope pass this check. On mismatch the reason is
            // chosen by the epoch first, then the keyboard revision, then the helper generation
            // (only when the snapshot's is nonzero), falling back to a generic identity mismatch.
            if (identity is not null && !identity.Matches(envelope))
            {
                return ValueTask.FromResult(Acknowledge(
                    envelope,
                    GateForRejectedEnvelopeLocked(envelope),
                    RuntimeKeyboardAcknowledgementOutcome.Blocked,
                    false,
                    identity.EngineEpoch != envelope.EngineEpoch
                        ? KeyboardRejectionReason.EngineEpochMismatch
                        : identity.KeyboardRevision != envelope.KeyboardRevision
                            ? KeyboardRejectionReason.PolicyRevisionMismatch
                            : identity.HelperInstanceGeneration != 0 &&
                              identity.HelperInstanceGeneration != envelope.HelperInstanceGeneration
                                ? KeyboardRejectionReason.HelperInstanceMismatch
                                : KeyboardRejectionReason.ProtocolIdentityMismatch));
            }
            // The clock is read again so time spent on the checks above still counts against the
            // deadline. A runtime revision of 0, or having no current gate, skips the staleness
            // test.
            now = TimeSpan.FromSeconds((double)_timeProvider.GetTimestamp() / _timeProvider.TimestampFrequency);
            if (envelope.DeadlineMonotonic <= now ||
                envelope.RuntimeRevision > 0 &&
                _currentGate is { RuntimeRevision: var current } &&
                envelope.RuntimeRevision != current)
            {
                return ValueTask.FromResult(Acknowledge(
                    envelope,
                    GateForRejectedEnvelopeLocked(envelope),
                    RuntimeKeyboardAcknowledgementOutcome.Blocked,
                    false,
                    envelope.DeadlineMonotonic <= now
                        ? KeyboardRejectionReason.DeadlineExpired
                        : KeyboardRejectionReason.RuntimeRevisionStale));
            }
            var outcome = ApplyExplicitRuntimeCommandLocked(
                envelope,
                envelope.ExplicitAction,
                envelope.GestureKind,
                generationLifetimeCancellation,
                ref admitted,
                ref finish,
                ref handled,
                ref deferredCancel,
                ref deferredPromotion,
                ref pendingHoldToClose);
            // An accepted shortcut-hold start for the gesture held in `_pendingRestart` queues
            // that pending start's feedback authorization.
            if (outcome == RuntimeKeyboardAcknowledgementOutcome.Accepted &&
                envelope.ExplicitAction == RuntimeKeyboardAction.StartShortcutHold &&
                _pendingRestart is { } matchingPending &&
                matchingPending.Candidate.GestureId == envelope.GestureId)
            {
                pendingToAuthorize = matchingPending;
            }
            // Only rejected starts that have no speculative candidate are recorded; rejections for
            // candidates are left out of this path.
            if (envelope.ExplicitAction == RuntimeKeyboardAction.StartShortcutHold &&
                outcome == RuntimeKeyboardAcknowledgementOutcome.Rejected &&
                !_speculativeCandidates.ContainsKey(envelope.GestureId))
            {
                RecordStartRejectedLocked(envelope.GestureId);
            }
            // Even a rejected outcome reaches here with reason `None`. The current gate is used
            // when one exists.
            response = Acknowledge(
                envelope,
                _currentGate ?? GateForRejectedEnvelopeLocked(envelope),
                outcome,
                handled,
                KeyboardRejectionReason.None);
        }
        // Stays null when no work was collected. Otherwise whoever consumes the acknowledgement
        // invokes it outside `_sync`. Start, finish and cancel are moved to the thread pool, while
        // promotion, feedback authorization and lease closing run on the invoking thread.
        Action? sideEffect = admitted is null && finish is null && deferredCancel is null && deferredPromotion is null &&
            pendingToAuthorize is null && pendingHoldToClose is null ? null : () =>
        {
            if (admitted is not null)
            {
                Task.Run(() => StartAttempt(admitted));
            }
            if (finish is not null)
            {
                Task.Run(() =>
                {
                    // `_sync` is taken again because the finish step is a `Locked` method and the
                    // original lock has been released by now.
                    lock (_sync)
                    {
                        EnsureFinishStartedLocked(finish);
                    }
                });
            }
            if (deferredCancel is not null)
            {
                Task.Run(() => DispatchDeferredCancellation(deferredCancel));
            }
            if (deferredPromotion is not null)
            {
                RequestSpeculativePromotion(deferredPromotion);
            }
            if (pendingToAuthorize is not null)
            {
                AuthorizePendingStartFeedback(pendingToAuthorize);
            }
            if (pendingHoldToClose is { } gestureId)
            {
                _runtimeLease?.ConfirmHoldLeaseClosed(gestureId);
            }
        };
        return ValueTask.FromResult(sideEffect is null
            ? response
            : response with { DeferredSideEffects = sideEffect });
    }

    /// <summary>
    /// Replaces the whole snapshot with one reference write, so readers never see new and old
    /// fields mixed.
    /// </summary>
    public void UpdateRuntimeCommandIdentity(
        long engineEpoch,
        long keyboardRevision,
        long controlRevision,
        long helperInstanceGeneration)
    {
        Volatile.Write(
            ref _runtimeCommandIdentity,
            new RuntimeCommandIdentity(
                engineEpoch,
                keyboardRevision,
                controlRevision,
                helperInstanceGeneration));
    }

    /// <summary>
    /// Each gesture is counted once. The queue bounds the set to 64 ids, so a 65th distinct id
    /// evicts the oldest, which could then be recorded again.
    /// </summary>
    private void RecordStartRejectedLocked(Guid gestureId)
    {
        if (!_rejectedStartGestures.Add(gestureId))
        {
            return;
        }
        _rejectedStartOrder.Enqueue(gestureId);
        while (_rejectedStartOrder.Count > 64)
        {
            _rejectedStartGestures.Remove(_rejectedStartOrder.Dequeue());
        }
        var analytics = _analytics;
        // The analytics clock is created lazily and shared with later calls.
        _analyticsClock ??= new AnalyticsClock(_timeProvider);
        // Builds a one-off timeline under a fresh attempt id and confirms it, so the blocked
        // finish event is recorded.
        var flow = new VoiceAnalyticsTimeline(analytics, _analyticsClock, new VoiceAttemptId(Guid.NewGuid()), _authentication.CurrentAccount.AuthenticatedAccount?.UserId, _tutorialObserver?.IsOnboardingActive ?? false);
        flow.Confirm();
        // The reason reflects only whether an attempt is active.
        var reason = _activeAttempt is null ? "runtime_unavailable" : "runtime_busy";
        flow.Record("mivatro.voice.attempt_finished", AnalyticsProperties.Strings(("outcome", "blocked"), ("failure_stage", "runtime"), ("failure_reason", reason), ("error_code", reason)));
        // Sends a second, unassociated rejection event with its own random operation id. Its error
        // code mirrors the busy or unavailable reason above.
        var accountContext = _analytics.Snapshot(_authentication.CurrentAccount.AuthenticatedAccount?.UserId);
        var properties = AnalyticsProperties.Strings(("operation_id", Guid.NewGuid().ToString("D")), ("outcome", "rejected"), ("failure_stage", "admission"), ("error_code", _activeAttempt is null ? "unavailable" : "busy"));
        _analytics.RecordUnassociated(AnalyticsTelemetry.Event("mivatro.voice.start_rejected", accountContext, (_analyticsClock ??= new AnalyticsClock(_timeProvider)).Now().Utc, properties));
    }
}
