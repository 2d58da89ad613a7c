/*
 * Handles shutdown, toggling of the main-active flag, and the path that turns a speculative
 * capture candidate into the formal voice attempt. Every method changes shared state under
 * `_sync`: the accepting and quiescing flags, `_activeAttempt`, `_speculativeCandidates`,
 * `_pendingRestart` and `_runtimeLease`. The work it collects there (lease confirmation, scheduled
 * cancellations, awaits) runs only after the lock is released. RunSpeculativeCaptureAsync gets
 * readiness, starts the token, opens capture and wraps it in a supervisor. Promotion starts from
 * whichever of that method and RequestSpeculativePromotion runs last. TryAdmitLocked then moves
 * the candidate's lease, session and buffered PCM into a new AttemptRuntime.
 */
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Json;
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
    /// Cancellation is honoured only at entry and during the final wait. Once past the first check,
    /// admission is shut off and the live attempt and candidates are cancelled even if the caller
    /// cancels later.
    /// </summary>
    public async Task QuiesceAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        AttemptRuntime? attempt;
        SpeculativeCaptureRuntime[] candidates;
        Guid? activeHoldGesture;
        lock (_sync)
        {
            _accepting = false;
            _quiescing = true;
            attempt = _activeAttempt;
            candidates = [.. _speculativeCandidates.Values];
            // The hold gesture id is read before ClearPendingRestartLocked discards the pending
            // restart, so its lease can still be confirmed closed after the lock is released.
            activeHoldGesture = _pendingRestart?.ActiveHoldGestureId;
            ClearPendingRestartLocked(DiagnosticCode.CandidateShutdown);
            // Only an attempt whose snapshot has no outcome yet is moved to a terminal state; an
            // attempt that already finished keeps its outcome.
            if (attempt?.Snapshot is { Outcome: null })
            {
                BeginTerminalLocked(attempt!, new VoiceAttemptCancelled());
            }
            RefreshRuntimeGateLocked();
        }
        if (activeHoldGesture is { } retainedHold)
        {
            _runtimeLease?.ConfirmHoldLeaseClosed(retainedHold);
        }
        if (candidates.Length > 0)
        {
            foreach (SpeculativeCaptureRuntime candidate in candidates)
            {
                ScheduleSpeculativeCancellation(candidate, DiagnosticCode.CandidateShutdown);
            }
            // Waits on the CleanupCompletion of the candidates copied above, not on
            // `_speculativeCleanupTasks`. WaitAsync lets the caller stop waiting without
            // cancelling the cleanup itself.
            await Task.WhenAll(candidates.Select(static candidate => candidate.CleanupCompletion.Task)).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns without effect when disposed or when the flag is unchanged. Turning main activity
    /// off cancels the pending restart, the unfinished attempt and all candidates. Turning it on
    /// only stores the flag and refreshes the runtime gate.
    /// </summary>
    public void SetMainActive(bool active)
    {
        AttemptRuntime? attempt;
        SpeculativeCaptureRuntime[] speculative = [];
        Guid? activeHoldGesture = null;
        lock (_sync)
        {
            if (_disposed || _mainActive == active)
            {
                return;
            }
            _mainActive = active;
            attempt = _activeAttempt;
            if (!active)
            {
                speculative = [.. _speculativeCandidates.Values];
                activeHoldGesture = _pendingRestart?.ActiveHoldGestureId;
                ClearPendingRestartLocked(DiagnosticCode.CandidatePolicyInvalidated);
                if (attempt?.Snapshot is { Outcome: null })
                {
                    BeginTerminalLocked(attempt!, new VoiceAttemptCancelled());
                }
            }
            RefreshRuntimeGateLocked();
        }
        if (activeHoldGesture is { } retainedHoldGesture)
        {
            _runtimeLease?.ConfirmHoldLeaseClosed(retainedHoldGesture);
        }
        // The array stays empty when `active` is true, so cancellations are scheduled only on
        // deactivation; unlike QuiesceAsync, nothing here waits for them.
        foreach (SpeculativeCaptureRuntime candidate in speculative)
        {
            ScheduleSpeculativeCancellation(candidate, DiagnosticCode.CandidatePolicyInvalidated);
        }
    }

    /// <summary>
    /// Order matters: quiesce first so nothing new is admitted, then drain candidate cleanup, then
    /// the attempt's cleanup, then close the lease, and wait for the recovery and account monitor
    /// tasks last.
    /// </summary>
    public async Task CleanupAsync(CancellationToken cancellationToken = default)
    {
        await QuiesceAsync(cancellationToken).ConfigureAwait(false);
        // Each pass re-reads the task set under the lock, so tasks added while earlier ones were
        // awaited are also waited for. The loop ends only when a snapshot is empty.
        while (true)
        {
            Task[] pending;
            lock (_sync)
            {
                pending = [.. _speculativeCleanupTasks];
            }
            if (pending.Length == 0)
            {
                break;
            }
            await Task.WhenAll(pending).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        Task? activeCleanup;
        RuntimeKeyboardConsumerLease? lease;
        Task? accountMonitor;
        Task? runtimeRecovery;
        lock (_sync)
        {
            activeCleanup = _activeAttempt?.CleanupCompletion.Task;
            lease = _runtimeLease;
            accountMonitor = _accountMonitorTask;
            runtimeRecovery = _runtimeRecoveryTask;
            // Cancelled after the task references are captured under the same lock. The account
            // monitor catch below depends on this: its OperationCanceledException is swallowed
            // only once this token is cancelled.
            _lifecycleCancellation.Cancel();
        }
        if (activeCleanup is not null)
        {
            await activeCleanup.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        if (lease is not null)
        {
            // The lease is closed outside the lock.
            await lease.CloseAsync(cancellationToken).ConfigureAwait(false);
            lock (_sync)
            {
                // The fields are cleared only if they still hold the lease that was just closed,
                // so a lease installed during the await is not dropped.
                if (ReferenceEquals(_runtimeLease, lease))
                {
                    _runtimeLease = null;
                    _currentGate = null;
                }
            }
        }
        if (runtimeRecovery is not null)
        {
            await runtimeRecovery.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        if (accountMonitor is not null)
        {
            try
            {
                await accountMonitor.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_lifecycleCancellation.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>
    /// Caller must hold `_sync`. Returns null when admission is closed, no account is
    /// authenticated, or the candidate was opened under a different account binding; in those cases
    /// the candidate stays registered. On success the new attempt is published as `_activeAttempt`.
    /// </summary>
    private AttemptRuntime? TryAdmitLocked(
        long runtimeConsumerGeneration,
        CancellationToken generationLifetime,
        CancellationToken runtimePolicyLifetime,
        Guid? holdGestureId,
        bool finishRequested,
        bool holdLeaseActive,
        SpeculativeCaptureRuntime speculative)
    {
        if (!CanAdmitLocked(generationLifetime, runtimePolicyLifetime))
        {
            return null;
        }
        AuthenticationAccountBinding? account = _authentication.CurrentAccount.AuthenticatedAccount;
        if (account is null)
        {
            return null;
        }
        // The priority lease is taken before any other step. Every exit before publication
        // disposes it: the account mismatch below and the rethrowing catch. After publication it
        // belongs to the attempt.
        IDisposable historyRetryPriorityLease = _historyRetryPriorityGate.EnterLiveVoice();
        VoiceOperationIdentity attemptIdentity;
        AttemptRuntime attempt;
        try
        {
            attemptIdentity = speculative.Operation;
            if (attemptIdentity.AccountBinding != account)
            {
                historyRetryPriorityLease.Dispose();
                return null;
            }
            // Durable onboarding participation is registered before the
            // speculative attempt is published so completion cannot outrun it.
            _tutorialObserver?.TryRegisterOnboardingAttempt(attemptIdentity);
            attempt = new AttemptRuntime(
                attemptIdentity,
                _analyticsFlows[attemptIdentity.AttemptId].SessionId,
                runtimeConsumerGeneration,
                holdGestureId,
                generationLifetime,
                runtimePolicyLifetime,
                account.LifetimeCancellation,
                _options,
                _timeProvider.GetTimestamp(),
                _timeProvider.GetUtcNow(),
                holdLeaseActive)
            {
                HistoryRetryPriorityLease = historyRetryPriorityLease,
                CaptureWasReady = speculative.CaptureOpened.Task.IsCompletedSuccessfully,
                LearningSource =
                    _tutorialObserver?.IsOnboardingActive == true
                        ? DictionaryLearningSource.Tutorial
                        : DictionaryLearningSource.Voice,
            };
            attempt.Diagnostics.Record = note =>
                RecordLocalNote(attemptIdentity.AttemptId, note);
            // Promotion transfers ownership of the already-open capture and
            // its bounded pre-roll into the formal attempt. Keeping this
            // construction-and-transfer path non-async ensures that readiness
            // and microphone device lifetimes cannot be orphaned by a caller
            // thread aborting after promotion but before completion returns.
            attempt.ReadinessLease = speculative.ReadinessLease;
            speculative.ReadinessInvalidation.Unregister();
            speculative.ReadinessInvalidation = default;
            attempt.CaptureIdentity = speculative.CaptureIdentity;
            attempt.CaptureSession = speculative.CaptureSession;
            attempt.FirstPcmWatchdogStartedTimestamp = speculative.FirstPcmWatchdogStartedTimestamp;
            // Clearing the candidate's references keeps its later cleanup from releasing the lease
            // or session the attempt now holds.
            speculative.ReadinessLease = null;
            speculative.CaptureSession = null;
            // Captured before draining, since the loop empties the queue.
            var preRollPublishedWhilePressed = speculative.Pcm.Count > 0;
            // Each buffered frame goes through the attempt's startup gate. The frames it yields
            // are queued as pre-roll, and the raw frame is wiped once the gate has processed it.
            while (speculative.Pcm.Count > 0)
            {
                var frame = speculative.Pcm.Dequeue();
                var gateResult = attempt.AudioStartupGate.Process(frame);
                CryptographicOperations.ZeroMemory(frame);
                if (gateResult.Kind == VoiceAudioStartupGateResultKind.Opened)
                {
                    attempt.AudioGateOpened = true;
                }
                foreach (byte[] admissibleFrame in attempt.AudioFrames.Append(gateResult.Pcm16))
                {
                    EnqueuePreRollLocked(attempt, admissibleFrame);
                }
            }
            // When any pre-roll existed, first-PCM is signalled and presentation starts
            // immediately, so the snapshot is published below.
            if (preRollPublishedWhilePressed)
            {
                attempt.FirstCanonicalPcm.TrySetResult();
                attempt.PresentationStarted = true;
            }
            speculative.InternalPhase = VoiceAttemptInternalPhase.FormalRecording;
            speculative.Promoted = true;
            _speculativeCandidates.Remove(speculative.Candidate.GestureId);
            // Revision continues past the candidate's last presented revision but is never below
            // 2. For example, candidate revision 5 gives 6 and revision 0 gives 2. Phase is
            // Finishing if release already happened (and CanFinish is then false), otherwise
            // Listening with pre-roll, otherwise Priming.
            attempt.Snapshot = attempt.Snapshot with
            {
                Revision = Math.Max(2L, speculative.PresentationRevision + 1L),
                PresentationEpoch = 2L,
                Phase = finishRequested
                    ? VoiceAttemptPhase.Finishing
                    : preRollPublishedWhilePressed
                        ? VoiceAttemptPhase.Listening
                        : VoiceAttemptPhase.Priming,
                CanFinish = !finishRequested,
                CanCancel = true,
                StartSource = speculative.StartSource,
            };
        }
        catch
        {
            // Only the priority lease is released here. Transfers already made are not rolled
            // back, and the exception reaches the caller.
            historyRetryPriorityLease.Dispose();
            throw;
        }
        attempt.FinishRequested = finishRequested;
        _activeAttempt = attempt;
        BeginContextLocked(attempt);
        if (finishRequested)
        {
            // A finish requested before promotion freezes the context at once, so nothing more is
            // gathered into it.
            attempt.Context?.Freeze();
        }
        _analyticsFlows[attempt.Identity.AttemptId].Promote();
        RecordAnalytics("mivatro.voice.attempt_started", attempt, ("outcome", "started"));
        if (attempt.PresentationStarted)
        {
            PublishSnapshotLocked(attempt.Snapshot);
        }
        RefreshRuntimeGateLocked();
        // Callbacks are registered only after the attempt is published. An already-cancelled token
        // runs its callback synchronously during Register, and that callback finds
        // `_activeAttempt` set.
        attempt.GenerationInvalidation = generationLifetime.Register(() =>
            InvalidateAttempt(attemptIdentity));
        attempt.RuntimePolicyInvalidation = runtimePolicyLifetime.Register(() =>
            InvalidateAttempt(attemptIdentity));
        attempt.AccountInvalidation = account.LifetimeCancellation.Register(() =>
            InvalidateAttempt(attemptIdentity));
        attempt.ReadinessInvalidation = attempt.ReadinessLease.InvalidatedToken.Register(() =>
            ForceMicrophoneUnavailable(attemptIdentity));
        return attempt;
    }

    /// <summary>
    /// When quota state reports the account exhausted, startup is marked complete and the attempt
    /// fails on the thread pool without RunAttemptAsync. A null quota state lets the attempt run.
    /// </summary>
    private void StartAttempt(AttemptRuntime attempt)
    {
        if (_membershipQuotaState?.GetState(attempt.AccountBinding) == MembershipQuotaPreflightState.Exhausted)
        {
            attempt.StartupCompleted.TrySetResult();
            _ = Task.Run(() => ClaimFailed(attempt, VoiceAttemptFailureReason.MembershipQuotaExceeded));
            return;
        }
        attempt.StartupTask = Task.Run(() => RunAttemptAsync(attempt));
    }

    /// <summary>
    /// Readiness comes from a cached lease when the provider offers one; otherwise it is acquired
    /// with the token already started. Every failure path ends in CancelSpeculativeCaptureAsync or
    /// scheduled cancellation. The outer try handles exceptions from any step.
    /// </summary>
    private async Task RunSpeculativeCaptureAsync(SpeculativeCaptureRuntime candidate)
    {
        try
        {
        AcquireVoiceReadinessResult? readiness = null;
        bool hasCachedReadiness = false;
        lock (_sync)
        {
            // A candidate already being cleaned up or no longer confirmable is abandoned before
            // any resource is acquired.
            if (candidate.ResourceCleanupStarted || !CanConfirmCandidateLocked(candidate))
            {
                return;
            }
        }
        // A cached result that is not Granted cancels at once. When it is Granted, the token is
        // started afterwards instead of in parallel with readiness.
        if (_readiness is IVoiceReadinessCachedLeaseProvider cachedReadiness &&
            cachedReadiness.TryAcquireCachedLease(out readiness))
        {
            hasCachedReadiness = true;
            if (readiness.Kind != AcquireVoiceReadinessResultKind.Granted)
            {
                await CancelSpeculativeCaptureAsync(
                    candidate,
                    DiagnosticCode.CandidateCaptureFailed,
                    new VoiceAttemptMicrophoneUnavailable(MicrophoneReasonForReadiness(readiness)))
                    .ConfigureAwait(false);
                return;
            }
        }
        // Without a cached lease, the token request starts before readiness acquisition, so both
        // proceed concurrently.
        if (!hasCachedReadiness && !StartSpeculativeToken(candidate))
        {
            await CancelSpeculativeCaptureAsync(
                candidate,
                DiagnosticCode.CandidateAuthenticationInvalidated,
                new VoiceAttemptFailed(VoiceAttemptFailureReason.AuthenticationRequired))
                .ConfigureAwait(false);
            return;
        }

        if (!hasCachedReadiness)
        {
            SpeculativeReadinessAcquisition readinessAcquisition =
                _readiness.BeginSpeculativeAcquisition(candidate.WorkCancellation.Token);
            // The readiness watchdog is started only when the acquisition has no permission-check
            // deadline of its own.
            if (!readinessAcquisition.UsesPermissionCheckDeadline)
            {
                candidate.ReadinessWatchdogTask = WatchSpeculativeReadinessAsync(candidate);
            }
            readiness = await readinessAcquisition.Completion.ConfigureAwait(false);
            // Completing this lets WatchSpeculativeReadinessAsync see resolution and skip its
            // timeout cancellation.
            candidate.ReadinessResolved.TrySetResult();
        }
        if (hasCachedReadiness && !StartSpeculativeToken(candidate))
        {
            await CancelSpeculativeCaptureAsync(
                candidate,
                DiagnosticCode.CandidateAuthenticationInvalidated,
                new VoiceAttemptFailed(VoiceAttemptFailureReason.AuthenticationRequired))
                .ConfigureAwait(false);
            return;
        }
        VoiceReadinessLease? speculatedLease = readiness?.Lease;
        // Covers both a non-Granted result and a Granted result with no lease.
        if (readiness?.Kind != AcquireVoiceReadinessResultKind.Granted || speculatedLease is null)
        {
            await CancelSpeculativeCaptureAsync(
                candidate,
                DiagnosticCode.CandidateCaptureFailed,
                new VoiceAttemptMicrophoneUnavailable(MicrophoneReasonForReadiness(readiness)))
                .ConfigureAwait(false);
            return;
        }

        var captureIdentity = new VoiceCaptureIdentity(
            candidate.Operation,
            speculatedLease.LeaseId,
            speculatedLease.ReadinessRevision);
        lock (_sync)
        {
            // State is rechecked after the awaits. If the candidate was replaced, cancelled or is
            // no longer confirmable, the lease has no owner, so it is disposed here.
            if (!_speculativeCandidates.TryGetValue(
                    candidate.Candidate.GestureId,
                    out SpeculativeCaptureRuntime? registered)
                || !ReferenceEquals(registered, candidate)
                || candidate.WorkCancellation.IsCancellationRequested
                || !CanConfirmCandidateLocked(candidate))
            {
                speculatedLease.Dispose();
                return;
            }
            candidate.ReadinessLease = speculatedLease;
            // Lease invalidation during speculation cancels the candidate with an Unknown
            // microphone reason. Promotion removes this registration.
            candidate.ReadinessInvalidation = speculatedLease.InvalidatedToken.Register(() =>
                ScheduleSpeculativeCancellation(
                    candidate,
                    DiagnosticCode.CandidateCaptureFailed,
                    new VoiceAttemptMicrophoneUnavailable(
                        VoiceMicrophoneUnavailableReason.Unknown)));
            candidate.CaptureIdentity = captureIdentity;
            candidate.InternalPhase = VoiceAttemptInternalPhase.PromotingPendingCapture;
            candidate.CaptureOpenStartedTimestamp = _timeProvider.GetTimestamp();
            // The candidate watchdog is started at most once per candidate.
            if (candidate.WatchdogTask is null)
            {
                candidate.WatchdogTask = Task.Run(() =>
                    WatchSpeculativeCandidateAsync(candidate));
            }
        }
        RecordLocal(candidate.Operation.AttemptId, DiagnosticStage.Audio, DiagnosticKind.Stage, DiagnosticReason.None);
        VoiceStartupTrace.Record("capture_open", candidate.Candidate.GestureId, candidate.Operation.AttemptId.Value, _timeProvider);
        // Capture events are routed to this candidate, and the open is cancelled through the
        // candidate's work token.
        VoiceCaptureOpenResult captureOpen = await _captureFactory.OpenAsync(
            new VoiceCaptureOpenRequest(captureIdentity, speculatedLease.EffectiveCaptureTarget),
            (captureEvent, cancellationToken) => PublishSpeculativeCaptureEventAsync(
                candidate,
                captureEvent,
                cancellationToken),
            candidate.WorkCancellation.Token).ConfigureAwait(false);
        IVoiceCaptureSession? capturedSession = captureOpen.Session;

        // A failed open records its diagnostic and prepares the failure outcome. It forwards any
        // readiness feedback before cancelling, so that feedback is reported first.
        if (capturedSession is null)
        {
            RecordLocalCaptureFailure(candidate.Operation.AttemptId, captureOpen.Diagnostic);
            VoiceAttemptOutcome speculativeFailure = SpeculativeFailureForCapture(captureOpen.Diagnostic);
            PrepareSpeculativeCaptureFailure(
                candidate,
                speculativeFailure);
            if (captureOpen.ReadinessFeedback is { } feedback)
            {
                await ReportReadinessFailureAsync(candidate, feedback).ConfigureAwait(false);
            }
            await CancelSpeculativeCaptureAsync(
                candidate,
                DiagnosticCode.CandidateCaptureFailed,
                speculativeFailure)
                .ConfigureAwait(false);
            return;
        }
        var session = capturedSession;
        RecordLocal(candidate.Operation.AttemptId, DiagnosticStage.Audio, DiagnosticKind.Transition, DiagnosticReason.None);
        VoiceStartupTrace.Record("capture_opened", candidate.Candidate.GestureId, candidate.Operation.AttemptId.Value, _timeProvider);

        VoiceCaptureLifecycleSupervisor supervisedSession;
        try
        {
            supervisedSession = new VoiceCaptureLifecycleSupervisor(
                session,
                captureIdentity,
                _options.CaptureStopTimeout,
                _timeProvider);
        }
        catch (Exception)
        {
            // Even when the supervisor cannot be built, the opened session is attached to the
            // candidate before cancellation, so cleanup has it to stop.
            lock (_sync)
            {
                candidate.CaptureSession = new VoiceCaptureLifecycleSupervisor(
                    session,
                    session.Identity,
                    _options.CaptureStopTimeout,
                    _timeProvider);
            }
            await CancelSpeculativeCaptureAsync(
                candidate,
                DiagnosticCode.CandidateCaptureFailed,
                new VoiceAttemptFailed(VoiceAttemptFailureReason.StreamFailed))
                .ConfigureAwait(false);
            return;
        }

        var promotionRequested = false;
        lock (_sync)
        {
            // The session is stored before the checks. If the candidate was cancelled, promoted or
            // unregistered during the open, cleanup still finds it, and the candidate is not
            // marked as capturing.
            candidate.CaptureSession = supervisedSession;
            if (!_speculativeCandidates.ContainsKey(candidate.Candidate.GestureId) ||
                candidate.CancellationScheduled ||
                candidate.WorkCancellation.IsCancellationRequested ||
                candidate.Promoted)
            {
                return;
            }
            candidate.InternalPhase = VoiceAttemptInternalPhase.SpeculativeCapturing;
            // `??=` keeps an earlier first-PCM watchdog start time if one was already recorded.
            candidate.FirstPcmWatchdogStartedTimestamp ??= _timeProvider.GetTimestamp();
            candidate.CaptureOpened.TrySetResult();
            RecordAnalytics(
                "mivatro.voice.capture_started",
                candidate.Operation.AttemptId,
                ("evidence_source", "capture_ready"));
            TryPublishCandidateFeedbackLocked(candidate);
            // A promotion requested while the capture was still opening was left pending by
            // RequestSpeculativePromotion and is launched here instead.
            promotionRequested = candidate.PromotionRequested;
        }
        if (promotionRequested)
        {
            _ = Task.Run(() => PromoteSpeculativeCandidateAsync(candidate));
        }
        }
        catch (OperationCanceledException) when (candidate.WorkCancellation.IsCancellationRequested)
        {
        }
        catch (VoiceCaptureOwnershipException exception)
        {
            lock (_sync)
            {
                // The ownership failure is stored on the candidate, and cancellation is scheduled
                // under the lock rather than awaited.
                candidate.OwnershipFailure = exception;
                ScheduleSpeculativeCancellationLocked(
                    candidate,
                    DiagnosticCode.CandidateCaptureFailed,
                    new VoiceAttemptFailed(VoiceAttemptFailureReason.StreamFailed));
            }
        }
        catch (Exception)
        {
            await CancelSpeculativeCaptureAsync(
                candidate,
                DiagnosticCode.CandidateCaptureFailed,
                new VoiceAttemptFailed(VoiceAttemptFailureReason.StreamFailed))
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns false only when starting the token request or its watchdog throws synchronously. A
    /// fault in the returned token task is not caught here.
    /// </summary>
    private bool StartSpeculativeToken(SpeculativeCaptureRuntime candidate)
    {
        try
        {
            candidate.TokenTask = _authentication.GetCurrentAccessTokenAsync(
                candidate.Operation.AccountBinding,
                candidate.WorkCancellation.Token);
            candidate.AuthenticationWatchdogTask = Task.Run(() =>
                WatchSpeculativeAuthenticationAsync(candidate));
            ObserveSpeculativeTokenAsync(candidate);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// If the candidate's work is cancelled, the delay ends early and the check below does nothing.
    /// Only a real timeout with readiness still unresolved cancels the candidate as
    /// DeviceUnavailable.
    /// </summary>
    private async Task WatchSpeculativeReadinessAsync(SpeculativeCaptureRuntime candidate)
    {
        Task resolved = candidate.ReadinessResolved.Task;
        Task timeout = Task.Delay(
            _options.ReadinessResolutionTimeout,
            _timeProvider,
            candidate.WorkCancellation.Token);
        await Task.WhenAny(resolved, timeout).ConfigureAwait(false);
        if (!resolved.IsCompleted && !candidate.WorkCancellation.IsCancellationRequested)
        {
            lock (_sync)
            {
                candidate.Diagnostics.Add("readiness_resolution_timeout");
                ScheduleSpeculativeCancellationLocked(
                    candidate,
                    DiagnosticCode.CandidateCaptureFailed,
                    new VoiceAttemptMicrophoneUnavailable(
                        VoiceMicrophoneUnavailableReason.DeviceUnavailable));
            }
        }
    }

    /// <summary>
    /// Feedback is authorized at most once, after the gesture is confirmed and while the
    /// candidate's feedback is current. This runs even if promotion is then refused.
    /// </summary>
    private void RequestSpeculativePromotion(SpeculativeCaptureRuntime candidate)
    {
        var startPromotion = false;
        lock (_sync)
        {
            if (!candidate.FeedbackAuthorized &&
                candidate.GestureConfirmed &&
                IsCandidateFeedbackCurrentLocked(candidate))
            {
                candidate.FeedbackAuthorized = true;
                VoiceStartupTrace.Record("ack_feedback_authorized", candidate.Candidate.GestureId, candidate.Operation.AttemptId.Value, _timeProvider);
                TryPublishCandidateFeedbackLocked(candidate);
            }
            if (!_speculativeCandidates.TryGetValue(
                    candidate.Candidate.GestureId,
                    out SpeculativeCaptureRuntime? registered) ||
                !ReferenceEquals(registered, candidate) ||
                candidate.Promoted ||
                candidate.CancellationScheduled ||
                (candidate.AdmissionFailure is null && candidate.WorkCancellation.IsCancellationRequested))
            {
                return;
            }
            candidate.PromotionRequested = true;
            VoiceAttemptOutcome? admissionFailure = candidate.AdmissionFailure;
            if (admissionFailure is not null)
            {
                // An admission failure withdraws the request and cancels the candidate with that
                // outcome instead of promoting.
                candidate.PromotionRequested = false;
                ScheduleSpeculativeCancellationLocked(
                    candidate,
                    DiagnosticCode.CandidateAdmissionFailed,
                    admissionFailure);
            }
            else
            {
                // Without an open session the request stays pending, and
                // RunSpeculativeCaptureAsync starts promotion once capture is ready.
                startPromotion = candidate.CaptureSession is not null;
            }
        }
        if (startPromotion)
        {
            _ = Task.Run(() => PromoteSpeculativeCandidateAsync(candidate));
        }
    }
}
