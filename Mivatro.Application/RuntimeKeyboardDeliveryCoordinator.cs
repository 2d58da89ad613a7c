using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

/// <summary>
/// Hands runtime keyboard commands, candidates and overlay dismissals from the keyboard listener to
/// the one attached consumer, commands one at a time in arrival order, and keeps that consumer's gate.
/// </summary>
public sealed class RuntimeKeyboardDeliveryCoordinator :
    IRuntimeKeyboardConsumerRegistration,
    IRuntimeKeyboardCommandQueue,
    IAsyncDisposable
{
    /// <summary>
    /// A sink that takes longer than this gets ConsumerAcknowledgementTimedOut and the worker moves
    /// on. WaitAsync does not stop the sink's call, so that call may keep running.
    /// </summary>
    private static readonly TimeSpan AcknowledgementTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// When 64 deliveries are waiting, TryWrite fails and the command is answered QueueOverflow
    /// instead of blocking the keyboard listener.
    /// </summary>
    private const int QueueCapacity = 64;

    private sealed record Consumer(RuntimeKeyboardConsumerLease Lease, IRuntimeKeyboardIntentSink Sink, CancellationTokenSource Lifetime);

    private sealed record Delivery(
        Consumer Consumer,
        RuntimeKeyboardCommandEnvelope Envelope,
        TaskCompletionSource<RuntimeKeyboardDeliveryResult> Completion);

    private readonly KeyboardCapabilityCoordinator _capabilities;
    private readonly ILocalDiagnostics? _diagnostics;
    private readonly TimeProvider _timeProvider;
    private readonly object _sync = new();
    /// <summary>
    /// SingleReader holds because only DeliverAsync reads the queue. Many callers may write to it.
    /// </summary>
    private readonly Channel<Delivery> _queue = Channel.CreateBounded<Delivery>(
        new BoundedChannelOptions(QueueCapacity) { SingleReader = true, SingleWriter = false });
    private readonly List<Channel<RuntimeKeyboardGateSnapshot?>> _gateWatchers = [];
    private readonly HashSet<Guid> _openHolds = [];
    private readonly Task _worker;
    private Consumer? _consumer;
    private RuntimeKeyboardGateSnapshot? _gate;
    /// <summary>
    /// This starts completed, so invalidating with nothing in delivery does not wait.
    /// </summary>
    private Task _inFlight = Task.CompletedTask;
    /// <summary>
    /// This only rises, so each attach gets a new generation and commands stamped with an older one
    /// are refused.
    /// </summary>
    private long _consumerGeneration;
    /// <summary>
    /// This is reset to 0 on every attach, so the first command of a new consumer needs sequence 1
    /// or higher.
    /// </summary>
    private long _lastCommandSequence;
    /// <summary>
    /// A value of 0 means the listener has not published an identity yet. Overlay dismissal and
    /// Attached treat 0 as unknown.
    /// </summary>
    private long _engineEpoch;
    private long _keyboardRevision;
    private long _controlRevision;
    private long _helperInstanceGeneration;
    private bool _disposed;

    public RuntimeKeyboardDeliveryCoordinator(
        KeyboardCapabilityCoordinator capabilities,
        ILocalDiagnostics? diagnostics = null,
        TimeProvider? timeProvider = null)
    {
        _capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        _diagnostics = diagnostics;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The worker runs until DisposeAsync completes the queue.
        _worker = Task.Run(DeliverAsync);
    }

    public RuntimeKeyboardGateSnapshot? CurrentGate
    {
        get { lock (_sync) return _gate; }
    }

    public ValueTask<RuntimeKeyboardConsumerRegistrationResult> AttachAsync(
        IRuntimeKeyboardIntentSink sink,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sink);
        Consumer consumer;
        lock (_sync)
        {
            if (_disposed)
                return ValueTask.FromResult(new RuntimeKeyboardConsumerRegistrationResult(RuntimeKeyboardConsumerRegistrationKind.InvalidToken));
            if (_consumer is not null)
                return ValueTask.FromResult(new RuntimeKeyboardConsumerRegistrationResult(RuntimeKeyboardConsumerRegistrationKind.ConsumerAlreadyAttached));
            consumer = AttachLocked(sink);
        }
        return ValueTask.FromResult(Attached(consumer));
    }

    public ValueTask<RuntimeKeyboardConsumerRegistrationResult> ReplaceAsync(
        RuntimeKeyboardConsumerToken currentToken,
        IRuntimeKeyboardIntentSink replacementSink,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(replacementSink);
        Consumer previous;
        Consumer consumer;
        lock (_sync)
        {
            // Only the holder of the current token may replace the consumer.
            if (_disposed || _consumer is not { } current || current.Lease.Token != currentToken)
                return ValueTask.FromResult(new RuntimeKeyboardConsumerRegistrationResult(RuntimeKeyboardConsumerRegistrationKind.InvalidToken));
            // A hold the old consumer still owns must be confirmed closed before another consumer
            // can take the keyboard.
            if (_openHolds.Count > 0)
                return ValueTask.FromResult(new RuntimeKeyboardConsumerRegistrationResult(RuntimeKeyboardConsumerRegistrationKind.CleanupUnconfirmed));
            previous = current;
            DropLocked();
            consumer = AttachLocked(replacementSink);
        }
        // Cancel runs registered callbacks synchronously, so it is called after leaving _sync.
        // That keeps callbacks that re-enter this class from running while the lock is held.
        previous.Lifetime.Cancel();
        return ValueTask.FromResult(Attached(consumer));
    }

    public ValueTask<bool> DetachAsync(
        RuntimeKeyboardConsumerToken token,
        CancellationToken cancellationToken = default)
    {
        Consumer consumer;
        lock (_sync)
        {
            if (_consumer is not { } current || current.Lease.Token != token) return ValueTask.FromResult(false);
            consumer = current;
            DropLocked();
        }
        consumer.Lifetime.Cancel();
        // The capabilities are told no consumer is attached and no start is allowed.
        _capabilities.SetRuntimeConsumerState(false, false);
        return ValueTask.FromResult(true);
    }

    public RuntimeKeyboardCommandSubmission TryEnqueue(
        RuntimeKeyboardAction action,
        RuntimeKeyboardGestureKind gestureKind,
        Guid gestureId,
        long engineEpoch,
        long keyboardRevision,
        long controlRevision,
        long helperInstanceGeneration,
        long lastAppliedCommandSequence,
        long runtimeRevision,
        Guid consumerId,
        long consumerGeneration,
        TimeSpan emittedAtMonotonic,
        TimeSpan deadlineMonotonic,
        Guid commandId,
        long commandSequence,
        Guid? provisionalCommandId = null,
        long? provisionalCommandSequence = null) =>
        Enqueue(new KeyboardRuntimeCommandEvent(
            engineEpoch, keyboardRevision, controlRevision, null, gestureId, commandId, commandSequence, gestureKind,
            action, emittedAtMonotonic, deadlineMonotonic, consumerId, consumerGeneration, runtimeRevision,
            helperInstanceGeneration, lastAppliedCommandSequence, provisionalCommandId, provisionalCommandSequence),
            allowOnboardingTest: false);

    /// <summary>
    /// Queues a command the subsystem has already matched to the active onboarding shortcut test.
    /// </summary>
    public RuntimeKeyboardCommandSubmission TryEnqueueVerifiedOnboardingTest(in KeyboardRuntimeCommandEvent command) =>
        Enqueue(command, allowOnboardingTest: true);

    private RuntimeKeyboardCommandSubmission Enqueue(in KeyboardRuntimeCommandEvent command, bool allowOnboardingTest)
    {
        lock (_sync)
        {
            if (_disposed || _consumer is not { } consumer)
                return new(RuntimeKeyboardSubmissionKind.ConsumerUnavailable, RejectionReason: KeyboardRejectionReason.Unavailable);
            // This refuses commands built for an earlier lease of the same or another consumer.
            if (consumer.Lease.ConsumerId != command.ConsumerId || consumer.Lease.ConsumerGeneration != command.ConsumerGeneration)
                return new(RuntimeKeyboardSubmissionKind.ConsumerUnavailable, RejectionReason: KeyboardRejectionReason.ConsumerMismatch);
            // Sequences only rise for one consumer, so a repeat or an older command is refused.
            if (command.CommandSequence <= _lastCommandSequence)
                return new(RuntimeKeyboardSubmissionKind.Rejected, RejectionReason: KeyboardRejectionReason.SequenceStale);

            // The capability's policy generation and lifetime at enqueue time are stamped into the
            // envelope.
            var capability = _capabilities.Current;
            var envelope = new RuntimeKeyboardCommandEnvelope(
                command.CommandId,
                command.CommandSequence,
                command.GestureId,
                command.EngineEpoch,
                command.KeyboardRevision,
                command.ConsumerId,
                command.ConsumerGeneration,
                capability.RuntimePolicyGeneration,
                capability.RuntimePolicyLifetimeCancellation,
                command.EmittedAtMonotonic,
                command.DeadlineMonotonic,
                command.Action,
                command.GestureKind)
            {
                ControlRevision = command.ControlRevision,
                HelperInstanceGeneration = command.HelperInstanceGeneration,
                LastAppliedCommandSequence = command.LastAppliedCommandSequence,
                RuntimeRevision = command.RuntimeRevision,
                AllowOnboardingTestMode = allowOnboardingTest
            };
            // Continuations of the submitter run asynchronously, so they never run inline on the
            // delivery worker.
            var completion = new TaskCompletionSource<RuntimeKeyboardDeliveryResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The sequence is recorded only after the write succeeds. For example, with last 5, if
            // command 6 overflows, last stays 5 and a resent 6 is accepted.
            if (!_queue.Writer.TryWrite(new Delivery(consumer, envelope, completion)))
                return new(RuntimeKeyboardSubmissionKind.QueueOverflow, RejectionReason: KeyboardRejectionReason.QueueOverflow);
            _lastCommandSequence = command.CommandSequence;
            return new(RuntimeKeyboardSubmissionKind.Accepted, envelope, completion.Task);
        }
    }

    public bool TryPublishCandidate(in KeyboardRuntimeCandidateEvent candidate)
    {
        IRuntimeKeyboardCandidateSink sink;
        RuntimeKeyboardCandidateEnvelope envelope;
        CancellationToken lifetime;
        lock (_sync)
        {
            // Candidates go only to a sink that also implements IRuntimeKeyboardCandidateSink and
            // only for the current lease. Anything else returns false.
            if (_disposed || _consumer is not { Sink: IRuntimeKeyboardCandidateSink candidateSink } consumer ||
                consumer.Lease.ConsumerId != candidate.ConsumerId ||
                consumer.Lease.ConsumerGeneration != candidate.ConsumerGeneration)
                return false;
            var capability = _capabilities.Current;
            sink = candidateSink;
            lifetime = consumer.Lifetime.Token;
            envelope = new RuntimeKeyboardCandidateEnvelope(
                candidate.GestureId,
                candidate.GestureKind,
                candidate.EngineEpoch,
                candidate.KeyboardRevision,
                candidate.ControlRevision,
                candidate.HelperInstanceGeneration,
                candidate.ConsumerId,
                candidate.ConsumerGeneration,
                candidate.RuntimeRevision,
                capability.RuntimePolicyGeneration,
                capability.RuntimePolicyLifetimeCancellation,
                candidate.ObservedAtMonotonic,
                candidate.Cancelled);
        }
        // The sink is called outside the lock, and a throw from it is reported as not handled.
        try
        {
            return sink.TryHandleCandidate(envelope, lifetime);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public OverlayDismissResult TryDismissOverlay(OverlayDismissRequest request)
    {
        if (_diagnostics is { } diagnostics) KeyboardDiagnosticRecorder.OverlayStarted(diagnostics, request);
        Consumer? consumer;
        OverlayDismissTarget? target;
        long? engine, keyboard, helper;
        lock (_sync)
        {
            // Copy the state under the lock and validate outside it. Keyboard revision is passed
            // only when the engine epoch is known, and zero values become null.
            consumer = _disposed ? null : _consumer;
            target = _gate is { CanDismissOverlay: true } gate ? gate.OverlayDismissTarget : null;
            engine = _engineEpoch > 0 ? _engineEpoch : null;
            keyboard = _engineEpoch > 0 ? _keyboardRevision : null;
            helper = _helperInstanceGeneration > 0 ? _helperInstanceGeneration : null;
        }
        // A missing consumer, or a sink without the overlay interface, is rejected as Unavailable.
        if (consumer?.Sink is not IOverlayDismissRequestSink sink)
            return Finish(request, new OverlayDismissResult(OverlayDismissOutcome.Rejected, KeyboardRejectionReason.Unavailable));

        var reason = OverlayDismissValidation.Validate(
            request,
            _capabilities.Current,
            engine,
            keyboard,
            helper,
            consumer.Lease.Token,
            consumer.Lifetime.Token,
            target!,
            KeyboardMonotonicClock.Now(_timeProvider));
        if (reason != KeyboardRejectionReason.None)
            return Finish(request, new OverlayDismissResult(OverlayDismissOutcome.Rejected, reason));
        OverlayDismissResult result;
        // A throwing sink turns into a Failed result, so the diagnostics still record an outcome.
        try
        {
            result = sink.TryDismissOverlay(request, _capabilities, consumer.Lifetime.Token);
        }
        catch (Exception)
        {
            result = new OverlayDismissResult(OverlayDismissOutcome.Failed, KeyboardRejectionReason.Unknown);
        }
        return Finish(request, result);
    }

    public void RejectOverlay(OverlayDismissRequest request, KeyboardRejectionReason reason)
    {
        // Without diagnostics there is nothing to record.
        if (_diagnostics is not { } diagnostics) return;
        KeyboardDiagnosticRecorder.OverlayStarted(diagnostics, request);
        KeyboardDiagnosticRecorder.OverlayResult(diagnostics, request, new OverlayDismissResult(OverlayDismissOutcome.Rejected, reason));
    }

    public void RecordOverlayRejection(OverlayDismissRejection rejection)
    {
        if (_diagnostics is { } diagnostics) KeyboardDiagnosticRecorder.OverlayRejected(diagnostics, rejection);
    }

    public void RecordCommandRejection(KeyboardRuntimeCommandEvent command, KeyboardRejectionReason reason) =>
        _diagnostics?.TryRecord(new LocalDiagnosticEvent(
            DiagnosticFeature.Interaction,
            DiagnosticStage.Apply,
            DiagnosticKind.Rejected,
            new DiagnosticContext(
                command.CommandId,
                GestureId: command.GestureId,
                CommandId: command.CommandId,
                CommandSequence: command.CommandSequence),
            KeyboardDiagnosticRecorder.Reason(reason),
            Keyboard: new KeyboardDiagnosticDetails(
                reason,
                command.ConsumerId,
                command.ConsumerGeneration,
                command.EngineEpoch,
                command.KeyboardRevision,
                command.ControlRevision,
                command.RuntimeRevision,
                _capabilities.Current.RuntimePolicyGeneration,
                command.EmittedAtMonotonic.Ticks,
                command.DeadlineMonotonic.Ticks)));

    /// <summary>
    /// Records the listener identity of the current start and passes it to the consumer, which
    /// fences commands made for an older epoch, keyboard, control or helper.
    /// </summary>
    public void UpdatePlatformIdentity(long engineEpoch, long keyboardRevision, long controlRevision, long helperInstanceGeneration)
    {
        IRuntimeKeyboardCommandIdentitySink? sink;
        lock (_sync)
        {
            _engineEpoch = engineEpoch;
            _keyboardRevision = keyboardRevision;
            _controlRevision = controlRevision;
            _helperInstanceGeneration = helperInstanceGeneration;
            sink = _consumer?.Sink as IRuntimeKeyboardCommandIdentitySink;
        }
        sink?.UpdateRuntimeCommandIdentity(engineEpoch, keyboardRevision, controlRevision, helperInstanceGeneration);
    }

    /// <summary>
    /// Ends the consumer's lease for the current engine and waits for the command in delivery; the
    /// consumer attaches again for the next engine.
    /// </summary>
    public async Task InvalidateForEngineAsync(CancellationToken cancellationToken)
    {
        Consumer? consumer;
        Task inFlight;
        lock (_sync)
        {
            consumer = _consumer;
            inFlight = _inFlight;
            if (consumer is null) return;
            // Unlike detach or replace, this lease is flagged as ended for the engine.
            consumer.Lease.InvalidatedForEngine = true;
            DropLocked();
        }
        consumer.Lifetime.Cancel();
        _capabilities.SetRuntimeConsumerState(false, false);
        // This awaits only the delivery captured under the lock. Cancelling the wait does not
        // cancel that delivery.
        await inFlight.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async IAsyncEnumerable<RuntimeKeyboardGateSnapshot?> WatchGateSnapshotsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Unbounded, so NotifyGateLocked's TryWrite under the lock never drops or waits. The first
        // item is the current gate, which may be null.
        var channel = Channel.CreateUnbounded<RuntimeKeyboardGateSnapshot?>(new UnboundedChannelOptions { SingleReader = true });
        lock (_sync)
        {
            // After dispose the sequence ends at once.
            if (_disposed) yield break;
            _gateWatchers.Add(channel);
            channel.Writer.TryWrite(_gate);
        }
        try
        {
            await foreach (var gate in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                yield return gate;
        }
        finally
        {
            // The watcher is removed when the caller stops enumerating or the channel completes.
            lock (_sync) _gateWatchers.Remove(channel);
        }
    }

    internal bool TryGetCurrentRuntimePolicy(RuntimeKeyboardConsumerToken token, out long generation, out CancellationToken lifetime)
    {
        lock (_sync)
        {
            if (!IsCurrentLocked(token))
            {
                // A stale token gets generation 0 and an already-cancelled lifetime.
                generation = 0;
                lifetime = new CancellationToken(true);
                return false;
            }
        }
        var capability = _capabilities.Current;
        generation = capability.RuntimePolicyGeneration;
        lifetime = capability.RuntimePolicyLifetimeCancellation;
        return true;
    }

    internal bool PublishGateSnapshot(RuntimeKeyboardConsumerToken token, RuntimeKeyboardGateSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_sync)
        {
            // The snapshot must carry the same generation as the token that publishes it.
            if (!IsCurrentLocked(token) || snapshot.ConsumerGeneration != token.ConsumerGeneration) return false;
            _gate = snapshot;
            NotifyGateLocked();
        }
        // The capabilities report the consumer as able to start if any start action is allowed.
        _capabilities.SetRuntimeConsumerState(
            true,
            snapshot.CanStartHold || snapshot.CanAcceptPressToggle || snapshot.CanStartPressToggle);
        return true;
    }

    internal bool ConfirmHoldLeaseClosed(RuntimeKeyboardConsumerToken token, Guid gestureId)
    {
        lock (_sync)
        {
            // A stale consumer cannot clear holds. An unknown gesture id is ignored.
            if (!IsCurrentLocked(token)) return false;
            _openHolds.Remove(gestureId);
            return true;
        }
    }

    public async ValueTask DisposeAsync()
    {
        Consumer? consumer;
        lock (_sync)
        {
            // A second dispose returns at once.
            if (_disposed) return;
            _disposed = true;
            consumer = _consumer;
            DropLocked();
            // Completing the watcher channels ends their enumerations. Completing the queue lets
            // DeliverAsync finish after draining, and drained deliveries are answered
            // ConsumerUnavailable.
            foreach (var watcher in _gateWatchers) watcher.Writer.TryComplete();
            _queue.Writer.TryComplete();
        }
        // Cancel first so a delivery in progress sees the lifetime end. Dispose the source only
        // after the worker finishes, because the delivery still uses its token.
        consumer?.Lifetime.Cancel();
        await _worker.ConfigureAwait(false);
        consumer?.Lifetime.Dispose();
    }

    private async Task DeliverAsync()
    {
        // One delivery is awaited at a time, so commands reach the sink in queue order.
        await foreach (var delivery in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Published under the lock so InvalidateForEngineAsync reads the delivery that is
            // actually in progress.
            lock (_sync) _inFlight = done.Task;
            try
            {
                // DeliverOneAsync catches every exception, so each submitter's task always gets a
                // result.
                delivery.Completion.TrySetResult(await DeliverOneAsync(delivery).ConfigureAwait(false));
            }
            finally
            {
                done.TrySetResult();
            }
        }
    }

    private async Task<RuntimeKeyboardDeliveryResult> DeliverOneAsync(Delivery delivery)
    {
        var consumer = delivery.Consumer;
        lock (_sync)
        {
            // Deliveries queued for a consumer that was since replaced or dropped never reach the
            // new sink.
            if (_disposed || !ReferenceEquals(_consumer, consumer))
                return new RuntimeKeyboardDeliveryResult(false, Failure: RuntimeDeliveryFailureCode.ConsumerUnavailable);
        }
        try
        {
            var acknowledgement = await consumer.Sink
                .HandleAsync(delivery.Envelope, consumer.Lifetime.Token)
                .AsTask()
                .WaitAsync(AcknowledgementTimeout, _timeProvider)
                .ConfigureAwait(false);
            if (acknowledgement is null)
                return new RuntimeKeyboardDeliveryResult(false, Failure: RuntimeDeliveryFailureCode.ConsumerFailed);
            if (acknowledgement.HoldLeaseEstablished)
            {
                lock (_sync)
                {
                    // The hold is kept only if the consumer is still current. Otherwise DropLocked
                    // has already cleared holds, and the hold would block ReplaceAsync.
                    if (ReferenceEquals(_consumer, consumer)) _openHolds.Add(acknowledgement.GestureId);
                }
            }
            return new RuntimeKeyboardDeliveryResult(true, acknowledgement.Outcome) { Acknowledgement = acknowledgement };
        }
        catch (TimeoutException)
        {
            return new RuntimeKeyboardDeliveryResult(false, Failure: RuntimeDeliveryFailureCode.ConsumerAcknowledgementTimedOut);
        }
        catch (OperationCanceledException) when (consumer.Lifetime.IsCancellationRequested)
        {
            return new RuntimeKeyboardDeliveryResult(false, Failure: RuntimeDeliveryFailureCode.ConsumerUnavailable);
        }
        catch (Exception)
        {
            return new RuntimeKeyboardDeliveryResult(false, Failure: RuntimeDeliveryFailureCode.ConsumerFailed);
        }
    }

    private Consumer AttachLocked(IRuntimeKeyboardIntentSink sink)
    {
        var lifetime = new CancellationTokenSource();
        // Each token gets a new id and the next generation.
        var token = new RuntimeKeyboardConsumerToken(Guid.NewGuid(), ++_consumerGeneration);
        var consumer = new Consumer(new RuntimeKeyboardConsumerLease(this, token, lifetime.Token), sink, lifetime);
        _consumer = consumer;
        _lastCommandSequence = 0;
        return consumer;
    }

    private RuntimeKeyboardConsumerRegistrationResult Attached(Consumer consumer)
    {
        // Attached but with no start allowed until the consumer publishes a gate snapshot.
        _capabilities.SetRuntimeConsumerState(true, false);
        long engineEpoch, keyboardRevision, controlRevision, helperInstanceGeneration;
        lock (_sync)
        {
            (engineEpoch, keyboardRevision, controlRevision, helperInstanceGeneration) =
                (_engineEpoch, _keyboardRevision, _controlRevision, _helperInstanceGeneration);
        }
        // A consumer attached after the listener started learns the identity it must fence on.
        if (engineEpoch > 0 && consumer.Sink is IRuntimeKeyboardCommandIdentitySink identitySink)
            identitySink.UpdateRuntimeCommandIdentity(engineEpoch, keyboardRevision, controlRevision, helperInstanceGeneration);
        return new RuntimeKeyboardConsumerRegistrationResult(RuntimeKeyboardConsumerRegistrationKind.Attached, consumer.Lease);
    }

    private void DropLocked()
    {
        _consumer = null;
        // Dropping the consumer clears its gate and holds and tells watchers the gate is now null.
        _gate = null;
        _openHolds.Clear();
        NotifyGateLocked();
    }

    private void NotifyGateLocked()
    {
        foreach (var watcher in _gateWatchers) watcher.Writer.TryWrite(_gate);
    }

    private bool IsCurrentLocked(RuntimeKeyboardConsumerToken token) =>
        !_disposed && _consumer is { } consumer && consumer.Lease.Token == token && !consumer.Lifetime.IsCancellationRequested;

    private OverlayDismissResult Finish(OverlayDismissRequest request, OverlayDismissResult result) =>
        _diagnostics is { } diagnostics ? KeyboardDiagnosticRecorder.OverlayResult(diagnostics, request, result) : result;
}
