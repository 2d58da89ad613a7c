/*
 * Routes transcription stream events for the current voice attempt through one state machine
 * guarded by _sync, then runs at most one follow-up (a failure claim, a completion claim or the
 * start of completion processing) after the lock is released. A completed event that arrives while
 * the finish send is still in flight is parked along with every later event.
 * ReplayPendingCompletionEvents later drains them in arrival order. Websocket rewrite events only
 * count once AcceptWsRewriteIds has pinned and matched their request ids.
 * MarkFinishRequestedLocked and EnsureFinishStartedLocked take no lock of their own; they move the
 * attempt into its ending phase and start the finish task once.
 */
using Mivatro.Domain;
using Mivatro.Windows.KeyboardProtocol;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Channels;

namespace Mivatro.Application;

public sealed partial class VoiceAttemptCoordinator : IRuntimeKeyboardIntentSink, IRuntimeKeyboardCommandIdentitySink, IVoiceAttemptStateSource, IVoiceAttemptCommands, IVoiceAttemptLifecycle, IVoiceRootLifecycle, IVoiceDeliveryResultSink, IVoiceOverlayKeyboardBridge, IRuntimeKeyboardCandidateSink, IAsyncDisposable, IOverlayDismissRequestSink
{
    /// <summary>
    /// Decides everything under _sync and records its decision in locals. When
    /// replayingPendingCompletion is true, the parking checks are skipped so that replayed events
    /// are processed instead of being queued again.
    /// </summary>
    private void HandleTranscriptionEvent(AttemptRuntime attempt, TranscriptionEvent transcriptionEvent, bool replayingPendingCompletion = false)
    {
        // These locals carry the decision out of the lock. After it, a failure takes precedence
        // over a completion claim, which takes precedence over starting completion processing.
        AttemptRuntime? processingTarget = null;
        AttemptRuntime? completionTarget = null;
        long rewriteGeneration = 0;
        string completedText = string.Empty;
        VoiceAttemptFailureReason? failure = null;
        lock (_sync)
        {
            // Drops events from a superseded attempt, from another identity, or from an older
            // connection generation, such as late traffic from a socket that was replaced by a
            // reconnect.
            if (!IsCurrentLocked(attempt) || transcriptionEvent.Identity != attempt.Identity
            || transcriptionEvent.ConnectionGeneration != attempt.ConnectionGeneration) return;
            // While a replay is draining, live events queue behind it, so the parked completed
            // event is still applied before anything that arrived after it.
            if (!replayingPendingCompletion && attempt.PendingCompletionReplayInProgress)
            {
                attempt.PendingCompletionEvents.Add(transcriptionEvent);
                return;
            }
            // Once a completed event is parked, later events wait for the replay. A repeat of the
            // same completed event is only noted, but a different completed event is a conflict
            // and fails the attempt.
            if (!replayingPendingCompletion && attempt.PendingCompleted is not null)
            {
                if (transcriptionEvent is TranscriptionCompletedEvent idempotentCompleted)
                {
                    if (attempt.PendingCompleted != idempotentCompleted)
                    { attempt.Diagnostics.Add("conflicting_pending_completed"); ClaimFailedLocked(attempt, VoiceAttemptFailureReason.StreamFailed); return; }
                    attempt.Diagnostics.Add("duplicate_pending_completed");
                }
                else attempt.PendingCompletionEvents.Add(transcriptionEvent);
                if (failure is null) return;
            }
            // A close acknowledges CloseAck in every case. It only fails the attempt if no
            // completion or outcome exists yet.
            if (transcriptionEvent is TranscriptionClosedEvent closed)
            {
                attempt.CloseAck.TrySetResult(true);
                if (attempt.HasCompleted || attempt.Snapshot.Outcome is not null)
                {
                    // A close that comes after completion resolves a still-pending websocket
                    // rewrite as failed, so nothing waiting on WsRewriteTerminal is left hanging.
                    if (attempt.HasCompleted && attempt.AutoRewriteSelected)
                        attempt.WsRewriteTerminal.TrySetResult(new TranscriptionRewriteFailed("connection_closed"));
                    attempt.Diagnostics.Add("post_completed_close"); return;
                }
                attempt.Diagnostics.Add(closed.HasAuthoritativeCompletion ? "close_claimed_completion_without_event" : "close_before_completed");
                // During cancellation recovery without an accepted undo, the first error is kept
                // in RecoveryFailure and the attempt itself is not failed. The ??= means later
                // errors never overwrite it.
                if (attempt.Snapshot.Phase == VoiceAttemptPhase.CancellationRecovery && !attempt.UndoAccepted)
                    attempt.RecoveryFailure ??= VoiceAttemptFailureReason.StreamFailed;
                else failure = VoiceAttemptFailureReason.StreamFailed;
            }
            // Once work is cancelled or an outcome exists, only an already chosen failure, such as
            // the close failure above, is allowed to continue.
            if (attempt.WorkCancellation.IsCancellationRequested && failure is null) return;
            if (attempt.Snapshot.Outcome is not null && failure is null) return;
            switch (transcriptionEvent)
            {
                case TranscriptionPartialEvent partial:
                    if (attempt.HasCompleted) { attempt.Diagnostics.Add("late_partial"); break; }
                    // The transcript rejects partials it cannot apply to the segment, and that
                    // counts as a broken stream.
                    if (!attempt.Transcript.TryApplyPartial(partial.SegmentId, partial.Text)) { failure = VoiceAttemptFailureReason.StreamFailed; break; }
                    // Blank text does not count as content and does not trigger the first-partial
                    // analytics.
                    if (!string.IsNullOrWhiteSpace(partial.Text))
                    {
                        if (!attempt.FirstPartialReceived)
                        {
                            attempt.FirstPartialReceived = true;
                            RecordAnalytics("mivatro.voice.first_partial_received", attempt);
                        }
                        attempt.HasTranscriptionContent = true;
                        attempt.CancellationRecoveryPreviewText = attempt.Transcript.PreviewText;
                    }
                    // In cancellation recovery the visible snapshot keeps its state, and the
                    // preview is only stored in CancellationRecoveryPreviewText.
                    if (attempt.Snapshot.Phase != VoiceAttemptPhase.CancellationRecovery) UpdateSnapshotLocked(attempt, previewText: attempt.Transcript.PreviewText);
                    break;
                case TranscriptionFinalEvent final:
                    if (attempt.HasCompleted) { attempt.Diagnostics.Add("late_final"); break; }
                    // Duplicates are checked before the apply step, so a resent final is noted
                    // instead of failing the stream.
                    if (attempt.Transcript.IsDuplicateFinal(final.SegmentId, final.Text)) { attempt.Diagnostics.Add("duplicate_final"); break; }
                    if (!attempt.Transcript.TryApplyFinal(final.SegmentId, final.Text)) { failure = VoiceAttemptFailureReason.StreamFailed; break; }
                    if (!string.IsNullOrWhiteSpace(final.Text))
                    {
                        if (!attempt.FirstFinalReceived)
                        {
                            attempt.FirstFinalReceived = true;
                            RecordAnalytics("mivatro.voice.final_transcript_received", attempt);
                        }
                        attempt.HasTranscriptionContent = true;
                        attempt.CancellationRecoveryPreviewText = attempt.Transcript.PreviewText;
                    }
                    if (attempt.Snapshot.Phase != VoiceAttemptPhase.CancellationRecovery) UpdateSnapshotLocked(attempt, previewText: attempt.Transcript.PreviewText);
                    break;
                case TranscriptionCompletedEvent completed:
                    if (attempt.HasCompleted) { attempt.Diagnostics.Add("late_completed"); break; }
                    // && binds tighter than ||. The event fails the stream when the finish send is
                    // in none of the three listed states, or when it carries a non-empty RequestId
                    // that differs from FinishRequestId. An empty RequestId skips the id check.
                    if (attempt.FinishSendState != VoiceFinishSendState.InFlight
                    && attempt.FinishSendState != VoiceFinishSendState.Succeeded
                    && attempt.FinishSendState != VoiceFinishSendState.FailedAwaitingAuthoritativeCompletion
                    || !string.IsNullOrEmpty(completed.RequestId)
                        && !string.Equals(completed.RequestId, attempt.FinishRequestId, StringComparison.Ordinal))
                    {
                        failure = VoiceAttemptFailureReason.StreamFailed; break;
                    }
                    // While the finish send is still in flight, the completed event is parked
                    // instead of applied. The replay applies it later with
                    // replayingPendingCompletion set, which skips this branch.
                    if (!replayingPendingCompletion && attempt.FinishSendState == VoiceFinishSendState.InFlight)
                    {
                        if (_analyticsFlows.TryGetValue(attempt.Identity.AttemptId, out VoiceAnalyticsTimeline? pendingTimeline))
                            pendingTimeline.Mark("completed");
                        attempt.PendingCompleted = completed;
                        attempt.Diagnostics.Add("completed_before_finish_send_confirmed");
                        break;
                    }
                    // Completion must agree with the transcript's last segment id, otherwise the
                    // stream is treated as broken.
                    if (!attempt.Transcript.TryComplete(completed.LastSegmentId)) { failure = VoiceAttemptFailureReason.StreamFailed; break; }
                    attempt.HasCompleted = true;
                    if (_analyticsFlows.TryGetValue(attempt.Identity.AttemptId, out VoiceAnalyticsTimeline? completedTimeline))
                        completedTimeline.Mark("completed");
                    RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.AuthoritativeCompletion, DiagnosticKind.Completed);
                    // The deferred finish failure is read and cleared in one step, so it is acted
                    // on only once.
                    VoiceAttemptFailureReason? deferredFinishFailure = attempt.DeferredFinishFailure;
                    attempt.DeferredFinishFailure = null;
                    // If no final event arrived but committed text exists, the final-received
                    // analytics is still recorded, and only once.
                    if (!attempt.FirstFinalReceived && !string.IsNullOrWhiteSpace(attempt.Transcript.RawCommittedText))
                    { attempt.FirstFinalReceived = true; RecordAnalytics("mivatro.voice.final_transcript_received", attempt); }
                    attempt.CompletedSignal.TrySetResult();
                    // A finish send that failed with StreamFailed also ends a pending websocket
                    // rewrite, unless the connection already holds an authoritative rewrite
                    // terminal.
                    if (deferredFinishFailure == VoiceAttemptFailureReason.StreamFailed && attempt.AutoRewriteSelected &&
                        attempt.Connection?.HasAuthoritativeRewriteTerminal != true)
                        attempt.WsRewriteTerminal.TrySetResult(new TranscriptionRewriteFailed("finish_send_failed"));
                    // An invalidation that was held back until completion is applied now.
                    if (attempt.DeferredInvalidationFailure is { } deferred)
                    {
                        attempt.DeferredInvalidationFailure = null; attempt.Diagnostics.Add($"post_completed_invalidation:{deferred}");
                        if (attempt.Snapshot.Phase == VoiceAttemptPhase.CancellationRecovery && !attempt.UndoAccepted)
                            attempt.RecoveryFailure ??= deferred;
                        else if (attempt.AutoRewriteSelected && attempt.Connection?.HasAuthoritativeRewriteTerminal != true && attempt.WsRewriteTerminal.TrySetResult(new TranscriptionRewriteFailed("readiness_invalidated")))
                        {
                            attempt.RewriteCancellation?.Cancel();
                            RecordLocalRewriteInvalidated(attempt);
                            // The generation is bumped so the completion claim belongs to a fresh
                            // rewrite generation. For example, generation 2 becomes 3, and the
                            // claim is made with 3.
                            rewriteGeneration = ++attempt.RewriteGeneration;
                            RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.Rewrite, DiagnosticKind.Started, DiagnosticReason.None, rewriteGeneration);
                            completedText = attempt.Transcript.RawCommittedText;
                            completionTarget = attempt;
                        }
                    }
                    // Completion processing is not started when a direct completion claim was
                    // chosen, or during cancellation recovery without an accepted undo.
                    if (completionTarget is not null || attempt.Snapshot.Phase == VoiceAttemptPhase.CancellationRecovery && !attempt.UndoAccepted) break;
                    processingTarget = attempt;
                    break;
                case TranscriptionRewriteStartedEvent started:
                    // Rewrite-started analytics fires once per attempt, and only for ids that
                    // AcceptWsRewriteIds admits.
                    if (!AcceptWsRewriteIds(attempt, started.SessionId, started.RewriteRequestId, started.ServerRequestId))
                    { attempt.Diagnostics.Add("invalid_ws_rewrite_started"); break; }
                    if (attempt.RewriteStartedRecorded) break;
                    attempt.RewriteStartedRecorded = true;
                    RecordAnalytics("mivatro.voice.rewrite_started", attempt,
                        ("rewrite_transport", "websocket"), ("rewrite_request_id", started.RewriteRequestId),
                        ("server_request_id", started.ServerRequestId));
                    break;
                case TranscriptionRewriteCompletedEvent rewriteCompleted:
                    // Blank rewrite text counts as the failure "blank_response" and not as a
                    // result.
                    if (AcceptWsRewriteIds(attempt, rewriteCompleted.SessionId, rewriteCompleted.RewriteRequestId,
                            rewriteCompleted.ServerRequestId)) attempt.WsRewriteTerminal.TrySetResult(
                        string.IsNullOrWhiteSpace(rewriteCompleted.Text)
                            ? new TranscriptionRewriteFailed("blank_response")
                            : new TranscriptionRewriteCompleted(rewriteCompleted.Text));
                    else attempt.Diagnostics.Add("invalid_ws_rewrite_completed");
                    break;
                case TranscriptionRewriteErrorEvent rewriteError:
                    if (AcceptWsRewriteIds(attempt, rewriteError.SessionId, rewriteError.RewriteRequestId,
                            rewriteError.ServerRequestId))
                    {
                        // Only the first terminal result wins. If another result was already set,
                        // the failure code and analytics fields are left as they were.
                        if (!attempt.WsRewriteTerminal.TrySetResult(new TranscriptionRewriteFailed(rewriteError.Code)))
                            break;
                        attempt.WsRewriteFailureCode = rewriteError.FailureCode;
                        // The failure code is always stored on the attempt, but it reaches the
                        // analytics fields only when the registry accepts it.
                        if (!AnalyticsEventRegistry.IsSafeVoiceServerCode(rewriteError.FailureCode))
                            break;
                        attempt.AnalyticsServerErrorCode = rewriteError.FailureCode;
                        attempt.AnalyticsServerErrorStage = "rewrite";
                    }
                    else
                        attempt.Diagnostics.Add("invalid_ws_rewrite_error");
                    break;
                case TranscriptionSessionFinishedEvent sessionFinished:
                    // A session that finishes after completion without any rewrite result resolves
                    // the rewrite as skipped.
                    if (attempt.AutoRewriteSelected && attempt.HasCompleted && SessionMatches(attempt, sessionFinished.SessionId))
                        attempt.WsRewriteTerminal.TrySetResult(new TranscriptionRewriteSkipped());
                    else attempt.Diagnostics.Add("invalid_transcription_session_finished");
                    break;
                case TranscriptionServerErrorEvent serverError:
                    // After completion, a server error can no longer fail the attempt. It only
                    // resolves a pending auto rewrite as failed.
                    if (attempt.HasCompleted)
                    {
                        if (attempt.AutoRewriteSelected)
                            attempt.WsRewriteTerminal.TrySetResult(new TranscriptionRewriteFailed(serverError.Code));
                        attempt.Diagnostics.Add($"late_server_error:{serverError.Code}"); break;
                    }
                    VoiceAttemptFailureReason serverFailure = MapServerError(serverError.Code);
                    if (AnalyticsEventRegistry.IsSafeVoiceServerCode(serverError.Code))
                    {
                        attempt.AnalyticsServerErrorCode = serverError.Code;
                        // The stage label follows the mapped failure reason. For example,
                        // MembershipQuotaExceeded becomes "quota", and any reason not listed
                        // becomes "unknown".
                        attempt.AnalyticsServerErrorStage = serverFailure switch
                        {
                            VoiceAttemptFailureReason.AuthenticationRequired => "auth",
                            VoiceAttemptFailureReason.MembershipQuotaExceeded => "quota",
                            VoiceAttemptFailureReason.TranscriptionFinishTimeout => "final_transcript",
                            _ => "unknown"
                        };
                    }
                    // Token recovery runs on the thread pool, and at most once per attempt,
                    // because the task field is checked before it is set.
                    if (IsAuthenticationRejection(serverError.Code) && attempt.AuthenticationRecoveryTask is null)
                        attempt.AuthenticationRecoveryTask = Task.Run(() => RecoverRejectedTokenAsync(attempt));
                    if (attempt.Snapshot.Phase == VoiceAttemptPhase.CancellationRecovery && !attempt.UndoAccepted)
                        attempt.RecoveryFailure ??= serverFailure;
                    else failure = serverFailure;
                    break;
            }
        }
        // For a completion claim, blank committed text gives the source FallbackAfterRewriteError,
        // with RequestFailed as the last argument and null before it. Non-blank text gives
        // Rewrite, with RequestFailed as the fifth argument and null as the last.
        if (failure is not null) ClaimFailed(attempt, failure.Value);
        else if (completionTarget is not null) ClaimCompleted(completionTarget, completedText, string.IsNullOrWhiteSpace(completedText) ? VoiceFinalTextSource.FallbackAfterRewriteError : VoiceFinalTextSource.Rewrite, rewriteGeneration, string.IsNullOrWhiteSpace(completedText) ? null : VoiceRewriteFallbackReason.RequestFailed, string.IsNullOrWhiteSpace(completedText) ? VoiceRewriteFallbackReason.RequestFailed : null);
        else if (processingTarget is not null) EnsureCompletionProcessingStarted(processingTarget);
    }
    /// <summary>
    /// An exact ordinal comparison. Two null ids count as a match.
    /// </summary>
    private static bool SessionMatches(AttemptRuntime attempt, string sessionId)
        => string.Equals(sessionId, attempt.SessionId, StringComparison.Ordinal);
    /// <summary>
    /// Replays a parked completed event followed by every event queued behind it. The loop keeps
    /// draining until one locked pass finds nothing new, and then releases any receiver failure
    /// that was held back during the replay.
    /// </summary>
    private void ReplayPendingCompletionEvents(AttemptRuntime attempt)
    {
        bool replayCompleted = true;
        while (true)
        {
            List<TranscriptionEvent> replayEvents;
            VoiceEngineReceiverFailureEvent? replayReceiverFailure = null;
            lock (_sync)
            {
                // If the attempt is stale or already has an outcome, all parked state is discarded
                // and the in-progress flag is cleared.
                if (!IsCurrentLocked(attempt) || attempt.Snapshot.Outcome is not null)
                {
                    attempt.PendingCompleted = null;
                    attempt.PendingCompletionEvents.Clear();
                    attempt.PendingCompletionReplayInProgress = false;
                    return;
                }
                replayEvents = [];
                if (replayCompleted)
                {
                    // On the first pass, an absent parked event means there is nothing to replay,
                    // and the in-progress flag is never set.
                    if (attempt.PendingCompleted is null) return;
                    attempt.PendingCompletionReplayInProgress = true;
                    replayEvents.Add(attempt.PendingCompleted);
                    attempt.PendingCompleted = null;
                    replayCompleted = false;
                }
                replayEvents.AddRange(attempt.PendingCompletionEvents);
                attempt.PendingCompletionEvents.Clear();
                // The flag is cleared under the same lock that saw an empty queue. Any event
                // arriving afterwards is handled live instead of being stranded in the queue.
                if (replayEvents.Count == 0)
                {
                    attempt.PendingCompletionReplayInProgress = false;
                    replayReceiverFailure = attempt.PendingReceiverFailure;
                    attempt.PendingReceiverFailure = null;
                }
            }
            if (replayEvents.Count == 0)
            {
                if (replayReceiverFailure is not null)
                    _ = ApplyReceiverFailureEventAsync(replayReceiverFailure);
                return;
            }
            // Events are handled outside _sync with replayingPendingCompletion set to true. An
            // event that arrives meanwhile is queued and picked up on the next pass.
            foreach (TranscriptionEvent transcriptionEvent in replayEvents)
                HandleTranscriptionEvent(attempt, transcriptionEvent, true);
        }
    }
    /// <summary>
    /// Admits a websocket rewrite event only after completion with auto rewrite selected and a
    /// matching session. The rewrite id must be non-blank and differ from the server id, and
    /// neither id may equal the session id or the attempt GUID in "D" form. The server id must also
    /// equal UpgradeRequestId.
    /// </summary>
    private static bool AcceptWsRewriteIds(AttemptRuntime attempt, string sessionId, string rewriteRequestId, string serverRequestId)
    {
        if (!attempt.AutoRewriteSelected || !attempt.HasCompleted || !SessionMatches(attempt, sessionId)
            || string.IsNullOrWhiteSpace(rewriteRequestId) || string.Equals(rewriteRequestId, serverRequestId, StringComparison.Ordinal)
            || string.Equals(rewriteRequestId, attempt.SessionId, StringComparison.Ordinal)
            || string.Equals(serverRequestId, attempt.SessionId, StringComparison.Ordinal)
            || string.Equals(rewriteRequestId, attempt.Identity.AttemptId.Value.ToString("D"), StringComparison.Ordinal)
            || string.Equals(serverRequestId, attempt.Identity.AttemptId.Value.ToString("D"), StringComparison.Ordinal)
            || !string.Equals(serverRequestId, attempt.UpgradeRequestId, StringComparison.Ordinal))
            return false;
        // The first admitted ids are pinned, and later events must repeat them exactly. For
        // example, once "r1" is pinned, an event carrying "r2" returns false.
        attempt.WsRewriteRequestId ??= rewriteRequestId; attempt.WsServerRequestId ??= serverRequestId;
        return string.Equals(attempt.WsRewriteRequestId, rewriteRequestId, StringComparison.Ordinal)
            && string.Equals(attempt.WsServerRequestId, serverRequestId, StringComparison.Ordinal);
    }
    /// <summary>
    /// Idempotent through FinishRequested. It freezes the context and moves both the internal phase
    /// and the snapshot into their ending phase.
    /// </summary>
    private void MarkFinishRequestedLocked(AttemptRuntime attempt)
    {
        if (attempt.FinishRequested) return;
        attempt.FinishRequested = true;
        if (_analyticsFlows.TryGetValue(attempt.Identity.AttemptId, out VoiceAnalyticsTimeline? timeline))
            timeline.Mark("finish");
        attempt.Context?.Freeze();
        // Cancellation recovery ends in its own action-capture phase. Any other phase ends in
        // plain capture.
        attempt.InternalPhase = attempt.Snapshot.Phase == VoiceAttemptPhase.CancellationRecovery ? VoiceAttemptInternalPhase.EndingCancellationCapture : VoiceAttemptInternalPhase.EndingCapture;
        // The last argument is true exactly when the attempt is in cancellation recovery.
        UpdateSnapshotLocked(attempt, attempt.Snapshot.Phase == VoiceAttemptPhase.CancellationRecovery ? VoiceAttemptPhase.EndingActionCapture : VoiceAttemptPhase.EndingCapture, null, null, false, true, attempt.Snapshot.Phase == VoiceAttemptPhase.CancellationRecovery);
    }
    private void EnsureFinishStartedLocked(AttemptRuntime attempt)
    {
        // Returns without doing anything until the attempt is current, the sender is ready, and
        // both the connection and capture session exist. A non-null FinishTask means the finish
        // was already started.
        if (!IsCurrentLocked(attempt) || !attempt.SenderReady || attempt.Connection is null || attempt.CaptureSession is null
            || attempt.FinishTask is not null) return;
        // Setting FinishTask under the caller's lock ensures FinishAttemptAsync starts at most
        // once per attempt.
        attempt.FinishTask = Task.Run(() => FinishAttemptAsync(attempt));
    }
}
