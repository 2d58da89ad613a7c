/*
 * Applies keyboard dictation commands (start, finish, cancel), each arriving as a press or a held
 * gesture, to whichever of three pieces of shared state it matches: the active attempt, a
 * speculative capture candidate keyed by gesture id, or a pending restart. The keyboard handler
 * changes that state directly and reports follow-up work through its ref parameters for its caller
 * to act on. The public finish, cancel and undo requests resolve the attempt under _sync, then
 * post an operation event to the event engine and await its completion source. The Core methods do
 * the matching locked work for finish, cancel and undo. Delivery results are accepted only against
 * the current delivery barrier, which is then cleared, logged, fed into analytics and reflected in
 * the active or last attempt snapshot.
 */
using Mivatro.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;
public sealed partial class VoiceAttemptCoordinator : IRuntimeKeyboardIntentSink, IRuntimeKeyboardCommandIdentitySink,
    IVoiceAttemptStateSource, IVoiceAttemptCommands, IVoiceAttemptLifecycle, IVoiceRootLifecycle, IVoiceDeliveryResultSink,
    IVoiceOverlayKeyboardBridge, IRuntimeKeyboardCandidateSink, IAsyncDisposable, IOverlayDismissRequestSink
{
    /// <summary>
    /// Reads and writes shared coordinator state without taking _sync itself. It returns Success or
    /// PreconditionFail and leaves deferred work in the ref parameters. finish, deferredCancel and
    /// deferredPromotion name the attempt or candidate to act on. holdLeaseEstablished reports that
    /// a held gesture now owns the dictation, and pendingHoldToClose is the hold gesture id of a
    /// restart this call discarded.
    /// </summary>
    private RuntimeKeyboardAcknowledgementOutcome ApplyExplicitRuntimeCommandLocked(RuntimeKeyboardCommandEnvelope envelope, RuntimeKeyboardAction action, RuntimeKeyboardGestureKind gestureKind, CancellationToken generationLifetimeCancellation, ref AttemptRuntime? admitted, ref AttemptRuntime? finish, ref bool holdLeaseEstablished, ref AttemptRuntime? deferredCancel, ref SpeculativeCaptureRuntime? deferredPromotion, ref Guid? pendingHoldToClose)
    {
        AttemptRuntime? attempt = _activeAttempt;
        // The command-received diagnostic is recorded only when an attempt already exists and the
        // command is not a start, so starts and commands with no attempt leave no such event.
        if (attempt != null && action != RuntimeKeyboardAction.DictationStart)
        {
            var diagnosticSubject = new DiagnosticContext(attempt.Identity.AttemptId.Value, null, envelope.GestureId, envelope.CommandId, attempt.Identity.OwnerGeneration, envelope.HelperInstanceGeneration, envelope.CommandSequence, null, DiagnosticAction.Unspecified, null, null);
            var reason = DiagnosticReason.None;
            LocalDiagnosticEvent diagnosticEvent = new LocalDiagnosticEvent(DiagnosticFeature.Voice, DiagnosticStage.KeyboardCommand, DiagnosticKind.CommandReceived, diagnosticSubject, reason, null, null, null, DiagnosticCode.None, null, null, null, null, null, null, null, null, LocalDiagnosticLevel.Information, DiagnosticExceptionKind.None, DiagnosticComponent.None, null, null, null, null, null, null, null, null, null, null, null, null);
            _localDiagnostics.TryRecord(diagnosticEvent);
        }
        SpeculativeCaptureRuntime? runtime;
        PendingStart? pendingStart;
        switch (action)
        {
            case RuntimeKeyboardAction.DictationStart:
                switch (gestureKind)
                {
                    case RuntimeKeyboardGestureKind.Press:
                        if (_activeAttempt != null)
                        {
                            // Press while an attempt is active is accepted only as a queued
                            // restart. That needs a restart to be allowed for the current attempt
                            // and a restart already pending, which the key's intent queued, and
                            // TryConfirmPendingRestartLocked must succeed. Every other case fails
                            // the precondition.
                            if (!(!CanQueueRestartLocked(_activeAttempt) || _pendingRestart != null) || !(CanQueueRestartLocked(_activeAttempt) && TryConfirmPendingRestartLocked(_activeAttempt, envelope, null, false)))
                            {
                                // Both || and && short-circuit, so TryConfirmPendingRestartLocked
                                // runs only when a restart can be queued and one is already
                                // pending. Every other path fails here without touching state.
                                return RuntimeKeyboardAcknowledgementOutcome.PreconditionFail;
                            }
                            return RuntimeKeyboardAcknowledgementOutcome.Success;
                        }
                        // With no active attempt, a start press can only confirm the speculative
                        // candidate created for this same gesture id, and only when
                        // CanConfirmCandidateLocked accepts it.
                        if (!_speculativeCandidates.TryGetValue(envelope.GestureId, out runtime) || !CanConfirmCandidateLocked(runtime))
                        {
                            return RuntimeKeyboardAcknowledgementOutcome.PreconditionFail;
                        }
                        // A press ties no hold to the promotion, so PromotionHoldGestureId is
                        // cleared. The held branch below stores the gesture id and sets
                        // holdLeaseEstablished instead.
                        runtime.PromotionHoldGestureId = null;
                        runtime.PromotionFinishRequested = false;
                        runtime.GestureConfirmed = true;
                        // TrySetResult wakes anything awaiting GestureSettled and does nothing if
                        // it was already set.
                        runtime.GestureSettled.TrySetResult();
                        // The indexer throws if no analytics flow exists for the candidate's
                        // attempt id, so every confirmable candidate must already have a flow
                        // registered.
                        _analyticsFlows[runtime.Operation.AttemptId].Confirm();
                        RefreshRuntimeGateLocked();
                        // The candidate stays in the collection. Its promotion is left to the
                        // caller through deferredPromotion, after the gate has been refreshed with
                        // the new flags.
                        deferredPromotion = runtime;
                        return RuntimeKeyboardAcknowledgementOutcome.Success;

                    case RuntimeKeyboardGestureKind.Held:
                        if (_activeAttempt == null)
                        {
                            if (!_speculativeCandidates.TryGetValue(envelope.GestureId, out runtime) || !CanConfirmCandidateLocked(runtime))
                            {
                                return RuntimeKeyboardAcknowledgementOutcome.PreconditionFail;
                            }
                            runtime.PromotionHoldGestureId = envelope.GestureId;
                            runtime.PromotionFinishRequested = false;
                            runtime.GestureConfirmed = true;
                            runtime.GestureSettled.TrySetResult();
                            _analyticsFlows[runtime.Operation.AttemptId].Confirm();
                            holdLeaseEstablished = true;
                            RefreshRuntimeGateLocked();
                            deferredPromotion = runtime;
                            return RuntimeKeyboardAcknowledgementOutcome.Success;
                        }
                        // While an attempt is active, a held start can only confirm the queued
                        // restart, and it passes its gesture id as the restart's hold gesture.
                        if (CanQueueRestartLocked(_activeAttempt) && TryConfirmPendingRestartLocked(_activeAttempt, envelope, envelope.GestureId, false))
                        {
                            holdLeaseEstablished = true;
                            return RuntimeKeyboardAcknowledgementOutcome.Success;
                        }
                        return RuntimeKeyboardAcknowledgementOutcome.PreconditionFail;
                }
                // Any gesture kind other than Press or Held fails the start.
                return RuntimeKeyboardAcknowledgementOutcome.PreconditionFail;

            case RuntimeKeyboardAction.DictationFinish:
                switch (gestureKind)
                {
                    case RuntimeKeyboardGestureKind.Press:
                        // A finish press applies to the active attempt whatever gesture started
                        // it. The attempt is marked and handed back through finish rather than
                        // finished here.
                        attempt = _activeAttempt;
                        if (attempt != null && CanRequestFinishLocked(attempt))
                        {
                            MarkFinishRequestedLocked(attempt);
                            finish = attempt;
                            return RuntimeKeyboardAcknowledgementOutcome.Success;
                        }
                        return RuntimeKeyboardAcknowledgementOutcome.PreconditionFail;

                    case RuntimeKeyboardGestureKind.Held:
                        // For a held finish the checks run in this order: this gesture's
                        // candidate, the active attempt's current hold, its recorded hold, and
                        // then the pending restart's hold.
                        if (_activeAttempt == null && _speculativeCandidates.TryGetValue(envelope.GestureId, out runtime))
                        {
                            // A candidate not yet confirmed is cancelled rather than promoted, and
                            // the command still reports Success.
                            if (!runtime.GestureConfirmed)
                            {
                                ScheduleSpeculativeCancellationLocked(runtime, DiagnosticCode.CandidatePhysicalCancellation, null);
                                return RuntimeKeyboardAcknowledgementOutcome.Success;
                            }
                            // A confirmed candidate is promoted already finishing, with its hold
                            // lease dropped, so the new attempt does not wait on the hold.
                            runtime.PromotionFinishRequested = true;
                            runtime.PromotionHoldLeaseActive = false;
                            RefreshRuntimeGateLocked();
                            deferredPromotion = runtime;
                            return RuntimeKeyboardAcknowledgementOutcome.Success;
                        }
                        // When this gesture holds the active attempt and finishing is allowed, the
                        // finish is requested and the hold is released together.
                        if (_activeAttempt?.ActiveHoldGestureId == envelope.GestureId && CanRequestFinishLocked(_activeAttempt))
                        {
                            MarkFinishRequestedLocked(_activeAttempt);
                            _activeAttempt.ActiveHoldGestureId = null;
                            RefreshRuntimeGateLocked();
                            finish = _activeAttempt;
                            return RuntimeKeyboardAcknowledgementOutcome.Success;
                        }
                        // When the hold matches but finishing is not allowed, only the hold is
                        // released. This still counts as Success, so the gesture does not stay
                        // attached to the attempt.
                        if (_activeAttempt?.ActiveHoldGestureId == envelope.GestureId)
                        {
                            _activeAttempt.ActiveHoldGestureId = null;
                            RefreshRuntimeGateLocked();
                            return RuntimeKeyboardAcknowledgementOutcome.Success;
                        }
                        // HoldGestureId is the attempt's recorded hold even after
                        // ActiveHoldGestureId was cleared. Once the attempt has an outcome or is
                        // in cancellation recovery, a late finish from that gesture is accepted as
                        // a no-op. Otherwise it falls through to the restart check.
                        if (_activeAttempt?.HoldGestureId == envelope.GestureId)
                        {
                            if (_activeAttempt.Snapshot.Outcome != null || _activeAttempt.Snapshot.Phase == VoiceAttemptPhase.CancellationRecovery)
                            {
                                return RuntimeKeyboardAcknowledgementOutcome.Success;
                            }
                        }
                        // A pending restart held by this gesture keeps the finish request, and its
                        // hold is released.
                        if (_pendingRestart?.HoldGestureId == envelope.GestureId)
                        {
                            _pendingRestart.FinishRequested = true;
                            _pendingRestart.ActiveHoldGestureId = null;
                            RefreshRuntimeGateLocked();
                            return RuntimeKeyboardAcknowledgementOutcome.Success;
                        }
                        return RuntimeKeyboardAcknowledgementOutcome.PreconditionFail;
                }
                return RuntimeKeyboardAcknowledgementOutcome.PreconditionFail;

            case RuntimeKeyboardAction.DictationCancel:
                switch (gestureKind)
                {
                    case RuntimeKeyboardGestureKind.Press:
                        // A confirmed pending restart takes priority over the active attempt. Its
                        // hold id is read into pendingHoldToClose before ClearPendingRestartLocked
                        // discards it.
                        pendingStart = _pendingRestart;
                        if (pendingStart != null && pendingStart.GestureConfirmed)
                        {
                            pendingHoldToClose = pendingStart.ActiveHoldGestureId;
                            ClearPendingRestartLocked(DiagnosticCode.CandidatePhysicalCancellation);
                            RefreshRuntimeGateLocked();
                            return RuntimeKeyboardAcknowledgementOutcome.Success;
                        }
                        attempt = _activeAttempt;
                        if (attempt != null)
                        {
                            // Passes true where RequestCancelCore passes false. deferredCancel is
                            // set only when TryCancelLocked succeeds.
                            bool cancelled = TryCancelLocked(attempt, true);
                            if (cancelled)
                            {
                                deferredCancel = attempt;
                            }
                            if (!cancelled)
                            {
                                return RuntimeKeyboardAcknowledgementOutcome.PreconditionFail;
                            }
                            return RuntimeKeyboardAcknowledgementOutcome.Success;
                        }
                        // With no attempt, the first confirmed candidate not yet scheduled for
                        // cancellation is cancelled, in the collection's enumeration order.
                        // Unconfirmed candidates are ignored here.
                        runtime = _speculativeCandidates.Values.FirstOrDefault(candidate => candidate.GestureConfirmed && !candidate.CancellationScheduled);
                        if (runtime != null)
                        {
                            ScheduleSpeculativeCancellationLocked(runtime, DiagnosticCode.CandidatePhysicalCancellation, null);
                            return RuntimeKeyboardAcknowledgementOutcome.Success;
                        }
                        return RuntimeKeyboardAcknowledgementOutcome.PreconditionFail;

                    case RuntimeKeyboardGestureKind.Held:
                        // A held cancel for its own candidate cancels it whether or not it was
                        // confirmed.
                        if (_activeAttempt == null && _speculativeCandidates.TryGetValue(envelope.GestureId, out runtime))
                        {
                            ScheduleSpeculativeCancellationLocked(runtime, DiagnosticCode.CandidatePhysicalCancellation, null);
                            return RuntimeKeyboardAcknowledgementOutcome.Success;
                        }
                        if (_activeAttempt?.ActiveHoldGestureId == envelope.GestureId && _activeAttempt.Snapshot.Outcome == null)
                        {
                            AttemptRuntime holdAttempt = _activeAttempt;
                            // An attempt already in CancellationRecovery counts as cancelled
                            // without calling TryCancelLocked again, and it is still handed back
                            // through deferredCancel. The hold is released whether or not the
                            // cancel succeeded.
                            bool cancelled = holdAttempt.Snapshot.Phase == VoiceAttemptPhase.CancellationRecovery || TryCancelLocked(holdAttempt, true);
                            if (cancelled)
                            {
                                deferredCancel = holdAttempt;
                            }
                            holdAttempt.ActiveHoldGestureId = null;
                            RefreshRuntimeGateLocked();
                            if (!cancelled)
                            {
                                return RuntimeKeyboardAcknowledgementOutcome.PreconditionFail;
                            }
                            return RuntimeKeyboardAcknowledgementOutcome.Success;
                        }
                        // As with finish, a late cancel from the recorded hold is a successful
                        // no-op once the attempt has an outcome or is recovering.
                        if (_activeAttempt?.HoldGestureId == envelope.GestureId)
                        {
                            if (_activeAttempt.Snapshot.Outcome != null || _activeAttempt.Snapshot.Phase == VoiceAttemptPhase.CancellationRecovery)
                            {
                                return RuntimeKeyboardAcknowledgementOutcome.Success;
                            }
                        }
                        // A pending restart owned by this hold is discarded entirely rather than
                        // marked.
                        if (_pendingRestart?.HoldGestureId == envelope.GestureId)
                        {
                            ClearPendingRestartLocked(DiagnosticCode.CandidatePhysicalCancellation);
                            RefreshRuntimeGateLocked();
                            return RuntimeKeyboardAcknowledgementOutcome.Success;
                        }
                        return RuntimeKeyboardAcknowledgementOutcome.PreconditionFail;
                }
                return RuntimeKeyboardAcknowledgementOutcome.PreconditionFail;
        }
        // Any action other than start, finish or cancel fails.
        return RuntimeKeyboardAcknowledgementOutcome.PreconditionFail;
    }
    /// <summary>
    /// All three requests go through PostOperationAsync, which resolves the attempt and waits for
    /// the event engine to report the result.
    /// </summary>
    public ValueTask<bool> RequestFinishAsync(VoiceAttemptId attemptId, CancellationToken cancellationToken = default) => PostOperationAsync(attemptId, VoiceEngineOperationKind.Finish, cancellationToken);
    public ValueTask<bool> RequestCancelAsync(VoiceAttemptId attemptId, CancellationToken cancellationToken = default) => PostOperationAsync(attemptId, VoiceEngineOperationKind.Cancel, cancellationToken);
    public ValueTask<bool> RequestUndoAsync(VoiceAttemptId attemptId, CancellationToken cancellationToken = default) => PostOperationAsync(attemptId, VoiceEngineOperationKind.Undo, cancellationToken);
    /// <summary>
    /// Returns true at once when a cancel matches a speculative candidate instead of the active
    /// attempt. It returns false when no attempt matches or the post is refused. Otherwise it
    /// returns the bool the engine sets on the completion source.
    /// </summary>
    private async ValueTask<bool> PostOperationAsync(VoiceAttemptId attemptId, VoiceEngineOperationKind kind, CancellationToken cancellationToken)
    {
        // An already-cancelled token throws before _sync is taken or any candidate is touched.
        cancellationToken.ThrowIfCancellationRequested();
        VoiceOperationIdentity? operation;
        bool candidateCancelled = false;
        lock (_sync)
        {
            AttemptRuntime? activeAttempt = _activeAttempt;
            // Only the active attempt is resolved, so finish or undo for any other attempt id
            // returns false.
            operation = (activeAttempt != null && activeAttempt.Identity.AttemptId == attemptId) ? activeAttempt.Identity : null;
            if (operation == null && kind == VoiceEngineOperationKind.Cancel)
            {
                // The candidate fallback applies to Cancel only. A finish or undo for a
                // candidate's attempt id returns false.
                SpeculativeCaptureRuntime? candidate = _speculativeCandidates.Values.FirstOrDefault(value => value.Operation.AttemptId == attemptId);
                if (candidate != null)
                {
                    ScheduleSpeculativeCancellationLocked(candidate, DiagnosticCode.CandidatePhysicalCancellation, null);
                    candidateCancelled = true;
                }
            }
        }
        if (candidateCancelled)
        {
            return true;
        }
        if (operation == null)
        {
            return false;
        }
        // RunContinuationsAsynchronously keeps the code that completes the source from running
        // this method's continuation inline.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // When the engine refuses the event, nothing will complete the source, so the method
        // returns false instead of waiting.
        if (!await _eventEngine.PostAsync(new VoiceEngineOperationEvent(operation, kind, completion), cancellationToken).ConfigureAwait(false))
        {
            return false;
        }
        // Cancelling the token ends the wait with an OperationCanceledException. The event stays
        // posted, and its result is then dropped.
        return await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Succeeds only for the active attempt with this id when finishing is allowed. Unlike the
    /// keyboard path, it starts the finish itself through EnsureFinishStartedLocked.
    /// </summary>
    private bool RequestFinishCore(VoiceAttemptId attemptId)
    {
        lock (_sync)
        {
            AttemptRuntime attempt = _activeAttempt;
            if (attempt == null || attempt.Identity.AttemptId != attemptId || !CanRequestFinishLocked(attempt))
            {
                return false;
            }
            MarkFinishRequestedLocked(attempt);
            EnsureFinishStartedLocked(attempt);
            return true;
        }
    }
    private bool RequestCancelCore(VoiceAttemptId attemptId)
    {
        lock (_sync)
        {
            AttemptRuntime attempt = _activeAttempt;
            // Passes false to TryCancelLocked, where the keyboard cancel passes true.
            return attempt != null && attempt.Identity.AttemptId == attemptId && TryCancelLocked(attempt, false);
        }
    }
    /// <summary>
    /// Undo is accepted once per attempt, only while it is in CancellationRecovery with no outcome.
    /// It returns the attempt to Processing, and follow-up work runs after _sync is released.
    /// </summary>
    private bool RequestUndoCore(VoiceAttemptId attemptId)
    {
        AttemptRuntime? activeFlow = null;
        VoiceAttemptFailureReason? recoveryFailure = null;
        AttemptRuntime? activeWork = null;
        AttemptRuntime? attempt;
        lock (_sync)
        {
            attempt = _activeAttempt;
            if (attempt == null || attempt.Identity.AttemptId != attemptId || attempt.Snapshot.Phase != VoiceAttemptPhase.CancellationRecovery || attempt.UndoAccepted || attempt.Snapshot.Outcome != null)
            {
                return false;
            }
            // Setting UndoAccepted under the lock makes a second undo for the same attempt return
            // false.
            attempt.UndoAccepted = true;
            activeWork = attempt;
            // Cancelling UndoCancellation ends the undo window, and nothing is cancelled when none
            // exists.
            attempt.UndoCancellation?.Cancel();
            UpdateSnapshotLocked(attempt, VoiceAttemptPhase.Processing, null, null, false, false, false);
            recoveryFailure = attempt.RecoveryFailure;
            // Completion processing restarts only when the attempt had already completed without a
            // recovery failure. For example, with HasCompleted true and RecoveryFailure null, the
            // flow restarts; with a failure recorded, ClaimFailed runs instead.
            if (attempt.HasCompleted && !recoveryFailure.HasValue)
            {
                activeFlow = attempt;
            }
        }
        // ClaimFailed and EnsureCompletionProcessingStarted are called outside _sync, using values
        // captured inside it.
        if (recoveryFailure.HasValue)
        {
            ClaimFailed(activeWork, recoveryFailure.Value);
        }
        else if (activeFlow != null)
        {
            EnsureCompletionProcessingStarted(activeFlow);
        }
        return true;
    }
    public bool TryReportDeliveryResult(VoiceDeliveryResult result)
    {
        // A null result throws before any state is read.
        ArgumentNullException.ThrowIfNull(result);
        VoiceDeliveryPendingBarrier pendingBarrier;
        bool accepted;
        lock (_sync)
        {
            pendingBarrier = _deliveryBarrier;
            // Attempt id, owner generation and delivery generation must all match the pending
            // barrier. A result from an older delivery generation is rejected with no change.
            if (pendingBarrier == null || pendingBarrier.AttemptId != result.AttemptId || pendingBarrier.OwnerGeneration != result.OwnerGeneration || pendingBarrier.DeliveryGeneration != result.DeliveryGeneration)
            {
                accepted = false;
            }
            else
            {
                // Clearing the barrier first makes a repeated report of the same result return
                // false.
                _deliveryBarrier = null;
                var diagnosticSubject = new DiagnosticContext(result.AttemptId.Value, null, null, null, result.OwnerGeneration, result.DeliveryGeneration, null, null, DiagnosticAction.Unspecified, null, null);
                DiagnosticReason reason;
                // Outcomes not listed here are logged with DiagnosticReason.Unknown.
                switch (result.Outcome)
                {
                    case VoiceDeliveryOutcomeKind.Inserted:
                        reason = DiagnosticReason.InsertedConfirmed;
                        break;
                    case VoiceDeliveryOutcomeKind.DispatchedUnverified:
                        reason = DiagnosticReason.DispatchedUnverified;
                        break;
                    case VoiceDeliveryOutcomeKind.Copied:
                        reason = DiagnosticReason.CopiedToClipboard;
                        break;
                    case VoiceDeliveryOutcomeKind.CopyFailed:
                        reason = DiagnosticReason.CopyFailed;
                        break;
                    case VoiceDeliveryOutcomeKind.Empty:
                        reason = DiagnosticReason.Empty;
                        break;
                    default:
                        reason = DiagnosticReason.Unknown;
                        break;
                }
                LocalDiagnosticEvent diagnosticEvent = new LocalDiagnosticEvent(DiagnosticFeature.Voice, DiagnosticStage.DeliveryResult, DiagnosticKind.Completed, diagnosticSubject, reason, null, null, null, DiagnosticCode.None, null, null, null, null, null, null, null, null, LocalDiagnosticLevel.Information, DiagnosticExceptionKind.None, DiagnosticComponent.None, null, null, null, null, null, null, null, null, null, null, null, null);
                _localDiagnostics.TryRecord(diagnosticEvent);
                // A second event marks the barrier release, separate from the delivery result.
                var releaseSubject = new DiagnosticContext(result.AttemptId.Value, null, null, null, result.OwnerGeneration, result.DeliveryGeneration, null, null, DiagnosticAction.Unspecified, null, null);
                var releaseReason = DiagnosticReason.None;
                LocalDiagnosticEvent releaseEvent = new LocalDiagnosticEvent(DiagnosticFeature.Voice, DiagnosticStage.DeliveryBarrierReleased, DiagnosticKind.Completed, releaseSubject, releaseReason, null, null, null, DiagnosticCode.None, null, null, null, null, null, null, null, null, LocalDiagnosticLevel.Information, DiagnosticExceptionKind.None, DiagnosticComponent.None, null, null, null, null, null, null, null, null, null, null, null, null);
                _localDiagnostics.TryRecord(releaseEvent);
                AttemptRuntime? attempt = _activeAttempt;
                // The active attempt counts only when both its id and its owner generation match
                // the result.
                AttemptRuntime? matchedAttempt = (attempt != null && attempt.Identity.AttemptId == result.AttemptId && attempt.Identity.OwnerGeneration == result.OwnerGeneration) ? attempt : null;
                VoiceAttemptId? analyticsAttemptId = matchedAttempt?.Identity.AttemptId;
                // The session id falls back to the one stored on the barrier when no active
                // attempt matches.
                string? analyticsSessionId = matchedAttempt?.SessionId ?? pendingBarrier.SessionId;
                // Without an active match, the attempt id comes from the last attempt snapshot
                // when its id and owner generation match.
                if (!analyticsAttemptId.HasValue)
                {
                    VoiceAttemptSnapshot? lastAttempt = _lastAttempt;
                    if (lastAttempt != null && lastAttempt.AttemptId == result.AttemptId && lastAttempt.OwnerGeneration == result.OwnerGeneration)
                    {
                        analyticsAttemptId = lastAttempt.AttemptId;
                    }
                }
                // Delivery analytics are recorded only when both an attempt id and a session id
                // were found.
                if (analyticsAttemptId.HasValue)
                {
                    VoiceAttemptId value = analyticsAttemptId.Value;
                    if (analyticsSessionId != null)
                    {
                        TextDeliveryTelemetry telemetry = result.Telemetry;
                        VoiceAnalyticsTimeline? timeline;
                        // TryGetValue here means a missing analytics flow only skips the delivery
                        // evidence.
                        if (telemetry != null && _analyticsFlows.TryGetValue(value, out timeline))
                        {
                            timeline.DeliveryEvidence(telemetry);
                        }
                        // Maps Inserted to "success" and Empty to "empty", Copied and
                        // DispatchedUnverified to "clipboard_fallback", and anything else,
                        // CopyFailed included, to "failed".
                        RecordDeliveryFinishedAnalytics(value, analyticsSessionId, (result.Outcome == VoiceDeliveryOutcomeKind.Inserted) ? "success" : ((result.Outcome == VoiceDeliveryOutcomeKind.Empty) ? "empty" : ((result.Outcome == VoiceDeliveryOutcomeKind.Copied || result.Outcome == VoiceDeliveryOutcomeKind.DispatchedUnverified) ? "clipboard_fallback" : "failed")));
                    }
                }
                PendingAttemptFinishedAnalytics pendingAttemptFinishedAnalytics = _pendingAttemptFinishedAnalytics;
                // The deferred attempt-finished analytics are emitted once, only for a result
                // matching all three identifiers, and are cleared before recording.
                if (pendingAttemptFinishedAnalytics != null && pendingAttemptFinishedAnalytics.AttemptId == result.AttemptId && pendingAttemptFinishedAnalytics.OwnerGeneration == result.OwnerGeneration && pendingAttemptFinishedAnalytics.DeliveryGeneration == result.DeliveryGeneration)
                {
                    _pendingAttemptFinishedAnalytics = null;
                    RecordDeliveredAttemptFinishedAnalytics(pendingAttemptFinishedAnalytics, result.Outcome);
                }
                AttemptRuntime attemptRuntime = _activeAttempt;
                if (attemptRuntime != null && attemptRuntime.Identity.AttemptId == result.AttemptId && attemptRuntime.Identity.OwnerGeneration == result.OwnerGeneration)
                {
                    // The active attempt's snapshot is updated, and DeliveryCompletion is released
                    // for anything awaiting delivery.
                    UpdateSnapshotLocked(attemptRuntime, null, null, null, null, null, null, false);
                    attemptRuntime.DeliveryCompletion?.TrySetResult();
                }
                else
                {
                    VoiceAttemptSnapshot? lastAttempt = _lastAttempt;
                    if (lastAttempt != null && lastAttempt.AttemptId == result.AttemptId && lastAttempt.OwnerGeneration == result.OwnerGeneration)
                    {
                        // A finished attempt gets a new snapshot record with DeliveryPending false
                        // and the revision raised by one, for example revision 7 becomes 8, and
                        // that record is published.
                        _lastAttempt = lastAttempt with { Revision = lastAttempt.Revision + 1, DeliveryPending = false };
                        PublishSnapshotLocked(_lastAttempt);
                        RefreshRuntimeGateLocked();
                    }
                    else
                    {
                        // The gate is refreshed even when no snapshot matches, because the barrier
                        // was cleared above.
                        RefreshRuntimeGateLocked();
                    }
                }
                // The tutorial observer is notified through TryPublish, and a null observer is
                // skipped.
                TryPublish(() =>
                {
                    _tutorialObserver?.ObserveDeliveryResult(result);
                    return true;
                });
                accepted = true;
            }
        }
        // accepted is true only when the result matched and released the barrier.
        return accepted;
    }
}
