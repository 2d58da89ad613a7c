/*
 * Routes voice-capture and engine events for the coordinator. An unpromoted speculative candidate
 * buffers its PCM under `_sync`. Once promoted, its events take the normal path, where PCM goes
 * into the active attempt's audio queue and every other capture event is posted to the event
 * engine. `ApplyEngineEventAsync` dispatches posted engine events by type, and
 * `HandleDroppedEngineEvent` completes the completion source of a dropped event so its waiter
 * still gets a result. Handlers share `_sync`, `_activeAttempt` and `_speculativeCandidates`, and
 * they re-check identity, generation and outcome under the lock before acting, so stale events are
 * ignored.
 */
using System.Collections.Immutable;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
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
    /// Takes one capture event for a speculative candidate. Under `_sync` it reads `Promoted` and,
    /// for an unpromoted candidate, either buffers PCM or stops. After the lock is released, a
    /// promoted candidate's event goes through `PublishCaptureEventAsync`, and a capture failure
    /// starts the candidate's failure and cancellation path.
    /// </summary>
    private async ValueTask PublishSpeculativeCaptureEventAsync(
        SpeculativeCaptureRuntime candidate,
        VoiceCaptureEvent captureEvent,
        CancellationToken cancellationToken)
    {
        // Read inside the lock so that the branch taken after the lock matches the state seen by
        // the checks inside it.
        bool promoted;
        lock (_sync)
        {
            promoted = candidate.Promoted;
            if (!promoted)
            {
                // The event is dropped silently in any of these cases: the candidate is no longer
                // the registered one for its gesture (`ReferenceEquals` catches a replacement with
                // the same `GestureId`), the capture identity differs, cancellation is scheduled
                // or requested, or capture stop has completed.
                if (!_speculativeCandidates.TryGetValue(candidate.Candidate.GestureId, out var current)
                    || !ReferenceEquals(current, candidate)
                    || candidate.CaptureIdentity != captureEvent.Identity
                    || candidate.CancellationScheduled
                    || candidate.WorkCancellation.IsCancellationRequested
                    || candidate.CaptureStopCompleted)
                {
                    return;
                }

                if (captureEvent is VoiceCapturePcmEvent pcm)
                {
                    // If the canonical copy fails, the event is dropped here without failing the
                    // candidate.
                    if (!TryCopyCanonicalPcm(pcm.Pcm16, candidate.Diagnostics, out var buffered))
                    {
                        return;
                    }

                    candidate.Pcm.Enqueue(buffered);
                    // `TrySetResult` succeeds only the first time, so the "first_pcm" trace is
                    // recorded once per candidate.
                    if (candidate.FirstCanonicalPcm.TrySetResult())
                    {
                        VoiceStartupTrace.Record("first_pcm", candidate.Candidate.GestureId, candidate.Operation.AttemptId.Value, _timeProvider);
                    }

                    TryPublishCandidateFeedbackLocked(candidate);
                }
            }
        }

        // The forward is awaited outside the lock because it may post to the event engine.
        if (promoted)
        {
            await PublishCaptureEventAsync(captureEvent, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Unpromoted PCM was already buffered or dropped inside the lock.
        if (captureEvent is VoiceCapturePcmEvent)
        {
            return;
        }

        // Records the local failure and maps the diagnostic to an outcome. It stores that outcome
        // on the candidate, reports readiness feedback if any, and then schedules cancellation
        // with `CandidateCaptureFailed`.
        if (captureEvent is VoiceCaptureFailedEvent failed)
        {
            RecordLocalCaptureFailure(candidate.Operation.AttemptId, failed.Diagnostic);
            var failure = SpeculativeFailureForCapture(failed.Diagnostic);
            PrepareSpeculativeCaptureFailure(candidate, failure);
            if (failed.ReadinessFeedback is { } readiness)
            {
                await ReportReadinessFailureAsync(candidate, readiness).ConfigureAwait(false);
            }

            await CancelSpeculativeCaptureAsync(candidate, DiagnosticCode.CandidateCaptureFailed, failure).ConfigureAwait(false);
            return;
        }

        // Any other capture event for an unpromoted candidate completes without effect.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a non-terminal snapshot for a candidate: phase `Finishing` once promotion finish is
    /// requested, otherwise `RecordingCandidate`. The "presentation_submitted" trace is recorded
    /// only when `TryPublish` reports success.
    /// </summary>
    private void PublishSpeculativeSnapshotLocked(SpeculativeCaptureRuntime candidate)
    {
        var attemptId = candidate.Operation.AttemptId;
        var owner = candidate.Operation.OwnerGeneration;
        // Pre-increment, so if the revision was 3 this snapshot carries 4 and the stored value
        // becomes 4, keeping revisions rising per candidate.
        var revision = ++candidate.PresentationRevision;
        var snapshot = new VoiceAttemptSnapshot(
            attemptId,
            owner,
            revision,
            candidate.Candidate.ConsumerGeneration,
            candidate.Operation.AccountBinding,
            candidate.PromotionFinishRequested ? VoiceAttemptPhase.Finishing : VoiceAttemptPhase.RecordingCandidate,
            string.Empty,
            0,
            false,
            true,
            false,
            false,
            null,
            false,
            false,
            1,
            false,
            candidate.StartSource);

        if (TryPublish(() => _snapshotPublisher.TryPublish(snapshot)))
        {
            VoiceStartupTrace.Record("presentation_submitted", candidate.Candidate.GestureId, candidate.Operation.AttemptId.Value, _timeProvider);
        }
    }

    /// <summary>
    /// Only schedules cancellation. The returned task is already complete, so awaiting it does not
    /// wait for the cancellation itself.
    /// </summary>
    private Task CancelSpeculativeCaptureAsync(SpeculativeCaptureRuntime candidate, DiagnosticCode terminationCause, VoiceAttemptOutcome? outcome = null)
    {
        ScheduleSpeculativeCancellation(candidate, terminationCause, outcome);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Publishes at most one terminal snapshot per candidate. It does nothing when feedback is not
    /// authorized, a terminal was already presented, or the candidate's owner generation is not
    /// `_nextOwnerGeneration`.
    /// </summary>
    private void PublishSpeculativeTerminationLocked(SpeculativeCaptureRuntime candidate)
    {
        if (!candidate.FeedbackAuthorized
            || candidate.TerminalPresented
            || candidate.Operation.OwnerGeneration != _nextOwnerGeneration)
        {
            return;
        }

        var promoted = IsCandidateFeedbackCurrentLocked(candidate);
        // If the island was never presented, a terminal is shown only for a feedback-current
        // candidate whose outcome is set and is not a cancellation. For example, a never-presented
        // candidate holding `VoiceAttemptCancelled` publishes nothing.
        if (!candidate.IslandPresented && (!promoted || candidate.TerminalOutcome is null or VoiceAttemptCancelled))
        {
            return;
        }

        // Set before publishing, so a failed `TryPublish` is not retried by a later call.
        candidate.TerminalPresented = true;
        // A candidate that is not feedback-current always shows `VoiceAttemptCancelled`. A current
        // one shows its `TerminalOutcome`, or a cancellation when that is null.
        var snapshot = new VoiceAttemptSnapshot(
            candidate.Operation.AttemptId,
            candidate.Operation.OwnerGeneration,
            ++candidate.PresentationRevision,
            candidate.Candidate.ConsumerGeneration,
            candidate.Operation.AccountBinding,
            VoiceAttemptPhase.Terminal,
            string.Empty,
            0,
            false,
            false,
            false,
            false,
            promoted ? candidate.TerminalOutcome ?? new VoiceAttemptCancelled() : new VoiceAttemptCancelled(),
            true,
            candidate.ResourcesCleaned,
            1,
            false,
            candidate.StartSource);
        TryPublish(() => _snapshotPublisher.TryPublish(snapshot));
    }

    /// <summary>
    /// `DeviceInvalidated` and `EndpointInactive` both map to a `DeviceInvalidated` microphone
    /// reason. No buffers during startup maps to a failure rather than microphone-unavailable. Null
    /// or any unlisted code maps to `StreamFailed`.
    /// </summary>
    private static VoiceAttemptOutcome SpeculativeFailureForCapture(VoiceCaptureDiagnosticCode? diagnostic)
        => diagnostic switch
        {
            VoiceCaptureDiagnosticCode.AccessDenied => new VoiceAttemptMicrophoneUnavailable(VoiceMicrophoneUnavailableReason.AccessDenied),
            VoiceCaptureDiagnosticCode.DeviceBusy => new VoiceAttemptMicrophoneUnavailable(VoiceMicrophoneUnavailableReason.DeviceBusy),
            VoiceCaptureDiagnosticCode.DeviceInvalidated or VoiceCaptureDiagnosticCode.EndpointInactive => new VoiceAttemptMicrophoneUnavailable(VoiceMicrophoneUnavailableReason.DeviceInvalidated),
            VoiceCaptureDiagnosticCode.AudioServiceUnavailable => new VoiceAttemptMicrophoneUnavailable(VoiceMicrophoneUnavailableReason.AudioServiceUnavailable),
            VoiceCaptureDiagnosticCode.UnsupportedFormat => new VoiceAttemptMicrophoneUnavailable(VoiceMicrophoneUnavailableReason.UnsupportedFormat),
            VoiceCaptureDiagnosticCode.EndpointInitializationFailed => new VoiceAttemptMicrophoneUnavailable(VoiceMicrophoneUnavailableReason.EndpointInitializationFailed),
            VoiceCaptureDiagnosticCode.NoAudioBuffersProducedDuringStartup => new VoiceAttemptFailed(VoiceAttemptFailureReason.NoAudioBuffersProducedDuringStartup),
            _ => new VoiceAttemptFailed(VoiceAttemptFailureReason.StreamFailed)
        };

    /// <summary>
    /// Acts only while the candidate is unpromoted and still registered for its gesture. `??=`
    /// keeps the first outcome stored. The readiness registration is unregistered and reset to
    /// `default`, so a later `Unregister` acts on an empty registration.
    /// </summary>
    private void PrepareSpeculativeCaptureFailure(SpeculativeCaptureRuntime candidate, VoiceAttemptOutcome outcome)
    {
        lock (_sync)
        {
            if (!candidate.Promoted && _speculativeCandidates.TryGetValue(candidate.Candidate.GestureId, out var current) && ReferenceEquals(current, candidate))
            {
                candidate.TerminalOutcome ??= outcome;
                candidate.ReadinessInvalidation.Unregister();
                candidate.ReadinessInvalidation = default;
            }
        }
    }

    /// <summary>
    /// Races the first canonical PCM against a delay for the time left in `FirstPcmTimeout`, and
    /// fails the attempt with `NoAudioBuffersProducedDuringStartup` if the delay wins.
    /// </summary>
    private async Task WatchForFirstPcmAsync(AttemptRuntime attempt)
    {
        try
        {
            var firstPcm = attempt.FirstCanonicalPcm.Task;
            // Linked to the attempt's work token so that cancelling the attempt also ends the
            // delay. It is cancelled after `WhenAny` to stop the timer once either task finishes.
            using var watchdogCancellation = CancellationTokenSource.CreateLinkedTokenSource(attempt.WorkCancellation.Token);
            // `??=` keeps the first start time on the attempt, so a rerun resumes the original
            // window. For example, with a 3 s timeout and 1 s already elapsed, the delay is 2 s.
            // Once elapsed passes the timeout, the delay is clamped to zero.
            var start = attempt.FirstPcmWatchdogStartedTimestamp ??= _timeProvider.GetTimestamp();
            var elapsed = _timeProvider.GetElapsedTime(start, _timeProvider.GetTimestamp());
            var remaining = _options.FirstPcmTimeout - elapsed;
            var watchdog = Task.Delay(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero, _timeProvider, watchdogCancellation.Token);
            var winner = await Task.WhenAny(firstPcm, watchdog).ConfigureAwait(false);
            watchdogCancellation.Cancel();
            // A PCM win or attempt cancellation ends the watch quietly.
            if (winner == firstPcm || attempt.WorkCancellation.IsCancellationRequested)
            {
                return;
            }

            lock (_sync)
            {
                // Re-checked under the lock because PCM, an outcome or a newer attempt may have
                // arrived between the timeout and taking the lock.
                if (!IsCurrentLocked(attempt) || attempt.Snapshot.Outcome is not null || firstPcm.IsCompleted)
                {
                    return;
                }

                attempt.Diagnostics.Add(VoiceCaptureDiagnosticCode.NoAudioBuffersProducedDuringStartup.ToString());
                ClaimFailedLocked(attempt, VoiceAttemptFailureReason.NoAudioBuffersProducedDuringStartup);
            }
        }
        catch (OperationCanceledException) when (attempt.WorkCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // An unexpected error fails the attempt as `StreamFailed` and records the exception
            // type name. `OperationCanceledException` is swallowed only when the attempt's work
            // was cancelled.
            lock (_sync)
            {
                attempt.Diagnostics.Add("first_pcm_watchdog_failed:" + exception.GetType().Name);
                ClaimFailedLocked(attempt, VoiceAttemptFailureReason.StreamFailed);
            }
        }
    }

    /// <summary>
    /// Waits for a connection open that is no longer wanted, then closes and disposes any
    /// connection it produced. Each step swallows its own exceptions, so dispose still runs if
    /// close throws, and a failed open or a null connection ends quietly.
    /// </summary>
    private static async Task QuarantineLateConnectionAsync(Task<TranscriptionConnectionOpenResult> connectionTask)
    {
        try
        {
            var result = await connectionTask.ConfigureAwait(false);
            if (result.Connection is not { } connection)
            {
                return;
            }

            try
            {
                await connection.CloseAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }

            try
            {
                await connection.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// For PCM, the active attempt is chosen only if its capture identity matches, it has no
    /// outcome, and it is accepting PCM. When the session is a `VoiceCaptureLifecycleSupervisor`,
    /// that supervisor must also accept the identity; other sessions pass because `?.` yields null,
    /// which is not `false`.
    /// </summary>
    private async ValueTask PublishCaptureEventAsync(VoiceCaptureEvent captureEvent, CancellationToken cancellationToken)
    {
        if (captureEvent is VoiceCapturePcmEvent pcm)
        {
            AttemptRuntime? attempt;
            lock (_sync)
            {
                var active = _activeAttempt;
                attempt = active is not null
                    && active.CaptureIdentity == pcm.Identity
                    && active.Snapshot.Outcome is null
                    && active.AcceptingPcm
                    && (active.CaptureSession as VoiceCaptureLifecycleSupervisor)?.Accepts(pcm.Identity) != false
                    ? active
                    : null;
            }

            if (attempt is null || attempt.AudioInputQueue.IsCompleted)
            {
                return;
            }

            // `ToArray` copies the samples so the queued event does not depend on the caller's
            // buffer.
            var buffered = new VoiceCapturePcmEvent(pcm.Identity, pcm.Pcm16.ToArray());
            // A failed enqueue on a queue that is not completed means it is full. An overflow
            // event is then posted without awaiting, and the failure is handled later on the
            // engine side.
            if (!attempt.AudioInputQueue.TryEnqueue(buffered) && !attempt.AudioInputQueue.IsCompleted)
            {
                _eventEngine.PostAsync(new VoiceEngineCaptureOverflowEvent(attempt.Identity), CancellationToken.None);
            }

            return;
        }

        // Non-PCM capture events go through the engine with the caller's token.
        await _eventEngine.PostAsync(new VoiceEngineCaptureEvent(captureEvent), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// An event without identity is current as long as the coordinator is not disposed. An
    /// identified event must match the active attempt. A connection generation of 0 matches any
    /// generation, and any other value must equal the attempt's.
    /// </summary>
    private bool IsCurrentEngineEvent(VoiceEngineEvent engineEvent)
    {
        lock (_sync)
        {
            if (engineEvent.Identity is null)
            {
                return !_disposed;
            }

            var active = _activeAttempt;
            if (active is null || active.Identity != engineEvent.Identity)
            {
                return false;
            }

            return engineEvent.ConnectionGeneration == 0
                || active.ConnectionGeneration == engineEvent.ConnectionGeneration;
        }
    }

    /// <summary>
    /// Unknown event types complete without effect.
    /// </summary>
    private ValueTask ApplyEngineEventAsync(VoiceEngineEvent engineEvent)
        => engineEvent switch
        {
            VoiceEngineCaptureEvent captureEvent => ApplyCaptureEventAsync(captureEvent.Capture, CancellationToken.None),
            VoiceEngineCaptureOverflowEvent overflow => ApplyCaptureOverflowEventAsync(overflow),
            VoiceEngineTranscriptionEvent transcriptionEvent => ApplyTranscriptionEventAsync(transcriptionEvent.Event),
            VoiceEngineBarrierEvent barrier => CompleteEngineBarrierAsync(barrier),
            VoiceEngineCommandEvent command => ApplyCommandEventAsync(command),
            VoiceEngineOperationEvent operation => ApplyOperationEventAsync(operation),
            VoiceEngineManualStartEvent manualStart => ApplyManualStartEventAsync(manualStart),
            VoiceEngineReceiverFailureEvent receiverFailure => ApplyReceiverFailureEventAsync(receiverFailure),
            VoiceEngineFinishBoundaryFailureEvent finishFailure => ApplyFinishBoundaryFailureEventAsync(finishFailure),
            _ => ValueTask.CompletedTask
        };

    /// <summary>
    /// Adds `BufferCapacityExceeded` under the lock, then fails the attempt as `StreamFailed`
    /// through the non-locked `ClaimFailed` after releasing it. An overflow for a non-active
    /// identity is ignored.
    /// </summary>
    private ValueTask ApplyCaptureOverflowEventAsync(VoiceEngineCaptureOverflowEvent overflow)
    {
        AttemptRuntime? owned = null;
        lock (_sync)
        {
            var active = _activeAttempt;
            if (active is not null && active.Identity == overflow.Identity)
            {
                owned = active;
                owned.Diagnostics.Add(VoiceCaptureDiagnosticCode.BufferCapacityExceeded.ToString());
            }
        }

        if (owned is not null)
        {
            ClaimFailed(owned, VoiceAttemptFailureReason.StreamFailed);
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Gives each dropped event's waiter a negative result so it does not wait forever. Commands
    /// get a `Rejected` acknowledgement, operations and barriers get `false`, and manual starts get
    /// `RejectedStopped`. Other event types need nothing.
    /// </summary>
    private void HandleDroppedEngineEvent(VoiceEngineEvent engineEvent)
    {
        switch (engineEvent)
        {
            case VoiceEngineCommandEvent command:
                lock (_sync)
                {
                    command.Completion.TrySetResult(Acknowledge(
                        command.Envelope,
                        GateForRejectedEnvelopeLocked(command.Envelope),
                        RuntimeKeyboardAcknowledgementOutcome.Rejected));
                }
                break;
            case VoiceEngineOperationEvent operation:
                operation.Completion.TrySetResult(false);
                break;
            case VoiceEngineManualStartEvent manualStart:
                manualStart.Completion.TrySetResult(RejectManualStart(manualStart.Request, VoiceManualStartResult.RejectedStopped));
                break;
            case VoiceEngineBarrierEvent barrier:
                barrier.Completion.TrySetResult(false);
                break;
        }
    }

    /// <summary>
    /// A barrier that is applied completes with true, while a dropped one completes with false.
    /// </summary>
    private static ValueTask CompleteEngineBarrierAsync(VoiceEngineBarrierEvent barrier)
    {
        barrier.Completion.TrySetResult(true);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The waiter receives the acknowledgement only after command handling finishes.
    /// </summary>
    private async ValueTask ApplyCommandEventAsync(VoiceEngineCommandEvent command)
    {
        var acknowledgement = await HandleCommandCoreAsync(command.Envelope, command.GenerationLifetimeCancellation).ConfigureAwait(false);
        command.Completion.TrySetResult(acknowledgement);
    }

    /// <summary>
    /// Runs the requested finish, cancel or undo for the event's attempt id. An unknown kind
    /// reports false.
    /// </summary>
    private ValueTask ApplyOperationEventAsync(VoiceEngineOperationEvent operation)
    {
        var result = operation.Kind switch
        {
            VoiceEngineOperationKind.Finish => RequestFinishCore(operation.Identity.AttemptId),
            VoiceEngineOperationKind.Cancel => RequestCancelCore(operation.Identity.AttemptId),
            VoiceEngineOperationKind.Undo => RequestUndoCore(operation.Identity.AttemptId),
            _ => false
        };
        operation.Completion.TrySetResult(result);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Works in two lock phases with a pending-completion replay between them. If a replay is
    /// already running, only the first failure is stored for later and the method returns. When a
    /// completion is pending and the connection holds an authoritative completion, an in-flight
    /// finish send is marked as awaiting that completion and the replay runs outside the lock.
    /// </summary>
    internal ValueTask ApplyReceiverFailureEventAsync(VoiceEngineReceiverFailureEvent receiverFailure)
    {
        AttemptRuntime active;
        bool receiverFinishCompletionAlreadyEstablished;
        bool postCompletedFailure;
        lock (_sync)
        {
            var current = _activeAttempt;
            if (current is null || current.Identity != receiverFailure.Identity)
            {
                return ValueTask.CompletedTask;
            }

            active = current;
            if (active.PendingCompletionReplayInProgress)
            {
                active.PendingReceiverFailure ??= receiverFailure;
                return ValueTask.CompletedTask;
            }
            receiverFinishCompletionAlreadyEstablished =
                active.PendingCompleted is not null && active.Connection?.HasAuthoritativeCompletion == true;
            if (receiverFinishCompletionAlreadyEstablished && active.FinishSendState == VoiceFinishSendState.InFlight)
            {
                RecordLocal(active.Identity.AttemptId, DiagnosticStage.FinishSend, DiagnosticKind.Failed, DiagnosticReason.Network);
                active.FinishSendState = VoiceFinishSendState.FailedAwaitingAuthoritativeCompletion;
            }
        }
        // The replay runs outside `_sync`.
        if (receiverFinishCompletionAlreadyEstablished)
            ReplayPendingCompletionEvents(active);

        // Identity is checked again because the replay may have finished or replaced the active
        // attempt.
        lock (_sync)
        {
            var current = _activeAttempt;
            if (current is null || current.Identity != receiverFailure.Identity)
            {
                return ValueTask.CompletedTask;
            }

            active = current;
            postCompletedFailure = active.HasCompleted;
            active.Diagnostics.Add(postCompletedFailure ? "post_completed_receiver_failed" : "receiver_failed");
            // After completion, a receiver failure only fails a selected auto rewrite. A
            // correlation mismatch adds a diagnostic but does not stop the failure result. The
            // error code defaults to "connection_closed", and `TrySetResult` leaves an existing
            // rewrite result unchanged.
            if (postCompletedFailure && active.AutoRewriteSelected)
            {
                if (receiverFailure.RewriteCorrelation is { } correlation && !AcceptWsRewriteIds(
                    active, correlation.SessionId, correlation.RewriteRequestId, correlation.ServerRequestId))
                {
                    active.Diagnostics.Add("invalid_ws_rewrite_failure_correlation");
                }
                active.WsRewriteTerminal.TrySetResult(new TranscriptionRewriteFailed(receiverFailure.DiagnosticCode ?? "connection_closed"));
            }
        }

        // Before completion, a receiver failure fails the whole attempt.
        if (!postCompletedFailure)
        {
            ClaimFailed(active, VoiceAttemptFailureReason.StreamFailed);
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Ignores finish-boundary failures from another attempt, an older connection generation, or an
    /// attempt that already has an outcome.
    /// </summary>
    private ValueTask ApplyFinishBoundaryFailureEventAsync(VoiceEngineFinishBoundaryFailureEvent finishFailure)
    {
        AttemptRuntime? completeAfterFailure = null;
        lock (_sync)
        {
            var active = _activeAttempt;
            if (active is null || active.Identity != finishFailure.Identity
                || active.ConnectionGeneration != finishFailure.Generation || active.Snapshot.Outcome is not null)
            {
                return ValueTask.CompletedTask;
            }

            // This flag is true when the reason is `StreamFailed`, and only then is an in-flight
            // finish send marked `Failed`.
            var timeout = finishFailure.Reason == VoiceAttemptFailureReason.StreamFailed;
            if (timeout && active.FinishSendState == VoiceFinishSendState.InFlight)
            {
                active.FinishSendState = VoiceFinishSendState.Failed;
            }

            // Once completed, the only effect is failing a selected auto rewrite that has no
            // authoritative rewrite terminal.
            if (active.HasCompleted)
            {
                if (timeout && active.AutoRewriteSelected && active.Connection?.HasAuthoritativeRewriteTerminal != true)
                {
                    active.WsRewriteTerminal.TrySetResult(new TranscriptionRewriteFailed("finish_send_failed"));
                }
                return ValueTask.CompletedTask;
            }

            // With an authoritative completion on the connection, the failure reason is deferred
            // rather than claimed, and any pending completion is replayed outside the lock.
            // Without one, the attempt fails at once with the event's reason.
            if (active.Connection?.HasAuthoritativeCompletion == true)
            {
                active.DeferredFinishFailure = finishFailure.Reason;
                if (active.FinishSendState is VoiceFinishSendState.InFlight or VoiceFinishSendState.Failed)
                {
                    active.FinishSendState = VoiceFinishSendState.FailedAwaitingAuthoritativeCompletion;
                }
                active.Diagnostics.Add(timeout ? "finish_send_failed_awaiting_completed" : "finish_timeout_awaiting_completed");
                if (active.PendingCompleted is not null)
                {
                    completeAfterFailure = active;
                }
            }
            else
            {
                ClaimFailedLocked(active, finishFailure.Reason);
            }
        }

        if (completeAfterFailure is not null)
            ReplayPendingCompletionEvents(completeAfterFailure);

        return ValueTask.CompletedTask;
    }
}
