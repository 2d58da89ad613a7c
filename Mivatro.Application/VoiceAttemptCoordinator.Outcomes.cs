/*
 * Decides how a voice attempt ends and records the analytics for that ending. Every claim method
 * takes _sync, checks that the attempt is still current and has no outcome, and then hands an
 * outcome to BeginTerminalLocked. BeginTerminalLocked stops capture, updates the snapshot and
 * starts terminal effects unless told to defer them. ClaimCompleted also opens a new delivery
 * barrier and publishes the final text. If that publish is refused while the barrier is still
 * current, a background task tries the clipboard and reports the result. The static helpers turn
 * outcomes and rewrite results into the stage and reason strings used by the analytics events.
 */
using System.Collections.Immutable;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public sealed partial class VoiceAttemptCoordinator : IRuntimeKeyboardIntentSink, IRuntimeKeyboardCommandIdentitySink, IVoiceAttemptStateSource, IVoiceAttemptCommands, IVoiceAttemptLifecycle, IVoiceRootLifecycle, IVoiceDeliveryResultSink, IVoiceOverlayKeyboardBridge, IRuntimeKeyboardCandidateSink, IAsyncDisposable, IOverlayDismissRequestSink
{
    /// <summary>
    /// Adds rewrite details only when auto-rewrite was selected, so attempts without a rewrite
    /// carry none of these keys. The transport is always reported as websocket, and the two request
    /// ids are added only when they were captured.
    /// </summary>
    private static void AddRewriteSummaryAnalyticsProperties(
        List<(string Name, string Value)> properties,
        AttemptRuntime attempt)
    {
        if (!attempt.AutoRewriteSelected)
        {
            return;
        }

        properties.Add(("rewrite_started_observed",
            attempt.RewriteStartedRecorded ? "true" : "false"));
        properties.Add(("rewrite_transport", "websocket"));
        if (attempt.WsRewriteRequestId is not null)
        {
            properties.Add(("rewrite_request_id", attempt.WsRewriteRequestId));
        }

        if (attempt.WsServerRequestId is not null)
        {
            properties.Add(("server_request_id", attempt.WsServerRequestId));
        }
    }

    /// <summary>
    /// Rebuilds the pending attempt_finished properties to match the delivery result. ToDictionary
    /// throws on duplicate names, so pending property names must be unique. Pending must also hold
    /// an outcome key, because the checks below read it even when the switch leaves the properties
    /// untouched.
    /// </summary>
    private void RecordDeliveredAttemptFinishedAnalytics(
        PendingAttemptFinishedAnalytics pending,
        VoiceDeliveryOutcomeKind? deliveryOutcome)
    {
        var properties = new Dictionary<string, string>(
            pending.Properties.ToDictionary(pair => pair.Name, pair => pair.Value),
            StringComparer.Ordinal);
        switch (deliveryOutcome)
        {
            // An inserted or empty delivery keeps whatever outcome and failure keys the attempt
            // already carried.
            case VoiceDeliveryOutcomeKind.Inserted:
            case VoiceDeliveryOutcomeKind.Empty:
                break;
            // A clipboard copy or an unverified dispatch counts as partial success, so every
            // failure key is stripped and the recovery is named.
            case VoiceDeliveryOutcomeKind.Copied:
            case VoiceDeliveryOutcomeKind.DispatchedUnverified:
                properties["outcome"] = "partial_success";
                properties["recovery_action"] = "clipboard_fallback";
                properties.Remove("failure_stage");
                properties.Remove("failure_reason");
                properties.Remove("error_code");
                properties.Remove("server_error_code");
                properties.Remove("failure_origin");
                properties.Remove("platform_failure_code");
                break;
            // This branch also covers a null outcome. For example, CopyFailed gives the stage
            // delivery_desktop and the reason copy_to_clipboard_failed, while null gives unknown
            // for both.
            default:
                properties["outcome"] = "failed";
                properties["failure_stage"] = deliveryOutcome == VoiceDeliveryOutcomeKind.CopyFailed
                    ? "delivery_desktop"
                    : "unknown";
                properties["failure_reason"] = deliveryOutcome == VoiceDeliveryOutcomeKind.CopyFailed
                    ? "copy_to_clipboard_failed"
                    : "unknown";
                // error_code mirrors failure_reason, so the failure event below always gets the
                // same value twice.
                properties["error_code"] = properties["failure_reason"];
                properties.Remove("server_error_code");
                properties.Remove("platform_failure_code");
                properties["failure_origin"] = "client";
                properties.Remove("recovery_action");
                break;
        }
        // A failed delivery emits a separate failure event in addition to the attempt_finished
        // event at the end.
        if (properties["outcome"] == "failed")
        {
            RecordAnalytics(
                "mivatro.voice.failure",
                pending.AttemptId,
                pending.SessionId,
                ("failure_stage", properties["failure_stage"]),
                ("failure_reason", properties["failure_reason"]),
                ("error_code", properties["error_code"]));
        }
        if (properties["outcome"] == "partial_success")
        {
            // The local lifecycle fact gets the original pending properties, not the rewritten
            // partial_success set.
            RecordLocalLifecycleFact(
                "mivatro.voice.attempt_finished",
                pending.AttemptId,
                pending.Properties.ToArray());
        }
        RecordAnalytics(
            "mivatro.voice.attempt_finished",
            pending.AttemptId,
            pending.SessionId,
            properties.Select(pair => (pair.Key, pair.Value)).ToArray());
    }

    /// <summary>
    /// Maps a terminal outcome to a failure stage and reason, or to null for outcomes that are not
    /// failures. Arms match in order, so an AccessDenied microphone must come before the general
    /// microphone arm. StreamFailed reuses the failure already observed on the attempt when one
    /// exists. Otherwise it falls back to unknown/unknown, and to the same pair when no attempt is
    /// passed.
    /// </summary>
    private static VoiceAttemptFailureAnalytics? AttemptFailureTaxonomy(
        VoiceAttemptOutcome outcome,
        AttemptRuntime? attempt = null)
        => outcome switch
        {
            VoiceAttemptMicrophoneUnavailable { Reason: VoiceMicrophoneUnavailableReason.AccessDenied } =>
                new VoiceAttemptFailureAnalytics(
                    "permission",
                    "microphone_permission_denied"),
            VoiceAttemptMicrophoneUnavailable =>
                new VoiceAttemptFailureAnalytics(
                    "audio_capture",
                    "microphone_unavailable"),
            VoiceAttemptFailed { Reason: VoiceAttemptFailureReason.AuthenticationRequired } =>
                new VoiceAttemptFailureAnalytics(
                    "auth",
                    "authentication_required"),
            VoiceAttemptFailed { Reason: VoiceAttemptFailureReason.MembershipQuotaExceeded } =>
                new VoiceAttemptFailureAnalytics(
                    "quota",
                    "quota_exhausted"),
            VoiceAttemptFailed { Reason: VoiceAttemptFailureReason.TranscriptionFinishTimeout } =>
                new VoiceAttemptFailureAnalytics(
                    "final_transcript",
                    "final_timeout"),
            VoiceAttemptFailed { Reason: VoiceAttemptFailureReason.TranscriptionRewriteFailed } =>
                new VoiceAttemptFailureAnalytics(
                    "rewrite",
                    "rewrite_ws_error"),
            VoiceAttemptFailed { Reason: VoiceAttemptFailureReason.NoAudioBuffersProducedDuringStartup } =>
                new VoiceAttemptFailureAnalytics(
                    "audio_capture",
                    "first_audio_timeout"),
            VoiceAttemptFailed { Reason: VoiceAttemptFailureReason.CaptureStopTimeout } =>
                new VoiceAttemptFailureAnalytics(
                    "audio_capture",
                    "audio_read_failed"),
            VoiceAttemptFailed { Reason: VoiceAttemptFailureReason.StreamFailed } =>
                attempt?.AnalyticsObservedFailure ??
                new VoiceAttemptFailureAnalytics(
                    "unknown",
                    "unknown"),
            _ => null
        };

    /// <summary>
    /// A completed result maps to BlankResponse, the same as a failure with the blank_response
    /// code. Any of the three timeout codes maps to Timeout. Any other code, including null, maps
    /// to RequestFailed.
    /// </summary>
    private static VoiceRewriteFallbackReason RewriteFallbackReason(TranscriptionRewriteResult result)
        => result switch
        {
            TranscriptionRewriteCompleted or TranscriptionRewriteFailed { DiagnosticCode: "blank_response" } =>
                VoiceRewriteFallbackReason.BlankResponse,
            TranscriptionRewriteFailed { DiagnosticCode: "timeout" or "rewrite_timeout" or "transcription_rewrite_timeout" } =>
                VoiceRewriteFallbackReason.Timeout,
            _ => VoiceRewriteFallbackReason.RequestFailed
        };

    /// <summary>
    /// Rate-limit codes only count when auto-rewrite was selected. The three named codes pass
    /// through unchanged, and too_many_requests or rate_limited collapse to
    /// unclassified_rate_limit. Otherwise the fallback reason decides: Timeout gives
    /// rewrite_timeout, and a null reason gives rewrite_ws_error.
    /// </summary>
    private static string RewriteFailureReason(
        AttemptRuntime attempt,
        VoiceRewriteFallbackReason? fallbackReason)
    {
        if (attempt.AutoRewriteSelected &&
            attempt.WsRewriteFailureCode is "provider_rate_limited" or "server_capacity_exhausted" or "api_rate_limited")
        {
            return attempt.WsRewriteFailureCode;
        }

        if (attempt.AutoRewriteSelected &&
            attempt.WsRewriteFailureCode is "too_many_requests" or "rate_limited")
        {
            return "unclassified_rate_limit";
        }

        return fallbackReason switch
        {
            VoiceRewriteFallbackReason.Timeout => "rewrite_timeout",
            VoiceRewriteFallbackReason.BlankResponse => "rewrite_blank_fallback",
            _ => "rewrite_ws_error"
        };
    }

    /// <summary>
    /// Must run under _sync. The rewrite generation and the exact CancellationTokenSource instance
    /// are both compared, so a rewrite run that has since been replaced cannot process a result.
    /// The recovery path also needs an accepted undo and the Processing phase. The normal path is
    /// refused while cancellation recovery is under way.
    /// </summary>
    private bool CanProcessCompletedLocked(
        AttemptRuntime attempt,
        bool isCancellationRecovery,
        long rewriteGeneration,
        CancellationTokenSource rewriteCancellation) =>
        IsCurrentLocked(attempt) &&
        !attempt.WorkCancellation.IsCancellationRequested &&
        !rewriteCancellation.IsCancellationRequested &&
        attempt.HasCompleted &&
        attempt.Snapshot.Outcome is null &&
        attempt.RewriteGeneration == rewriteGeneration &&
        ReferenceEquals(attempt.RewriteCancellation, rewriteCancellation) &&
        (isCancellationRecovery
            ? attempt.UndoAccepted && attempt.Snapshot.Phase == VoiceAttemptPhase.Processing
            : attempt.Snapshot.Phase is not VoiceAttemptPhase.CancellationRecovery);

    /// <summary>
    /// Fails the attempt only if the rewrite generation still matches. Unlike ClaimCompleted, a
    /// requested work cancellation does not block this claim.
    /// </summary>
    private void ClaimRewriteFailed(AttemptRuntime attempt, long rewriteGeneration)
    {
        lock (_sync)
        {
            if (IsCurrentLocked(attempt) &&
                attempt.Snapshot.Outcome is null &&
                attempt.RewriteGeneration == rewriteGeneration)
            {
                BeginTerminalLocked(
                    attempt,
                    new VoiceAttemptFailed(VoiceAttemptFailureReason.TranscriptionRewriteFailed));
            }
        }
    }

    /// <summary>
    /// Commits the final text as the attempt's outcome and starts delivery. Rewrite analytics, the
    /// barrier, the snapshot and the publish all happen inside one lock, so no other claim can slip
    /// in between them.
    /// </summary>
    private void ClaimCompleted(
        AttemptRuntime attempt,
        string finalText,
        VoiceFinalTextSource source,
        long rewriteGeneration,
        VoiceRewriteFallbackReason? rewriteFallbackReason = null,
        VoiceRewriteFallbackReason? emptyTranscriptRewriteFailureReason = null)
    {
        VoiceFinalTextCommit? admissionFailureCommit = null;
        lock (_sync)
        {
            if (!IsCurrentLocked(attempt) ||
                attempt.WorkCancellation.IsCancellationRequested ||
                attempt.Snapshot.Outcome is not null ||
                attempt.RewriteGeneration != rewriteGeneration)
            {
                return;
            }
            // Stored before the analytics below, which read the same reason through their
            // parameters.
            attempt.EmptyTranscriptRewriteFailureReason =
                emptyTranscriptRewriteFailureReason;

            if (attempt.AutoRewriteSelected)
            {
                // For example, EmptyTranscript with no failure reason reports skipped, but with a
                // reason it reports failed. The reason sent is the fallback reason if present,
                // else the empty-transcript reason.
                RecordRewriteFinishedAnalytics(
                    attempt,
                    source switch
                    {
                        VoiceFinalTextSource.Rewritten => "success",
                        VoiceFinalTextSource.RawFallback => "fallback",
                        VoiceFinalTextSource.EmptyTranscript =>
                            emptyTranscriptRewriteFailureReason is null
                                ? "skipped"
                                : "failed",
                        _ => "fallback"
                    },
                    rewriteFallbackReason ?? emptyTranscriptRewriteFailureReason);
            }
            // A raw fallback is logged as a recovered rewrite failure. An empty transcript whose
            // rewrite failed is logged as unrecovered.
            if (source == VoiceFinalTextSource.RawFallback ||
                emptyTranscriptRewriteFailureReason is not null)
            {
                var failureReason = RewriteFailureReason(
                    attempt,
                    rewriteFallbackReason ?? emptyTranscriptRewriteFailureReason);
                if (source == VoiceFinalTextSource.RawFallback)
                {
                    RecordRewriteFailureAnalytics(attempt, failureReason, recovered: true);
                }
                else
                {
                    RecordRewriteFailureAnalytics(attempt, failureReason, recovered: false);
                }
            }
            _analyticsFlows[attempt.Identity.AttemptId]
                .BeginStage("mivatro.voice.delivery");
            var envelope = new VoiceFinalTextEnvelope(
                attempt.Identity.AttemptId,
                attempt.Identity.OwnerGeneration,
                finalText,
                source,
                rewriteFallbackReason,
                attempt.LearningSource);
            // Each commit gets the next delivery generation, so a late result that carries an
            // older generation can be told apart from the current one.
            var barrier = new VoiceDeliveryPendingBarrier(
                attempt.Identity.AttemptId,
                attempt.Identity.OwnerGeneration,
                ++_nextDeliveryGeneration,
                attempt.SessionId);
            // The newest barrier replaces any earlier one, and the admission check below compares
            // against it.
            _deliveryBarrier = barrier;
            _localDiagnostics.TryRecord(new LocalDiagnosticEvent(
                DiagnosticFeature.Voice,
                DiagnosticStage.Barrier,
                DiagnosticKind.Started,
                LocalContext(attempt.Identity.AttemptId) with
                {
                    Generation = barrier.DeliveryGeneration
                }));
            // Continuations run asynchronously, so code awaiting delivery does not run inline on
            // the thread that completes it.
            attempt.DeliveryCompletion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            BeginTerminalLocked(attempt, new VoiceAttemptCompleted(finalText, source, rewriteFallbackReason),
                deliveryPending: true);
            // Admission recovery runs only if the publish is refused and this barrier is still the
            // current one. The commit is rebuilt from the same values that were offered to the
            // publisher.
            if (!TryPublish(() => _finalTextPublisher.TryPublish(new VoiceFinalTextCommit(
                    envelope,
                    barrier,
                    attempt.AccountBinding,
                    attempt.RuntimePolicyLifetimeCancellation,
                    attempt.UserCancellation.Token))) &&
                _deliveryBarrier == barrier)
            {
                admissionFailureCommit = new VoiceFinalTextCommit(
                    envelope,
                    barrier,
                    attempt.AccountBinding,
                    attempt.RuntimePolicyLifetimeCancellation,
                    attempt.UserCancellation.Token);
                RecordAnalytics(
                    "mivatro.voice.delivery_admission_failed",
                    attempt,
                    ("publisher", "final_text_publisher"),
                    ("final_text_source", source.ToString()),
                    ("text_length", finalText.Length.ToString()));
                // The recovery runs on the thread pool, outside _sync. The task is kept on the
                // attempt.
                attempt.DeliveryRecoveryTask = Task.Run(
                    () => RecoverDeliveryAdmissionFailureAsync(admissionFailureCommit));
            }
        }
    }

    /// <summary>
    /// error_code always equals failure_reason. recovery_action is added only when raw text was
    /// committed in place of the rewrite.
    /// </summary>
    private void RecordRewriteFailureAnalytics(
        AttemptRuntime attempt,
        string failureReason,
        bool recovered)
    {
        var properties = new List<(string Name, string Value)>
        {
            ("failure_stage", "rewrite"),
            ("failure_reason", failureReason),
            ("error_code", failureReason)
        };
        AddRewriteSummaryAnalyticsProperties(properties, attempt);
        if (recovered)
        {
            properties.Add(("recovery_action", "raw_fallback_committed"));
        }
        RecordAnalytics("mivatro.voice.failure", attempt, properties.ToArray());
    }

    /// <summary>
    /// Attempts a clipboard copy only if the publisher supports that fallback. Either way a
    /// delivery result is always reported for the commit's barrier generation, with a null outcome
    /// when nothing was copied.
    /// </summary>
    private async Task RecoverDeliveryAdmissionFailureAsync(VoiceFinalTextCommit commit)
    {
        TextDeliveryResult? fallbackResult = null;
        try
        {
            if (_finalTextPublisher is IVoiceFinalTextClipboardFallback clipboardFallback)
            {
                fallbackResult = await clipboardFallback.CopyToClipboardFallbackAsync(
                    commit,
                    TextDeliveryFailureReason.WorkerUnavailable,
                    _lifecycleCancellation.Token).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // The session id falls back to the attempt id in D format. Only the exception type
            // name is recorded.
            RecordAnalytics(
                "mivatro.voice.delivery_clipboard_fallback_failed",
                commit.Envelope.AttemptId,
                commit.DeliveryBarrier.SessionId ??
                    commit.Envelope.AttemptId.Value.ToString("D"),
                ("failure_reason", exception.GetType().Name));
        }
        // A missing result, or any unlisted outcome kind, maps to a null delivery outcome.
        var deliveryOutcome = fallbackResult?.Outcome switch
        {
            TextDeliveryOutcomeKind.CopiedToClipboard => VoiceDeliveryOutcomeKind.Copied,
            TextDeliveryOutcomeKind.CopyFailed => VoiceDeliveryOutcomeKind.CopyFailed,
            TextDeliveryOutcomeKind.EmptyTranscript => VoiceDeliveryOutcomeKind.Empty,
            TextDeliveryOutcomeKind.InsertedConfirmed => VoiceDeliveryOutcomeKind.Inserted,
            TextDeliveryOutcomeKind.DispatchedUnverified => VoiceDeliveryOutcomeKind.DispatchedUnverified,
            _ => (VoiceDeliveryOutcomeKind?)null
        };
        TryReportDeliveryResult(new VoiceDeliveryResult(
            commit.Envelope.AttemptId,
            commit.Envelope.OwnerGeneration,
            commit.DeliveryBarrier.DeliveryGeneration,
            deliveryOutcome));
    }

    /// <summary>
    /// Works out the capture failure outcome before taking the lock. Inside the lock, only currency
    /// and an empty outcome are checked, not the phase.
    /// </summary>
    private void ClaimCaptureFailure(AttemptRuntime attempt, VoiceCaptureDiagnosticCode? diagnostic)
    {
        var outcome = SpeculativeFailureForCapture(diagnostic);
        lock (_sync)
        {
            if (!IsCurrentLocked(attempt) || attempt.Snapshot.Outcome is not null)
            {
                return;
            }
            BeginTerminalLocked(attempt, outcome);
        }
    }

    /// <summary>
    /// Cancels only during cancellation recovery with the undo not yet accepted. The given token
    /// must be the attempt's current undo token and must not be cancelled, so a recovery that has
    /// been replaced cannot end the attempt.
    /// </summary>
    private void ClaimCancelled(AttemptRuntime? attempt, CancellationToken recoveryCancellation)
    {
        if (attempt is null) return;
        lock (_sync)
        {
            if (IsCurrentLocked(attempt) &&
                attempt.Snapshot is { Outcome: null, Phase: VoiceAttemptPhase.CancellationRecovery } &&
                !attempt.UndoAccepted &&
                !recoveryCancellation.IsCancellationRequested &&
                attempt.UndoCancellation?.Token == recoveryCancellation)
            {
                BeginTerminalLocked(attempt, new VoiceAttemptCancelled());
            }
        }
    }

    private void ClaimFailed(AttemptRuntime? attempt, VoiceAttemptFailureReason reason)
    {
        if (attempt is null) return;
        lock (_sync)
        {
            ClaimFailedLocked(attempt, reason);
        }
    }

    /// <summary>
    /// Must run under _sync. During cancellation recovery with no accepted undo, the attempt does
    /// not end. Only the first failure reason is kept, because ??= leaves an earlier value in
    /// place.
    /// </summary>
    private void ClaimFailedLocked(
        AttemptRuntime attempt,
        VoiceAttemptFailureReason reason)
    {
        if (!IsCurrentLocked(attempt) || attempt.Snapshot.Outcome is not null)
        {
            return;
        }
        if (attempt.Snapshot.Phase == VoiceAttemptPhase.CancellationRecovery && !attempt.UndoAccepted)
        {
            attempt.RecoveryFailure ??= reason;
            return;
        }
        BeginTerminalLocked(attempt, new VoiceAttemptFailed(reason));
    }

    /// <summary>
    /// Must run under _sync. Callers check first that the attempt has no outcome yet.
    /// deliveryPending marks the snapshot as waiting on delivery. deferSideEffects skips runtime
    /// confirmation of the hold lease, snapshot side effects and terminal effects, and leaves a
    /// flag on the attempt instead.
    /// </summary>
    private void BeginTerminalLocked(
        AttemptRuntime attempt,
        VoiceAttemptOutcome outcome,
        bool deliveryPending = false,
        bool deferSideEffects = false)
    {
        // Microphone failures are recorded locally together with whether a capture session had
        // been opened.
        if (outcome is VoiceAttemptMicrophoneUnavailable)
        {
            RecordLocalOutcomeFailure(
                attempt.Identity.AttemptId,
                outcome,
                captureOpened: attempt.CaptureSession is not null);
        }
        // Cancelled maps to Cancelling, Failed to Failing, and every other outcome, including
        // Completed, to Terminal.
        attempt.InternalPhase = outcome switch
        {
            VoiceAttemptCancelled => VoiceAttemptInternalPhase.Cancelling,
            VoiceAttemptFailed => VoiceAttemptInternalPhase.Failing,
            _ => VoiceAttemptInternalPhase.Terminal
        };
        // Stops taking PCM before the context is released or cancelled.
        attempt.AcceptingPcm = false;
        // Only a completed attempt releases the collection. Every other outcome cancels the
        // context.
        if (outcome is VoiceAttemptCompleted)
        {
            attempt.Context?.ReleaseCollection();
        }
        else
        {
            attempt.Context?.Cancel();
        }
        CloseActiveHoldLeaseLocked(attempt, confirmRuntime: !deferSideEffects);
        UpdateSnapshotLocked(attempt, VoiceAttemptPhase.Terminal, null, null, false, false, false, deliveryPending, outcome, !deferSideEffects);
        // The deferred flag records that terminal effects still have to be started for this
        // attempt.
        if (deferSideEffects)
        {
            attempt.DeferredTerminalEffects = true;
            return;
        }
        StartTerminalEffectsLocked(attempt, outcome, deliveryPending);
    }
}
