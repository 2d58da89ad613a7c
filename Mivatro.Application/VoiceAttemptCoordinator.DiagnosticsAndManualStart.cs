/*
 * Records local diagnostic events for voice and gesture attempts, and admits manual voice starts.
 * Named lifecycle facts and colon-prefixed notes are turned into stage, kind and reason events for
 * one attempt. Manual start requests are posted to the event engine, then applied under _sync,
 * where ordered checks either reject them or register a speculative candidate and request its
 * promotion. The dictionaries behind _localGate are shared across calls: a failure fact stores its
 * reason for the later attempt_finished fact, and notes are counted per attempt.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Mivatro.Domain;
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
    /// Records four events under one fresh attempt id: operation started, candidate started,
    /// candidate rejected and operation rejected. A rejected candidate therefore shows a matching
    /// started and rejected pair at both the operation and candidate levels. The method always
    /// returns false, so a caller can return its result directly.
    /// </summary>
    private bool RejectLocalCandidate(
        RuntimeKeyboardCandidateEnvelope candidate,
        DiagnosticReason reason,
        DiagnosticCode code)
    {
        // A candidate carries no attempt id, so each rejection gets a new one. An empty GestureId
        // is stored as null rather than as the empty Guid.
        var attemptId = Guid.NewGuid();
        var context = new DiagnosticContext(
            attemptId,
            null,
            candidate.GestureId == Guid.Empty ? null : candidate.GestureId,
            null,
            null,
            candidate.HelperInstanceGeneration,
            null,
            DiagnosticStage.Candidate
        );
        _localDiagnostics.TryRecord(new LocalDiagnosticEvent(
            DiagnosticFeature.Gesture,
            DiagnosticStage.Operation,
            DiagnosticKind.Started,
            context,
            DiagnosticReason.None
        ));
        _localDiagnostics.TryRecord(new LocalDiagnosticEvent(
            DiagnosticFeature.Gesture,
            DiagnosticStage.Candidate,
            DiagnosticKind.Started,
            context,
            DiagnosticReason.None,
            Code: code
        ));
        _localDiagnostics.TryRecord(new LocalDiagnosticEvent(
            DiagnosticFeature.Gesture,
            DiagnosticStage.Candidate,
            DiagnosticKind.Rejected,
            context,
            reason,
            Code: code
        ));
        _localDiagnostics.TryRecord(new LocalDiagnosticEvent(
            DiagnosticFeature.Gesture,
            DiagnosticStage.Operation,
            DiagnosticKind.Rejected,
            context,
            reason,
            Code: code
        ));
        return false;
    }

    /// <summary>
    /// Records a stale Rewrite cancellation only for a rewrite that was started but never ended.
    /// Seen keys have the form "Rewrite:{kind}:{reason}:{generation}". With generation 3,
    /// "Rewrite:Started:None:3" must be present, and no key may begin with "Rewrite:{kind}:" and
    /// end with ":3" for any kind DiagnosticPathCatalog.IsTerminal accepts. An attempt with no seen
    /// set records nothing.
    /// </summary>
    private void RecordLocalRewriteInvalidated(AttemptRuntime attempt)
    {
        lock (_localGate)
        {
            if (!_localSeen.TryGetValue(
                    attempt.Identity.AttemptId.Value,
                    out var seen
                )
                || !seen.Contains($"Rewrite:Started:None:{attempt.RewriteGeneration}")
                || Enum.GetValues<DiagnosticKind>().Where(DiagnosticPathCatalog.IsTerminal)
                    .Any(kind => seen.Any(key =>
                        key.StartsWith($"Rewrite:{kind}:", StringComparison.Ordinal)
                        && key.EndsWith($":{attempt.RewriteGeneration}", StringComparison.Ordinal))))
            {
                return;
            }
        }

        RecordLocal(
            attempt.Identity.AttemptId,
            DiagnosticStage.Rewrite,
            DiagnosticKind.Cancelled,
            DiagnosticReason.Stale,
            attempt.RewriteGeneration
        );
    }

    /// <summary>
    /// Maps one named lifecycle fact and its key/value properties to local Voice events. Names not
    /// listed in the switch record nothing. Explicit generations override those of the active
    /// attempt.
    /// </summary>
    private void RecordLocalLifecycleFact(
        string name,
        VoiceAttemptId id,
        (string Key, string Value)[] properties,
        long? connectionGeneration = null,
        long? rewriteGeneration = null)
    {
        // A missing key gives the default tuple, whose Value is null, so the null-coalescing chain
        // below falls through to the next key.
        string? Property(string key) =>
            properties.FirstOrDefault(property => property.Key == key).Value;
        var outcome = Property("outcome");
        // Precedence is failure_reason, then error_code, then fallback_reason. The first one
        // present is the one passed to FromCode.
        var reason = DiagnosticReasons.FromCode(
            Property("failure_reason") ?? Property("error_code") ?? Property("fallback_reason")
        );
        switch (name)
        {
            case "mivatro.voice.attempt_started":
                Local(id, DiagnosticStage.Readiness, DiagnosticKind.Completed);
                break;
            case "mivatro.voice.stream_connected":
                Local(id, DiagnosticStage.Connection, DiagnosticKind.Completed);
                break;
            case "mivatro.voice.capture_started":
                Local(id, DiagnosticStage.FirstPcm, DiagnosticKind.Completed);
                break;
            case "mivatro.voice.capture_stopped":
                Local(id, DiagnosticStage.CaptureStop, DiagnosticKind.Completed);
                break;
            case "mivatro.voice.first_audio_sent":
                Local(id, DiagnosticStage.AudioQueued, DiagnosticKind.Completed);
                break;
            case "mivatro.voice.first_audio_send_completed":
                Local(id, DiagnosticStage.AudioSent, DiagnosticKind.Completed);
                break;
            case "mivatro.voice.first_partial_received":
                Local(id, DiagnosticStage.Partial, DiagnosticKind.Observed);
                break;
            case "mivatro.voice.final_transcript_received":
                Local(id, DiagnosticStage.Final, DiagnosticKind.Completed);
                break;
            case "mivatro.voice.rewrite_started":
                Local(id, DiagnosticStage.Rewrite, DiagnosticKind.Observed);
                break;
            case "mivatro.voice.rewrite_finished":
                // A "fallback" outcome records two events: Fallback with the reason, then
                // Completed with the same reason. "skipped" gives Skipped with Empty, "failed"
                // gives Failed with the reason, and any other value gives Completed with None.
                if (Property("rewrite_outcome") == "fallback") Local(id, DiagnosticStage.Rewrite, DiagnosticKind.Fallback, reason);
                Local(id, DiagnosticStage.Rewrite,
                    Property("rewrite_outcome") == "skipped"
                        ? DiagnosticKind.Skipped
                        : Property("rewrite_outcome") == "failed"
                            ? DiagnosticKind.Failed
                            : DiagnosticKind.Completed,
                    Property("rewrite_outcome") == "skipped"
                        ? DiagnosticReason.Empty
                        : Property("rewrite_outcome") is "fallback" or "failed"
                            ? reason
                            : DiagnosticReason.None);
                break;
            case "mivatro.voice.failure":
                // The reason is stored under the lock because attempt_finished reads it later. A
                // second failure fact for the same attempt overwrites the first.
                lock (_localGate) _localFailures[id.Value] = reason;
                // Missing or unrecognised failure_stage values fall back to the Protocol stage.
                Local(id, Property("failure_stage") switch
                    {
                        "capture" or "audio_capture" => DiagnosticStage.Capture,
                        "connection" => DiagnosticStage.Connection,
                        "rewrite" => DiagnosticStage.Rewrite,
                        "auth" or "quota" => DiagnosticStage.Readiness,
                        "final_transcript" => DiagnosticStage.AuthoritativeCompletion,
                        "delivery_desktop" => DiagnosticStage.Delivery,
                        _ => DiagnosticStage.Protocol
                    }, DiagnosticKind.Failed, reason);
                break;
            case "mivatro.voice.attempt_finished":
                // The reason saved by an earlier "mivatro.voice.failure" fact replaces the
                // property-derived reason. Without one the failed outcome reports Unknown.
                // Success, empty and cancelled outcomes use fixed reasons instead.
                lock (_localGate) reason = _localFailures.GetValueOrDefault(id.Value, DiagnosticReason.Unknown);
                // For example, "recovered_success" gives Completed with RawFallback. "timeout" is
                // not matched, so it gives Failed with the stored failure reason, or Unknown when
                // none was stored.
                Local(id, DiagnosticStage.Operation,
                    outcome switch
                    {
                        "success" or "recovered_success" or "empty" => DiagnosticKind.Completed,
                        "cancelled" => DiagnosticKind.Cancelled,
                        _ => DiagnosticKind.Failed
                    },
                    outcome switch
                    {
                        "success" => DiagnosticReason.Rewritten,
                        "recovered_success" => DiagnosticReason.RawFallback,
                        "empty" => DiagnosticReason.Empty,
                        "cancelled" => DiagnosticReason.Cancelled,
                        _ => reason
                    });
                break;
            case "mivatro.voice.cleanup_finished":
                // The summary is recorded before the Cleanup event for the same attempt.
                RecordLocalSummary(id);
                Local(id, DiagnosticStage.Cleanup,
                    outcome switch
                    {
                        "success" => DiagnosticKind.Completed,
                        "timeout" => DiagnosticKind.TimedOut,
                        _ => DiagnosticKind.Failed
                    },
                    outcome switch
                    {
                        "success" => DiagnosticReason.None,
                        "timeout" => DiagnosticReason.Timeout,
                        _ => DiagnosticReason.Unknown
                    });
                break;
            // A token rejection recovery is recorded as an observed retry with an Authentication
            // reason, whatever the properties say.
            case "mivatro.voice.token_rejection_recovery":
                Local(id, DiagnosticStage.Retry, DiagnosticKind.Observed, DiagnosticReason.Authentication);
                break;
            case "mivatro.voice.delivery_admission_failed":
                Local(id, DiagnosticStage.Delivery, DiagnosticKind.Rejected, reason);
                break;
            case "mivatro.voice.delivery_clipboard_fallback_failed":
                Local(id, DiagnosticStage.Clipboard, DiagnosticKind.Failed, reason);
                break;
        }
        // The explicit return separates the switch from the local function below it.
        return;

        // Generations passed to the outer method win. Otherwise the active attempt's generations
        // are used, and both are null when there is no active attempt.
        void Local(VoiceAttemptId attemptId, DiagnosticStage stage,
            DiagnosticKind kind, DiagnosticReason diagnosticReason = DiagnosticReason.None)
        {
            var context = LocalContext(
                attemptId,
                connectionGeneration ?? _activeAttempt?.ConnectionGeneration,
                rewriteGeneration ?? _activeAttempt?.RewriteGeneration
            );
            _localDiagnostics.TryRecord(new LocalDiagnosticEvent(
                DiagnosticFeature.Voice,
                stage,
                kind,
                context,
                diagnosticReason));
        }
    }

    /// <summary>
    /// Records a note at most once per diagnostic code, but counts every occurrence.
    /// </summary>
    private void RecordLocalNote(VoiceAttemptId id, string note)
    {
        // The type is the text before the first colon. For example, "close_timeout:5s" gives
        // "close_timeout", which maps to Timeout. Unlisted types go through FromCode.
        var type = note.Split(':', 2)[0];
        var reason = type switch
        {
            "sender_failed" or "audio_input_failed" => DiagnosticReason.Network,
            "late_partial" or "late_final" or "late_completed" or "late_server_error" or "post_completed_close" => DiagnosticReason.Late,
            "duplicate_final" or "duplicate_pending_completed" => DiagnosticReason.Duplicate,
            "close_timeout" or "close_ack_timeout" or "cleanup_wait_timeout" or "speculative_cleanup_timeout" or "cleanup_startup_timeout" => DiagnosticReason.Timeout,
            "completed_before_finish_send_confirmed" or "close_claimed_completion_without_event" => DiagnosticReason.Protocol,
            _ => DiagnosticReasons.FromCode(type)
        };
        // Underscores are removed and the name is parsed case-insensitively, so "late_final" is
        // matched as "latefinal". IsDefined rejects numeric strings, which TryParse would
        // otherwise accept as undefined enum values. Types that fail to parse all share
        // DiagnosticCode.None.
        var code = Enum.TryParse<DiagnosticCode>(type.Replace("_", "", StringComparison.Ordinal), true, out var parsed)
            && Enum.IsDefined(parsed)
            ? parsed
            : DiagnosticCode.None;
        // The per-attempt counts dictionary is created on first use. Each note increments its
        // code's count, including repeats.
        lock (_localGate)
        {
            if (!_localNoteCounts.TryGetValue(id.Value, out var counts))
            {
                _localNoteCounts[id.Value] = counts = [];
            }
            counts[code] = counts.GetValueOrDefault(code) + 1;
        }
        // The event is recorded only when FirstLocal returns true for the key "note:{code}".
        // "sender_failed" is placed on the Send stage and every other type on TranscriptProtocol.
        if (FirstLocal(id.Value, $"note:{code}"))
        {
            _localDiagnostics.TryRecord(new LocalDiagnosticEvent(
                DiagnosticFeature.Voice,
                type is "sender_failed" ? DiagnosticStage.Send : DiagnosticStage.TranscriptProtocol,
                DiagnosticKind.Observed,
                LocalContext(id),
                reason,
                Code: code
            ));
        }
    }

    /// <summary>
    /// Posts the request to the event engine and waits for ApplyManualStartEventAsync to complete
    /// it. RunContinuationsAsynchronously keeps the caller's continuation off the thread that calls
    /// TrySetResult. If PostAsync returns false, the request is rejected as stopped here, and the
    /// rejection is recorded.
    /// </summary>
    public async ValueTask<VoiceManualStartResult> RequestManualStartAsync(
        VoiceManualStartRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var completion = new TaskCompletionSource<VoiceManualStartResult>(
            TaskCreationOptions.RunContinuationsAsynchronously
        );
        if (!await _eventEngine.PostAsync(
                new VoiceEngineManualStartEvent(request, cancellationToken, completion),
                cancellationToken
            ).ConfigureAwait(false))
            return RejectManualStart(request, VoiceManualStartResult.RejectedStopped);
        // WaitAsync only stops this caller waiting. An event that was already posted can still be
        // applied and complete the source later.
        return await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks run in a fixed order: stopped, runtime unavailable, delivery pending, busy,
    /// unauthenticated. The first failing check decides the result, and each rejection is both
    /// recorded and set on the completion.
    /// </summary>
    private ValueTask ApplyManualStartEventAsync(VoiceEngineManualStartEvent command)
    {
        VoiceManualStartResult Reject(VoiceManualStartResult result)
        {
            result = RejectManualStart(command.Request, result);
            command.Completion.TrySetResult(result);
            return result;
        }

        // Assigned inside the lock and used after it, so promotion runs without holding _sync.
        SpeculativeCaptureRuntime candidate;
        lock (_sync)
        {
            // If the caller has cancelled, this throws before any result is set on the completion.
            command.CallerCancellation.ThrowIfCancellationRequested();
            if (_disposed || !_accepting || !_mainActive)
            {
                Reject(VoiceManualStartResult.RejectedStopped);
                return ValueTask.CompletedTask;
            }
            var lease = _runtimeLease;
            var gate = _currentGate;
            var runtime = _runtimeCommandIdentity;
            // Runtime is unavailable when the lease, gate or command identity is missing, the
            // lease is cancelled, no current runtime policy can be read, or onboarding is active.
            if (lease is null || lease.LifetimeCancellation.IsCancellationRequested
                || gate is null || runtime is null
                || !lease.TryGetCurrentRuntimePolicy(out var generation, out var policy)
                || (_tutorialObserver?.IsOnboardingActive ?? false))
            {
                Reject(VoiceManualStartResult.RejectedRuntimeUnavailable);
                return ValueTask.CompletedTask;
            }
            if (_deliveryBarrier is not null)
            {
                Reject(VoiceManualStartResult.RejectedDeliveryPending);
                return ValueTask.CompletedTask;
            }
            // Any existing speculative candidate counts as busy. This is why registering a
            // candidate below blocks further manual starts.
            if (_activeAttempt is not null || _pendingRestart is not null || _speculativeCandidates.Count != 0)
            {
                Reject(VoiceManualStartResult.RejectedBusy);
                return ValueTask.CompletedTask;
            }
            var account = _authentication.CurrentAccount.AuthenticatedAccount;
            if (account is null || account.LifetimeCancellation.IsCancellationRequested)
            {
                Reject(VoiceManualStartResult.RejectedUnauthenticated);
                return ValueTask.CompletedTask;
            }
            // The start timestamp becomes seconds since the counter origin. For example,
            // 50,000,000 ticks at a frequency of 10,000,000 gives a TimeSpan of 5 seconds.
            var startedAt = _timeProvider.GetTimestamp();
            var gestureId = Guid.NewGuid();
            // A synthetic PressedWhileIdle envelope is built from the current runtime, lease and
            // gate revisions. It is never marked cancelled.
            var envelope = new RuntimeKeyboardCandidateEnvelope(
                gestureId, RuntimeKeyboardGestureKind.PressedWhileIdle, runtime.EngineEpoch,
                runtime.KeyboardRevision, runtime.ControlRevision,
                runtime.HelperInstanceGeneration, lease.ConsumerId,
                lease.ConsumerGeneration, gate.RuntimeRevision, generation,
                policy, TimeSpan.FromSeconds(startedAt / (double)_timeProvider.TimestampFrequency),
                Cancelled: false);
            var operationIdentity = NewOperationIdentityLocked(
                account, gestureId, false, VoiceAttemptStartSource.Manual,
                command.Request.SourceAttemptId
            );
            // The candidate is bound to the lease lifetime and the account, and uses the same
            // start timestamp as the envelope.
            candidate = RegisterSpeculativeCandidateLocked(
                envelope, operationIdentity,
                lease.LifetimeCancellation, account, true, startedAt,
                VoiceAttemptStartSource.Manual);
            // The gesture is marked settled immediately rather than left pending.
            candidate.GestureSettled.TrySetResult();
            // The gate is refreshed inside the lock, after registration, so it reflects the new
            // candidate.
            RefreshRuntimeGateLocked();
        }
        // Started is reported once promotion has been requested. It does not mean an attempt is
        // already running.
        RequestSpeculativePromotion(candidate);
        command.Completion.TrySetResult(VoiceManualStartResult.Started);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Maps each rejection result to a diagnostic code and reason, records a Start Rejected event
    /// for the request's source attempt id, and returns the result unchanged. Any other value,
    /// including Started, throws ArgumentOutOfRangeException.
    /// </summary>
    private VoiceManualStartResult RejectManualStart(
        VoiceManualStartRequest request,
        VoiceManualStartResult result)
    {
        var (code, reason) = result switch
        {
            VoiceManualStartResult.RejectedStopped => (
                DiagnosticCode.VoiceManualStartRejectedStopped,
                DiagnosticReason.Shutdown
            ),
            VoiceManualStartResult.RejectedRuntimeUnavailable => (
                DiagnosticCode.VoiceManualStartRejectedRuntimeUnavailable,
                DiagnosticReason.Unavailable
            ),
            VoiceManualStartResult.RejectedDeliveryPending => (
                DiagnosticCode.VoiceManualStartRejectedDeliveryPending,
                DiagnosticReason.Busy
            ),
            VoiceManualStartResult.RejectedBusy => (
                DiagnosticCode.VoiceManualStartRejectedBusy,
                DiagnosticReason.Busy
            ),
            VoiceManualStartResult.RejectedUnauthenticated => (
                DiagnosticCode.VoiceManualStartRejectedUnauthenticated,
                DiagnosticReason.Authentication
            ),
            _ => throw new ArgumentOutOfRangeException(nameof(result))
        };
        _localDiagnostics.TryRecord(new LocalDiagnosticEvent(
            DiagnosticFeature.Voice,
            DiagnosticStage.Start,
            DiagnosticKind.Rejected,
            LocalContext(request.SourceAttemptId),
            reason,
            Code: code
        ));

        return result;
    }
}
