/*
 * Ends a voice attempt. It finishes capture and the transcription stream, handles a user cancel
 * with an undo window, runs the rewrite that follows completion, and builds analytics properties
 * for finished attempts. State is shared through each AttemptRuntime and guarded by _sync. Because
 * other threads can cancel, replace or finish the attempt, every step re-checks IsCurrentLocked
 * and Snapshot.Outcome after any await. Finishing moves audio in a fixed order: capture stop,
 * input queue, frame tail, sender, finish message, completion wait. A RewriteGeneration counter
 * makes older rewrite work fail CanProcessCompletedLocked once a cancel or a new start bumps it.
 */
using System.Collections.Immutable;
using System.Threading.Channels;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public sealed partial class VoiceAttemptCoordinator
    : IRuntimeKeyboardIntentSink, IRuntimeKeyboardCommandIdentitySink, IVoiceAttemptStateSource,
      IVoiceAttemptCommands, IVoiceAttemptLifecycle, IVoiceRootLifecycle, IVoiceDeliveryResultSink,
      IVoiceOverlayKeyboardBridge, IRuntimeKeyboardCandidateSink, IOverlayDismissRequestSink, IAsyncDisposable
{
    /// <summary>
    /// The order matters: capture must have stopped before the input queue completes, and the
    /// sender must drain before SendFinishAsync, so the finish message always follows the last
    /// audio bytes.
    /// </summary>
    private async Task FinishAttemptAsync(AttemptRuntime attempt)
    {
        // Declared outside the try so the catch blocks can still reach a send task whose wait they
        // abandoned.
        Task? finishSend = null;
        try
        {
            IVoiceCaptureSession capture;
            ITranscriptionConnection connection;
            lock (_sync)
            {
                // With no current attempt, capture session or connection there is nothing to
                // finish, so the method returns without posting any failure.
                if (!IsCurrentLocked(attempt) || attempt.CaptureSession is null || attempt.Connection is null) return;
                capture = attempt.CaptureSession;
                connection = attempt.Connection;
            }
            // Work cancellation here lands in the first catch, where cancellation wins and no
            // failure event is posted.
            await EnsureCaptureStopStarted(attempt, capture).WaitAsync(attempt.WorkCancellation.Token).ConfigureAwait(false);
            // Only a VoiceCaptureLifecycleSupervisor reports a stop timeout. Any other capture
            // type is never treated as timed out here.
            if ((capture as VoiceCaptureLifecycleSupervisor)?.StopTimedOut == true)
            {
                lock (_sync)
                {
                    // The diagnostic and failure are recorded only if this attempt is still
                    // current. Either way the method returns without draining audio or sending
                    // finish.
                    if (IsCurrentLocked(attempt))
                    {
                        attempt.Diagnostics.Add(VoiceCaptureDiagnosticCode.CaptureStopTimeout.ToString());
                        ClaimFailedLocked(attempt, VoiceAttemptFailureReason.CaptureStopTimeout);
                    }
                }
                return;
            }
            // Capture has stopped, so completing the input queue lets AudioInputTask end after it
            // has consumed the frames still queued.
            attempt.AudioInputQueue.Complete();
            lock (_sync)
            {
                if (_analyticsFlows.TryGetValue(attempt.Identity.AttemptId, out var analytics))
                {
                    analytics.Mark("audio_drain");
                }
            }
            if (attempt.AudioInputTask is not null) await attempt.AudioInputTask.WaitAsync(attempt.WorkCancellation.Token).ConfigureAwait(false);
            // Flushing processes events raised during the drain, so the Outcome check below sees
            // any failure or cancel they claimed.
            await _eventEngine.FlushAsync(attempt.Identity, attempt.WorkCancellation.Token).ConfigureAwait(false);
            lock (_sync)
            {
                if (!IsCurrentLocked(attempt) || attempt.Snapshot.Outcome is not null) return;
                // Frames still buffered are pushed to the sender as one tail. If the sender
                // rejects them, the attempt fails as StreamFailed.
                var tail = attempt.AudioFrames.Drain();
                if (tail is not null && !AcceptSenderPcmLocked(attempt, tail))
                {
                    ClaimFailed(attempt, VoiceAttemptFailureReason.StreamFailed);
                    return;
                }
                // Cleared after the tail so no later PCM reaches the sender once its queue is
                // completed.
                attempt.AcceptingPcm = false;
            }
            attempt.SenderQueue.Complete();
            // Awaiting the sender task confirms every queued audio chunk was handed to the
            // connection before the finish message.
            if (attempt.SenderTask is not null) await attempt.SenderTask.WaitAsync(attempt.WorkCancellation.Token).ConfigureAwait(false);
            lock (_sync)
            {
                if (!IsCurrentLocked(attempt) || attempt.Snapshot.Outcome is not null) return;
                // InFlight tells the catch blocks that the finish was started, which decides which
                // diagnostic they record.
                attempt.FinishSendState = VoiceFinishSendState.InFlight;
                if (_analyticsFlows.TryGetValue(attempt.Identity.AttemptId, out var analytics))
                {
                    analytics.Mark("audio_drained");
                    analytics.Mark("finish_send");
                }
                RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.FinishSend, DiagnosticKind.Started);
                attempt.InternalPhase = VoiceAttemptInternalPhase.AwaitingCompleted;
            }
            // One deadline token, linked to work cancellation, bounds both the finish send and the
            // completion wait. A timeout in either reaches the second catch.
            using var deadline = _deadlineFactory.Create(attempt.Identity, VoiceAttemptDeadlineKind.TranscriptionFinish, attempt.WorkCancellation.Token);
            finishSend = connection.SendFinishAsync(deadline.Cancellation);
            await finishSend.WaitAsync(deadline.Cancellation).ConfigureAwait(false);
            RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.FinishSend, DiagnosticKind.Completed);
            var replayCompleted = false;
            lock (_sync)
            {
                if (_analyticsFlows.TryGetValue(attempt.Identity.AttemptId, out var analytics))
                {
                    analytics.Mark("finish_sent");
                }
                // Only InFlight advances to Succeeded, so a state another path changed in the
                // meantime is left as it is.
                if (attempt.FinishSendState == VoiceFinishSendState.InFlight) attempt.FinishSendState = VoiceFinishSendState.Succeeded;
                // A Completed event that arrived before the finish was confirmed is held in
                // PendingCompleted and replayed after the lock is released.
                replayCompleted = attempt.PendingCompleted is not null;
            }
            if (replayCompleted) ReplayPendingCompletionEvents(attempt);
            // Waits for the transcription's completion under the same deadline that bounded the
            // send.
            await attempt.CompletedSignal.Task.WaitAsync(deadline.Cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (attempt.WorkCancellation.IsCancellationRequested)
        {
            // Cancellation wins.
            if (attempt.FinishSendState == VoiceFinishSendState.InFlight) RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.FinishSend, DiagnosticKind.Cancelled, reason: DiagnosticReason.Cancelled);
            // The abandoned send task goes to ObserveCompletionAsync instead of being left
            // unawaited.
            if (finishSend is not null) ObserveCompletionAsync(finishSend);
        }
        catch (OperationCanceledException)
        {
            // The stage tells where time ran out. For example, FinishSendState Succeeded means the
            // send finished and the CompletionWait timed out; otherwise the FinishSend itself
            // timed out.
            RecordLocal(attempt.Identity.AttemptId, attempt.FinishSendState == VoiceFinishSendState.Succeeded ? DiagnosticStage.CompletionWait : DiagnosticStage.FinishSend, DiagnosticKind.TimedOut, reason: DiagnosticReason.Timeout);
            if (finishSend is not null) ObserveCompletionAsync(finishSend);
            // Posted with CancellationToken.None so the timeout failure still reaches the engine
            // even if the attempt's tokens are cancelled later.
            await _eventEngine.PostAsync(new VoiceEngineFinishBoundaryFailureEvent(
                attempt.Identity,
                attempt.ConnectionGeneration,
                VoiceAttemptFailureReason.TranscriptionFinishTimeout), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The Network diagnostic is recorded only when the finish send was in flight. The
            // StreamFailed event is posted in every case.
            if (attempt.FinishSendState == VoiceFinishSendState.InFlight) RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.FinishSend, DiagnosticKind.Failed, reason: DiagnosticReason.Network);
            await _eventEngine.PostAsync(new VoiceEngineFinishBoundaryFailureEvent(
                attempt.Identity,
                attempt.ConnectionGeneration,
                VoiceAttemptFailureReason.StreamFailed), CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Called with _sync held. It returns true when the cancel was taken. Under deferSideEffects,
    /// the hold-lease confirmation, rewrite cancellation, finish start and undo window are left for
    /// DispatchDeferredCancellation to run later.
    /// </summary>
    private bool TryCancelLocked(
        AttemptRuntime attempt,
        bool deferSideEffects = false)
    {
        if (!IsCurrentLocked(attempt) || attempt.Snapshot.PresentationDismissed) return false;
        // A completed attempt still waiting on delivery is not cancelled. Instead its delivery is
        // cancelled and the presentation is dismissed, which also makes any repeat cancel return
        // false.
        if (attempt.Snapshot is { Outcome: VoiceAttemptCompleted, DeliveryPending: true })
        {
            attempt.Context?.Suppress();
            // The task from CancelAsync is kept on the attempt so the delivery cancellation can be
            // awaited elsewhere.
            attempt.DeliveryCancellationTask = attempt.UserCancellation.CancelAsync();
            UpdateSnapshotLocked(attempt, presentationDismissed: true);
            return true;
        }
        if (!CanContinueLocked(attempt)) return false;
        // A second cancel during the recovery window ends the attempt as cancelled at once,
        // skipping the rest of the wait.
        if (attempt.Snapshot.Phase == VoiceAttemptPhase.CancellationRecovery)
        {
            BeginTerminalLocked(attempt, new VoiceAttemptCancelled(), false,
                deferSideEffects);
            return true;
        }
        _analyticsFlows[attempt.Identity.AttemptId].CancelReason = "user_cancelled";
        attempt.Context?.Suppress();
        // The gesture id is read before the lease closes. When deferred, the runtime confirmation
        // is skipped and the id is stored for DispatchDeferredCancellation.
        var closingHoldGestureId = attempt.ActiveHoldGestureId;
        CloseActiveHoldLeaseLocked(attempt, confirmRuntime: !deferSideEffects);
        if (deferSideEffects) attempt.DeferredHoldGestureId = closingHoldGestureId;
        // With no transcription content there is nothing to recover, so the cancel is terminal
        // right away.
        if (!attempt.HasTranscriptionContent)
        {
            BeginTerminalLocked(attempt, new VoiceAttemptCancelled(), false,
                deferSideEffects);
            return true;
        }
        // Bumping the generation makes any running ProcessCompletedAsync fail its
        // CanProcessCompletedLocked checks. Clearing CompletionProcessingTask lets an accepted
        // undo start processing again.
        RecordLocalRewriteInvalidated(attempt);
        attempt.RewriteGeneration = checked(attempt.RewriteGeneration + 1);
        attempt.CompletionProcessingTask = null;
        if (!deferSideEffects) attempt.RewriteCancellation?.Cancel();
        attempt.UndoAccepted = false;
        // Each recovery window gets a fresh undo token source, and the previous one is disposed.
        attempt.UndoCancellation?.Dispose();
        attempt.UndoCancellation = new CancellationTokenSource();
        attempt.UndoTask = null;
        UpdateSnapshotLocked(attempt, phase: VoiceAttemptPhase.CancellationRecovery,
            previewText: attempt.CancellationRecoveryPreviewText, canUndo: true);
        // Finishing is requested only once. A finish already in progress keeps running so the
        // transcript is complete if the user undoes.
        if (!attempt.FinishRequested)
        {
            attempt.FinishRequested = true;
            attempt.Context?.Freeze();
        }
        attempt.InternalPhase =
            VoiceAttemptInternalPhase.CancellationRecovery;
        if (deferSideEffects)
        {
            attempt.DeferredCancellationEffects = true;
        }
        else
        {
            // Not deferred, so the finish and a timed recovery window start now. The window's task
            // is kept in UndoTask.
            EnsureFinishStartedLocked(attempt);
            attempt.UndoTask = RunCancellationRecoveryWindowAsync(attempt,
                attempt.UndoCancellation.Token);
        }
        return true;
    }

    /// <summary>
    /// Runs terminal and cancellation effects that were deferred while _sync was held. The
    /// hold-lease confirmation goes to _runtimeLease after the lock is released.
    /// </summary>
    private void DispatchDeferredCancellation(AttemptRuntime attempt)
    {
        Guid? holdGestureId;
        lock (_sync)
        {
            holdGestureId = attempt.DeferredHoldGestureId;
            attempt.DeferredHoldGestureId = null;
            if (attempt.DeferredTerminalEffects)
            {
                attempt.DeferredTerminalEffects = false;
                // The snapshot is refreshed before its Outcome is read, so the terminal effects
                // use the current outcome and delivery flag.
                UpdateSnapshotLocked(attempt);
                if (attempt.Snapshot.Outcome is { } outcome)
                {
                    StartTerminalEffectsLocked(attempt, outcome, attempt.Snapshot.DeliveryPending);
                }
            }
            if (attempt.DeferredCancellationEffects)
            {
                attempt.DeferredCancellationEffects = false;
                attempt.RewriteCancellation?.Cancel();
                EnsureFinishStartedLocked(attempt);
                var cancellation = attempt.UndoCancellation;
                // The window starts only when no undo task exists, so dispatching twice cannot run
                // two windows for one cancel.
                if (cancellation is not null && attempt.UndoTask is null)
                {
                    attempt.UndoTask = RunCancellationRecoveryWindowAsync(attempt, cancellation.Token);
                }
            }
        }
        if (holdGestureId is { } gesture)
            _runtimeLease?.ConfirmHoldLeaseClosed(gesture);
    }

    /// <summary>
    /// If the full CancellationRecoveryWindow passes on _timeProvider, the cancel is claimed. If
    /// the undo token is cancelled first, the wait ends quietly with no claim.
    /// </summary>
    private async Task RunCancellationRecoveryWindowAsync(
        AttemptRuntime attempt, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(
                _options.CancellationRecoveryWindow, _timeProvider,
                cancellationToken).ConfigureAwait(false);
            ClaimCancelled(attempt, cancellationToken);
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Starts at most one processing task at a time. It does nothing after work cancellation, once
    /// an outcome exists, or during recovery unless undo was accepted. An accepted undo runs
    /// processing in recovery mode.
    /// </summary>
    private void EnsureCompletionProcessingStarted(AttemptRuntime attempt)
    {
        bool isCancellationRecovery;
        long rewriteGeneration;
        CancellationTokenSource rewriteCancellation;
        lock (_sync)
        {
            if (!IsCurrentLocked(attempt) || attempt.WorkCancellation.IsCancellationRequested ||
                attempt.Snapshot.Outcome is not null ||
                (attempt.Snapshot.Phase == VoiceAttemptPhase.CancellationRecovery &&
                 !attempt.UndoAccepted) ||
                attempt.CompletionProcessingTask is not null)
            {
                return;
            }
            isCancellationRecovery = attempt.UndoAccepted;
            RecordLocalRewriteInvalidated(attempt);
            // checked makes an overflowing generation throw instead of wrapping around to a value
            // an older task could match.
            rewriteGeneration = checked(attempt.RewriteGeneration + 1);
            attempt.RewriteGeneration = rewriteGeneration;
            RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.Rewrite, DiagnosticKind.Started, generation: rewriteGeneration);
            // Linked to work cancellation, so cancelling the attempt's work also cancels this
            // rewrite. TryCancelLocked can cancel it on its own.
            rewriteCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(
                    attempt.WorkCancellation.Token);
            attempt.RewriteCancellation = rewriteCancellation;
            // Task.Run starts processing off the caller's thread, and it only takes _sync inside.
            // Tasks and token sources are tracked in lists on the attempt.
            var task = Task.Run(() => ProcessCompletedAsync(
                attempt, isCancellationRecovery, rewriteGeneration,
                rewriteCancellation));
            attempt.CompletionProcessingTask = task;
            attempt.CompletionProcessingTasks.Add(task);
            attempt.RewriteCancellations.Add(rewriteCancellation);
        }
    }

    /// <summary>
    /// Waits for the rewrite terminal from the connection under a Rewrite deadline, then claims
    /// completion with the rewritten text, the raw transcript or empty text. Validity is re-checked
    /// at each lock, because a cancel can bump the generation between them.
    /// </summary>
    private async Task ProcessCompletedAsync(
        AttemptRuntime attempt,
        bool isCancellationRecovery,
        long rewriteGeneration,
        CancellationTokenSource rewriteCancellation)
    {
        string rawTranscript;
        lock (_sync)
        {
            if (!CanProcessCompletedLocked(attempt, isCancellationRecovery,
                    rewriteGeneration, rewriteCancellation))
            {
                return;
            }
            // The raw text is kept for fallback, while the snapshot shows the committed text
            // during processing.
            rawTranscript = attempt.Transcript.RawCommittedText;
            UpdateSnapshotLocked(attempt, VoiceAttemptPhase.Processing,
                attempt.Transcript.CommittedText);
            attempt.InternalPhase = VoiceAttemptInternalPhase.Rewriting;
        }
        var emptyTranscript = string.IsNullOrWhiteSpace(rawTranscript);
        TranscriptionRewriteResult? result = null;
        Task<TranscriptionRewriteResult>? rewriteTask = null;
        var deadlineReached = false;
        VoiceRewriteFallbackReason? fallbackReason = null;
        try
        {
            using var deadline = _deadlineFactory.Create(attempt.Identity, VoiceAttemptDeadlineKind.Rewrite, attempt.WorkCancellation.Token);
            lock (_sync)
            {
                if (!CanProcessCompletedLocked(attempt, isCancellationRecovery, rewriteGeneration, rewriteCancellation))
                    return;
            }
            // A rewrite already cancelled is thrown here and caught by the first catch, which
            // returns without claiming.
            rewriteCancellation.Token.ThrowIfCancellationRequested();
            lock (_sync)
            {
                if (!CanProcessCompletedLocked(attempt, isCancellationRecovery, rewriteGeneration, rewriteCancellation)) return;
                rewriteTask = attempt.WsRewriteTerminal.Task;
                attempt.RewriteTasks.Add(rewriteTask);
            }
            // The terminal task is tracked in RewriteTasks before the bounded wait starts.
            result = await rewriteTask.WaitAsync(deadline.Cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
            when (rewriteCancellation.IsCancellationRequested || attempt.WorkCancellation.IsCancellationRequested)
        {
            return;
        }
        catch (OperationCanceledException)
        {
            // Only the deadline fired here. A result that landed at the same moment is still used.
            if (rewriteTask?.IsCompletedSuccessfully == true)
            {
                result = rewriteTask.Result;
            }
            else if (attempt.Connection?.HasAuthoritativeRewriteTerminal == true)
            {
                // When the connection holds an authoritative terminal, it is awaited with no
                // deadline. If that terminal faults, nothing is claimed.
                try { result = await attempt.WsRewriteTerminal.Task.ConfigureAwait(false); }
                catch (Exception) { return; }
            }
            else if (attempt.WsRewriteTerminal.TrySetResult(new TranscriptionRewriteFailed("timeout")))
            {
                deadlineReached = true;
                fallbackReason = VoiceRewriteFallbackReason.Timeout;
                rewriteCancellation.Cancel();
            }
            else if (attempt.WsRewriteTerminal.Task.IsCompletedSuccessfully)
            {
                result = attempt.WsRewriteTerminal.Task.Result;
            }
            else
            {
                return;
            }
        }
        catch (Exception)
        {
            // Any other failure falls back to the raw transcript with RequestFailed.
            result = new TranscriptionRewriteFailed();
            fallbackReason = VoiceRewriteFallbackReason.RequestFailed;
        }
        if (emptyTranscript)
        {
            // An empty transcript always completes with empty text. Its recorded reason is null
            // only for a skipped rewrite. Otherwise it is Timeout, the caught reason, or
            // RequestFailed: for example, a TranscriptionRewriteFailed result with no caught
            // reason gives RequestFailed.
            VoiceRewriteFallbackReason? outcome = result is TranscriptionRewriteSkipped ? null :
                deadlineReached ? VoiceRewriteFallbackReason.Timeout :
                fallbackReason ?? VoiceRewriteFallbackReason.RequestFailed;
            ClaimCompleted(attempt, string.Empty, VoiceFinalTextSource.EmptyTranscript,
                rewriteGeneration, emptyTranscriptRewriteFailureReason: outcome);
        }
        else if (deadlineReached)
        {
            ClaimCompleted(attempt, rawTranscript,
                VoiceFinalTextSource.RawFallback,
                rewriteGeneration,
                VoiceRewriteFallbackReason.Timeout);
        }
        else if (result is TranscriptionRewriteCompleted completed &&
                 !string.IsNullOrWhiteSpace(completed.Text))
        {
            ClaimCompleted(attempt, completed.Text, VoiceFinalTextSource.Rewrite,
                rewriteGeneration, rewriteFallbackReason: null);
        }
        else
        {
            ClaimCompleted(attempt, rawTranscript,
                VoiceFinalTextSource.RawFallback,
                rewriteGeneration,
                fallbackReason ?? RewriteFallbackReason(result));
        }
    }

    /// <summary>
    /// failure_reason is added only for "fallback" or "failed" outcomes. recovery_action is added
    /// only for "fallback", where raw text was committed.
    /// </summary>
    private void RecordRewriteFinishedAnalytics(
        AttemptRuntime attempt, string outcome,
        VoiceRewriteFallbackReason? fallbackReason)
    {
        var properties = new List<(string Name, string Value)> { ("rewrite_outcome", outcome) };
        AddRewriteSummaryAnalyticsProperties(properties, attempt);
        if (outcome is "fallback" or "failed")
        {
            var failureReason = RewriteFailureReason(attempt, fallbackReason);
            properties.Add(("failure_reason", failureReason));
            if (outcome == "fallback")
            {
                properties.Add(("recovery_action", "raw_fallback_committed"));
            }
        }
        RecordAnalytics("mivatro.voice.rewrite_finished", attempt, properties.ToArray());
    }

    private void RecordAttemptFinishedAnalytics(
        AttemptRuntime attempt, string outcome)
    {
        var properties = BuildAttemptFinishedAnalyticsProperties(attempt, outcome);
        RecordAnalytics("mivatro.voice.attempt_finished", attempt, properties.ToArray());
    }

    private void RecordDeliveryFinishedAnalytics(
        VoiceAttemptId attemptId, string sessionId, string outcome) =>
        RecordAnalytics("mivatro.voice.delivery_finished", attemptId, sessionId,
            ("delivery_outcome", outcome));

    private void RecordUnavailableDeliveryAnalytics(PendingAttemptFinishedAnalytics pending)
    {
        // A pending attempt whose outcome property is "empty" is reported as an empty delivery.
        // Any other outcome is reported as failed.
        var empty = pending.Properties.Any(property =>
            property.Name == "outcome" && property.Value == "empty");
        RecordDeliveryFinishedAnalytics(
            pending.AttemptId,
            pending.SessionId,
            empty ? "empty" : "failed");
        RecordDeliveredAttemptFinishedAnalytics(
            pending, empty ? VoiceDeliveryOutcomeKind.Empty : null);
    }

    /// <summary>
    /// Rewrite summary fields appear only once the attempt has completed. The three failure
    /// branches are exclusive: raw fallback with a reason, empty transcript with a stored rewrite
    /// failure, then the general taxonomy. error_code mirrors failure_reason.
    /// </summary>
    private static List<(string Name, string Value)> BuildAttemptFinishedAnalyticsProperties(
        AttemptRuntime attempt, string outcome)
    {
        var properties = new List<(string Name, string Value)> { ("outcome", outcome) };
        if (attempt.HasCompleted) AddRewriteSummaryAnalyticsProperties(properties, attempt);
        if (attempt.Snapshot.Outcome is VoiceAttemptCompleted {
                Source: VoiceFinalTextSource.RawFallback, RewriteFallbackReason: { } reason })
        {
            var rewriteFailure = RewriteFailureReason(attempt, reason);
            properties.Add(("failure_stage", "rewrite"));
            properties.Add(("failure_reason", rewriteFailure));
            properties.Add(("error_code", rewriteFailure));
            properties.Add(("recovery_action", "raw_fallback_committed"));
        }
        else if (attempt.Snapshot.Outcome is VoiceAttemptCompleted {
                     Source: VoiceFinalTextSource.EmptyTranscript } &&
                 attempt.EmptyTranscriptRewriteFailureReason is { } emptyReason)
        {
            var rewriteFailure = RewriteFailureReason(attempt, emptyReason);
            properties.Add(("failure_stage", "rewrite"));
            properties.Add(("failure_reason", rewriteFailure));
            properties.Add(("error_code", rewriteFailure));
        }
        else if (AttemptFailureTaxonomy(attempt.Snapshot.Outcome, attempt) is { } failure)
        {
            properties.Add(("failure_stage", failure.Stage));
            properties.Add(("failure_reason", failure.Reason));
            properties.Add(("error_code", failure.Reason));
        }
        AddStructuredFailure(properties, attempt);
        return properties;
    }

    private static void AddStructuredFailure(
        List<(string Name, string Value)> properties,
        AttemptRuntime attempt)
    {
        // FirstOrDefault on the tuple list yields a default tuple whose Value is null, so
        // properties without a failure stage get no structured fields.
        var stage = properties.FirstOrDefault(p => p.Name == "failure_stage").Value;
        if (stage is null) return;
        // A server code is added only when the server error was recorded for the same stage that
        // failed.
        if (stage == attempt.AnalyticsServerErrorStage &&
            attempt.AnalyticsServerErrorCode is { } serverCode)
        {
            properties.Add(("server_error_code", serverCode));
            properties.Add(("failure_origin", "server"));
        }
        if (attempt.Snapshot.Outcome is VoiceAttemptMicrophoneUnavailable unavailable)
        {
            properties.Add(("platform_failure_code", unavailable.Reason.ToString()));
            // A server origin already added takes precedence. Client is added only when no origin
            // exists yet.
            if (!properties.Any(p => p.Name == "failure_origin")) properties.Add(("failure_origin", "client"));
        }
        else if (attempt.Snapshot.Outcome is VoiceAttemptFailed failed)
        {
            properties.Add(("platform_failure_code", failed.Reason.ToString()));
            // StreamFailed counts as a client failure only when the observed failure's stage
            // matches the reported stage and no origin is set.
            if (failed.Reason == VoiceAttemptFailureReason.StreamFailed &&
                stage == attempt.AnalyticsObservedFailure?.Stage &&
                !properties.Any(p => p.Name == "failure_origin"))
            {
                properties.Add(("failure_origin", "client"));
            }
        }
    }
}
