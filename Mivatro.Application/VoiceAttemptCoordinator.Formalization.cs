/*
 * Moves a promoted voice attempt from local capture into a live transcription stream.
 * FormalizeAsync starts the audio input reader and arms a first-PCM watchdog. It then loads the
 * language preference and opens the transcription connection. Once connected, it starts the sender
 * and receiver tasks and drains buffered pre-roll audio into the sender. ReadAudioInputAsync
 * applies queued capture events until the attempt's work token is cancelled, and ObserveAsync
 * gives each subscriber a one-slot channel of snapshots. Shared attempt fields are read and
 * changed under _sync, and startup errors end in a claimed failure or an invalidated attempt
 * rather than escaping.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;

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
    private async Task FormalizeAsync(AttemptRuntime attempt)
    {
        // The audio reader starts before the invariant check below, so queued capture events are
        // consumed even if startup then fails.
        attempt.AudioInputTask = Task.Run(() => ReadAudioInputAsync(attempt));
        lock (_sync)
        {
            // A promoted attempt needs its capture session, capture identity and readiness lease;
            // if any one is null the attempt fails with StreamFailed.
            if (attempt.CaptureSession is null || attempt.CaptureIdentity is null || attempt.ReadinessLease is null)
            {
                attempt.Diagnostics.Add("promoted_capture_invariant_missing");
                ClaimFailedLocked(attempt, VoiceAttemptFailureReason.StreamFailed);
                return;
            }
            attempt.InternalPhase = VoiceAttemptInternalPhase.FormalRecording;
            // The watchdog is armed only while no canonical PCM has arrived and no finish is
            // pending, and ??= keeps a single watchdog per attempt.
            if (!attempt.FirstCanonicalPcm.Task.IsCompleted && !attempt.FinishRequested)
                attempt.FirstPcmWatchdogTask ??= Task.Run(async () =>
                {
                    // The deadline is the anchor minus the watchdog margin from now: if the anchor
                    // exceeds the margin by 2 s, the wait below lasts up to 2 s; otherwise it is
                    // skipped.
                    var deadline = DateTimeOffset.UtcNow + FirstCanonicalPcmAnchor - FirstCanonicalPcmWatchdog;
                    // Completes only when the attempt's work token is cancelled, letting
                    // cancellation race the first PCM.
                    var cancelled = Task.Delay(Timeout.Infinite, attempt.WorkCancellation.Token);
                    var result = Task.WhenAny(attempt.FirstCanonicalPcm.Task, cancelled);
                    if (deadline > DateTimeOffset.UtcNow) await Task.WhenAny(result, Task.Delay(deadline - DateTimeOffset.UtcNow)).ConfigureAwait(false);
                    // When cancellation wins the race, the watchdog ends without claiming a
                    // failure.
                    if (await result.ConfigureAwait(false) == cancelled) return;
                    bool failed;
                    lock (_sync)
                    {
                        // Rechecked under the lock, since PCM or a finish request may have arrived
                        // while waiting.
                        failed = !attempt.FirstCanonicalPcm.Task.IsCompleted && !attempt.FinishRequested;
                        if (failed) ClaimFailedLocked(attempt, VoiceAttemptFailureReason.NoAccurateSpeechStarted);
                    }
                    // The dismiss request is made after leaving the lock.
                    if (failed) RequestDismissIfCandidate(attempt.Identity.AttemptId);
                });
        }
        // Cancellation of the work token only invalidates the attempt; any other cancellation or
        // exception claims StreamFailed, and StartupCompleted is completed on every path out of
        // this block.
        try
        {
            // The preference is fetched outside the lock and checked afterwards with
            // CanContinueLocked, since the attempt may have ended meanwhile; a null profile throws
            // and is handled as a startup failure.
            var profile = await _languagePreferenceProvider.GetCurrentAsync(attempt.WorkCancellation.Token).ConfigureAwait(false);
            lock (_sync) { if (!CanContinueLocked(attempt)) return; attempt.LanguagePreference = profile ?? throw new InvalidOperationException("The voice language preference is unavailable."); TryPublish(() => _historyPublisher.TryPublish(new VoiceAttemptHistoryAdmission(attempt.Identity, attempt.StartedAtUtc, profile) { SessionId = attempt.SessionId })); if (_analyticsFlows.TryGetValue(attempt.Identity.AttemptId, out var flow)) { if (profile.TranscriptionLanguage is not null) flow.SetSummary("source_language", AnalyticsValue.Text(profile.TranscriptionLanguage)); if (profile.RewriteTargetLanguage is not null) flow.SetSummary("target_language", AnalyticsValue.Text(profile.RewriteTargetLanguage)); } }
            TryPublish(() => _publish(new VoiceAttemptPresentation(VoiceAttemptPresentationKind.Prepared, attempt.Snapshot, RequestId: attempt.Identity.AttemptId.Value.ToString("D"), TranscriptionLanguage: attempt.LanguagePreference.TranscriptionLanguage, RewriteTargetLanguage: attempt.LanguagePreference.RewriteTargetLanguage)));
            RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.Connection, DiagnosticKind.Started, generation: attempt.ConnectionGeneration);
            var connectionTask = _connectionFactory.ConnectAsync(new TranscriptionConnectionRequest(attempt.Identity, attempt.ConnectionGeneration, attempt.LanguagePreference.TranscriptionLanguage, attempt.SessionId, attempt.UpgradeRequestId, false, attempt.FinishRequestId, attempt.LanguagePreference.RewriteAcceptLanguage, attempt.LanguagePreference.RewriteSourceLanguage, attempt.LanguagePreference.RewriteTargetLanguage) { Context = attempt.Context }, attempt.WorkCancellation.Token);
            TranscriptionConnectionOpenResult? connection = null;
            // WaitAsync ends the wait on cancellation even if the connect task itself keeps
            // running; the outcome is recorded as Aborted or Failed and then rethrown.
            try { await connectionTask.WaitAsync(attempt.WorkCancellation.Token).ConfigureAwait(false); } catch (Exception exception) { RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.Connection, exception is OperationCanceledException ? DiagnosticKind.Aborted : DiagnosticKind.Failed, DiagnosticReasons.FromException(exception), generation: attempt.ConnectionGeneration); throw; }
            finally
            {
                // On success the connection is adopted; a connect still pending after a cancelled
                // wait is handed to QuarantineLateConnectionAsync instead of being dropped.
                if (connectionTask.IsCompletedSuccessfully)
                {
                    connection = connectionTask.Result; attempt.Connection = connection.Connection;
                    if (attempt.Connection is { }) _localDiagnostics.TryRecord(new LocalDiagnosticEvent(DiagnosticFeature.Voice, DiagnosticStage.Connection, DiagnosticKind.Observed, LocalContext(attempt.Identity.AttemptId) with { Generation = attempt.ConnectionGeneration }, DiagnosticReason.None, null, null, null, DiagnosticCode.ConnectionOwned));
                    attempt.AutoRewriteSelected = connection.Connection?.AutoRewriteSelected ?? false;
                }
                else if (!connectionTask.IsCompleted) _ = QuarantineLateConnectionAsync(connectionTask);
            }
            // Streaming needs an opened connection that also selected auto-rewrite; anything less
            // fails the attempt.
            if (connection is null || !connection.Opened || !attempt.AutoRewriteSelected)
            {
                // An opened connection without auto-rewrite counts as a protocol failure, not a
                // connection failure: Opened true with AutoRewriteSelected false records Protocol.
                var negotiationFailure = connection?.FailureReason == TranscriptionConnectionFailureReason.AutoRewriteNegotiationFailed || connection?.Opened == true;
                RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.Connection, DiagnosticKind.Failed, negotiationFailure ? DiagnosticReason.Protocol : DiagnosticReason.Connection, generation: attempt.ConnectionGeneration);
                if (negotiationFailure) _localDiagnostics.TryRecord(new LocalDiagnosticEvent(DiagnosticFeature.Voice, DiagnosticStage.Connection, DiagnosticKind.Observed, LocalContext(attempt.Identity.AttemptId) with { Generation = attempt.ConnectionGeneration }, DiagnosticReason.Protocol, null, null, null, DiagnosticCode.AutoRewriteNegotiationFailed));
                ClaimFailed(attempt, VoiceAttemptFailureReason.StreamFailed);
                return;
            }
            RecordLocal(attempt.Identity.AttemptId, DiagnosticStage.Connection, DiagnosticKind.Completed, generation: attempt.ConnectionGeneration);
            var sendFinish = false;
            lock (_sync)
            {
                // The attempt may have been superseded or given an outcome while connecting, in
                // which case no tasks are started.
                if (!IsCurrentLocked(attempt) || attempt.Snapshot.Outcome is not null) return;
                attempt.SenderTask = Task.Run(() => RunSenderAsync(attempt));
                RecordAnalytics("mivatro.voice.stream_connected", attempt);
                attempt.ReceiverTask = Task.Run(() => RunReceiverAsync(attempt));
                attempt.SenderReady = true;
                attempt.InternalPhase = VoiceAttemptInternalPhase.WaitingForAudio;
                // Pre-roll is drained in arrival order, keeping PreRollBytes in step; on the first
                // rejected chunk the failure is claimed from another task instead of inside this
                // lock, and the remaining chunks stay queued.
                while (attempt.PreRoll.Count > 0)
                {
                    var pcm = attempt.PreRoll.Dequeue();
                    attempt.PreRollBytes -= pcm.Length;
                    if (!AcceptSenderPcmLocked(attempt, pcm)) { _ = Task.Run(() => ClaimFailed(attempt, VoiceAttemptFailureReason.StreamFailed)); break; }
                }
                // The phase shows Finishing when a finish was requested during startup, and
                // finishing is then no longer offered.
                if (attempt.PresentationStarted) UpdateSnapshotLocked(attempt, phase: attempt.FinishRequested ? VoiceAttemptPhase.Finishing : VoiceAttemptPhase.Recording, canFinish: !attempt.FinishRequested);
                sendFinish = attempt.FinishRequested;
            }
            // The finish is started in its own lock after the sender is ready.
            if (sendFinish) lock (_sync) EnsureFinishStartedLocked(attempt);
        }
        catch (OperationCanceledException) when (attempt.WorkCancellation.IsCancellationRequested) { InvalidateAttempt(attempt.Identity); }
        catch (OperationCanceledException) { ClaimFailed(attempt, VoiceAttemptFailureReason.StreamFailed); }
        catch (Exception) { lock (_sync) attempt.Diagnostics.Add("startup_failed"); ClaimFailed(attempt, VoiceAttemptFailureReason.StreamFailed); }
        finally { attempt.StartupCompleted.TrySetResult(); }
    }
    private async Task ReadAudioInputAsync(AttemptRuntime attempt)
    {
        try
        {
            // Capture events are applied one at a time in queue order; cancellation ends the loop
            // quietly, and any other error records audio_input_failed and fails the attempt.
            await foreach (var capture in attempt.AudioInputQueue.ReadAllAsync(attempt.WorkCancellation.Token).ConfigureAwait(false))
                await ApplyCaptureEventAsync(capture, attempt.WorkCancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (attempt.WorkCancellation.IsCancellationRequested) { }
        catch (Exception) { lock (_sync) attempt.Diagnostics.Add("audio_input_failed"); ClaimFailed(attempt, VoiceAttemptFailureReason.StreamFailed); }
    }
    public async IAsyncEnumerable<VoiceAttemptSnapshot> ObserveAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        System.Diagnostics.Debug.Assert(Environment.CurrentManagedThreadId == _dispatcherThreadId, "Voice attempt state is observed from the main thread.");
        // Capacity one with DropOldest keeps only the newest snapshot, so a slow reader skips
        // intermediate states instead of blocking writers.
        var channel = Channel.CreateBounded<VoiceAttemptSnapshot>(new BoundedChannelOptions(1) { SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.DropOldest });
        long token = 0;
        try
        {
            // A token of zero means the coordinator was already disposed, and the enumeration ends
            // empty.
            lock (_sync) { if (!_disposed) { token = ++_nextObserverToken; _stateObservers[token] = channel; } }
            if (token == 0) yield break;
            // Written after the observer is registered so the signal reader sees the new channel.
            _stateObserverSignal.TryWrite(true);
            // Runs until cancellation or until the channel completes; the finally then removes the
            // registration, even on early exit.
            await foreach (var snapshot in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                yield return snapshot;
        }
        finally { lock (_sync) _stateObservers.Remove(token); }
    }
}
