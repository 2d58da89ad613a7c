/*
 * Decides which runtime keyboard actions the voice coordinator currently allows and publishes that
 * decision as a revisioned gate snapshot through the runtime lease. The decision combines the
 * active attempt, the speculative candidates, any pending restart and the overlay dismiss
 * registration. Attempt snapshots are bumped and fanned out to the tutorial observer,
 * per-subscriber channels, state observers and the snapshot publisher, with each full snapshot
 * update followed by a gate refresh. The same part also holds the command acknowledgement builder,
 * PCM voice-level metering, analytics routing and bounded cleanup helpers. Methods ending in
 * Locked take no lock of their own and rely on the caller for exclusion.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Threading.Channels;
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
    /// True only while the attempt has no outcome, finish has not already been requested, and the
    /// phase is one of the six listed live phases; any other phase answers false.
    /// </summary>
    private static bool CanRequestFinishLocked(AttemptRuntime attempt) =>
        attempt.Snapshot.Outcome is null
            && !attempt.FinishRequested
            && attempt.Snapshot.Phase is VoiceAttemptPhase.Listening or VoiceAttemptPhase.Priming or VoiceAttemptPhase.RecordingHold or VoiceAttemptPhase.Recording or VoiceAttemptPhase.Suspended or VoiceAttemptPhase.Recovering;

    /// <summary>
    /// Requires the same runtime object and an unchanged identity, so a runtime whose identity
    /// differs from the active one's is not treated as current.
    /// </summary>
    private bool IsCurrentLocked(AttemptRuntime attempt) =>
        ReferenceEquals(_activeAttempt, attempt) && _activeAttempt.Identity == attempt.Identity;

    /// <summary>
    /// Adds to the currency check that no outcome is set and the attempt's work has not been
    /// cancelled.
    /// </summary>
    private bool CanContinueLocked(AttemptRuntime attempt) =>
        IsCurrentLocked(attempt)
        && attempt.Snapshot.Outcome is null
        && !attempt.WorkCancellation.IsCancellationRequested;

    /// <summary>
    /// An envelope matches only when a lease exists, both consumer id and generation agree, and the
    /// supplied token is the lease's lifetime token and is still live. The policy token must also
    /// be cancellable, which rejects a default or None token, and must not be cancelled.
    /// </summary>
    private bool MatchesRuntimeConsumerLocked(RuntimeKeyboardCommandEnvelope envelope, CancellationToken generationLifetime)
    {
        // The field is read once so every comparison below sees the same lease.
        RuntimeKeyboardConsumerLease? lease = _runtimeLease;
        return lease is not null
            && envelope.ConsumerId == lease.ConsumerId
            && envelope.ConsumerGeneration == lease.ConsumerGeneration
            && generationLifetime == lease.LifetimeCancellation
            && !generationLifetime.IsCancellationRequested
            && envelope.RuntimePolicyLifetimeCancellation.CanBeCanceled
            && !envelope.RuntimePolicyLifetimeCancellation.IsCancellationRequested;
    }

    /// <summary>
    /// Rebuilds the gate from current state and republishes only when something the keyboard can
    /// see has changed.
    /// </summary>
    private void RefreshRuntimeGateLocked()
    {
        var lease = _runtimeLease;
        // Without a lease there is nobody to publish to, so the gate is dropped without
        // publishing; the next gate then restarts its revision at 1.
        if (lease is null)
        {
            _currentGate = null;
            return;
        }
        bool pressAvailable;
        bool newPressToggle;
        bool holdAvailable;
        bool finishAvailable;
        bool cancelAvailable;
        Guid? scope;
        // With an attempt, press toggle follows finish-or-restart eligibility. Starting a new
        // toggle or hold also needs no pending restart, and a new hold needs no hold already
        // active on the attempt.
        if (_activeAttempt is { } attempt)
        {
            bool currentPressToggle = CanRequestFinishLocked(attempt) || CanQueueRestartLocked(attempt);
            newPressToggle = CanQueueRestartLocked(attempt) && _pendingRestart is null;
            bool currentFinish = CanRequestFinishLocked(attempt);
            bool newHold = CanQueueRestartLocked(attempt) && _pendingRestart is null && attempt.ActiveHoldGestureId is null;
            // Cancel stays available for a confirmed pending restart, or while the attempt's
            // presentation is visible and it is either unfinished or still delivering.
            cancelAvailable = _pendingRestart?.GestureConfirmed == true
                || (!attempt.Snapshot.PresentationDismissed && (attempt.Snapshot.Outcome is null || attempt.Snapshot.DeliveryPending));
            pressAvailable = currentPressToggle;
            holdAvailable = newHold;
            finishAvailable = currentFinish;
            // The pending restart's hold gesture takes precedence over the attempt's own as the
            // hold scope.
            scope = _pendingRestart?.ActiveHoldGestureId ?? attempt.ActiveHoldGestureId;
        }
        else
        {
            // All() is true over an empty set, so having no candidates counts as idle when there
            // is also no pending restart and admission is possible for the lease lifetime.
            bool idle = _speculativeCandidates.Values.All(candidate => candidate.CancellationScheduled || candidate.WorkCancellation.IsCancellationRequested)
                && _pendingRestart is null
                && CanAdmitLocked(lease.LifetimeCancellation);
            pressAvailable = idle;
            newPressToggle = idle;
            holdAvailable = idle;
            finishAvailable = false;
            // A confirmed or still-current candidate turns press and hold on even when not idle.
            // Finish stays false because there is no attempt to finish.
            bool candidatePresented = _speculativeCandidates.Values.Any(candidate => candidate.GestureConfirmed || IsCandidateFeedbackCurrentLocked(candidate));
            if (candidatePresented)
            {
                pressAvailable = true;
                newPressToggle = true;
                holdAvailable = true;
            }
            cancelAvailable = _speculativeCandidates.Values.Any(candidate => candidate.GestureConfirmed);
            scope = _pendingRestart?.HoldGestureId ?? _speculativeCandidates.Values.FirstOrDefault(candidate => candidate.GestureConfirmed)?.PromotionHoldGestureId;
        }

        // Dismiss needs the coordinator accepting and main active, a live registration whose
        // capability allows dismissal, and a presentation generation newer than the consumed one
        // that is not already being dismissed.
        bool dismissAvailable = _accepting
            && _mainActive
            && _overlayDismissRegistration is { Capability.CanDismiss: true } registration
            && registration.Lifetime is { IsCancellationRequested: false }
            && registration.Capability.PresentationGeneration > registration.ConsumedPresentationGeneration
            && !registration.InFlightPresentationGenerations.ContainsKey(registration.Capability.PresentationGeneration);
        // The target is built whenever a capability and a live lifetime exist, even if CanDismiss
        // is false, so the gate can name the presentation without offering dismissal.
        OverlayDismissTarget? dismissTarget = _overlayDismissRegistration is { Capability: { } capability, Lifetime: { IsCancellationRequested: false } } target
            ? new OverlayDismissTarget(target.Generation, capability.PresentationGeneration)
            : null;
        // Only a confirmed pending restart contributes its operation's attempt id here.
        Guid? eligibleHoldGestureId = _pendingRestart?.GestureConfirmed == true
            ? _pendingRestart.Operation.AttemptId.Value
            : null;
        // The touch feedback owner falls back in order: confirmed restart, active attempt, first
        // candidate not scheduled for cancellation, last attempt. It is published as
        // CancellationScopeId and may end up null.
        Guid? touchFeedbackOwnerId = eligibleHoldGestureId
            ?? _activeAttempt?.Identity.AttemptId.Value
            ?? _speculativeCandidates.Values.FirstOrDefault(candidate => !candidate.CancellationScheduled)?.Operation.AttemptId.Value
            ?? _lastAttempt?.AttemptId.Value;

        // When every field except the dismiss pair is unchanged, RuntimeRevision is kept. If the
        // dismiss fields changed too, the gate is republished under the same revision; if nothing
        // changed, nothing is published.
        if (_currentGate is { } current
            && current.ConsumerGeneration == lease.ConsumerGeneration
            && current.CanAcceptPressToggle == pressAvailable
            && current.CanStartHold == holdAvailable
            && current.CanCancel == cancelAvailable
            && current.ActiveHoldGestureId == scope
            && current.CanStartPressToggle == newPressToggle
            && current.CanFinishPressToggle == finishAvailable
            && current.CancellationScopeId == touchFeedbackOwnerId)
        {
            if (current.CanDismissOverlay != dismissAvailable || current.OverlayDismissTarget != dismissTarget)
            {
                _currentGate = current with
                {
                    CanDismissOverlay = dismissAvailable,
                    OverlayDismissTarget = dismissTarget
                };
                TryPublish(() => lease.PublishGate(_currentGate));
            }
            return;
        }

        // Any other change, including a new consumer generation, creates a fresh snapshot with the
        // revision advanced by one under checked arithmetic (null becomes 1, 7 becomes 8).
        _currentGate = new RuntimeKeyboardGateSnapshot(
            lease.ConsumerGeneration,
            checked((_currentGate?.RuntimeRevision ?? 0) + 1),
            pressAvailable,
            holdAvailable,
            cancelAvailable,
            dismissAvailable,
            scope,
            lease.ConsumerId,
            newPressToggle,
            finishAvailable,
            touchFeedbackOwnerId,
            dismissTarget);
        // Publish failures are swallowed by TryPublish, and _currentGate is already updated, so
        // the next refresh compares against the unpublished gate.
        TryPublish(() => lease.PublishGate(_currentGate));
    }

    /// <summary>
    /// Rejections reuse the current gate. If there is none, an all-false gate with revision 0
    /// echoes the envelope's consumer id and generation.
    /// </summary>
    private RuntimeKeyboardGateSnapshot GateForRejectedEnvelopeLocked(RuntimeKeyboardCommandEnvelope envelope) =>
        _currentGate ?? new RuntimeKeyboardGateSnapshot(
            envelope.ConsumerGeneration,
            0,
            false,
            false,
            false,
            false,
            null,
            envelope.ConsumerId);

    /// <summary>
    /// Each argument left null keeps the previous value, so this method cannot reset a field to
    /// null. Revision is bumped on every call, even one that changes nothing else.
    /// </summary>
    private void UpdateSnapshotLocked(
        AttemptRuntime attempt,
        VoiceAttemptPhase? phase = null,
        string? previewText = null,
        double? normalizedVoiceLevel = null,
        bool? canFinish = null,
        bool? canCancel = null,
        bool? canUndo = null,
        bool? deliveryPending = null,
        VoiceAttemptOutcome? outcome = null,
        bool? cleanupStarted = null,
        bool? cleanupCompleted = null,
        bool? presentationDismissed = null)
    {
        var initial = attempt.Snapshot;
        attempt.Snapshot = initial with
        {
            Revision = checked(initial.Revision + 1),
            Phase = phase ?? initial.Phase,
            PreviewText = previewText ?? initial.PreviewText,
            NormalizedVoiceLevel = normalizedVoiceLevel ?? initial.NormalizedVoiceLevel,
            CanFinish = canFinish ?? initial.CanFinish,
            CanCancel = canCancel ?? initial.CanCancel,
            CanUndo = canUndo ?? initial.CanUndo,
            DeliveryPending = deliveryPending ?? initial.DeliveryPending,
            Outcome = outcome ?? initial.Outcome,
            CleanupStarted = cleanupStarted ?? initial.CleanupStarted,
            CleanupCompleted = cleanupCompleted ?? initial.CleanupCompleted,
            PresentationDismissed = presentationDismissed ?? initial.PresentationDismissed
        };
        // The snapshot is published before the gate is refreshed, so observers see the new attempt
        // state first.
        PublishSnapshotLocked(attempt.Snapshot);
        RefreshRuntimeGateLocked();
    }

    /// <summary>
    /// Fans one snapshot out to every sink, in order: tutorial observer, subscriber channels, state
    /// observer signal, then the external publisher.
    /// </summary>
    private void PublishSnapshotLocked(VoiceAttemptSnapshot snapshot)
    {
        _tutorialObserver?.Observe(snapshot);
        foreach (var subscriber in _snapshotSubscribers.Values)
        {
            // TryWrite's result is ignored, so a subscriber whose channel refuses the write simply
            // misses this snapshot.
            subscriber.Writer.TryWrite(snapshot);
        }
        if (_stateObservers.Count > 0)
        {
            // Observers receive only a wake-up value, not the snapshot, and the signal is skipped
            // entirely when none are registered.
            _stateObserverSignal.TryWrite(true);
        }
        // The startup trace is recorded only when the publisher accepted the snapshot and the
        // phase is Listening.
        if (TryPublish(() => _snapshotPublisher.TryPublish(snapshot)) && snapshot.Phase == VoiceAttemptPhase.Listening)
        {
            VoiceStartupTrace.Record(
                "presentation_submitted",
                LocalContext(snapshot.AttemptId).GestureId ?? Guid.Empty,
                snapshot.AttemptId.Value,
                _timeProvider);
        }
    }

    /// <summary>
    /// Returns the delegate's own result, and converts any exception into false.
    /// </summary>
    private static bool TryPublish(Func<bool> publish)
    {
        try
        {
            return publish();
        }
        catch (Exception)
        {
            // The in-memory snapshot remains the immutable fallback. OS presentation
            // refusal or UI-contract damage must not abort native capture or delivery.
            return false;
        }
    }

    /// <summary>
    /// Computes the RMS of 16-bit little-endian samples scaled by 1/32768. For example, samples all
    /// equal to 16384 each give 0.5, squared 0.25, so the RMS is 0.5.
    /// </summary>
    private void UpdateVoiceLevelLocked(AttemptRuntime attempt, byte[] pcm)
    {
        double total = 0;
        int samples = pcm.Length / 2;
        for (int offset = 0; offset < pcm.Length; offset += 2)
        {
            double sample = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(offset, 2)) / 32768.0;
            total += sample * sample;
        }
        // An empty buffer yields 0 instead of dividing by zero.
        double rms = samples == 0 ? 0 : Math.Sqrt(total / samples);
        long now = _timeProvider.GetTimestamp();
        // The level is computed on every call but published at most once per
        // VoiceLevelPublicationInterval; the first call always publishes.
        if (attempt.LastVoiceLevelPublicationTimestamp is { } last
            && _timeProvider.GetElapsedTime(last, now) < VoiceLevelPublicationInterval)
        {
            return;
        }
        attempt.LastVoiceLevelPublicationTimestamp = now;

        var snapshot = attempt.Snapshot;
        // Level-only updates bypass UpdateSnapshotLocked, so the gate is not refreshed for them.
        // The clamp keeps the published value within 0..1.
        attempt.Snapshot = snapshot with
        {
            Revision = checked(snapshot.Revision + 1),
            NormalizedVoiceLevel = Math.Clamp(rms, 0.0, 1.0)
        };
        PublishSnapshotLocked(attempt.Snapshot);
    }

    /// <summary>
    /// Unless an explicit reason is passed, the rejection reason is derived from the outcome: Stale
    /// and Unavailable map to themselves and any other outcome to None.
    /// </summary>
    private RuntimeKeyboardAcknowledgement Acknowledge(RuntimeKeyboardCommandEnvelope envelope, RuntimeKeyboardGateSnapshot gate, RuntimeKeyboardAcknowledgementOutcome outcome, bool holdLeaseEstablished = false, KeyboardRejectionReason rejectionReason = KeyboardRejectionReason.None)
    {
        if (rejectionReason == KeyboardRejectionReason.None)
        {
            rejectionReason = outcome switch
            {
                RuntimeKeyboardAcknowledgementOutcome.Stale => KeyboardRejectionReason.Stale,
                RuntimeKeyboardAcknowledgementOutcome.Unavailable => KeyboardRejectionReason.Unavailable,
                _ => KeyboardRejectionReason.None
            };
        }

        RuntimeKeyboardCommandEnvelope command = envelope;
        // Conflicted outcomes are logged as Failed with an Unknown reason; every other outcome is
        // logged as Rejected.
        RecordLocalCommand(command,
            outcome == RuntimeKeyboardAcknowledgementOutcome.Conflicted ? DiagnosticKind.Failed : DiagnosticKind.Rejected,
            outcome switch
            {
                RuntimeKeyboardAcknowledgementOutcome.Stale => DiagnosticReason.Stale,
                RuntimeKeyboardAcknowledgementOutcome.Unavailable => DiagnosticReason.Unavailable,
                RuntimeKeyboardAcknowledgementOutcome.Conflicted => DiagnosticReason.Unknown,
                _ => DiagnosticReason.None
            },
            rejectionReason);
        // Every identity and sequence field of the envelope is echoed back together with the gate,
        // so the sender can match the acknowledgement to its command.
        return new RuntimeKeyboardAcknowledgement(
            envelope.CommandId,
            envelope.CommandSequence,
            envelope.GestureId,
            envelope.EngineEpoch,
            envelope.KeyboardRevision,
            envelope.ConsumerId,
            envelope.ConsumerGeneration,
            gate,
            outcome,
            holdLeaseEstablished,
            envelope.ControlRevision,
            envelope.RuntimeRevision,
            envelope.HelperInstanceGeneration,
            envelope.LastAppliedCommandSequence)
        {
            RejectionReason = rejectionReason
        };
    }

    /// <summary>
    /// A true result is reported as "refreshed" and false as "account_changed". Cancellation during
    /// coordinator shutdown is swallowed silently, and any other exception is reported as "failed".
    /// </summary>
    private async Task RecoverRejectedTokenAsync(AttemptRuntime attempt)
    {
        try
        {
            bool refreshed = await _authentication
                .RecoverFromAccessTokenRejectionAsync(attempt.AccountBinding, _lifecycleCancellation.Token)
                .ConfigureAwait(false);
            RecordAnalytics(
                "mivatro.voice.token_rejection_recovery",
                attempt,
                ("outcome", refreshed ? "refreshed" : "account_changed"));
        }
        catch (OperationCanceledException) when (_lifecycleCancellation.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            RecordAnalytics(
                "mivatro.voice.token_rejection_recovery",
                attempt,
                ("outcome", "failed"),
                ("failure_reason", "unknown"));
        }
    }

    /// <summary>
    /// These three codes must stay in step with the AuthenticationRequired arm of MapServerError.
    /// </summary>
    private static bool IsAuthenticationRejection(string code) =>
        code is "invalid_token" or "token_expired" or "token_reused";

    /// <summary>
    /// Unrecognised codes fall back to StreamFailed.
    /// </summary>
    private static VoiceAttemptFailureReason MapServerError(string code) => code switch
    {
        "invalid_token" or "token_expired" or "token_reused" => VoiceAttemptFailureReason.AuthenticationRequired,
        "membership_quota_exceeded" => VoiceAttemptFailureReason.MembershipQuotaExceeded,
        "transcription_finish_timeout" => VoiceAttemptFailureReason.TranscriptionFinishTimeout,
        _ => VoiceAttemptFailureReason.StreamFailed
    };

    /// <summary>
    /// SystemRestricted and AccessDenied collapse into one reason, and ProbeUnavailable is reported
    /// as DeviceUnavailable. Unlisted blockers map to Unknown.
    /// </summary>
    private static VoiceMicrophoneUnavailableReason MicrophoneReasonForReadiness(AcquireVoiceReadinessResult readiness) =>
        readiness.PrimaryBlocker switch
        {
            ReadinessBlocker.SystemRestricted or ReadinessBlocker.AccessDenied => VoiceMicrophoneUnavailableReason.AccessDenied,
            ReadinessBlocker.DevicesMissing => VoiceMicrophoneUnavailableReason.NoDevice,
            ReadinessBlocker.DevicesUnavailable => VoiceMicrophoneUnavailableReason.DeviceUnavailable,
            ReadinessBlocker.DeviceSelectionRequired => VoiceMicrophoneUnavailableReason.DeviceSelectionRequired,
            ReadinessBlocker.ProbeUnavailable => VoiceMicrophoneUnavailableReason.DeviceUnavailable,
            _ => VoiceMicrophoneUnavailableReason.Unknown
        };

    /// <summary>
    /// Accepts only non-empty, even-length buffers no larger than one protocol frame. For example,
    /// 3 bytes fail the odd-length test and 0 bytes fail as CaptureEmpty.
    /// </summary>
    private static bool TryCopyCanonicalPcm(
        ReadOnlyMemory<byte> source,
        ICollection<string> diagnostics,
        out byte[] pcm)
    {
        pcm = source.ToArray();
        if (pcm.Length is > 0 and <= VoiceAttemptOptions.ProtocolAudioFrameBytes && (pcm.Length & 1) == 0)
        {
            return true;
        }

        diagnostics.Add((pcm.Length == 0
                ? VoiceCaptureDiagnosticCode.CaptureEmpty
                : VoiceCaptureDiagnosticCode.CaptureContractViolation)
            .ToString());
        // A rejected copy is zeroed before it is discarded, and the out value becomes an empty
        // array.
        CryptographicOperations.ZeroMemory(pcm);
        pcm = [];
        return false;
    }

    /// <summary>
    /// Waits up to timeout for one cleanup step, collecting its failure into errors instead of
    /// throwing.
    /// </summary>
    private static async Task TryCleanupAsync(
        Func<Task> cleanup,
        List<Exception> errors,
        List<Task> lateTasks,
        TimeSpan timeout)
    {
        Task? task = null;
        try
        {
            task = cleanup();
            await task.WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException) when (task is not null)
        {
            if (!task.IsCompleted)
            {
                lateTasks.Add(task);
            }
            else
            {
                // A task already completed when the timeout surfaced, for instance one that itself
                // faulted with TimeoutException, is awaited again to harvest its real exception.
                try { await task.ConfigureAwait(false); } catch (Exception deferred) { errors.Add(deferred); }
            }
        }
        catch (Exception error)
        {
            errors.Add(error);
        }
    }

    /// <summary>
    /// Awaits and discards any exception so the task's failure is observed.
    /// </summary>
    private static async Task ObserveCompletionAsync(Task task)
    {
        try { await task.ConfigureAwait(false); } catch (Exception) { }
    }

    /// <summary>
    /// Idempotent: the first caller starts the stop and stores its task, and later callers receive
    /// the same task.
    /// </summary>
    private Task EnsureCaptureStopStarted(AttemptRuntime attempt, IVoiceCaptureSession capture)
    {
        lock (_sync)
        {
            var current = attempt;
            if (current.CaptureStopTask is { } existing)
            {
                return existing;
            }
            // The stop method's synchronous start takes _sync again; lock is reentrant for the
            // same thread, so this does not deadlock.
            return current.CaptureStopTask = StopCaptureWithAnalyticsAsync(attempt, capture);
        }
    }

    /// <summary>
    /// Marks the timeline and logs the start. A supervisor uses its bounded stop, and a stop that
    /// timed out is logged as TimedOut and skips the capture_stopped event.
    /// </summary>
    private async Task StopCaptureWithAnalyticsAsync(AttemptRuntime attempt, IVoiceCaptureSession capture)
    {
        lock (_sync)
        {
            if (_analyticsFlows.TryGetValue(attempt.Identity.AttemptId, out var timeline))
            {
                timeline.Mark("capture_stop");
            }
        }
        RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.CaptureStop,
            DiagnosticKind.Started, DiagnosticReason.None);
        try
        {
            if (capture is VoiceCaptureLifecycleSupervisor supervisor)
            {
                await supervisor.StopWithinBoundaryAsync(CancellationToken.None).ConfigureAwait(false);
                if (supervisor.StopTimedOut)
                {
                    RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.CaptureStop,
                        DiagnosticKind.TimedOut, DiagnosticReason.Timeout);
                    return;
                }
            }
            else
            {
                await capture.StopAsync(CancellationToken.None).ConfigureAwait(false);
            }
            RecordAnalytics("mivatro.voice.capture_stopped", attempt,
                ("evidence_source", "stop_confirmed"));
        }
        catch (Exception error)
        {
            // The failure is logged and rethrown, so the stored CaptureStopTask faults for every
            // caller sharing it.
            RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.CaptureStop,
                DiagnosticKind.Failed, DiagnosticReasons.FromException(error));
            throw;
        }
    }

    /// <summary>
    /// The local lifecycle fact is recorded first, with the attempt's connection and rewrite
    /// generations, before any enrichment.
    /// </summary>
    private void RecordAnalytics(string eventName, AttemptRuntime attempt, params (string Key, string Value)[] properties)
    {
        RecordLocalLifecycleFact(
            eventName,
            attempt.Identity.AttemptId,
            properties,
            attempt.ConnectionGeneration,
            attempt.RewriteGeneration);
        // Only the failure event gets structured failure properties appended.
        if (string.Equals(eventName, "mivatro.voice.failure", StringComparison.Ordinal))
        {
            var enriched = properties.ToList();
            AddStructuredFailure(enriched, attempt);
            properties = enriched.ToArray();
        }
        // Transcript milestones go straight into the timeline carrying only the text length, never
        // the text or the passed properties. Without a timeline they fall through to the core,
        // which records nothing.
        if ((eventName == "mivatro.voice.first_partial_received" || eventName == "mivatro.voice.final_transcript_received")
            && _analyticsFlows.TryGetValue(attempt.Identity.AttemptId, out var timeline))
        {
            int textLength = eventName == "mivatro.voice.first_partial_received"
                ? attempt.Transcript.PreviewText.Length
                : attempt.Transcript.RawCommittedText.Length;
            timeline.Record(eventName, AnalyticsProperties.Empty.Set("text_length", AnalyticsValue.Integer(textLength)));
            return;
        }
        RecordAnalyticsCore(eventName, attempt.Identity.AttemptId, attempt.SessionId, properties);
    }

    /// <summary>
    /// Passing no session id skips the session-mismatch check in the core.
    /// </summary>
    private void RecordAnalytics(string eventName, VoiceAttemptId attemptId, params (string Key, string Value)[] properties) =>
        RecordAnalytics(eventName, attemptId, sessionId: null, properties);

    private void RecordAnalytics(string eventName, VoiceAttemptId attemptId, string? sessionId, params (string Key, string Value)[] properties)
    {
        RecordLocalLifecycleFact(
            eventName,
            attemptId,
            properties);
        RecordAnalyticsCore(eventName, attemptId, sessionId, properties);
    }

    /// <summary>
    /// Copies properties into a dictionary, where a later duplicate key wins. The result is
    /// recorded only into an existing timeline for the attempt.
    /// </summary>
    private void RecordAnalyticsCore(string eventName, VoiceAttemptId attemptId, string? sessionId, (string Key, string Value)[] properties)
    {
        try
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var property in properties)
            {
                values[property.Key] = property.Value;
            }
            lock (_sync)
            {
                if (_analyticsFlows.TryGetValue(attemptId, out var timeline))
                {
                    // A session id differing from the timeline's emits a mismatch diagnostic and
                    // drops the event.
                    if (sessionId is not null
                        && !string.Equals(sessionId, timeline.SessionId, StringComparison.Ordinal))
                    {
                        _analytics.Diagnostic("voice_session_mismatch", attemptId.Value.ToString("D"));
                        return;
                    }
                    timeline.Record(eventName, AnalyticsProperties.FromLegacy(values));
                }
            }
        }
        catch (Exception)
        {
            // Optional analytics can fail without corrupting the transcript data plane.
        }
    }

    /// <summary>
    /// Elapsed time equal to the timeout already counts as expired.
    /// </summary>
    private bool IsGestureExpired(long started) =>
        _timeProvider.GetElapsedTime(started, _timeProvider.GetTimestamp()) >= _options.GestureConfirmationTimeout;

    /// <summary>
    /// The checks run in a set order. An already scheduled candidate returns false with no side
    /// effect, stale feedback schedules a superseded cancellation, and an unconfirmed gesture past
    /// the timeout schedules a timeout cancellation.
    /// </summary>
    private bool CanConfirmCandidateLocked(SpeculativeCaptureRuntime candidate)
    {
        if (candidate.CancellationScheduled)
        {
            return false;
        }
        if (!IsCandidateFeedbackCurrentLocked(candidate))
        {
            ScheduleSpeculativeCancellationLocked(candidate, DiagnosticCode.CandidateSuperseded);
            return false;
        }
        if (!candidate.GestureConfirmed && IsGestureExpired(candidate.GestureStartedTimestamp))
        {
            ScheduleSpeculativeCancellationLocked(candidate, DiagnosticCode.CandidateConfirmationTimeout);
            return false;
        }
        // A candidate with an admission failure stays confirmable even after its work was
        // cancelled.
        return candidate.AdmissionFailure is not null || !candidate.WorkCancellation.IsCancellationRequested;
    }

    private bool IsCandidateFeedbackCurrentLocked(SpeculativeCaptureRuntime candidate)
    {
        // A single read of the identity is used for every comparison below.
        RuntimeCommandIdentity? identity = Volatile.Read(ref _runtimeCommandIdentity);
        // Feedback is current only while the coordinator is live and the owner generation is
        // unchanged. All lifetimes must be uncancelled, the account still authenticated, and the
        // lease consumer must match the candidate.
        return !_disposed
            && _accepting
            && _mainActive
            && candidate.Operation.OwnerGeneration == _nextOwnerGeneration
            && !candidate.GenerationLifetime.IsCancellationRequested
            && !candidate.Candidate.RuntimePolicyLifetimeCancellation.IsCancellationRequested
            && !candidate.Operation.AccountBinding.LifetimeCancellation.IsCancellationRequested
            && _authentication.CurrentAccount.AuthenticatedAccount == candidate.Operation.AccountBinding
            && _runtimeLease is { } lease
            && !lease.LifetimeCancellation.IsCancellationRequested
            && lease.ConsumerId == candidate.Candidate.ConsumerId
            && lease.ConsumerGeneration == candidate.Candidate.ConsumerGeneration
            && (identity is null
                || (identity.EngineEpoch == candidate.Candidate.EngineEpoch
                    && identity.KeyboardRevision == candidate.Candidate.KeyboardRevision
                    && (identity.HelperInstanceGeneration == 0 || identity.HelperInstanceGeneration == candidate.Candidate.HelperInstanceGeneration)));
    }
}
