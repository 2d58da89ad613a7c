/*
 * Runs speculative voice captures that start before a gesture is confirmed, and then either
 * promotes each one into a real attempt or tears it down. Candidates live in
 * `_speculativeCandidates`, keyed by gesture id and guarded by `_sync`. Methods ending in Locked
 * expect the caller to hold that lock, and most paths check `ReferenceEquals` so that a stale
 * candidate replaced under the same gesture id is ignored. Promotion can wait for a finish-time
 * capture stop or for the token task to complete, and each of those re-enters promotion before
 * admission starts the attempt. Watchdogs cancel candidates on open, first-PCM, gesture or
 * authentication timeouts. Cancellation records diagnostics and analytics and starts cleanup, and
 * the map entry is removed by whichever of cancellation and cleanup finishes second.
 */
namespace Mivatro.Application;

public sealed partial class VoiceAttemptCoordinator
{
    /// <summary>
    /// Every precondition is checked under `_sync`, and the method returns silently unless the
    /// candidate is the registered instance, is not promoted or cancelling, and has a pending
    /// promotion request. Awaits and the attempt start happen after the lock is released, driven by
    /// `pendingToken` and `admitted`, which are captured inside it.
    /// </summary>
    private async Task PromoteSpeculativeCandidateAsync(SpeculativeCaptureRuntime candidate)
    {
        Task? pendingToken = null;
        AttemptRuntime? admitted = null;
        lock (_sync)
        {
            // The identity check makes a candidate replaced by a newer one under the same gesture
            // id a no-op.
            if (!_speculativeCandidates.TryGetValue(candidate.Candidate.GestureId, out var current)
                || !ReferenceEquals(current, candidate)
                || candidate.Promoted
                || candidate.CancellationScheduled
                || candidate.WorkCancellation.IsCancellationRequested
                || !candidate.PromotionRequested
                || candidate.CaptureSession is null
                || !CanConfirmCandidateLocked(candidate))
                return;
            // A finish request needs the capture stopped before admission. `??=` starts the stop
            // task at most once, and that task calls back into this method after setting
            // `CaptureStopCompleted`.
            if (candidate.PromotionFinishRequested && !candidate.CaptureStopCompleted)
            {
                var capture = candidate.CaptureSession;
                candidate.CaptureStopTask ??= Task.Run(() => StopSpeculativeForFinishAsync(candidate, capture));
                return;
            }
            // `TokenContinuationScheduled` lets only one caller await an unfinished token, so
            // repeated promotion requests do not stack continuations.
            if (candidate.TokenTask is { IsCompleted: false })
            {
                candidate.InternalPhase = VoiceAttemptInternalPhase.PromotingPendingAuth;
                if (candidate.TokenContinuationScheduled)
                    return;
                candidate.TokenContinuationScheduled = true;
                pendingToken = candidate.TokenTask;
            }
            else if (candidate.TokenTask is { IsCanceled: true } or { IsFaulted: true })
            {
                // A cancelled or faulted token ends the candidate with `AuthenticationRequired`
                // instead of attempting admission.
                candidate.PromotionRequested = false;
                ScheduleSpeculativeCancellationLocked(candidate, DiagnosticCode.CandidateAuthenticationInvalidated,
                    new VoiceAttemptFailed(VoiceAttemptFailureReason.AuthenticationRequired));
                return;
            }
            // This is reached with a successfully completed token or with no token at all, because
            // a null `TokenTask` matches neither pattern above.
            if (pendingToken is null)
            {
                // A null result means admission was refused, which cancels the candidate with
                // `CandidateAdmissionFailed` and no outcome. `PromotionRequested` is cleared on
                // both branches, so a later promotion needs a fresh request.
                admitted = TryAdmitLocked(
                    candidate.Candidate.ConsumerGeneration, candidate.GenerationLifetime,
                    candidate.Candidate.RuntimePolicyLifetimeCancellation, candidate.PromotionHoldGestureId,
                    candidate.PromotionFinishRequested, candidate.PromotionHoldLeaseActive, candidate);
                if (admitted is null)
                {
                    candidate.PromotionRequested = false;
                    ScheduleSpeculativeCancellationLocked(candidate, DiagnosticCode.CandidateAdmissionFailed, null);
                }
                else
                    candidate.PromotionRequested = false;
            }
        }
        // The token is awaited outside the lock. On success the flag is cleared and promotion
        // restarts from the top, which re-validates state that may have changed during the await.
        if (pendingToken is not null)
        {
            try { await pendingToken.ConfigureAwait(false); }
            catch
            {
                await CancelSpeculativeCaptureAsync(candidate, DiagnosticCode.CandidateAuthenticationInvalidated,
                    new VoiceAttemptFailed(VoiceAttemptFailureReason.AuthenticationRequired)).ConfigureAwait(false);
                return;
            }
            lock (_sync) candidate.TokenContinuationScheduled = false;
            await PromoteSpeculativeCandidateAsync(candidate).ConfigureAwait(false);
        }
        else if (admitted is not null)
        {
            // Retirement is fire-and-forget, while `StartAttempt` runs on the thread pool and is
            // awaited.
            _ = Task.Run(() => RetirePromotedCandidateAsync(candidate));
            await Task.Run(() => StartAttempt(admitted)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Stops the capture for a finish request, then re-enters promotion. Any exception, including
    /// from the cast, lands in the catch and cancels the candidate with `StreamFailed`.
    /// </summary>
    private async Task StopSpeculativeForFinishAsync(SpeculativeCaptureRuntime candidate, IVoiceCaptureSession capture)
    {
        RecordLocal(candidate.Operation.AttemptId, DiagnosticStage.CaptureStop, DiagnosticKind.Started, DiagnosticReason.None);
        try
        {
            var lifecycle = (VoiceCaptureLifecycleSupervisor)capture;
            // A stop timeout is reported through `StopTimedOut` rather than an exception, so it is
            // checked explicitly and becomes `CaptureStopTimeout`.
            await lifecycle.StopWithinBoundaryAsync(CancellationToken.None).ConfigureAwait(false);
            if (lifecycle.StopTimedOut)
            {
                RecordLocal(candidate.Operation.AttemptId, DiagnosticStage.CaptureStop, DiagnosticKind.TimedOut, DiagnosticReason.Timeout);
                ScheduleSpeculativeCancellation(candidate, DiagnosticCode.CandidateCaptureFailed,
                    new VoiceAttemptFailed(VoiceAttemptFailureReason.CaptureStopTimeout));
                return;
            }
            RecordLocal(candidate.Operation.AttemptId, DiagnosticStage.CaptureStop, DiagnosticKind.Completed, DiagnosticReason.None);
            // The candidate is re-validated after the stop. Only then is `CaptureStopCompleted`
            // set, which lets promotion get past its finish check.
            lock (_sync)
            {
                if (!_speculativeCandidates.TryGetValue(candidate.Candidate.GestureId, out var current)
                    || !ReferenceEquals(current, candidate)
                    || candidate.CancellationScheduled
                    || candidate.WorkCancellation.IsCancellationRequested)
                    return;
                candidate.CaptureStopCompleted = true;
                RecordAnalytics("mivatro.voice.capture_stopped", candidate.Operation.AttemptId,
                    ("evidence_source", "stop_confirmed"));
                if (candidate.IslandPresented)
                    PublishSpeculativeSnapshotLocked(candidate);
            }
            await PromoteSpeculativeCandidateAsync(candidate).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            RecordLocal(candidate.Operation.AttemptId, DiagnosticStage.CaptureStop, DiagnosticKind.Failed, DiagnosticReasons.FromException(exception));
            ScheduleSpeculativeCancellation(candidate, DiagnosticCode.CandidateCaptureFailed,
                new VoiceAttemptFailed(VoiceAttemptFailureReason.StreamFailed));
        }
    }

    /// <summary>
    /// Settles the gesture and cancels work so the watchdogs exit. It then waits, bounded by
    /// `CaptureStopTimeout`, for the background tasks, and finally unregisters invalidations and
    /// disposes the token source. An `ObjectDisposedException` means the source was already
    /// disposed, so nothing further is done.
    /// </summary>
    private static async Task RetirePromotedCandidateAsync(SpeculativeCaptureRuntime candidate)
    {
        try
        {
            candidate.GestureSettled.TrySetResult();
            candidate.WorkCancellation.Cancel();
        }
        catch (ObjectDisposedException) { return; }
        // Missing tasks become completed tasks so `WhenAll` accepts the array.
        var backgroundTasks = new[] {
            candidate.StartTask ?? Task.CompletedTask,
            candidate.ReadinessWatchdogTask ?? Task.CompletedTask,
            candidate.CaptureStopTask ?? Task.CompletedTask,
            candidate.WatchdogTask ?? Task.CompletedTask,
            candidate.GestureWatchdogTask ?? Task.CompletedTask,
            candidate.AuthenticationWatchdogTask ?? Task.CompletedTask,
            candidate.TokenTask ?? Task.CompletedTask
        };
        try
        {
            // `WaitAsync` throws `TimeoutException` on expiry and `WhenAll` rethrows task faults.
            // Both are ignored so the finally block still runs.
            await Task.WhenAll(backgroundTasks).WaitAsync(candidate.CaptureStopTimeout).ConfigureAwait(false);
        }
        catch (Exception) { }
        finally
        {
            candidate.UnregisterInvalidations();
            candidate.WorkCancellation.Dispose();
        }
    }

    /// <summary>
    /// Success does nothing. Cancellation caused by the candidate's own work cancellation is
    /// silent, and any other exception cancels the capture with `AuthenticationRequired`.
    /// </summary>
    private async Task ObserveSpeculativeTokenAsync(SpeculativeCaptureRuntime candidate)
    {
        try
        {
            await candidate.TokenTask!.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (candidate.WorkCancellation.IsCancellationRequested) { }
        catch
        {
            await CancelSpeculativeCaptureAsync(candidate, DiagnosticCode.CandidateAuthenticationInvalidated,
                new VoiceAttemptFailed(VoiceAttemptFailureReason.AuthenticationRequired)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Races the token against `AuthenticationTimeout`. If the token finishes first, in any state,
    /// the method returns. If work cancellation ends the delay, `WhenAny` returns the cancelled
    /// delay without throwing, and the `IsCancellationRequested` check returns.
    /// </summary>
    private async Task WatchSpeculativeAuthenticationAsync(SpeculativeCaptureRuntime candidate)
    {
        try
        {
            var token = candidate.TokenTask!;
            var timeout = Task.Delay(_options.AuthenticationTimeout, _timeProvider, candidate.WorkCancellation.Token);
            if (await Task.WhenAny(token, timeout).ConfigureAwait(false) == token
                || candidate.WorkCancellation.IsCancellationRequested)
                return;
            // The token is re-checked because it may have completed right after the delay won.
            if (!token.IsCompleted)
                await CancelSpeculativeCaptureAsync(candidate, DiagnosticCode.CandidateAuthenticationInvalidated,
                    new VoiceAttemptFailed(VoiceAttemptFailureReason.AuthenticationRequired)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (candidate.WorkCancellation.IsCancellationRequested) { }
        catch (Exception)
        {
            await CancelSpeculativeCaptureAsync(candidate, DiagnosticCode.CandidateAuthenticationInvalidated,
                new VoiceAttemptFailed(VoiceAttemptFailureReason.AuthenticationRequired)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Two budgets apply. First, the capture must open within `CaptureOpenTimeout`, measured from
    /// `CaptureOpenStartedTimestamp`, or from now if none exists, which gives the full budget. Then
    /// the first canonical PCM must arrive within `FirstPcmTimeout`.
    /// </summary>
    private async Task WatchSpeculativeCandidateAsync(SpeculativeCaptureRuntime candidate)
    {
        try
        {
            var opened = candidate.CaptureOpened.Task;
            var started = candidate.CaptureOpenStartedTimestamp ?? _timeProvider.GetTimestamp();
            var elapsed = _timeProvider.GetElapsedTime(started, _timeProvider.GetTimestamp());
            var remainingOpen = _options.CaptureOpenTimeout - elapsed;
            if (remainingOpen > TimeSpan.Zero)
            {
                var openTimeout = Task.Delay(remainingOpen, _timeProvider, candidate.WorkCancellation.Token);
                await Task.WhenAny(opened, openTimeout).ConfigureAwait(false);
            }
            // An open task that completed in any state passes this check; only an incomplete one
            // fails with `StreamFailed`.
            if (!opened.IsCompleted)
            {
                await CancelSpeculativeCaptureAsync(candidate, DiagnosticCode.CandidateCaptureFailed,
                    new VoiceAttemptFailed(VoiceAttemptFailureReason.StreamFailed)).ConfigureAwait(false);
                return;
            }
            var firstPcm = candidate.FirstCanonicalPcm.Task;
            var firstPcmTimeout = Task.Delay(_options.FirstPcmTimeout, _timeProvider, candidate.WorkCancellation.Token);
            if (await Task.WhenAny(firstPcm, firstPcmTimeout).ConfigureAwait(false) == firstPcm
                || candidate.WorkCancellation.IsCancellationRequested)
                return;
            // A missing first PCM is ignored if the candidate is gone, promoted or finishing.
            // Otherwise the capture fails with `NoAudioBuffersProducedDuringStartup`.
            lock (_sync)
                if (!_speculativeCandidates.ContainsKey(candidate.Candidate.GestureId)
                    || candidate.Promoted || candidate.PromotionFinishRequested)
                    return;
            await CancelSpeculativeCaptureAsync(candidate, DiagnosticCode.CandidateCaptureFailed,
                new VoiceAttemptFailed(VoiceAttemptFailureReason.NoAudioBuffersProducedDuringStartup)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (candidate.WorkCancellation.IsCancellationRequested) { }
        catch (Exception)
        {
            await CancelSpeculativeCaptureAsync(candidate, DiagnosticCode.CandidateCaptureFailed,
                new VoiceAttemptFailed(VoiceAttemptFailureReason.StreamFailed)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Links the generation, runtime-policy and account lifetimes, so any of them ending stops the
    /// timer. The source is cancelled and disposed in the finally block.
    /// </summary>
    private async Task WatchSpeculativeGestureAsync(SpeculativeCaptureRuntime candidate)
    {
        var timerCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            candidate.GenerationLifetime, candidate.Candidate.RuntimePolicyLifetimeCancellation,
            candidate.Operation.AccountBinding.LifetimeCancellation);
        try
        {
            var elapsed = _timeProvider.GetElapsedTime(candidate.GestureStartedTimestamp, _timeProvider.GetTimestamp());
            // For example, a 2 s `GestureConfirmationTimeout` with 0.5 s already elapsed waits up
            // to 1.5 s for `GestureSettled`.
            var remaining = _options.GestureConfirmationTimeout - elapsed;
            if (remaining > TimeSpan.Zero)
                await Task.WhenAny(candidate.GestureSettled.Task, Task.Delay(remaining, _timeProvider, timerCancellation.Token)).ConfigureAwait(false);
            if (candidate.GestureSettled.Task.IsCompleted || timerCancellation.IsCancellationRequested)
                return;
            // Confirmation times out only for the current candidate that is still unconfirmed and
            // unpromoted.
            lock (_sync)
                if (_speculativeCandidates.TryGetValue(candidate.Candidate.GestureId, out var current)
                    && ReferenceEquals(current, candidate) && !candidate.GestureConfirmed && !candidate.Promoted)
                    ScheduleSpeculativeCancellationLocked(candidate, DiagnosticCode.CandidateConfirmationTimeout);
        }
        catch (OperationCanceledException) when (timerCancellation.IsCancellationRequested) { }
        catch (Exception)
        {
            ScheduleSpeculativeCancellation(candidate, DiagnosticCode.CandidateWatchdogFailed);
        }
        finally
        {
            timerCancellation.Cancel();
            timerCancellation.Dispose();
        }
    }

    /// <summary>
    /// Uses the same confirmation budget for a pending restart. Cancelling `WatchdogCancellation`
    /// makes the delay throw, which is caught silently. A watchdog failure invalidates the pending
    /// restart.
    /// </summary>
    private async Task WatchPendingRestartGestureAsync(PendingStart pending)
    {
        try
        {
            var elapsed = _timeProvider.GetElapsedTime(pending.GestureStartedTimestamp, _timeProvider.GetTimestamp());
            var remaining = _options.GestureConfirmationTimeout - elapsed;
            if (remaining > TimeSpan.Zero)
                await Task.Delay(remaining, _timeProvider, pending.WatchdogCancellation.Token).ConfigureAwait(false);
            // The pending restart is cleared only if it is still the same object and unconfirmed,
            // and the runtime gate is then refreshed.
            lock (_sync)
                if (ReferenceEquals(_pendingRestart, pending) && !pending.GestureConfirmed)
                {
                    ClearPendingRestartLocked(DiagnosticCode.CandidateConfirmationTimeout);
                    RefreshRuntimeGateLocked();
                }
        }
        catch (OperationCanceledException) when (pending.WatchdogCancellation.IsCancellationRequested) { }
        catch (Exception) { InvalidatePendingRestart(pending, DiagnosticCode.CandidateWatchdogFailed); }
    }

    /// <summary>
    /// Lock-taking wrapper for callers that do not already hold `_sync`.
    /// </summary>
    private void ScheduleSpeculativeCancellation(SpeculativeCaptureRuntime candidate,
        DiagnosticCode terminationCause, VoiceAttemptOutcome? outcome = null)
    {
        lock (_sync) ScheduleSpeculativeCancellationLocked(candidate, terminationCause, outcome);
    }

    /// <summary>
    /// Returns early for a promoted, already-cancelling or non-current candidate, so repeated calls
    /// are harmless.
    /// </summary>
    private void ScheduleSpeculativeCancellationLocked(SpeculativeCaptureRuntime candidate,
        DiagnosticCode terminationCause, VoiceAttemptOutcome? outcome = null)
    {
        if (candidate.Promoted || candidate.CancellationScheduled
            || !_speculativeCandidates.TryGetValue(candidate.Candidate.GestureId, out var current)
            || !ReferenceEquals(current, candidate))
            return;
        // A pre-confirmation failure is a real, non-null, non-cancel outcome from capture or
        // admission that arrives before the gesture is confirmed.
        var preConfirmationFailure = !candidate.GestureConfirmed
            && outcome is not null
            && outcome is not VoiceAttemptCancelled
            && terminationCause is DiagnosticCode.CandidateCaptureFailed
                or DiagnosticCode.CandidateAdmissionFailed;
        // While feedback is current and the gesture has not expired, such a failure does not
        // terminate the candidate. The first outcome is stored and logged once, cleanup begins,
        // and the entry stays registered with `CancellationScheduled` still false.
        if (preConfirmationFailure && IsCandidateFeedbackCurrentLocked(candidate)
            && !IsGestureExpired(candidate.GestureStartedTimestamp))
        {
            if (candidate.AdmissionFailure is null)
                RecordLocalOutcomeFailure(candidate.Operation.AttemptId, outcome,
                    candidate.CaptureSession is not null);
            // `outcome` is non-null here because `preConfirmationFailure` requires it.
            candidate.AdmissionFailure ??= outcome!;
            candidate.TerminalOutcome ??= outcome!;
            BeginCandidateResourceCleanupLocked(candidate);
            RefreshRuntimeGateLocked();
            return;
        }
        // `CancellationScheduled` is set first so re-entrant calls return early. Setting
        // `GestureSettled` releases the gesture watchdog.
        candidate.CancellationScheduled = true;
        candidate.GestureSettled.TrySetResult();
        // An earlier outcome, such as a stored `AdmissionFailure`, wins over this one. A null
        // outcome leaves `TerminalOutcome` null.
        candidate.TerminalOutcome ??= outcome!;
        RecordLocalOutcomeFailure(candidate.Operation.AttemptId, outcome, candidate.CaptureSession is not null);
        // The diagnostic kind is Cancelled for a null or cancel outcome and Failed otherwise, and
        // the reason is the failure enum's name.
        RecordLocal(candidate.Operation.AttemptId, DiagnosticStage.Attempt,
            (outcome is null || outcome is VoiceAttemptCancelled) ? DiagnosticKind.Cancelled : DiagnosticKind.Failed,
            outcome switch
            {
                VoiceAttemptFailed failed => DiagnosticReasons.FromCode(failed.Reason.ToString()),
                VoiceAttemptMicrophoneUnavailable unavailable => DiagnosticReasons.FromCode(unavailable.Reason.ToString()),
                _ => DiagnosticReason.Cancelled
            },
            null, terminationCause);
        // Analytics are emitted only for confirmed gestures; unconfirmed candidates leave local
        // diagnostics only.
        if (candidate.GestureConfirmed)
        {
            _analyticsFlows[candidate.Operation.AttemptId].Confirm();
            // The failure stage is capture for an unavailable microphone and admission for
            // anything else. For example, `CaptureStopTimeout` maps to timeout and `DeviceBusy`
            // maps to busy.
            RecordAnalytics("mivatro.voice.start_rejected", candidate.Operation.AttemptId,
                ("outcome", "rejected"),
                ("failure_stage", candidate.TerminalOutcome is VoiceAttemptMicrophoneUnavailable
                    ? "capture" : "admission"),
                ("error_code", candidate.TerminalOutcome switch
                {
                    VoiceAttemptFailed { Reason: VoiceAttemptFailureReason.AuthenticationRequired } => "unauthenticated",
                    VoiceAttemptFailed { Reason: VoiceAttemptFailureReason.MembershipQuotaExceeded } => "quota_exceeded",
                    VoiceAttemptFailed { Reason: VoiceAttemptFailureReason.NoAudioBuffersProducedDuringStartup
                        or VoiceAttemptFailureReason.CaptureStopTimeout } => "timeout",
                    VoiceAttemptMicrophoneUnavailable { Reason: VoiceMicrophoneUnavailableReason.AccessDenied } => "permission_denied",
                    VoiceAttemptMicrophoneUnavailable { Reason: VoiceMicrophoneUnavailableReason.DeviceBusy } => "busy",
                    VoiceAttemptMicrophoneUnavailable { Reason: VoiceMicrophoneUnavailableReason.UnsupportedFormat } => "unsupported",
                    _ => "unavailable"
                }));
            // An authentication invalidation counts as a cancellation when the bound account's
            // lifetime has ended or the current account is no longer the one the attempt was bound
            // to.
            var authenticationSuperseded = terminationCause is DiagnosticCode.CandidateAuthenticationInvalidated
                && (candidate.Operation.AccountBinding.LifetimeCancellation.IsCancellationRequested
                    || _authentication.CurrentAccount.AuthenticatedAccount != candidate.Operation.AccountBinding);
            if (candidate.TerminalOutcome is null or VoiceAttemptCancelled || authenticationSuperseded)
            {
                _analyticsFlows[candidate.Operation.AttemptId].CancelReason =
                    CandidateCancelTrigger(terminationCause, candidate.Operation.AccountBinding);
                RecordAnalytics("mivatro.voice.attempt_finished", candidate.Operation.AttemptId,
                    ("outcome", "cancelled"));
            }
            else
            {
                // Falls back to unknown stage and reason when the taxonomy has no mapping.
                var analytics = AttemptFailureTaxonomy(candidate.TerminalOutcome, null)
                    ?? new VoiceAttemptFailureAnalytics("unknown", "unknown");
                var fields = new List<(string Name, string Value)>
                {
                    ("failure_stage", analytics.Stage),
                    ("failure_reason", analytics.Reason),
                    ("error_code", analytics.Reason),
                    ("failure_origin", "client")
                };
                // The platform failure code is the enum member name of the failure or
                // unavailability reason.
                if (candidate.TerminalOutcome is VoiceAttemptFailed failed)
                    fields.Add(("platform_failure_code", failed.Reason.ToString()));
                else if (candidate.TerminalOutcome is VoiceAttemptMicrophoneUnavailable unavailable)
                    fields.Add(("platform_failure_code", unavailable.Reason.ToString()));
                RecordAnalytics("mivatro.voice.failure", candidate.Operation.AttemptId, fields.ToArray());
                // `&&` binds tighter than `||`. The result is blocked if the microphone was
                // unavailable and the capture never opened successfully, or if authentication or
                // quota failed; anything else is failed.
                var preCaptureFailure = candidate.TerminalOutcome is VoiceAttemptMicrophoneUnavailable
                    && !candidate.CaptureOpened.Task.IsCompletedSuccessfully
                    || candidate.TerminalOutcome is VoiceAttemptFailed
                    {
                        Reason: VoiceAttemptFailureReason.AuthenticationRequired
                            or VoiceAttemptFailureReason.MembershipQuotaExceeded
                    };
                // The failure event was built before this field was added, so only
                // `attempt_finished` carries the outcome.
                fields.Add(("outcome", preCaptureFailure ? "blocked" : "failed"));
                RecordAnalytics("mivatro.voice.attempt_finished", candidate.Operation.AttemptId, fields.ToArray());
            }
        }
        // The steps run in order: unregister, publish the termination, start cleanup, and release
        // the hold. The entry is removed here only if cleanup has already finished; otherwise
        // cleanup removes it, because `CancellationScheduled` is now set.
        candidate.UnregisterInvalidations();
        PublishSpeculativeTerminationLocked(candidate);
        BeginCandidateResourceCleanupLocked(candidate);
        if (candidate.FeedbackAuthorized)
            ReleaseCandidateHold(candidate);
        if (candidate.ResourcesCleaned)
            _speculativeCandidates.Remove(candidate.Candidate.GestureId);
        RefreshRuntimeGateLocked();
    }

    /// <summary>
    /// Disposes the capture, waits for background work, disposes any replacement session and the
    /// leases, then marks the candidate cleaned. Each wait goes through the `CleanupTimeout`
    /// reporting path.
    /// </summary>
    private async Task CleanupSpeculativeCaptureAsync(SpeculativeCaptureRuntime candidate)
    {
        try
        {
            IVoiceCaptureSession? capture;
            Guid? hold;
            lock (_sync)
            {
                capture = candidate.CaptureSession;
                // The hold id is taken and cleared under the lock, so its lease close is confirmed
                // only once.
                hold = candidate.FeedbackAuthorized ? candidate.PromotionHoldGestureId : null;
                if (hold is not null)
                    candidate.PromotionHoldGestureId = null;
            }
            if (hold is { } promotedHold)
                _runtimeLease?.ConfirmHoldLeaseClosed(promotedHold);
            if (capture is not null)
                await AwaitSpeculativeCleanupAsync(candidate, capture.DisposeAsync().AsTask()).ConfigureAwait(false);
            Task[] background = [candidate.StartTask ?? Task.CompletedTask,
                candidate.ReadinessWatchdogTask ?? Task.CompletedTask,
                candidate.CaptureStopTask ?? Task.CompletedTask,
                candidate.WatchdogTask ?? Task.CompletedTask,
                candidate.AuthenticationWatchdogTask ?? Task.CompletedTask,
                candidate.TokenTask ?? Task.CompletedTask];
            await AwaitSpeculativeCleanupAsync(candidate, ObserveCompletionAsync(Task.WhenAll(background))).ConfigureAwait(false);
            // An ownership failure skips the rest of cleanup. The catch then faults
            // `CleanupCompletion` and leaves `ResourcesCleaned` false.
            if (candidate.OwnershipFailure is { } ownershipFailure)
                throw ownershipFailure;
            // `CaptureSession` is re-read because it may have been replaced during the awaits.
            // `ReferenceEquals` prevents disposing the same session twice.
            IVoiceCaptureSession? replacement;
            lock (_sync)
                replacement = candidate.CaptureSession;
            if (replacement is not null && !ReferenceEquals(replacement, capture))
                await AwaitSpeculativeCleanupAsync(candidate, replacement.DisposeAsync().AsTask()).ConfigureAwait(false);
            candidate.ReadinessLease?.Dispose();
            candidate.WorkCancellation.Dispose();
            // The entry is removed only if cancellation was already scheduled, which mirrors the
            // `ResourcesCleaned` check in the cancellation path. A pre-confirmation failure
            // therefore leaves the entry in place.
            lock (_sync)
            {
                candidate.CaptureSession = null;
                candidate.ReadinessLease = null;
                candidate.ClearPcmBestEffort();
                candidate.ResourcesCleaned = true;
                if (candidate.CancellationScheduled)
                    _speculativeCandidates.Remove(candidate.Candidate.GestureId);
                _speculativeCleanupTasks.Remove(candidate.CleanupCompletion.Task);
                RefreshRuntimeGateLocked();
                candidate.CleanupCompletion.TrySetResult();
                RecordAnalytics("mivatro.voice.cleanup_finished", candidate.Operation.AttemptId,
                    ("outcome", "success"));
            }
        }
        catch (Exception exception)
        {
            // On failure, the entry and its resources flags stay as they were, and waiters on
            // `CleanupCompletion` receive the exception.
            lock (_sync)
            {
                candidate.Diagnostics.Add($"cleanup:{exception.GetType().Name}");
                RecordAnalytics("mivatro.voice.cleanup_finished", candidate.Operation.AttemptId,
                    ("outcome", "failed"));
                candidate.CleanupCompletion.TrySetException(exception);
            }
        }
    }

    /// <summary>
    /// Waits up to `CleanupTimeout`. On timeout it records a diagnostic and a timeout analytics
    /// event, then keeps awaiting without a bound, so a later success or failure event can follow.
    /// Other exceptions propagate to the caller's catch.
    /// </summary>
    private async Task AwaitSpeculativeCleanupAsync(SpeculativeCaptureRuntime candidate, Task task)
    {
        try { await task.WaitAsync(_options.CleanupTimeout, _timeProvider).ConfigureAwait(false); }
        catch (TimeoutException)
        {
            lock (_sync)
            {
                candidate.Diagnostics.Add("speculative_cleanup_timeout");
                RecordAnalytics("mivatro.voice.cleanup_finished", candidate.Operation.AttemptId,
                    ("outcome", "timeout"));
            }
            await task.ConfigureAwait(false);
        }
    }
}
