/*
 * Ends voice attempts and manages what can follow them: terminal side effects, bounded waits
 * during cleanup, forced failure paths, admission checks and the pending restart queued behind a
 * cancelled attempt. Methods ending in Locked expect the caller to hold _sync. The unsuffixed
 * entry points take the lock themselves and call ClaimCompleted, ReplayPendingCompletionEvents or
 * ConfirmHoldLeaseClosed only after releasing it. StartTerminalEffectsLocked cancels the attempt's
 * work, records analytics and starts cleanup on a background task through
 * RunCleanupAttemptGuardedAsync. A pending restart lives in _pendingRestart: confirming it turns a
 * recovery-phase attempt into a cancelled terminal, and clearing it finishes its analytics and
 * disposes it.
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
    /// Runs under _sync. deliveryPending picks the internal terminal phase and decides whether the
    /// attempt_finished analytics are recorded now or parked until delivery finishes.
    /// </summary>
    private void StartTerminalEffectsLocked(AttemptRuntime attempt, VoiceAttemptOutcome outcome, bool deliveryPending)
    {
        attempt.UndoCancellation?.Cancel();
        RecordLocalRewriteInvalidated(attempt);
        attempt.RewriteCancellation?.Cancel();
        // TrySetCanceled leaves a rewrite terminal that was already set untouched and only
        // releases waiters still pending.
        attempt.WsRewriteTerminal.TrySetCanceled();
        attempt.SenderQueue.Complete();
        // The history check reads the snapshot's outcome, not the outcome parameter, and only
        // completed, cancelled and failed outcomes are published; a microphone-unavailable outcome
        // is not.
        if (attempt.Snapshot.Outcome is VoiceAttemptCompleted || attempt.Snapshot.Outcome is VoiceAttemptCancelled || attempt.Snapshot.Outcome is VoiceAttemptFailed)
        {
            TryPublish(() => _historyPublisher.TryPublish(new VoiceAttemptHistoryTerminal(attempt.Identity, attempt.Snapshot.Outcome!, _timeProvider.GetUtcNow())));
        }
        attempt.WorkCancellation.Cancel();
        attempt.InternalPhase = deliveryPending ? VoiceAttemptInternalPhase.TerminalDeliveryPending : VoiceAttemptInternalPhase.TerminalNoDelivery;
        // Arm order matters: the RawFallback and EmptyTranscript arms must precede the bare
        // VoiceAttemptCompleted arm. For example, a microphone loss after capture was ready maps
        // to "failed", and before that to "blocked". A quota failure before the sender was ready
        // maps to "blocked".
        var terminalKind = (outcome) switch
        {
            VoiceAttemptCompleted completed when completed.Source == VoiceFinalTextSource.RawFallback => "recovered_success",
            VoiceAttemptCompleted completed when completed.Source == VoiceFinalTextSource.EmptyTranscript => "empty",
            VoiceAttemptCompleted => "success",
            VoiceAttemptCancelled => "cancelled",
            VoiceAttemptMicrophoneUnavailable when attempt.CaptureWasReady => "failed",
            VoiceAttemptMicrophoneUnavailable => "blocked",
            VoiceAttemptFailed failed when failed.Reason == VoiceAttemptFailureReason.MembershipQuotaExceeded && !attempt.SenderReady => "blocked",
            _ => "failed"
        };
        // An attempt may have no analytics flow; analytics then stays null and the cleanup stage
        // below is skipped through ?..
        if (_analyticsFlows.TryGetValue(attempt.Identity.AttemptId, out var analytics))
        {
            analytics.HasText = outcome is VoiceAttemptCompleted completed && !String.IsNullOrWhiteSpace(completed.FinalText);
            analytics.SetSummary("raw_text_length", AnalyticsValue.Integer(attempt.Transcript.RawCommittedText.Length));
            analytics.SetSummary("partial_available_at_terminal", AnalyticsValue.Boolean(attempt.Transcript.HasPartialText));
            analytics.SetSummary("completed_ack_received", AnalyticsValue.Boolean(attempt.HasCompleted));
            // Example: completed with a whitespace-only raw transcript gives "empty"; not
            // completed, not cancelled and the sender never ready gives "not_started".
            analytics.SetSummary("transcription_outcome", AnalyticsValue.Text(attempt.HasCompleted
                ? (String.IsNullOrWhiteSpace(attempt.Transcript.RawCommittedText) ? "empty" : "completed")
                : outcome is VoiceAttemptCancelled
                    ? "cancelled"
                    : attempt.SenderReady ? "failed" : "not_started"));
            if (outcome is VoiceAttemptCompleted finalCompleted)
            {
                analytics.SetSummary("committed_text_length", AnalyticsValue.Integer(finalCompleted.FinalText.Length));
                if (finalCompleted.Source == VoiceFinalTextSource.RemoteRewrite)
                {
                    // The rewritten length equals the committed length here, since both come from
                    // the same FinalText.
                    analytics.SetSummary("rewritten_text_length", AnalyticsValue.Integer(finalCompleted.FinalText.Length));
                }
                if (finalCompleted.Source == VoiceFinalTextSource.RawFallback)
                {
                    analytics.SetSummary("fallback_text_length", AnalyticsValue.Integer(finalCompleted.FinalText.Length));
                }
                if (finalCompleted.Source == VoiceFinalTextSource.EmptyTranscript)
                {
                    // A LastChunkSequence of 0 means no audio chunk was ever sequenced, so the
                    // reason is "no_audio" rather than an empty transcript.
                    analytics.SetSummary("empty_reason", AnalyticsValue.Text(attempt.LastChunkSequence == 0 ? "no_audio" : "empty_transcript"));
                }
            }
        }
        // The taxonomy yields null for outcomes that are not failures, and then no failure event
        // is recorded.
        if (AttemptFailureTaxonomy(outcome, attempt) is { } failureTaxonomy)
        {
            RecordAnalytics("mivatro.voice.failure", attempt,
                ("failure_stage", failureTaxonomy.Stage),
                ("failure_reason", failureTaxonomy.Reason),
                ("error_code", failureTaxonomy.Reason));
        }
        // With delivery still pending, the finished properties are stored with the barrier's
        // DeliveryGeneration so they can be emitted later against that delivery. The single field
        // holds only the latest such record.
        if (deliveryPending && _deliveryBarrier is not null)
        {
            _pendingAttemptFinishedAnalytics = new PendingAttemptFinishedAnalytics(
                attempt.Identity.AttemptId,
                attempt.Identity.OwnerGeneration,
                _deliveryBarrier.DeliveryGeneration,
                attempt.SessionId,
                BuildAttemptFinishedAnalyticsProperties(attempt, terminalKind));
        }
        else
        {
            RecordAttemptFinishedAnalytics(attempt, terminalKind);
        }
        // For an empty attempt with no audio, the downstream audio stages are marked skipped so
        // the diagnostic timeline has no open stages; FirstPcm is skipped only if it never
        // completed.
        if (terminalKind == "empty" && attempt.LastChunkSequence == 0)
        {
            if (!attempt.FirstCanonicalPcm.Task.IsCompleted)
            {
                RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.FirstPcm, DiagnosticKind.Skipped, DiagnosticReason.Empty);
            }
            RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.AudioQueued, DiagnosticKind.Skipped, DiagnosticReason.Empty);
            RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.AudioSent, DiagnosticKind.Skipped, DiagnosticReason.Empty);
        }
        RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.Cleanup, DiagnosticKind.Started, DiagnosticReason.None);
        analytics?.BeginStage("mivatro.voice.cleanup");
        // ??= starts cleanup at most once per attempt, even if terminal effects run again.
        // Task.Run keeps the cleanup body off the thread that holds _sync.
        attempt.CleanupTask ??= Task.Run(() => RunCleanupAttemptGuardedAsync(attempt));
        RefreshRuntimeGateLocked();
    }

    /// <summary>
    /// Wraps CleanupAttemptAsync so an unexpected exception is recorded under _sync instead of
    /// being lost. If the attempt is still current, CleanupCompletion faults so its waiters see the
    /// failure; if it has been superseded, the completion ends normally.
    /// </summary>
    private async Task RunCleanupAttemptGuardedAsync(AttemptRuntime attempt)
    {
        try
        {
            await CleanupAttemptAsync(attempt).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            lock (_sync)
            {
                attempt.Diagnostics.Add($"cleanup_unhandled:{error.GetType().Name}");
                RecordAnalytics("mivatro.voice.cleanup_finished", attempt, ("outcome", "failed"));
                if (IsCurrentLocked(attempt))
                {
                    attempt.CleanupCompletion.TrySetException(new AggregateException("Voice attempt cleanup terminated unexpectedly.", error));
                }
                else
                {
                    attempt.CleanupCompletion.TrySetResult();
                }
            }
        }
    }

    /// <summary>
    /// Returns true when the close acknowledgement arrives within CloseAckTimeout. The fast path
    /// avoids creating a timer, and the delay is not cancelled when the acknowledgement wins.
    /// </summary>
    private static async Task<bool> WaitForCloseAcknowledgementAsync(AttemptRuntime attempt)
    {
        if (attempt.CloseAck.Task.IsCompleted)
        {
            return true;
        }
        Task delay = Task.Delay(attempt.CloseAckTimeout);
        return ReferenceEquals(await Task.WhenAny(attempt.CloseAck.Task, delay).ConfigureAwait(false), attempt.CloseAck.Task);
    }

    /// <summary>
    /// Bounds the connection close by CloseAckTimeout. A synchronous throw from CloseAsync is
    /// recorded and ends the method.
    /// </summary>
    private async Task CloseConnectionBoundedAsync(AttemptRuntime attempt, ITranscriptionConnection connection)
    {
        using var cancellation = new CancellationTokenSource();
        Task closeTask;
        try
        {
            closeTask = connection.CloseAsync(cancellation.Token);
        }
        catch (Exception error)
        {
            attempt.Diagnostics.Add($"close:{error.GetType().Name}");
            return;
        }
        Task delay = Task.Delay(attempt.CloseAckTimeout);
        // On timeout the close token is cancelled and the still-running close task is handed to
        // ObserveCompletionAsync, so the method returns without waiting for it.
        if (!ReferenceEquals(await Task.WhenAny(closeTask, delay).ConfigureAwait(false), closeTask))
        {
            attempt.Diagnostics.Add("close_write_timeout");
            cancellation.Cancel();
            ObserveCompletionAsync(closeTask);
            return;
        }
        try
        {
            // Awaiting here only surfaces the close task's exception, since it has already
            // finished.
            await closeTask.ConfigureAwait(false);
        }
        catch (Exception error)
        {
            attempt.Diagnostics.Add($"close:{error.GetType().Name}");
        }
    }

    /// <summary>
    /// Runs under _sync; the identity is read with Volatile.Read. With no identity known yet, any
    /// pending restart counts as a match.
    /// </summary>
    private bool MatchesPendingRestartIdentityLocked(PendingStart pending)
    {
        RuntimeKeyboardCandidateEnvelope candidate = pending.Candidate;
        RuntimeCommandIdentity? identity = Volatile.Read(ref _runtimeCommandIdentity);
        if (identity is null)
        {
            return true;
        }
        if (!pending.GestureConfirmed)
        {
            // An unconfirmed restart must match every revision, including ControlRevision.
            return identity.Matches(candidate.EngineEpoch, candidate.KeyboardRevision, candidate.ControlRevision, candidate.HelperInstanceGeneration);
        }
        // Once the gesture is confirmed, ControlRevision is ignored, and a
        // HelperInstanceGeneration of 0 on the current identity accepts any helper generation.
        return identity.EngineEpoch == candidate.EngineEpoch
            && identity.KeyboardRevision == candidate.KeyboardRevision
            && (identity.HelperInstanceGeneration == 0 || identity.HelperInstanceGeneration == candidate.HelperInstanceGeneration);
    }

    /// <summary>
    /// Same bounded wait as the close-acknowledgement wait, for any task: true only if the task
    /// finishes before the timeout.
    /// </summary>
    private static async Task<bool> WaitForTaskBoundedAsync(Task task, TimeSpan timeout)
    {
        if (task.IsCompleted)
        {
            return true;
        }
        Task timeoutTask = Task.Delay(timeout);
        return ReferenceEquals(await Task.WhenAny(task, timeoutTask).ConfigureAwait(false), task);
    }

    /// <summary>
    /// Reports without cancellation and discards any exception, so a failed report cannot disturb
    /// the caller.
    /// </summary>
    private async Task ReportReadinessFailureAsync(VoiceReadinessLease lease, RuntimeCapabilityFailure failure)
    {
        try
        {
            await _readiness.ReportRuntimeCapabilityFailureAsync(lease.LeaseId, failure, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The lease is taken under _sync only if this exact candidate instance is still registered
    /// under its gesture id. A replaced or removed candidate reports nothing, and the report itself
    /// runs outside the lock.
    /// </summary>
    private async Task ReportReadinessFailureAsync(SpeculativeCaptureRuntime candidate, RuntimeCapabilityFailure failure)
    {
        VoiceReadinessLease? lease;
        lock (_sync)
        {
            lease = _speculativeCandidates.TryGetValue(candidate.Candidate.GestureId, out SpeculativeCaptureRuntime? current) && ReferenceEquals(current, candidate)
                ? candidate.ReadinessLease
                : null;
        }
        if (lease is null)
        {
            return;
        }
        try
        {
            await _readiness.ReportRuntimeCapabilityFailureAsync(lease.LeaseId, failure, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The pending restart is cleared whatever the identity, but the attempt is cancelled only if
    /// it is the active one and has no outcome yet.
    /// </summary>
    private void InvalidateAttempt(VoiceOperationIdentity identity)
    {
        Guid? closeLease;
        lock (_sync)
        {
            var attempt = _activeAttempt?.Identity == identity ? _activeAttempt : null;
            // The hold gesture id is captured before ClearPendingRestartLocked disposes the
            // pending restart, and it is confirmed closed with the runtime only after the lock is
            // released.
            closeLease = _pendingRestart?.ActiveHoldGestureId;
            ClearPendingRestartLocked(DiagnosticCode.CandidateAuthenticationInvalidated);
            if (attempt is not null && attempt.Snapshot is { Outcome: null })
            {
                // The cancel reason is "account_changed" when the attempt's account lifetime has
                // ended, otherwise "runtime_invalidated".
                _analyticsFlows[attempt.Identity.AttemptId].CancelReason = attempt.AccountBinding.LifetimeCancellation.IsCancellationRequested ? "account_changed" : "runtime_invalidated";
                BeginTerminalLocked(attempt, new VoiceAttemptCancelled(), false, false);
            }
            RefreshRuntimeGateLocked();
        }
        if (closeLease.HasValue)
        {
            _runtimeLease?.ConfirmHoldLeaseClosed(closeLease.Value);
        }
    }

    /// <summary>
    /// Acts only on the active attempt with no outcome. In recovery with the undo not accepted, the
    /// failure is claimed. After completion, a raw fallback is attempted. While an authoritative
    /// completion is expected, the failure is deferred. Otherwise the attempt goes terminal as
    /// failed.
    /// </summary>
    private void ForceFailure(VoiceOperationIdentity identity, VoiceAttemptFailureReason reason)
    {
        AttemptRuntime? completeAttempt = null;
        long rewriteGeneration = 0;
        string rawText = String.Empty;
        lock (_sync)
        {
            AttemptRuntime? attempt = _activeAttempt;
            if (attempt is not null && attempt.Identity == identity && attempt.Snapshot.Outcome is null)
            {
                if (attempt.Snapshot.Phase == VoiceAttemptPhase.CancellationRecovery && !attempt.UndoAccepted)
                {
                    attempt.Diagnostics.Add($"recovery_invalidation:{reason}");
                    ClaimFailedLocked(attempt, reason);
                }
                else if (attempt.HasCompleted)
                {
                    attempt.Diagnostics.Add($"post_completed_invalidation:{reason}");
                    // The fallback applies only if the connection holds no authoritative rewrite
                    // terminal and this call is the first to fill the rewrite terminal. A second
                    // invalidation therefore does nothing more.
                    if (attempt.Connection?.HasAuthoritativeRewriteTerminal != true
                        && attempt.WsRewriteTerminal.TrySetResult(new TranscriptionRewriteFailed("readiness_invalidated")))
                    {
                        attempt.RewriteCancellation?.Cancel();
                        RecordLocalRewriteInvalidated(attempt);
                        // Bumping the generation makes rewrite results from the earlier generation
                        // stale. checked throws on overflow instead of wrapping.
                        rewriteGeneration = checked(attempt.RewriteGeneration + 1);
                        attempt.RewriteGeneration = rewriteGeneration;
                        RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.Rewrite, DiagnosticKind.Started, DiagnosticReason.None, rewriteGeneration);
                        rawText = attempt.Transcript.RawCommittedText;
                        completeAttempt = attempt;
                    }
                }
                else if (attempt.Connection?.HasAuthoritativeCompletion == true)
                {
                    // ??= keeps the first deferred reason; later invalidations only add
                    // diagnostics.
                    attempt.DeferredInvalidationFailure ??= reason;
                    attempt.Diagnostics.Add($"invalidation_awaiting_completed:{reason}");
                }
                else
                {
                    BeginTerminalLocked(attempt, new VoiceAttemptFailed(reason), false, false);
                }
            }
        }
        if (completeAttempt is not null)
        {
            // Runs outside the lock. Example: a raw text of "  " gives EmptyTranscript with the
            // fallback reason in the last argument; "hello" gives RawFallback with the reason in
            // the earlier one.
            ClaimCompleted(
                completeAttempt,
                rawText,
                String.IsNullOrWhiteSpace(rawText) ? VoiceFinalTextSource.EmptyTranscript : VoiceFinalTextSource.RawFallback,
                rewriteGeneration,
                String.IsNullOrWhiteSpace(rawText) ? null : VoiceRewriteFallbackReason.RequestFailed,
                String.IsNullOrWhiteSpace(rawText) ? VoiceRewriteFallbackReason.RequestFailed : null);
        }
    }

    /// <summary>
    /// Mirrors ForceFailure for a microphone loss, with two differences. The recovery branch
    /// records StreamFailed as RecoveryFailure instead of claiming a failure. The deferred branch
    /// also stops an in-flight finish send and replays completion events already held.
    /// </summary>
    private void ForceMicrophoneUnavailable(VoiceOperationIdentity identity)
    {
        AttemptRuntime? completeAttempt = null;
        AttemptRuntime? pendingAttempt = null;
        long rewriteGeneration = 0;
        string rawText = String.Empty;
        lock (_sync)
        {
            AttemptRuntime? attempt = _activeAttempt;
            if (attempt is not null && attempt.Identity == identity && attempt.Snapshot.Outcome is null)
            {
                if (attempt.Snapshot.Phase == VoiceAttemptPhase.CancellationRecovery && !attempt.UndoAccepted)
                {
                    attempt.Diagnostics.Add("recovery_invalidation:microphone_unavailable");
                    attempt.RecoveryFailure ??= VoiceAttemptFailureReason.StreamFailed;
                }
                else if (attempt.HasCompleted)
                {
                    attempt.Diagnostics.Add("post_completed_invalidation:microphone_unavailable");
                    if (attempt.Connection?.HasAuthoritativeRewriteTerminal != true
                        && attempt.WsRewriteTerminal.TrySetResult(new TranscriptionRewriteFailed("readiness_invalidated")))
                    {
                        attempt.RewriteCancellation?.Cancel();
                        RecordLocalRewriteInvalidated(attempt);
                        rewriteGeneration = checked(attempt.RewriteGeneration + 1);
                        attempt.RewriteGeneration = rewriteGeneration;
                        RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.Rewrite, DiagnosticKind.Started, DiagnosticReason.None, rewriteGeneration);
                        rawText = attempt.Transcript.RawCommittedText;
                        completeAttempt = attempt;
                    }
                }
                else if (attempt.Connection?.HasAuthoritativeCompletion == true)
                {
                    attempt.DeferredInvalidationFailure ??= VoiceAttemptFailureReason.StreamFailed;
                    if (attempt.FinishSendState == VoiceFinishSendState.InFlight)
                    {
                        RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.FinishSend, DiagnosticKind.Cancelled, DiagnosticReason.Stale);
                        // The finish send is moved to a failed state that still waits for the
                        // authoritative completion, and its in-flight stage is recorded as
                        // cancelled as stale.
                        attempt.FinishSendState = VoiceFinishSendState.FailedAwaitingAuthoritativeCompletion;
                    }
                    if (attempt.PendingCompleted is not null)
                    {
                        pendingAttempt = attempt;
                    }
                    attempt.Diagnostics.Add("invalidation_awaiting_completed:microphone_unavailable");
                }
                else
                {
                    BeginTerminalLocked(attempt, new VoiceAttemptMicrophoneUnavailable(VoiceMicrophoneUnavailableReason.DeviceInvalidated), false, false);
                }
            }
        }
        // The branches are exclusive, so at most one of the replay or the fallback claim runs per
        // call; both happen after the lock is released.
        if (pendingAttempt is not null)
        {
            ReplayPendingCompletionEvents(pendingAttempt);
        }
        if (completeAttempt is not null)
        {
            ClaimCompleted(
                completeAttempt,
                rawText,
                String.IsNullOrWhiteSpace(rawText) ? VoiceFinalTextSource.EmptyTranscript : VoiceFinalTextSource.RawFallback,
                rewriteGeneration,
                String.IsNullOrWhiteSpace(rawText) ? null : VoiceRewriteFallbackReason.RequestFailed,
                String.IsNullOrWhiteSpace(rawText) ? VoiceRewriteFallbackReason.RequestFailed : null);
        }
    }

    /// <summary>
    /// Admission check with no runtime policy lifetime to watch.
    /// </summary>
    private bool CanAdmitLocked(CancellationToken generationLifetime)
        => CanAdmitLocked(generationLifetime, CancellationToken.None);

    private bool CanAdmitLocked(CancellationToken generationLifetime, CancellationToken runtimePolicyLifetime)
    {
        // Refuses admission while anything is in flight or shutting down: not accepting, main not
        // active, an active attempt, a delivery barrier, a speculative candidate scheduled for
        // cancellation, or a cancelled lifetime token.
        if (!_accepting || !_mainActive || _activeAttempt is not null || _deliveryBarrier is not null || _speculativeCandidates.Values.Any(static candidate => candidate.CancellationScheduled) || generationLifetime.IsCancellationRequested || runtimePolicyLifetime.IsCancellationRequested) { return false; }
        AuthenticationAccountBinding? account = _authentication.CurrentAccount.AuthenticatedAccount;
        // Also requires a signed-in account whose lifetime is still live.
        return account is not null && !account.LifetimeCancellation.IsCancellationRequested;
    }

    private bool CanQueueRestartLocked(AttemptRuntime attempt)
    {
        // A restart can queue only behind an attempt in cancellation recovery with no outcome, or
        // one that is terminal with cleanup not yet completed. No delivery barrier may be active.
        if (!_accepting || !_mainActive || attempt.Snapshot is not
            {
                Phase: VoiceAttemptPhase.CancellationRecovery,
                Outcome: null
            } and not
            {
                Phase: VoiceAttemptPhase.Terminal,
                CleanupCompleted: false
            } || _deliveryBarrier is not null)
        {
            return false;
        }
        AuthenticationAccountBinding? account = _authentication.CurrentAccount.AuthenticatedAccount;
        // The current account must be the same binding the attempt started with.
        return account is not null && !account.LifetimeCancellation.IsCancellationRequested
            && account == attempt.AccountBinding;
    }

    private bool TryConfirmPendingRestartLocked(
        AttemptRuntime attempt,
        RuntimeKeyboardCommandEnvelope envelope,
        Guid? holdGestureId,
        bool finishRequested)
    {
        // An unconfirmed restart whose gesture has expired is cleared first and the gate is
        // refreshed, so a late confirmation cannot revive it.
        if (_pendingRestart is { GestureConfirmed: false } expired && IsGestureExpired(expired.GestureStartedTimestamp))
        {
            ClearPendingRestartLocked(DiagnosticCode.CandidateConfirmationTimeout);
            RefreshRuntimeGateLocked();
            return false;
        }
        // The envelope must match the pending candidate's gesture, consumer and policy lifetime.
        // The current account must equal both the attempt's and the pending restart's binding. No
        // relevant lifetime may be cancelled.
        if (!IsCurrentLocked(attempt)
            || _pendingRestart is not { } pending
            || pending.Candidate.GestureId != envelope.GestureId
            || pending.Candidate.GestureKind != envelope.GestureKind
            || pending.Candidate.ConsumerId != envelope.ConsumerId
            || pending.Candidate.ConsumerGeneration != envelope.ConsumerGeneration
            || pending.Candidate.RuntimePolicyLifetimeCancellation != envelope.RuntimePolicyLifetimeCancellation
            || _authentication.CurrentAccount.AuthenticatedAccount is not { } account
            || account != attempt.AccountBinding
            || account != pending.AccountBinding
            || account.LifetimeCancellation.IsCancellationRequested
            || pending.GenerationLifetime.IsCancellationRequested
            || pending.RuntimePolicyLifetimeCancellation.IsCancellationRequested)
        {
            return false;
        }
        // Confirmation records the hold gesture in both fields and then finalizes the recovering
        // attempt as cancelled, so the restart no longer waits on recovery.
        pending.GestureConfirmed = true;
        _analyticsFlows[pending.Operation.AttemptId].Confirm();
        pending.HoldGestureId = holdGestureId;
        pending.ActiveHoldGestureId = holdGestureId;
        pending.FinishRequested = finishRequested;
        FinalizeRecoveryForRestartLocked(attempt);
        RefreshRuntimeGateLocked();
        return true;
    }

    private void FinalizeRecoveryForRestartLocked(AttemptRuntime attempt)
    {
        // This only acts while the attempt is still in recovery without an outcome; an attempt
        // already terminal is left alone.
        if (attempt.Snapshot is { Phase: VoiceAttemptPhase.CancellationRecovery, Outcome: null })
        {
            BeginTerminalLocked(attempt, new VoiceAttemptCancelled(), false, false);
        }
    }

    private void InvalidatePendingRestart(
        PendingStart pending,
        DiagnosticCode terminationCause)
    {
        Guid? closeLease = null;
        lock (_sync)
        {
            // A no-op if a different pending restart has since replaced this one.
            if (!ReferenceEquals(_pendingRestart, pending))
            {
                return;
            }
            closeLease = pending.ActiveHoldGestureId;
            ClearPendingRestartLocked(terminationCause);
            RefreshRuntimeGateLocked();
        }
        if (closeLease is { } activeLease)
        {
            _runtimeLease?.ConfirmHoldLeaseClosed(activeLease);
        }
    }

    /// <summary>
    /// The field is cleared before disposal, so nothing under the lock can see a disposed pending
    /// restart. Cleanup start and completion diagnostics bracket the Dispose call, and a null field
    /// causes no diagnostics.
    /// </summary>
    private void ClearPendingRestartLocked(DiagnosticCode terminationCause)
    {
        PendingStart? pending = _pendingRestart;
        _pendingRestart = null;
        if (pending is not null)
        {
            FinishPendingRestartAnalyticsLocked(pending, terminationCause);
            RecordLocal(
                pending.Operation.AttemptId,
                DiagnosticStage.Candidate,
                DiagnosticKind.Cancelled,
                DiagnosticReason.Stale,
                code: terminationCause);
            RecordLocal(
                pending.Operation.AttemptId,
                DiagnosticStage.Cleanup,
                DiagnosticKind.Started,
                DiagnosticReason.None);
        }
        pending?.Dispose();
        if (pending is not null)
        {
            RecordLocal(
                pending.Operation.AttemptId,
                DiagnosticStage.Cleanup,
                DiagnosticKind.Completed,
                DiagnosticReason.None);
        }
    }

    /// <summary>
    /// Only confirmed restarts with an analytics flow get a finished event; unconfirmed candidates
    /// end without one.
    /// </summary>
    private void FinishPendingRestartAnalyticsLocked(PendingStart pending, DiagnosticCode terminationCause)
    {
        if (!pending.GestureConfirmed || !_analyticsFlows.TryGetValue(pending.Operation.AttemptId, out VoiceAnalyticsTimeline? analytics))
        {
            return;
        }
        analytics.CancelReason = CandidateCancelTrigger(terminationCause, pending.AccountBinding);
        analytics.Record("mivatro.voice.attempt_finished", AnalyticsProperties.Strings(("outcome", "cancelled")));
    }

    /// <summary>
    /// Example: CandidateAuthenticationInvalidated while the account lifetime is cancelled gives
    /// "account_changed"; any unlisted code falls back to "runtime_invalidated".
    /// </summary>
    private static string CandidateCancelTrigger(DiagnosticCode terminationCause, AuthenticationAccountBinding account)
        => terminationCause switch
        {
            DiagnosticCode.CandidateAuthenticationInvalidated => account.LifetimeCancellation.IsCancellationRequested ? "account_changed" : "runtime_invalidated",
            DiagnosticCode.CandidatePhysicalCancellation => "user_cancelled",
            DiagnosticCode.CandidateShutdown => "shutdown",
            _ => "runtime_invalidated"
        };

    private void CloseActiveHoldLeaseLocked(
        AttemptRuntime attempt,
        bool confirmRuntime)
    {
        if (attempt.ActiveHoldGestureId is not { } holdGestureId)
        {
            return;
        }
        // With confirmRuntime set, the hold id stays in place unless the runtime lease confirms
        // the close. A null _runtimeLease also leaves it, because null is not true. Without
        // confirmRuntime the id is dropped without telling the runtime.
        if (confirmRuntime
            && _runtimeLease?.ConfirmHoldLeaseClosed(holdGestureId) != true)
        {
            return;
        }
        attempt.ActiveHoldGestureId = null;
    }
}
