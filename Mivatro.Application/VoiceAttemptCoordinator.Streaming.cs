/*
 * Streams captured microphone audio to a transcription connection and relays the connection's
 * events back to the coordinator. Capture events are applied under _sync. Each PCM chunk is
 * copied, passed through the startup gate and cut into frames. A frame is held in pre-roll until
 * the sender is ready, then goes onto the sender queue, which also publishes a tap chunk.
 * RunSenderAsync drains that queue to the connection, and RunReceiverAsync posts received events
 * to the event engine. Both loops re-read the connection under the lock on every turn and exit
 * once the attempt is no longer current.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Mivatro.Windows.KeyboardProtocol;
using Mivatro.Domain;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;

namespace Mivatro.Application;

public sealed partial class VoiceAttemptCoordinator : IRuntimeKeyboardIntentSink, IRuntimeKeyboardCommandIdentitySink, IVoiceAttemptStateSource, IVoiceAttemptCommands, IVoiceAttemptLifecycle, IVoiceRootLifecycle, IVoiceDeliveryResultSink, IVoiceOverlayKeyboardBridge, IRuntimeKeyboardCandidateSink, IAsyncDisposable, IOverlayDismissRequestSink
{
    private ValueTask ApplyCaptureEventAsync(VoiceCaptureEvent captureEvent, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // These outcomes are captured inside the lock and acted on after it, so claiming the
        // failure and reporting readiness run without holding _sync.
        AttemptRuntime? activeAttempt = null; VoiceCaptureDiagnosticCode? captureFailure = null; VoiceReadinessLease? captureReadinessLease = null; RuntimeCapabilityFailure? captureReadinessFailure = null;
        lock (_sync)
        {
            var attempt = _activeAttempt;
            // Events from a different capture identity, or for an attempt that can no longer
            // continue, are dropped without effect.
            if (attempt is null || attempt.CaptureIdentity != captureEvent.Identity || !CanContinueLocked(attempt)) return ValueTask.CompletedTask;
            switch (captureEvent)
            {
            case VoiceCapturePcmEvent pcmEvent:
                if (!attempt.AcceptingPcm) break;
                if (!TryCopyCanonicalPcm(pcmEvent.Pcm16, attempt.Diagnostics, out var pcm)) break;
                // TrySetResult succeeds only once, so first_pcm is traced for the first copied
                // chunk only.
                if (attempt.FirstCanonicalPcm.TrySetResult())
                    VoiceStartupTrace.Record("first_pcm", LocalContext(attempt.Identity.AttemptId).GestureId ?? Guid.Empty, attempt.Identity.AttemptId.Value, _timeProvider);
                // Presentation starts with the first chunk; if finishing was already requested,
                // the phase goes straight to Stopping rather than RecordingHold.
                if (!attempt.PresentationStarted) { attempt.PresentationStarted = true; UpdateSnapshotLocked(attempt, phase: attempt.FinishRequested ? VoiceAttemptPhase.Stopping : VoiceAttemptPhase.RecordingHold); }
                UpdateVoiceLevelLocked(attempt, pcm);
                var gateResult = attempt.AudioStartupGate.Process(pcm);
                if (gateResult.Kind == VoiceAudioStartupGateResultKind.Opened) { attempt.AudioGateOpened = true; attempt.InternalPhase = VoiceAttemptInternalPhase.Recording; }
                // A frame that the sender queue rejects records BufferCapacityExceeded and marks
                // the attempt for a capture-failure claim with no diagnostic code; the remaining
                // frames of this chunk are skipped.
                foreach (var frame in attempt.AudioFrames.Append(gateResult.Pcm16))
                    if (!attempt.SenderReady) EnqueuePreRollLocked(attempt, frame);
                    else if (AcceptSenderPcmLocked(attempt, frame))
                        continue;
                    else { attempt.Diagnostics.Add(VoiceCaptureDiagnosticCode.BufferCapacityExceeded.ToString()); activeAttempt = attempt; break; }
                break;
            case VoiceCaptureLevelEvent levelEvent:
                // Levels outside the unit range are clamped, so 1.4 becomes 1 and -0.2 becomes 0.
                UpdateSnapshotLocked(attempt, normalizedVoiceLevel: Math.Clamp(levelEvent.NormalizedLevel, 0d, 1d));
                break;
            case VoiceCaptureFailedEvent failedEvent:
                attempt.Diagnostics.Add(failedEvent.Diagnostic.ToString()); captureReadinessFailure = failedEvent.ReadinessFeedback; captureFailure = failedEvent.Diagnostic; captureReadinessLease = attempt.ReadinessLease; activeAttempt = attempt;
                break;
            }
        }
        // The readiness failure is reported fire-and-forget, and only when the failed event
        // carried feedback and the attempt held a lease.
        if (activeAttempt is not null) { ClaimCaptureFailure(activeAttempt, captureFailure); if (captureReadinessFailure is { } readinessFailure && captureReadinessLease is not null) _ = ReportReadinessFailureAsync(captureReadinessLease, readinessFailure); }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Returns false only when the sender queue refuses the chunk; in that case no sequence number
    /// is consumed and no tap is published.
    /// </summary>
    private bool AcceptSenderPcmLocked(AttemptRuntime attempt, byte[] pcm)
    {
        if (!attempt.SenderQueue.TryEnqueue(pcm)) return false;
        // The counter is incremented before use, and checked makes an overflow throw instead of
        // wrapping.
        var sequence = checked(++attempt.LastChunkSequence);
        RecordLocalAudio(attempt.Identity.AttemptId, pcm.Length, false);
        var tap = new VoiceCanonicalPcmChunk(attempt.Identity.AttemptId, attempt.Identity.OwnerGeneration, sequence, pcm.ToArray(), attempt.HistoryGapObserved);
        // A dropped publish sets HistoryGapObserved so that the next tap reports the gap;
        // HistoryAnyGap stays set for the rest of the attempt.
        if (TryPublish(() => _pcmPublisher.TryPublish(tap))) attempt.HistoryGapObserved = false;
        else { attempt.HistoryGapObserved = true; attempt.HistoryAnyGap = true; }
        return true;
    }

    /// <summary>
    /// The byte total is checked, so an overflow throws rather than wrapping to a negative count.
    /// </summary>
    private void EnqueuePreRollLocked(AttemptRuntime attempt, byte[] pcm) { attempt.PreRoll.Enqueue(pcm); checked { attempt.PreRollBytes += pcm.Length; } }

    private async Task RunSenderAsync(AttemptRuntime attempt)
    {
        var sendingAudio = false;
        try
        {
            // The loop ends when DequeueAsync yields null.
            while (await attempt.SenderQueue.DequeueAsync(attempt.WorkCancellation.Token).ConfigureAwait(false) is { } pcm)
            {
                ITranscriptionConnection? connection;
                // If the attempt has been replaced, the sender exits quietly without sending or
                // reporting a failure.
                lock (_sync) connection = IsCurrentLocked(attempt) ? attempt.Connection : null;
                if (connection is null) return;
                var sendStarted = _timeProvider.GetTimestamp();
                // sendingAudio is true only across the send call, so the catch records an
                // audio_send failure only when the send itself threw.
                sendingAudio = true;
                await connection.SendAudioAsync(pcm, attempt.WorkCancellation.Token).ConfigureAwait(false);
                sendingAudio = false;
                RecordLocalAudio(attempt.Identity.AttemptId, pcm.Length, sent: true);
                lock (_sync)
                {
                    if (CanContinueLocked(attempt))
                    {
                        // Send duration is floored at zero milliseconds before it is added to the
                        // timeline.
                        if (_analyticsFlows.TryGetValue(attempt.Identity.AttemptId, out var timeline)) timeline.SentAudio(pcm.Length, Math.Max(0, (long)_timeProvider.GetElapsedTime(sendStarted).TotalMilliseconds));
                        RecordAnalytics("mivatro.voice.first_audio_sent", attempt, ("evidence_source", "send_call_completed"));
                        RecordAnalytics("mivatro.voice.first_audio_send_completed", attempt, ("evidence_source", "send_call_completed"));
                    }
                }
            }
        }
        catch (OperationCanceledException) when (attempt.WorkCancellation.IsCancellationRequested) { }
        catch (Exception)
        {
            // The ??= keeps any failure already observed; the attempt is then claimed as
            // StreamFailed.
            lock (_sync) { attempt.Diagnostics.Add("sender_failed"); if (sendingAudio && CanContinueLocked(attempt) && !attempt.HasCompleted) attempt.AnalyticsObservedFailure ??= new VoiceAttemptFailureAnalytics("audio_send", "audio_send_failed"); ClaimFailedLocked(attempt, VoiceAttemptFailureReason.StreamFailed); }
        }
    }

    private async Task RunReceiverAsync(AttemptRuntime attempt)
    {
        try
        {
            while (!attempt.ReceiverCancellation.IsCancellationRequested)
            {
                ITranscriptionConnection? connection; lock (_sync) connection = IsCurrentLocked(attempt) ? attempt.Connection : null;
                if (connection is null) return;
                var transcriptionEvent = await connection.ReceiveAsync(attempt.ReceiverCancellation.Token).ConfigureAwait(false);
                // Events are not handled here; the engine applies them later through
                // ApplyTranscriptionEventAsync.
                await _eventEngine.PostAsync(new VoiceEngineTranscriptionEvent(transcriptionEvent), attempt.ReceiverCancellation.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (attempt.ReceiverCancellation.IsCancellationRequested) { }
        catch (Exception error)
        {
            // Blank rewrite output maps to blank_response; every other error, including a
            // non-rewrite exception, maps to receive_failed.
            var rewriteFailure = error as TranscriptionReceiveException;
            // The post uses CancellationToken.None and is not awaited, so the failure is still
            // delivered as the receiver loop ends.
            _ = _eventEngine.PostAsync(new VoiceEngineReceiverFailureEvent(attempt.Identity, rewriteFailure?.FailureKind == TranscriptionReceiveFailureKind.BlankRewriteOutput ? "blank_response" : "receive_failed", rewriteFailure?.RewriteCorrelation), CancellationToken.None);
        }
    }

    private ValueTask ApplyTranscriptionEventAsync(TranscriptionEvent transcriptionEvent)
    {
        AttemptRuntime? attempt;
        // The event is applied to whichever attempt is active when it arrives.
        lock (_sync) attempt = _activeAttempt;
        if (attempt is not null) HandleTranscriptionEvent(attempt, transcriptionEvent, false);
        return ValueTask.CompletedTask;
    }
}
