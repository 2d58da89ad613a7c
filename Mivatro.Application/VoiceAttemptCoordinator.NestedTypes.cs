/*
 * Defines private helper types for the voice attempt coordinator. AttemptRuntime holds one
 * attempt's mutable state, its tasks, signals, cancellation sources and registrations, and
 * releases them in Dispose. SpeculativeCaptureRuntime carries the capture state kept before
 * promotion. BoundedPcmQueue and VoiceCapturePcmQueue hand PCM or capture events from producers to
 * an awaiting consumer, and both stop taking input once completed. TranscriptAccumulator merges
 * partial and final segments by id, and it freezes once the highest final id matches the announced
 * last segment. MissingVoiceCaptureFactory rejects every open request.
 */
using Mivatro.Domain;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Mivatro.Application;

/// <summary>
/// Owns one foreground voice attempt. A held press is core-admitted while
/// capture opens, retains its bounded prefix, and publishes provisional
/// progress only after proven PCM. Ordinary success synchronously constructs
/// the optimistic preview and publishes its Success presentation before
/// delivery and best-effort history cleanup are attempted; successful
/// cancellation likewise synchronously completes preview effects and publishes
/// Cancelled before explicit transport shutdown and best-effort history
/// cleanup. The coordinator revalidates the attempt identity before committing
/// asynchronous runtime transfers.
/// </summary>
public sealed partial class VoiceAttemptCoordinator
    : IRuntimeKeyboardIntentSink,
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
    /// Values passed in through AttemptRuntimeInput are copied into get-only properties when the
    /// object is built, so later changes to the input do not reach this runtime. The
    /// promoted-attempt constructor below passes the owner generation as the connection generation,
    /// a null context, the Voice learning source and the FormalRecording phase.
    /// </summary>
    private sealed class AttemptRuntime(
        AttemptRuntimeInput input,
        VoiceOperationIdentity identity,
        string sessionId,
        DictionaryLearningSource learningSource,
        IVoiceContextAttempt? context,
        Guid? holdGestureId,
        VoiceAttemptInternalPhase internalPhase,
        bool captureWasReady) : IDisposable
    {
        internal VoiceOperationIdentity Identity { get; } = identity;
        internal DictionaryLearningSource LearningSource { get; init; } = learningSource;
        internal AuthenticationAccountBinding AccountBinding => Identity.AccountBinding;
        /// <summary>
        /// Null until the capture of the promoted candidate is handed over.
        /// </summary>
        internal VoiceCaptureIdentity? CaptureIdentity { get; set; }
        internal IVoiceCaptureSession? CaptureSession { get; set; }
        internal Task? CaptureStopTask { get; set; }
        internal bool PresentationStarted { get; set; }
        internal Guid? HoldGestureId { get; } = holdGestureId;
        /// <summary>
        /// Starts equal to HoldGestureId but has a setter, so it can be cleared while HoldGestureId
        /// keeps the gesture the attempt began with.
        /// </summary>
        internal Guid? ActiveHoldGestureId { get; set; } = holdGestureId;
        /// <summary>
        /// These registrations stay default until assigned, and disposing a default
        /// CancellationTokenRegistration does nothing, so Dispose is safe to call whether or not
        /// they were ever set.
        /// </summary>
        internal CancellationTokenRegistration GenerationInvalidation { get; set; }
        internal CancellationTokenRegistration RuntimePolicyInvalidation { get; set; }
        internal CancellationToken RuntimePolicyLifetimeCancellation { get; } =
            input.RuntimePolicyLifetimeCancellation;
        internal CancellationTokenRegistration AccountInvalidation { get; set; }
        /// <summary>
        /// True from the start only when no context attempt is supplied. With a context it starts
        /// false and must be switched on before PCM is taken.
        /// </summary>
        internal bool AcceptingPcm { get; set; } = context is null;
        internal VoiceAudioStartupGate AudioStartupGate { get; } = new();
        internal VoiceAudioFrameAccumulator AudioFrames { get; } = new();
        internal VoiceCapturePcmQueue AudioInputQueue { get; } = new();
        internal Task? AudioInputTask { get; set; }
        internal bool AudioGateOpened { get; set; }
        internal long? FirstPcmWatchdogStartedTimestamp { get; set; }
        internal Task? FirstPcmWatchdogTask { get; set; }
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting continuations from running inline on the
        /// thread that completes the signal. The same applies to the other completion sources here.
        /// </summary>
        internal TaskCompletionSource FirstCanonicalPcm { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal string? CancellationRecoveryPreviewText { get; set; }
        internal TaskCompletionSource CleanupCompletion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal Task? CleanupTask { get; set; }
        internal TaskCompletionSource CompletedSignal { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal TaskCompletionSource<bool> CloseAck { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        internal TimeSpan CloseAckTimeout { get; } = input.CloseAckTimeout;
        internal TimeSpan CleanupTimeout { get; } = input.CleanupTimeout;
        internal Task? CompletionProcessingTask { get; set; }
        internal List<Task> CompletionProcessingTasks { get; } = [];
        internal Task? AuthenticationRecoveryTask { get; set; }
        internal Task? DeliveryRecoveryTask { get; set; }
        internal CancellationTokenSource UserCancellation { get; } = new();
        internal Task? DeliveryCancellationTask { get; set; }
        /// <summary>
        /// Has a setter, unlike the other signals, so a fresh completion source can replace one
        /// that has already completed.
        /// </summary>
        internal TaskCompletionSource DeliveryCompletion { get; set; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal ITranscriptionConnection? Connection { get; set; }
        internal long ConnectionGeneration { get; } = input.ConnectionGeneration;
        internal DiagnosticNotes Diagnostics { get; } = new();
        internal bool DeferredCancellationEffects { get; set; }
        internal bool DeferredTerminalEffects { get; set; }
        internal Guid? DeferredHoldGestureId { get; set; }
        internal bool FinishRequested { get; set; }
        internal VoiceFinishSendState FinishSendState { get; set; } =
            VoiceFinishSendState.NotStarted;
        internal TranscriptionCompletedEvent? PendingCompleted { get; set; }
        internal List<TranscriptionEvent> PendingCompletionEvents { get; } = [];
        internal bool PendingCompletionReplayInProgress { get; set; }
        internal VoiceEngineReceiverFailureEvent? PendingReceiverFailure { get; set; }
        internal Task? FinishTask { get; set; }
        internal IVoiceContextAttempt? Context { get; set; } = context;
        internal CancellationTokenRegistration ReadinessInvalidation { get; set; }
        internal bool HasCompleted { get; set; }
        internal bool AutoRewriteSelected { get; set; }
        internal bool CaptureWasReady { get; init; } = captureWasReady;
        internal string SessionId { get; } = sessionId;
        /// <summary>
        /// Both ids are built once from the session id. For session "abc" they are "finish-abc" and
        /// "rewrite-abc".
        /// </summary>
        internal string FinishRequestId { get; } = "finish-" + sessionId;
        internal string UpgradeRequestId { get; } = "rewrite-" + sessionId;
        internal string? WsRewriteRequestId { get; set; }
        internal string? WsServerRequestId { get; set; }
        internal string? WsRewriteFailureCode { get; set; }
        internal string? AnalyticsServerErrorCode { get; set; }
        internal string? AnalyticsServerErrorStage { get; set; }
        internal VoiceAttemptFailureAnalytics? AnalyticsObservedFailure { get; set; }
        internal VoiceRewriteFallbackReason? EmptyTranscriptRewriteFailureReason
        { get; set; }
        internal TaskCompletionSource<TranscriptionRewriteResult> WsRewriteTerminal { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        internal VoiceAttemptInternalPhase InternalPhase { get; set; } = internalPhase;
        internal bool FirstFinalReceived { get; set; }
        internal bool FirstPartialReceived { get; set; }
        internal bool HasTranscriptionContent { get; set; }
        internal bool HistoryAnyGap { get; set; }
        internal bool HistoryGapObserved { get; set; }
        internal IDisposable? HistoryRetryPriorityLease { get; set; }
        /// <summary>
        /// Pairs with PreRoll and PreRollBytes, which count the bytes held in the prefix queue so
        /// its size can be checked without walking it.
        /// </summary>
        internal long LastChunkSequence { get; set; } = 0;
        internal long? LastVoiceLevelPublicationTimestamp { get; set; }
        internal VoiceLanguagePreferenceSnapshot? LanguagePreference
        { get; set; } = input.LanguagePreference;
        internal int PreRollBytes { get; set; } = 0;
        internal Queue<byte[]> PreRoll { get; } = [];
        internal VoiceReadinessLease? ReadinessLease { get; set; } = input.ReadinessLease;
        internal VoiceAttemptFailureReason? RecoveryFailure { get; set; }
        internal VoiceAttemptFailureReason? DeferredFinishFailure { get; set; }
        internal VoiceAttemptFailureReason? DeferredInvalidationFailure
        { get; set; }
        internal CancellationTokenSource? RewriteCancellation { get; set; }
        internal List<CancellationTokenSource> RewriteCancellations { get; } = [];
        internal long RewriteGeneration { get; set; }
        internal bool RewriteStartedRecorded { get; set; }
        internal List<Task> RewriteTasks { get; } = [];
        internal bool SenderReady { get; set; }
        /// <summary>
        /// Capacity is the sum of the rewrite PCM limit and the completion replay journal limit,
        /// counted in bytes rather than chunks.
        /// </summary>
        internal BoundedPcmQueue SenderQueue { get; } = new(
            VoiceContracts.WsRewriteMaximumPcmBytes +
            VoiceCompletionReplayJournalMaximumBytes);
        internal Task? SenderTask { get; set; }
        /// <summary>
        /// The null-forgiving default means a runtime built through the primary constructor has no
        /// snapshot until one is assigned. The promoted-attempt constructor assigns it at once.
        /// </summary>
        internal VoiceAttemptSnapshot Snapshot { get; set; } = default!;
        internal long StartedTimestamp { get; } = input.StartedTimestamp;
        internal DateTimeOffset StartedAtUtc { get; } = input.StartedAtUtc;
        internal Task? StartupTask { get; set; }
        internal TaskCompletionSource StartupCompleted { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal TranscriptAccumulator Transcript { get; } = new();
        internal Task? ReceiverTask { get; set; }
        internal CancellationTokenSource ReceiverCancellation { get; } = new();
        internal bool UndoAccepted { get; set; }
        internal CancellationTokenSource? UndoCancellation { get; set; }
        internal Task? UndoTask { get; set; }
        internal CancellationTokenSource WorkCancellation { get; } = new();

        /// <summary>
        /// A promoted attempt: its connection generation is the owner generation, and the hold is
        /// active only while the promoting gesture still holds its lease.
        /// </summary>
        internal AttemptRuntime(
            VoiceOperationIdentity identity,
            string sessionId,
            long runtimeConsumerGeneration,
            Guid? holdGestureId,
            CancellationToken generationLifetime,
            CancellationToken runtimePolicyLifetime,
            CancellationToken accountLifetime,
            VoiceAttemptOptions options,
            long startedTimestamp,
            DateTimeOffset startedAtUtc,
            bool holdLeaseActive)
            : this(
                new AttemptRuntimeInput(
                    runtimePolicyLifetime,
                    options.CloseAckTimeout,
                    options.CleanupTimeout,
                    identity.OwnerGeneration,
                    startedTimestamp,
                    startedAtUtc),
                identity,
                sessionId,
                DictionaryLearningSource.Voice,
                null,
                holdGestureId,
                VoiceAttemptInternalPhase.FormalRecording,
                false)
        {
            // When the promoting gesture no longer holds its lease, only the active id is cleared.
            // HoldGestureId still records which gesture started the attempt.
            ActiveHoldGestureId = holdLeaseActive ? holdGestureId : null;
            // The first snapshot uses the Starting phase, empty text and the identity's attempt
            // id, owner generation and account binding.
            Snapshot = new VoiceAttemptSnapshot(
                identity.AttemptId,
                identity.OwnerGeneration,
                1,
                runtimeConsumerGeneration,
                identity.AccountBinding,
                VoiceAttemptPhase.Starting,
                string.Empty,
                0,
                false,
                true,
                false,
                false,
                null!,
                false,
                false);
        }

        public void Dispose()
        {
            // The context goes first. Then WsRewriteTerminal is cancelled so anyone still awaiting
            // a rewrite result wakes with cancellation. TrySetCanceled does nothing if a result
            // was already set.
            Context?.Dispose();
            WsRewriteTerminal.TrySetCanceled();
            AccountInvalidation.Dispose();
            // Runtime-policy and readiness callbacks may invoke synchronous
            // overlay/visual code. Unregister the one-shot invalidations before
            // cancelling the lifetime so normal/token handoff remains async.
            // Never enter their callbacks from Dispose.
            GenerationInvalidation.Dispose();
            ReadinessInvalidation.Dispose();
            RuntimePolicyInvalidation.Dispose();
            // The lease is cleared after disposal so the property no longer exposes a released
            // object.
            HistoryRetryPriorityLease?.Dispose();
            HistoryRetryPriorityLease = null;
            // Each rewrite cancellation source collected in the list is disposed here.
            foreach (var rewrite in RewriteCancellations) rewrite.Dispose();
            UndoCancellation?.Dispose();
            ReceiverCancellation.Dispose();
            // Disposing the input queue completes its channel and drops any events that were not
            // read.
            AudioInputQueue.Dispose();
            WorkCancellation.Dispose();
            UserCancellation.Dispose();
            // Disposal completes the queue and empties it, so a pending DequeueAsync wakes, finds
            // nothing left and returns null.
            SenderQueue.Dispose();
        }
    }
    /// <summary>
    /// A marker result that records a rewrite as skipped, as distinct from a real rewrite outcome.
    /// </summary>
    private sealed record TranscriptionRewriteSkipped : TranscriptionRewriteResult;
    /// <summary>
    /// Holds the attempt identity, generations and session id, plus the analytics properties as
    /// ordered name and value pairs.
    /// </summary>
    private sealed record PendingAttemptFinishedAnalytics(
        VoiceAttemptId AttemptId,
        long OwnerGeneration,
        long DeliveryGeneration,
        string SessionId,
        IReadOnlyList<(string Name, string Value)> Properties);
    private sealed record VoiceAttemptFailureAnalytics(
        string Stage,
        string Reason);
    private sealed partial class SpeculativeCaptureRuntime
    {
        internal CancellationTokenRegistration AccountInvalidation { get; set; }
        internal VoiceCaptureIdentity? CaptureIdentity { get; set; }
        internal IVoiceCaptureSession? CaptureSession { get; set; }
        internal Task? CaptureStopTask { get; set; }
        internal bool CaptureStopCompleted { get; set; }
        internal long PresentationRevision { get; set; }
        internal Task? StartTask { get; set; }
        internal Task? ReadinessWatchdogTask { get; set; }
        internal Task? WatchdogTask { get; set; }
        internal long? CaptureOpenStartedTimestamp { get; set; }
        internal Task? GestureWatchdogTask { get; set; }
        internal Task? AuthenticationWatchdogTask { get; set; }
        internal Task<string>? TokenTask { get; set; }
        internal bool TokenContinuationScheduled { get; set; }
        internal long? FirstPcmWatchdogStartedTimestamp { get; set; }
        internal bool Promoted { get; set; }
        internal bool PromotionRequested { get; set; }
        internal bool GestureConfirmed { get; set; }
        internal bool FeedbackAuthorized { get; set; }
        internal bool InteractionFeedbackActivated { get; set; }
        internal bool TerminalPresented { get; set; }
        internal bool ResourceCleanupStarted { get; set; }
        internal bool ResourcesCleaned { get; set; }
        internal VoiceAttemptOutcome? AdmissionFailure { get; set; }
        internal bool CancellationScheduled { get; set; }
        internal Guid? PromotionHoldGestureId { get; set; }
        internal bool PromotionFinishRequested { get; set; }
        internal bool IslandPresented { get; set; }
        internal VoiceAttemptOutcome? TerminalOutcome { get; set; }
        internal Exception? OwnershipFailure { get; set; }
        internal VoiceAttemptInternalPhase InternalPhase { get; set; }
        /// <summary>
        /// Each buffered chunk is zeroed in place before the collection is cleared, so the audio
        /// bytes do not stay in those arrays. Only the arrays held in this collection are wiped.
        /// </summary>
        internal void ClearPcmBestEffort()
        {
            foreach (var chunk in Pcm)
            {
                CryptographicOperations.ZeroMemory(chunk);
            }
            Pcm.Clear();
        }
        /// <summary>
        /// Each registration is copied to a local first, because the property returns a struct
        /// copy. The copy is unregistered and then the property is reset to default, which makes a
        /// later Unregister or Dispose a no-op. Unregister, unlike Dispose, does not wait for a
        /// callback that is already running.
        /// </summary>
        internal void UnregisterInvalidations()
        {
            var generation = GenerationInvalidation;
            generation.Unregister();
            GenerationInvalidation = default;
            var runtimePolicy = RuntimePolicyInvalidation;
            runtimePolicy.Unregister();
            RuntimePolicyInvalidation = default;
            var account = AccountInvalidation;
            account.Unregister();
            AccountInvalidation = default;
        }
    }

    /// <summary>
    /// A FIFO of PCM chunks bounded by total bytes rather than chunk count. Every read and write of
    /// the queue, byte count, completed flag and signal happens under _gate.
    /// </summary>
    private sealed class BoundedPcmQueue(int capacityBytes) : IDisposable
    {
        private readonly object _gate = new();
        private readonly Queue<byte[]> _queue = new();
        private readonly int _capacityBytes = capacityBytes;
        private int _bytes;
        private bool _completed;
        private TaskCompletionSource _available = NewSignal();

        internal bool TryEnqueue(byte[] pcm)
        {
            lock (_gate)
            {
                // Writing the check as a subtraction avoids the int overflow that _bytes +
                // pcm.Length could cause. With capacity 100 and 90 bytes queued, a 20-byte chunk
                // is refused and a 10-byte chunk is accepted. Every chunk is refused after
                // Complete.
                if (_completed || pcm.Length > _capacityBytes - _bytes)
                {
                    return false;
                }
                _queue.Enqueue(pcm);
                _bytes += pcm.Length;
                // Wakes any waiting reader. TrySetResult does nothing if the signal is already set
                // because earlier chunks are still waiting.
                _available.TrySetResult();
                return true;
            }
        }

        /// <summary>
        /// Returns chunks in order, then null once the queue is both completed and empty.
        /// Cancelling the token throws out of the wait and leaves the queue unchanged.
        /// </summary>
        internal async Task<byte[]?> DequeueAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                Task wait;
                lock (_gate)
                {
                    if (_queue.Count > 0)
                    {
                        var next = _queue.Dequeue();
                        _bytes -= next.Length;
                        // The signal is reset only when the queue becomes empty and is still open.
                        // After completion it stays set, so later waits return at once and reach
                        // the null return.
                        if (_queue.Count == 0 && !_completed)
                        {
                            _available = NewSignal();
                        }
                        return next;
                    }
                    if (_completed)
                    {
                        return null;
                    }
                    wait = _available.Task;
                }
                // The wait happens outside the lock. The loop then checks the queue again under
                // the lock, because another dequeue may have taken the chunk in the meantime.
                await wait.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Completion is permanent. Chunks already queued can still be dequeued, but TryEnqueue
        /// refuses new ones.
        /// </summary>
        internal void Complete()
        {
            lock (_gate)
            {
                _completed = true;
                _available.TrySetResult();
            }
        }

        public void Dispose()
        {
            Complete();
            lock (_gate)
            {
                _queue.Clear();
                _bytes = 0;
            }
        }

        private static TaskCompletionSource NewSignal() => new(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Wraps an unbounded channel set up for many writers and one reader. Continuations are not run
    /// synchronously, so a writer never runs the reader's code on its own thread.
    /// </summary>
    private sealed class VoiceCapturePcmQueue : IDisposable
    {
        private readonly Channel<VoiceCapturePcmEvent> _events = Channel.CreateUnbounded<VoiceCapturePcmEvent>(
            new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false
            });
        private int _completed;

        internal bool IsCompleted => Volatile.Read(ref _completed) != 0;

        /// <summary>
        /// Returns false once the channel writer has been completed, so late capture events are
        /// dropped instead of queued.
        /// </summary>
        internal bool TryEnqueue(VoiceCapturePcmEvent captureEvent) =>
            _events.Writer.TryWrite(captureEvent);

        internal IAsyncEnumerable<VoiceCapturePcmEvent> ReadAllAsync(
            CancellationToken cancellationToken) =>
            _events.Reader.ReadAllAsync(cancellationToken);

        /// <summary>
        /// The Interlocked exchange lets only the first caller complete the writer, and IsCompleted
        /// reads the flag it sets.
        /// </summary>
        internal void Complete()
        {
            if (Interlocked.Exchange(ref _completed, 1) == 0)
            {
                _events.Writer.TryComplete();
            }
        }

        public void Dispose()
        {
            Complete();
            // Drains and discards any events still buffered after completion, so no captured audio
            // is left waiting in the channel.
            while (_events.Reader.TryRead(out _))
            {
            }
        }
    }

    /// <summary>
    /// Ties a dismiss sink and its lifetime source to one generation.
    /// InFlightPresentationGenerations maps presentation generations to ids, and
    /// ConsumedPresentationGeneration records the last one consumed.
    /// </summary>
    private sealed class OverlayDismissRegistration(
        long generation,
        IIslandDismissRequestSink sink,
        CancellationTokenSource lifetime)
    {
        internal Dictionary<long, Guid> InFlightPresentationGenerations { get; } = [];
        internal long Generation { get; } = generation;
        internal CancellationTokenSource Lifetime { get; } = lifetime;
        internal IIslandDismissRequestSink Sink { get; } = sink;
        internal VoiceOverlayDismissCapability? Capability { get; set; }
        internal long ConsumedPresentationGeneration { get; set; }
    }

    /// <summary>
    /// Keeps text per positive segment id. A final is fixed once recorded, while a partial can be
    /// overwritten until a final arrives for the same id.
    /// </summary>
    private sealed class TranscriptAccumulator
    {
        private readonly Dictionary<long, string> _finals = [];
        private readonly Dictionary<long, string> _partials = [];
        private bool _completed;

        internal string CommittedText => Join(_finals);

        /// <summary>
        /// Finals take priority over partials with the same id because partials are added with
        /// TryAdd. With finals {1:"Hello "} and partials {2:"wor"}, the preview is "Hello wor". The
        /// dictionaries themselves are not changed.
        /// </summary>
        internal string PreviewText
        {
            get
            {
                var segments = new Dictionary<long, string>(_finals);
                foreach (var (id, text) in _partials)
                {
                    segments.TryAdd(id, text);
                }
                return Join(segments);
            }
        }

        internal string RawCommittedText => CommittedText;

        /// <summary>
        /// True only if at least one partial has non-whitespace text. Empty or blank partials do
        /// not count.
        /// </summary>
        internal bool HasPartialText =>
            _partials.Values.Any(text => !string.IsNullOrWhiteSpace(text));

        /// <summary>
        /// Refused after completion, for ids of zero or less, and for ids that already have a
        /// final. Otherwise the newest partial replaces the earlier one.
        /// </summary>
        internal bool TryApplyPartial(long segmentId, string text)
        {
            if (_completed || segmentId <= 0 || _finals.ContainsKey(segmentId))
            {
                return false;
            }
            _partials[segmentId] = text;
            return true;
        }

        /// <summary>
        /// A second final for the same id is refused, never overwritten. Any partial for that id is
        /// removed, so it stops appearing in the preview.
        /// </summary>
        internal bool TryApplyFinal(long segmentId, string text)
        {
            if (_completed || segmentId <= 0 || _finals.ContainsKey(segmentId))
            {
                return false;
            }
            _partials.Remove(segmentId);
            _finals.Add(segmentId, text);
            return true;
        }

        /// <summary>
        /// Counts as a duplicate only when the id already has a final with exactly the same text
        /// under ordinal comparison. Different text for a known id returns false here.
        /// </summary>
        internal bool IsDuplicateFinal(long segmentId, string text) =>
            _finals.TryGetValue(segmentId, out var existing) &&
            string.Equals(existing, text, StringComparison.Ordinal);

        /// <summary>
        /// Completes only when lastSegmentId equals the highest final id, or zero when there are no
        /// finals. With finals 1, 2 and 3, a call with 3 succeeds and a call with 2 fails. Missing
        /// ids in between are not checked. On success any remaining partials are dropped and all
        /// later updates are refused.
        /// </summary>
        internal bool TryComplete(long lastSegmentId)
        {
            if (_completed || lastSegmentId < 0)
            {
                return false;
            }
            var lastReceived = _finals.Count == 0 ? 0 : _finals.Keys.Max();
            if (lastReceived != lastSegmentId)
            {
                return false;
            }
            _completed = true;
            _partials.Clear();
            return true;
        }

        /// <summary>
        /// Joins segments in ascending id order with no separator, so any spacing has to come from
        /// the segment text itself.
        /// </summary>
        private static string Join(IReadOnlyDictionary<long, string> segments) =>
            string.Concat(segments.OrderBy(pair => pair.Key).Select(pair => pair.Value));
    }

    private sealed partial class MissingVoiceCaptureFactory : IVoiceCaptureFactory
    {
        /// <summary>
        /// The method is expression-bodied and not async, so it throws InvalidOperationException
        /// synchronously to the caller instead of returning a faulted task.
        /// </summary>
        public Task<VoiceCaptureOpenResult> OpenAsync(
            VoiceCaptureOpenRequest request,
            Func<VoiceCaptureEvent, CancellationToken, ValueTask> publishEventAsync,
            CancellationToken cancellationToken) =>
            throw new InvalidOperationException("A voice capture factory is required for a granted readiness lease.");
    }
}
