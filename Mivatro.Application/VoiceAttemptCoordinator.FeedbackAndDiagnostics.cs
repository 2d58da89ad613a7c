/*
 * Decides when a speculative capture candidate may show feedback, starts its teardown, and records
 * local diagnostics for voice attempts and keyboard commands. Feedback is published in a fixed
 * order: interaction feedback first, then a snapshot once the first canonical PCM has arrived. A
 * candidate that is scheduled for cancellation instead publishes its termination and releases its
 * hold gesture. The diagnostic methods share per-attempt dictionaries guarded by _localGate.
 * FirstLocal registers an id, stamps its start time and evicts the oldest ids beyond 256, and
 * RecordLocal and RecordLocalCommand use it to emit each event key once. Audio byte counts and
 * note counts accumulate until RecordLocalSummary flushes them as Delivery notes.
 */
using System.Collections.Concurrent;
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
    private void TryPublishCandidateFeedbackLocked(SpeculativeCaptureRuntime candidate)
    {
        // Nothing happens unless feedback was authorized, the candidate is still current for
        // feedback, and it has not been promoted.
        if (
            !candidate.FeedbackAuthorized
            || !IsCandidateFeedbackCurrentLocked(candidate)
            || candidate.Promoted)
        {
            return;
        }

        // Cancellation takes precedence over presentation: a scheduled cancellation publishes the
        // termination and frees the hold instead of showing anything new.
        if (candidate.CancellationScheduled)
        {
            PublishSpeculativeTerminationLocked(candidate);
            ReleaseCandidateHold(candidate);
            return;
        }

        // An admission failure or cancelled work suppresses further feedback, but unlike a
        // scheduled cancellation it publishes no termination here.
        if (
            candidate.AdmissionFailure is not null
            || candidate.WorkCancellation.IsCancellationRequested)
        {
            return;
        }

        var captureSession = candidate.CaptureSession;
        if (
            captureSession is not null
            && !candidate.InteractionFeedbackActivated)
        {
            // The flag is set before the call, so an activation that throws is not retried on a
            // later publish.
            candidate.InteractionFeedbackActivated = true;
            try
            {
                captureSession.ActivateInteractionFeedback();
            }
            catch
            {
                // Promotion re-enters the same authority and receives the typed
                // capture failure. Do not expose an overlay for a failed command.
            }
        }

        // The island snapshot waits for the first canonical PCM task to complete successfully, so
        // a faulted or cancelled task never presents it. IslandPresented limits it to a single
        // publish.
        if (!candidate.IslandPresented
            && candidate.FirstCanonicalPcm.Task.IsCompletedSuccessfully)
        {
            candidate.IslandPresented = true;
            PublishSpeculativeSnapshotLocked(candidate);
        }
    }

    private void AuthorizePendingStartFeedback(PendingStart pending)
    {
        SpeculativeCaptureRuntime? candidate;
        lock (_sync)
        {
            // The flag is set under _sync together with reading the transferred candidate; the
            // promotion request is made only after the lock is released.
            pending.FeedbackAuthorized = true;
            candidate = pending.TransferredCandidate;
        }

        if (candidate is not null)
        {
            RequestSpeculativePromotion(candidate);
        }
    }

    private void BeginCandidateResourceCleanupLocked(
        SpeculativeCaptureRuntime candidate)
    {
        // Repeated calls for the same candidate return here, so cleanup is logged, cancelled and
        // queued once.
        if (candidate.ResourceCleanupStarted)
        {
            return;
        }

        candidate.ResourceCleanupStarted = true;
        RecordLocal(
            candidate.Operation.AttemptId,
            DiagnosticStage.Cleanup,
            DiagnosticKind.Started);
        _analyticsFlows[candidate.Operation.AttemptId].BeginStage("mivatro.voice.cleanup");
        // The readiness registration is removed and reset, the work token is cancelled and
        // buffered PCM is cleared, all before the asynchronous cleanup is queued.
        candidate.ReadinessInvalidation.Unregister();
        candidate.ReadinessInvalidation = default;
        candidate.WorkCancellation.Cancel();
        candidate.ClearPcmBestEffort();
        // The completion task is added to _speculativeCleanupTasks before the background cleanup
        // starts, so anything awaiting that collection already sees it.
        _speculativeCleanupTasks.Add(candidate.CleanupCompletion.Task);
        _ = Task.Run(() => CleanupSpeculativeCaptureAsync(candidate));
    }

    private void ReleaseCandidateHold(SpeculativeCaptureRuntime candidate)
    {
        // This is a no-op when no hold gesture is attached; clearing the id first makes any
        // repeated call return here.
        if (candidate.PromotionHoldGestureId is not { } holdGestureId)
        {
            return;
        }

        candidate.PromotionHoldGestureId = null;
        candidate.PromotionHoldLeaseActive = false;
        // The lease is read once into a local, so the background confirmation uses the lease
        // present at release time. A null lease skips the confirmation.
        var lease = _runtimeLease;
        _ = Task.Run(() => lease?.ConfirmHoldLeaseClosed(holdGestureId));
    }

    private DiagnosticContext LocalContext(VoiceAttemptId id)
    {
        lock (_localGate)
        {
            // An unknown id gets a fresh context built from the id alone, and that context is not
            // stored.
            return _localContexts.GetValueOrDefault(
                id.Value,
                new DiagnosticContext(id.Value));
        }
    }

    /// <summary>
    /// A rewrite generation, once one has started, names the event; otherwise the connection
    /// generation does.
    /// </summary>
    private DiagnosticContext LocalContext(VoiceAttemptId id, long? connectionGeneration, long? rewriteGeneration) =>
        LocalContext(id) with { Generation = rewriteGeneration is > 0 ? rewriteGeneration : connectionGeneration };

    private void RecordLocalAudio(
        VoiceAttemptId id,
        int bytes,
        bool sent)
    {
        lock (_localGate)
        {
            // A missing entry starts from the default (0, 0). Sent bytes add to SentBytes and all
            // other bytes to CapturedBytes; for example, (100, 40) plus 20 sent gives (100, 60).
            var current = _localAudioBytes.GetValueOrDefault(id.Value);
            _localAudioBytes[id.Value] = sent
                ? (current.CapturedBytes,
                    current.SentBytes + bytes)
                : (current.CapturedBytes + bytes,
                    current.SentBytes);
        }
    }

    private void RecordLocalCaptureFailure(
        VoiceAttemptId id,
        VoiceCaptureDiagnosticCode? diagnostic)
    {
        // The capture code is mapped to a DiagnosticCode by member name. A null code, a name with
        // no match, or an unnamed value whose numeric string parses but fails IsDefined all fall
        // back to None.
        var code = diagnostic is { } value
                && Enum.TryParse<DiagnosticCode>(value.ToString(), out var mapped)
                && Enum.IsDefined(mapped)
            ? mapped
            : DiagnosticCode.None;
        // This goes straight to _localDiagnostics without FirstLocal, so every capture failure is
        // recorded, including repeats.
        _localDiagnostics.TryRecord(
            new LocalDiagnosticEvent(
                DiagnosticFeature.Dictation,
                DiagnosticStage.Capture,
                DiagnosticKind.Failed,
                LocalContext(id),
                DiagnosticReasons.FromCode(diagnostic?.ToString()),
                Code: code));
    }

    private void RecordLocalOutcomeFailure(
        VoiceAttemptId id,
        VoiceAttemptOutcome outcome,
        bool captureOpened)
    {
        // Microphone unavailability stores its reason in _localFailures. It is staged as Capture
        // if capture had opened and as Readiness otherwise.
        if (outcome is VoiceAttemptMicrophoneUnavailable microphone)
        {
            var reason = DiagnosticReasons.FromCode(
                microphone.Reason.ToString());
            lock (_localGate)
            {
                _localFailures[id.Value] = reason;
            }
            RecordLocal(
                id,
                captureOpened
                    ? DiagnosticStage.Capture
                    : DiagnosticStage.Readiness,
                DiagnosticKind.Failed,
                reason);
            return;
        }
        // Any other outcome that is not VoiceAttemptFailed records nothing.
        if (outcome is not VoiceAttemptFailed failed)
        {
            return;
        }

        var typedReason = DiagnosticReasons.FromCode(
            failed.Reason.ToString());
        var stage = failed.Reason switch
        {
            VoiceAttemptFailureReason.AuthenticationRequired
            or VoiceAttemptFailureReason.MembershipQuotaExceeded =>
                DiagnosticStage.Readiness,
            VoiceAttemptFailureReason.NoAudioBuffersProducedDuringStartup =>
                DiagnosticStage.FirstPcm,
            VoiceAttemptFailureReason.CaptureStopTimeout =>
                DiagnosticStage.CaptureStop,
            _ => DiagnosticStage.Protocol,
        };
        // A reason that maps to DiagnosticReason.Timeout is recorded as TimedOut rather than
        // Failed.
        RecordLocal(
            id,
            stage,
            typedReason == DiagnosticReason.Timeout
                ? DiagnosticKind.TimedOut
                : DiagnosticKind.Failed,
            typedReason);
    }

    private void RecordLocalSummary(VoiceAttemptId id)
    {
        KeyValuePair<DiagnosticCode, long>[] notes;
        var bytes = default((long CapturedBytes, long SentBytes));
        lock (_localGate)
        {
            // Counts are snapshotted under the lock and recorded outside it. An attempt with no
            // entries, including an evicted one, still emits both byte notes, with a value of
            // zero.
            notes = _localNoteCounts.GetValueOrDefault(id.Value)?.ToArray()
                ?? [];
            bytes = _localAudioBytes.GetValueOrDefault(id.Value);
        }
        foreach (var note in notes)
        {
            _localDiagnostics.TryRecord(
                new LocalDiagnosticEvent(
                    DiagnosticFeature.Dictation,
                    DiagnosticStage.Delivery,
                    DiagnosticKind.Note,
                    LocalContext(id),
                    DiagnosticReason.None,
                    null,
                    note.Value,
                    Code: note.Key));
        }
        _localDiagnostics.TryRecord(
            new LocalDiagnosticEvent(
                DiagnosticFeature.Dictation,
                DiagnosticStage.Delivery,
                DiagnosticKind.Note,
                LocalContext(id),
                DiagnosticReason.None,
                null,
                bytes.CapturedBytes,
                Code: DiagnosticCode.AudioQueuedBytes));
        _localDiagnostics.TryRecord(
            new LocalDiagnosticEvent(
                DiagnosticFeature.Dictation,
                DiagnosticStage.Delivery,
                DiagnosticKind.Note,
                LocalContext(id),
                DiagnosticReason.None,
                null,
                bytes.SentBytes,
                Code: DiagnosticCode.AudioSentBytes));
    }

    private bool FirstLocal(Guid id, string key)
    {
        lock (_localGate)
        {
            if (!_localSeen.TryGetValue(id, out var values))
            {
                values = [];
                _localSeen.Add(id, values);
                _localOrder.Enqueue(id);
                _localStarted[id] = _timeProvider.GetTimestamp();
                // Tracking is bounded to 256 ids in first-seen order. An evicted id that shows up
                // again is treated as new, so its events can repeat and its start time resets.
                while (_localOrder.Count > 256)
                {
                    var old = _localOrder.Dequeue();
                    _localSeen.Remove(old);
                    _localFailures.Remove(old);
                    _localStarted.Remove(old);
                    _localContexts.Remove(old);
                    _localNoteCounts.Remove(old);
                    _localAudioBytes.Remove(old);
                }
            }
            // This returns true only the first time the key is added for the id.
            return values.Add(key);
        }
    }

    private void RecordLocal(
        VoiceAttemptId id,
        DiagnosticStage stage,
        DiagnosticKind kind,
        DiagnosticReason reason = DiagnosticReason.None,
        long? generation = null,
        DiagnosticCode code = DiagnosticCode.None)
    {
        // Every terminal Operation kind shares one key, so only the first terminal event per
        // attempt is recorded. Other events are deduplicated on stage, kind, reason and
        // generation.
        var suffix = stage == DiagnosticStage.Operation
            && DiagnosticPathCatalog.IsTerminal(kind)
                ? "operation_terminal"
                : $"{stage}:{kind}:{reason}:{generation}";
        if (!FirstLocal(id.Value, suffix))
        {
            return;
        }
        long elapsed;
        lock (_localGate)
        {
            // Elapsed time counts from the first sighting in FirstLocal. A missing start entry
            // falls back to now, giving about zero, and Math.Max clamps negative values to zero.
            var current = (long)_timeProvider
                .GetElapsedTime(
                    _localStarted.GetValueOrDefault(
                        id.Value,
                        _timeProvider.GetTimestamp()))
                .TotalMilliseconds;
            elapsed = Math.Max(0, current);
        }
        _localDiagnostics.TryRecord(
            new LocalDiagnosticEvent(
                DiagnosticFeature.Dictation,
                stage,
                kind,
                LocalContext(id) with { Generation = generation },
                reason,
                elapsed,
                Code: code));
    }

    private void RecordLocalCommand(
        RuntimeKeyboardCommandEnvelope envelope,
        DiagnosticKind kind,
        DiagnosticReason reason = DiagnosticReason.None,
        KeyboardRejectionReason rejection = default)
    {
        // Command events key on the command id, which shares the same 256-entry FirstLocal window
        // as attempt ids.
        var context = new DiagnosticContext(
            envelope.CommandId,
            GestureId: envelope.GestureId,
            CommandId: envelope.CommandId,
            Generation: envelope.HelperInstanceGeneration,
            CommandSequence: envelope.CommandSequence);
        // Events are deduplicated on command and kind only, so a second event of the same kind is
        // dropped even if it carries a different reason.
        if (!FirstLocal(envelope.CommandId, kind.ToString()))
        {
            return;
        }
        var details = new KeyboardDiagnosticDetails(
            rejection,
            envelope.ConsumerId,
            envelope.ConsumerGeneration,
            envelope.EngineEpoch,
            envelope.KeyboardRevision,
            envelope.ControlRevision,
            envelope.RuntimeRevision,
            envelope.RuntimePolicyGeneration,
            envelope.EmittedAtMonotonic.Ticks,
            envelope.DeadlineMonotonic.Ticks);
        // Each command produces two events. At the Operation stage, a Completed kind with a reason
        // becomes Rejected; the Admission event keeps the original kind.
        _localDiagnostics.TryRecord(
            new LocalDiagnosticEvent(
                DiagnosticFeature.Keyboard,
                DiagnosticStage.Operation,
                kind == DiagnosticKind.Completed
                    && reason != DiagnosticReason.None
                        ? DiagnosticKind.Rejected
                        : kind,
                context,
                reason,
                Keyboard: details));
        _localDiagnostics.TryRecord(
            new LocalDiagnosticEvent(
                DiagnosticFeature.Keyboard,
                DiagnosticStage.Admission,
                kind,
                context,
                reason,
                Keyboard: details));
    }
}
