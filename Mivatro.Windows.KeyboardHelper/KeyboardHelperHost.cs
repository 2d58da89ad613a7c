/*
 * Runs the keyboard helper as a named-pipe client. It sends Hello, then reads protocol messages in
 * a loop and hands each one to a handler. The handlers apply control updates to a platform
 * keyboard listener, track the single runtime command awaiting acknowledgement, and stream
 * learning activity. Outbound messages go through a bounded channel that one writer task drains,
 * while learning messages are written directly; a semaphore keeps the two from interleaving on the
 * pipe. State shared by the read loop and the nested HelperEventSink callbacks is guarded by
 * _sync. Identity mismatches, command forks and queue overflow either throw out of the read loop
 * or queue a Fault and cancel the shutdown token, which runs RunAsync's cleanup.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.IO.Pipes;
using System.Threading.Channels;
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Windows.KeyboardHelper;

/// <summary>
/// Owns the pipe, the listener and all runtime-command bookkeeping for one helper instance. Only
/// one runtime command is outstanding at a time, and terminations that arrive meanwhile are
/// deferred.
/// </summary>
internal sealed class KeyboardHelperHost
{
    /// <summary>
    /// Supplies the pipe name, parent process id, nonce, helper instance generation and
    /// self-injection nonce. These values are compared against every incoming identity-bearing
    /// message.
    /// </summary>
    private readonly HelperArguments _arguments;
    /// <summary>
    /// Replaced in the constructor. It is the clock behind command deadlines and
    /// pending-termination expiry, so all monotonic values here share its timestamp basis.
    /// </summary>
    private readonly TimeProvider _timeProvider = TimeProvider.System;
    /// <summary>
    /// Holds at most 32 messages, with a single reader (WriteLoopAsync) and any number of writers.
    /// On a full bounded channel in Wait mode, TryWrite returns false instead of waiting. Enqueue
    /// therefore treats a full queue as overflow and fails closed, and a listener callback never
    /// blocks on the pipe.
    /// </summary>
    private readonly Channel<KeyboardHelperMessage> _outbound =
        Channel.CreateBounded<KeyboardHelperMessage>(new BoundedChannelOptions(32)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });
    /// <summary>
    /// Cancelled by a Shutdown message, by FailClosed and by RunAsync's finally block. Cancelling
    /// it stops the read loop, the learning loop, baseline polling and the resync timers.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Guards _control and every provisional, pending and watermark field below. It is taken both
    /// on the read loop and inside HelperEventSink callbacks.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Makes each protocol frame a whole write. Without it, WriteLoopAsync and
    /// WriteLearningLoopAsync could interleave bytes of two messages on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _wireWrite = new(1, 1);
    private NamedPipeClientStream? _pipe;
    private WindowsKeyboardPlatformListener? _listener;
    /// <summary>
    /// The latest accepted control update, or null until the first ControlUpdate. Ping, resync and
    /// semantic-event handling each treat null as "not ready".
    /// </summary>
    private KeyboardHelperControlUpdate? _control;
    /// <summary>
    /// Highest accepted control revision. Updates below it are dropped; an equal revision is
    /// accepted and reapplied.
    /// </summary>
    private long _lastControlRevision;
    /// <summary>
    /// Overlay updates must carry a strictly larger sequence than this value to be applied.
    /// </summary>
    private long _lastOverlayControlSequence;
    /// <summary>
    /// The host-reported watermark of applied commands. It only moves forward and is echoed in
    /// ControlApplied, Ready, physical snapshots, commands and resync requests.
    /// </summary>
    private long _lastAppliedCommandSequence;
    /// <summary>
    /// Sequence of the last RuntimeCommand enqueued. The next command uses this value plus one,
    /// with checked arithmetic.
    /// </summary>
    private long _lastIssuedCommandSequence;
    /// <summary>
    /// Set by the first valid HelloAck. A later HelloAck must repeat the same engine epoch and
    /// control revision.
    /// </summary>
    private bool _helloAckReceived;
    /// <summary>
    /// False only while a HelloAck has arrived before any control update. In that window the next
    /// control update must match the acknowledged epoch and revision exactly.
    /// </summary>
    private bool _helloAckControlValidated;
    private long _helloAckEngineEpoch;
    private long _helloAckControlRevision;
    /// <summary>
    /// True from the moment a RuntimeCommand is enqueued until an acknowledgement or resync
    /// resolves it, or until the consumer generation changes. While true, new commands are not
    /// sent; only terminations are kept for later.
    /// </summary>
    private bool _runtimeInFlight;
    /// <summary>
    /// The provisional fields record the identity of the in-flight command. Acknowledgements and
    /// resync snapshots must match them before the command counts as resolved.
    /// </summary>
    private Guid? _provisionalCommandId;
    private long? _provisionalCommandSequence;
    private Guid? _provisionalGestureId;
    private long? _provisionalConsumerGeneration;
    private RuntimeKeyboardAction? _provisionalAction;
    private long? _provisionalEngineEpoch;
    private long? _provisionalKeyboardRevision;
    private long? _provisionalControlRevision;
    private long? _provisionalRuntimeRevision;
    /// <summary>
    /// Together with _lastResolvedCommandSequence, this lets a repeated acknowledgement or snapshot
    /// for the command just resolved be ignored rather than treated as a fork.
    /// </summary>
    private Guid? _lastResolvedCommandId;
    private long _lastResolvedCommandSequence;
    /// <summary>
    /// A Release or Cancel that arrived while a command was in flight.
    /// FlushPendingHoldTerminationLocked sends it once the runtime revision has moved past the one
    /// it was recorded against.
    /// </summary>
    private PendingRuntimeTermination? _pendingHoldTermination;
    /// <summary>
    /// Copy of an in-flight Cancel command. If the host rejects it as stale, it becomes
    /// _retryCancellation.
    /// </summary>
    private PendingRuntimeTermination? _provisionalCancellation;
    /// <summary>
    /// A cancellation to reissue. FlushPendingHoldTerminationLocked serves it before
    /// _pendingHoldTermination.
    /// </summary>
    private PendingRuntimeTermination? _retryCancellation;
    private Task? _writer;
    /// <summary>
    /// Swapped with Volatile reads and writes, because WriteLearningLoopAsync polls it without
    /// taking _sync.
    /// </summary>
    private KeyboardLearningActivityBuffer? _learning;
    private Task? _learningWriter;
    /// <summary>
    /// Cancels the current physical-baseline polling task. Exactly one such task is meant to be
    /// live, and ownership passes through Interlocked operations.
    /// </summary>
    private CancellationTokenSource? _baselineReleaseCancellation;
    /// <summary>
    /// Becomes true only after StartAsync reports success. Later controls then go to the listener's
    /// ApplyControlAsync; after a failed start, the next control tries StartAsync again.
    /// </summary>
    private bool _listenerStarted;

    /// <summary>
    /// Snapshot of a deferred cancel or finish. RuntimeRevision and ControlRevision are the values
    /// the host must move past before the termination is sent. CancellationScopeId is set only for
    /// Cancel intents and turns on the scope, consumer, session and runtime-enabled checks.
    /// DeadlineMonotonic, when present, ends the termination's life. The overlay fields let a retry
    /// be turned into an overlay dismiss.
    /// </summary>
    internal sealed record PendingRuntimeTermination(
        KeyboardSemanticEvent KeyboardEvent,
        long ConsumerGeneration,
        RuntimeKeyboardGestureKind GestureKind,
        RuntimeKeyboardAction Action,
        long RuntimeRevision,
        Guid? CancellationScopeId = null,
        Guid ConsumerId = default,
        long ControlRevision = 0,
        TimeSpan? DeadlineMonotonic = null,
        OverlayDismissTarget? OverlayDismissTarget = null,
        long RuntimePolicyGeneration = 0);

    /// <summary>
    /// A null timeProvider falls back to the system clock.
    /// </summary>
    public KeyboardHelperHost(HelperArguments arguments, TimeProvider? timeProvider = null)
    {
        _arguments = arguments;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Connects, starts both writer tasks, queues Hello, then processes messages until end of
    /// stream, a Shutdown message or cancellation. The finally block tears down in a fixed order:
    /// cancel, detach and await learning, stop baseline polling, complete the outbound queue, let
    /// the listener clean up and stop, then await the writer so queued messages, including any
    /// Fault, can drain.
    /// </summary>
    public async Task RunAsync()
    {
        using var pipe = new NamedPipeClientStream(
            ".",
            _arguments.PipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);
        _pipe = pipe;
        // Waits up to 5000 ms. A timeout or cancellation throws before any writer task exists, and
        // the finally block is skipped because the try starts later.
        await pipe.ConnectAsync(5000, _shutdown.Token).ConfigureAwait(false);

        // Both writers start before Hello is queued, so Hello is sent as soon as the channel has
        // it.
        _writer = Task.Run(WriteLoopAsync);
        _learningWriter = Task.Run(WriteLearningLoopAsync);
        // Hello carries this process id, the parent id as a string, the nonce and the instance
        // generation. The HelloAck must echo the parent id and nonce.
        Enqueue(
            KeyboardHelperProtocolCodec.Create(
                KeyboardHelperMessageType.Hello,
                new KeyboardHelperHello(
                    Environment.ProcessId,
                    _arguments.ParentProcessId.ToString(),
                    _arguments.Nonce,
                    _arguments.HelperInstanceGeneration)));
        try
        {
            try
            {
                while (!_shutdown.IsCancellationRequested)
                {
                    var message = await KeyboardHelperProtocolCodec
                        .ReadAsync(pipe, _shutdown.Token)
                        .ConfigureAwait(false);
                    // A null message means the peer closed the stream, which ends the loop
                    // normally.
                    if (message is null) break;
                    await HandleMessageAsync(message).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (!_shutdown.IsCancellationRequested)
            {
                // The exception filter limits this block to failures that happen while shutdown
                // has not been requested. The Fault uses TryWrite directly, so with a full queue
                // it is dropped. The exception is then rethrown after cleanup.
                Console.Error.WriteLine($"Keyboard helper message loop failed: {exception.GetType().FullName}: {exception.Message}");
                _outbound.Writer.TryWrite(KeyboardHelperProtocolCodec.Create(
                    KeyboardHelperMessageType.Fault,
                    new KeyboardHelperFault(
                        "UnhandledMessageLoopException",
                        exception.GetType().Name,
                        true)));
                throw;
            }
        }
        finally
        {
            // Cancelling first makes the learning loop's Task.Delay throw
            // OperationCanceledException, which is swallowed while it is awaited. It also stops
            // baseline polling and resync timers before the queue is completed.
            _shutdown.Cancel();
            _listener?.SetLearningActivity(null);
            if (_learningWriter is not null) { try { await _learningWriter.ConfigureAwait(false); } catch (OperationCanceledException) { } }
            CancelBaselineRelease();
            // Completing the writer lets WriteLoopAsync finish after it drains the messages
            // already queued. Later Enqueue calls then fail.
            _outbound.Writer.TryComplete();
            if (_listener is not null)
            {
                try
                {
                    // Disconnect cleanup gets up to 2 s; a TimeoutException from WaitAsync is
                    // ignored. StopAsync receives the last control's engine epoch, or 0 when no
                    // control ever arrived. Any listener exception is swallowed so the writer is
                    // still awaited.
                    var disconnectCleanup = _listener.BeginPipeDisconnectCleanup();
                    try { await disconnectCleanup.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch (TimeoutException) { }
                    await _listener.StopAsync(_control?.EngineEpoch ?? 0, TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            if (_writer is not null)
            {
                try
                {
                    // Exceptions from the writer, such as a broken pipe, are swallowed so shutdown
                    // completes.
                    await _writer.ConfigureAwait(false);
                }
                catch
                {
                }
            }

            _listener = null;
            _pipe = null;
        }
    }
    /// <summary>
    /// Dispatches one decoded message by type. Handlers that throw, including the default case for
    /// unknown types, end the read loop through RunAsync's catch. Handlers that call FailClosed end
    /// it through the shutdown token instead.
    /// </summary>
    private async Task HandleMessageAsync(KeyboardHelperMessage message)
    {
        switch (message.Type)
        {
            case KeyboardHelperMessageType.LearningSubscription:
                var subscription = KeyboardHelperProtocolCodec.DeserializePayload<KeyboardLearningSubscription>(message);
                if (subscription.Enabled)
                {
                    var buffer = new KeyboardLearningActivityBuffer(subscription.Id);
                    // Seeds the buffer with every virtual key from 1 to 255 whose GetAsyncKeyState
                    // high bit is set, so learning starts from the keys already held down.
                    buffer.Seed(Enumerable.Range(1, 255).Where(key => (GetAsyncKeyState(key) & 0x8000) != 0));
                    // A new subscription replaces any current buffer whatever its id. The learning
                    // loop picks it up on its next 10 ms poll.
                    Volatile.Write(ref _learning, buffer);
                    _listener?.SetLearningActivity(buffer);
                }
                else if (Volatile.Read(ref _learning)?.Id == subscription.Id)
                {
                    _listener?.SetLearningActivity(null);
                    Volatile.Write(ref _learning, null);
                }
                break;
            case KeyboardHelperMessageType.HelloAck:
                var acknowledgement = KeyboardHelperProtocolCodec.DeserializePayload<KeyboardHelperHelloAck>(message);
                HandleHelloAcknowledgement(acknowledgement);
                break;
            case KeyboardHelperMessageType.Ping:
                var ping = KeyboardHelperProtocolCodec.DeserializePayload<KeyboardHelperPing>(message);
                lock (_sync)
                {
                    // Before the first control, _control is null and the nullable comparison is
                    // always unequal. A Ping at that point therefore throws and ends the loop.
                    if (ping.HelperInstanceGeneration != _arguments.HelperInstanceGeneration
                        || ping.EngineEpoch != _control?.EngineEpoch)
                    {
                        throw new InvalidDataException("Keyboard helper ping identity is invalid.");
                    }
                }
                // If the queue is full, Enqueue has already failed closed; the IOException also
                // exits the loop at once.
                if (!Enqueue(KeyboardHelperProtocolCodec.Create(
                    KeyboardHelperMessageType.Pong,
                    new KeyboardHelperPong(
                        ping.RequestId,
                        ping.HelperInstanceGeneration,
                        ping.EngineEpoch))))
                    throw new IOException("Keyboard helper could not enqueue ping response.");
                break;
            case KeyboardHelperMessageType.ControlUpdate:
                await ApplyControlAsync(KeyboardHelperProtocolCodec.DeserializePayload<KeyboardHelperControlUpdate>(message))
                    .ConfigureAwait(false);
                break;
            case KeyboardHelperMessageType.OverlayControlUpdate:
                await ApplyOverlayControlAsync(
                    KeyboardHelperProtocolCodec.DeserializePayload<KeyboardHelperOverlayControlUpdate>(message))
                    .ConfigureAwait(false);
                break;
            case KeyboardHelperMessageType.RuntimeAcknowledgement:
                HandleRuntimeAcknowledgement(
                    KeyboardHelperProtocolCodec.DeserializePayload<KeyboardHelperRuntimeAcknowledgement>(message));
                break;
            case KeyboardHelperMessageType.ResyncSnapshot:
                HandleResyncSnapshot(
                    KeyboardHelperProtocolCodec.DeserializePayload<KeyboardHelperResyncSnapshot>(message));
                break;
            case KeyboardHelperMessageType.Shutdown:
                // The loop condition sees the cancellation on the next iteration, and RunAsync
                // then runs its cleanup.
                _shutdown.Cancel();
                break;
            default:
                throw new InvalidDataException($"Unsupported helper message: {message.Type}.");
        }
    }

    /// <summary>
    /// The parent process id and nonce must match exactly, using an ordinal string comparison. If
    /// no control has been applied yet, any epoch and revision pass here and are checked later
    /// against the first control. If a control exists, the ack must name its epoch and revision.
    /// Example: control at epoch 3, revision 9 accepts an ack with 3/9 but rejects 3/8.
    /// </summary>
    internal static bool IsHelloAcknowledgementIdentityCompatible(
        KeyboardHelperHelloAck acknowledgement,
        int expectedParentProcessId,
        string expectedNonce,
        KeyboardHelperControlUpdate? currentControl)
    {
        if (acknowledgement.ProcessId != expectedParentProcessId
            || !string.Equals(acknowledgement.Nonce, expectedNonce, StringComparison.Ordinal))
            return false;

        return currentControl is null
            || (acknowledgement.EngineEpoch == currentControl.EngineEpoch
                && acknowledgement.ControlRevision == currentControl.ControlRevision);
    }

    /// <summary>
    /// Validates the ack and records its epoch and revision. A second ack with different values
    /// throws. _helloAckControlValidated is true when a control already existed, because the
    /// compatibility check has just matched that control.
    /// </summary>
    private void HandleHelloAcknowledgement(KeyboardHelperHelloAck acknowledgement)
    {
        lock (_sync)
        {
            if (!IsHelloAcknowledgementIdentityCompatible(
                acknowledgement,
                _arguments.ParentProcessId,
                _arguments.Nonce,
                _control))
                throw new InvalidDataException("Keyboard helper HelloAck identity is invalid.");

            if (_helloAckReceived
                && (_helloAckEngineEpoch != acknowledgement.EngineEpoch
                    || _helloAckControlRevision != acknowledgement.ControlRevision))
            {
                throw new InvalidDataException("Keyboard helper HelloAck changed identity.");
            }

            _helloAckReceived = true;
            _helloAckEngineEpoch = acknowledgement.EngineEpoch;
            _helloAckControlRevision = acknowledgement.ControlRevision;
            _helloAckControlValidated = _control is not null;
        }
    }


    /// <summary>
    /// Accepts a control update under the lock, resets runtime bookkeeping when the consumer
    /// changes, then starts or updates the listener outside the lock. On success it queues
    /// ControlApplied, flushes any deferred termination the new revisions allow, and begins the
    /// physical-baseline wait that ends in Ready.
    /// </summary>
    private async Task ApplyControlAsync(KeyboardHelperControlUpdate update)
    {
        lock (_sync)
        {
            // Example: with _lastControlRevision at 7, revision 6 is dropped, while revision 7 is
            // reapplied and revision 8 is accepted. Updates for another helper generation are also
            // dropped silently.
            if (update.HelperInstanceGeneration != _arguments.HelperInstanceGeneration
                || update.ControlRevision < _lastControlRevision)
            {
                return;
            }

            // Throws only when an ack came first and this update differs from the acknowledged
            // epoch or revision. After the first matching control, later revisions are free to
            // differ.
            if (_helloAckReceived && !_helloAckControlValidated
                && (_helloAckEngineEpoch != update.EngineEpoch
                    || _helloAckControlRevision != update.ControlRevision))
            {
                throw new InvalidDataException("Keyboard helper control does not match HelloAck.");
            }

            var previous = _control;
            // A new consumer generation discards the in-flight command, the resolved markers and
            // every pending termination. The new consumer therefore starts with nothing
            // outstanding; a late ack for the old generation is then ignored by the generation
            // check in HandleRuntimeAcknowledgement.
            if (previous is not null
                && previous.ConsumerGeneration != update.ConsumerGeneration)
            {
                _runtimeInFlight = false;
                _provisionalCommandId = null;
                _provisionalCommandSequence = null;
                _provisionalGestureId = null;
                _provisionalConsumerGeneration = null;
                _provisionalAction = null;
                _provisionalEngineEpoch = null;
                _provisionalKeyboardRevision = null;
                _provisionalControlRevision = null;
                _provisionalRuntimeRevision = null;
                _lastResolvedCommandId = null;
                _lastResolvedCommandSequence = 0;
                _pendingHoldTermination = null;
                _provisionalCancellation = null;
                _retryCancellation = null;
            }

            _control = update;
            _lastControlRevision = update.ControlRevision;
            if (_helloAckReceived)
            {
                _helloAckControlValidated = true;
            }
        }

        // CreatePlatformControl throws InvalidDataException for an invalid binding, which ends the
        // message loop.
        var platformControl = CreatePlatformControl(update);
        // Created once, on the first accepted control. It is seeded with the binding keys that
        // GetAsyncKeyState reports as held at that moment.
        _listener ??= new WindowsKeyboardPlatformListener(
            _arguments.SelfInjectionNonce,
            GetPressedKeyboardKeys(update),
            _arguments.PipeName);

        KeyboardPlatformStartResult startResult;
        if (_listenerStarted)
        {
            // A false result is turned into a failed start with RuntimeDispatchFailed, so it takes
            // the same Fault path as a start failure.
            startResult = await _listener.ApplyControlAsync(platformControl, _shutdown.Token)
                ? new KeyboardPlatformStartResult(true, null, null)
                : new KeyboardPlatformStartResult(false, EngineFailureCode.RuntimeDispatchFailed, null);
        }
        else
        {
            startResult = await _listener.StartAsync(
                platformControl,
                new HelperEventSink(this),
                CancellationToken.None).ConfigureAwait(false);
            _listenerStarted = startResult.Started;
        }
        // A failed start queues a Fault and skips ControlApplied and Ready. It does not cancel the
        // shutdown token itself.
        if (!startResult.Started)
        {
            Enqueue(KeyboardHelperProtocolCodec.Create(
                KeyboardHelperMessageType.Fault,
                new KeyboardHelperFault(
                    startResult.Failure?.ToString() ?? "StartFailed",
                    "Keyboard helper listener could not start.",
                    true)));
            return;
        }

        // The last field is 1 when a command is in flight or the listener reports a cleanup
        // barrier, and 0 otherwise. The digest covers only the binding keys currently held.
        Enqueue(KeyboardHelperProtocolCodec.Create(
            KeyboardHelperMessageType.ControlApplied,
            new KeyboardHelperControlAppliedAcknowledgement(
                update.HelperInstanceGeneration,
                update.ControlRevision,
                update.EngineEpoch,
                update.KeyboardRevision,
                update.ConsumerGeneration,
                update.RuntimeRevision,
                Interlocked.Read(ref _lastAppliedCommandSequence),
                GetPhysicalStateDigest(update),
                _runtimeInFlight || HasActualCleanupBarrier() ? 1 : 0)));
        lock (_sync)
        {
            // The new control may have moved the runtime revision past a deferred termination's
            // revision, so the flush is retried here.
            FlushPendingHoldTerminationLocked();
        }
        // Runs after ControlApplied is queued, so Ready always follows ControlApplied for the same
        // update.
        StartOrAwaitPhysicalBaseline(update);
    }

    /// <summary>
    /// Applies only to the current control: the epoch and revision must match and the sequence must
    /// be strictly newer. The control is replaced by a copy with the new dismiss fields, keeping
    /// its revision. The listener is then updated, and a refusal throws and ends the loop. The
    /// final flush can turn a stored retry into an overlay dismiss now that CanDismissOverlay may
    /// have changed.
    /// </summary>
    private async Task ApplyOverlayControlAsync(KeyboardHelperOverlayControlUpdate overlay)
    {
        KeyboardHelperControlUpdate? updated;
        lock (_sync)
        {
            var current = _control;
            if (current is null
                || overlay.HelperInstanceGeneration != _arguments.HelperInstanceGeneration
                || overlay.EngineEpoch != current.EngineEpoch
                || overlay.ControlRevision != current.ControlRevision
                || overlay.UpdateSequence <= _lastOverlayControlSequence)
                return;
            _lastOverlayControlSequence = overlay.UpdateSequence;
            updated = current with
            {
                CanDismissOverlay = overlay.CanDismissOverlay,
                OverlayDismissTarget = overlay.Target
            };
            _control = updated;
        }

        if (_listener is not null
            && !await _listener.ApplyControlAsync(CreatePlatformControl(updated), _shutdown.Token).ConfigureAwait(false))
        {
            throw new IOException("Keyboard helper could not apply overlay control.");
        }
        lock (_sync)
            FlushPendingHoldTerminationLocked();
    }

    /// <summary>
    /// Converts a protocol update into the listener's snapshot. A session handle is built only when
    /// both SessionId and SessionGeneration are present, and a missing context or control id
    /// becomes Guid.Empty.
    /// </summary>
    private KeyboardPlatformControlSnapshot CreatePlatformControl(KeyboardHelperControlUpdate update)
    {
        var bindingSet = BuildBindingSet(update);
        var runtimeGate = CreateRuntimeGate(update);
        KeyboardSessionHandle? sessionHandle =
            update.SessionId is { } sessionId
            && update.SessionGeneration is { } sessionGeneration
                ? new KeyboardSessionHandle(
                    sessionId,
                    sessionGeneration,
                    update.EngineEpoch,
                    (KeyboardInteractionMode)update.Mode,
                    update.ContextId ?? Guid.Empty,
                    update.ControlId ?? Guid.Empty,
                    update.StartingDocumentRevision,
                    update.StartingKeyboardRevision)
                : null;
        return new KeyboardPlatformControlSnapshot(
            update.EngineEpoch,
            bindingSet,
            (KeyboardInteractionMode)update.Mode,
            sessionHandle,
            runtimeGate,
            update.ControlRevision,
            update.HelperInstanceGeneration,
            update.RuntimePolicyGeneration);
    }

    internal static RuntimeKeyboardGateSnapshot? CreateRuntimeGate(KeyboardHelperControlUpdate update)
    {
        // A consumer generation of zero or below means no runtime consumer, so the listener gets
        // no runtime gate.
        if (update.ConsumerGeneration <= 0) return null;
        return new RuntimeKeyboardGateSnapshot(
            update.ConsumerGeneration,
            update.RuntimeRevision,
            update.CanAcceptPressToggle,
            update.CanStartHold,
            update.CanCancel,
            update.CanDismissOverlay,
            update.ActiveHoldGestureId,
            update.ConsumerId,
            update.CanStartPressToggle,
            update.CanFinishPressToggle,
            update.CancellationScopeId,
            update.OverlayDismissTarget);
    }

    /// <summary>
    /// Matches a host acknowledgement against the single in-flight command. Stale or duplicate
    /// acknowledgements are ignored, while ones that cannot belong to any issued command fail
    /// closed. A match commits the applied watermark, clears the provisional fields and decides
    /// what happens to deferred terminations.
    /// </summary>
    private void HandleRuntimeAcknowledgement(
        KeyboardHelperRuntimeAcknowledgement acknowledgement)
    {
        lock (_sync)
        {
            if (acknowledgement.HelperInstanceGeneration != _arguments.HelperInstanceGeneration)
            {
                FailClosed("RuntimeAcknowledgementIdentityMismatch",
                    "Runtime acknowledgement helper generation did not match.");
                return;
            }

            var currentControl = _control;
            if (currentControl is null) return;

            // With nothing in flight, three kinds of ack are ignored: one for an older consumer, a
            // repeat of the last resolved command, or one for a sequence below the last issued.
            // Anything else names a command this helper never sent, so the helper fails closed.
            if (!_runtimeInFlight)
            {
                if (acknowledgement.ConsumerGeneration < currentControl.ConsumerGeneration)
                    return;

                if (acknowledgement.CommandId == _lastResolvedCommandId
                    && acknowledgement.CommandSequence == _lastResolvedCommandSequence)
                    return;

                if (acknowledgement.CommandSequence < _lastIssuedCommandSequence)
                    return;

                FailClosed("RuntimeAcknowledgementFork",
                    "Runtime acknowledgement did not match the provisional command.");
                return;
            }

            // Acks from an older consumer generation than the in-flight command's are dropped
            // without resolving it.
            if (acknowledgement.ConsumerGeneration < _provisionalConsumerGeneration)
                return;

            // The watermark must lie between the current applied watermark and the command's own
            // sequence. Example: with the applied watermark at 4 and command 5 in flight, a
            // watermark of 4 or 5 is accepted, and 3 or 6 fails closed.
            if (acknowledgement.CommandId != _provisionalCommandId
                || acknowledgement.CommandSequence != _provisionalCommandSequence
                || acknowledgement.LastAppliedCommandSequence < _lastAppliedCommandSequence
                || acknowledgement.LastAppliedCommandSequence > acknowledgement.CommandSequence)
            {
                FailClosed("RuntimeAcknowledgementFork",
                    "Runtime acknowledgement watermark was outside the provisional command range.");
                return;
            }

            // An identity mismatch returns silently and leaves the command in flight. The resync
            // timer then keeps probing until it resolves or is exhausted.
            if (!IsProvisionalAcknowledgementIdentityCompatible(
                acknowledgement,
                _provisionalEngineEpoch,
                _provisionalKeyboardRevision,
                _provisionalControlRevision,
                _provisionalRuntimeRevision,
                _provisionalConsumerGeneration,
                _provisionalGestureId))
                return;

            _lastAppliedCommandSequence = acknowledgement.LastAppliedCommandSequence;
            _lastResolvedCommandId = acknowledgement.CommandId;
            _lastResolvedCommandSequence = acknowledgement.CommandSequence;
            // The action and cancellation copy are captured before the provisional fields are
            // cleared, because ResolvePendingTerminationLocked needs them.
            var resolvedAction = _provisionalAction;
            var resolvedCancellation = _provisionalCancellation;
            _provisionalCancellation = null;
            _runtimeInFlight = false;
            _provisionalCommandId = null;
            _provisionalCommandSequence = null;
            _provisionalGestureId = null;
            _provisionalConsumerGeneration = null;
            _provisionalEngineEpoch = null;
            _provisionalKeyboardRevision = null;
            _provisionalControlRevision = null;
            _provisionalRuntimeRevision = null;
            _provisionalAction = null;
            ResolvePendingTerminationLocked(
                resolvedAction,
                resolvedCancellation,
                acknowledgement.Outcome);
        }
    }

    /// <summary>
    /// Decides what happens to deferred terminations after a command resolves, based on the host's
    /// outcome string. A stale rejection of a scoped cancel, whether just issued or still pending,
    /// moves it to the retry slot and flushes. An "Applied" hold start, or a pending
    /// CancelFromCurrentGate, triggers a flush. Every other case drops the pending termination; for
    /// example, a Release queued behind a HoldStart that was not applied is discarded.
    /// </summary>
    private void ResolvePendingTerminationLocked(
        RuntimeKeyboardAction? resolvedAction,
        PendingRuntimeTermination? resolvedCancellation,
        string outcome)
    {
        // Only cancellations that carry a scope id are retried. An unscoped cancel rejected as
        // stale falls through to the later checks.
        if (outcome == "RejectedStale"
            && resolvedCancellation is { CancellationScopeId: not null })
        {
            _retryCancellation = resolvedCancellation;
            FlushPendingHoldTerminationLocked();
            return;
        }

        if (outcome == "RejectedStale"
            && _pendingHoldTermination is
            {
                KeyboardEvent.Intent: KeyboardGestureIntent.Cancel,
                CancellationScopeId: not null
            } staleCancel)
        {
            _pendingHoldTermination = null;
            _retryCancellation = staleCancel;
            FlushPendingHoldTerminationLocked();
            return;
        }

        if (resolvedAction is RuntimeKeyboardAction.PressToggleHoldStart
            || _pendingHoldTermination?.Action is RuntimeKeyboardAction.CancelFromCurrentGate)
        {
            if (outcome == "Applied")
            {
                FlushPendingHoldTerminationLocked();
                return;
            }
        }
        _pendingHoldTermination = null;
    }

    /// <summary>
    /// Checks the control's current permissions for the termination. A press-toggle finish needs
    /// CanFinishPressToggle, a hold finish needs the control's active hold gesture to be the
    /// event's gesture, and a cancel needs CanCancel. Any other action is never allowed.
    /// </summary>
    private static bool IsPendingTerminationAllowed(
        KeyboardHelperControlUpdate control,
        PendingRuntimeTermination termination)
    {
        return termination.Action switch
        {
            RuntimeKeyboardAction.PressToggleHoldFinish => termination.GestureKind switch
            {
                RuntimeKeyboardGestureKind.PressToggle => control.CanFinishPressToggle,
                RuntimeKeyboardGestureKind.Hold =>
                    control.ActiveHoldGestureId == termination.KeyboardEvent.GestureId,
                _ => false
            },
            RuntimeKeyboardAction.CancelFromCurrentGate =>
                control.CanCancel,
            _ => false
        };
    }

    /// <summary>
    /// Sends at most one deferred termination, retry slot first, and only when nothing is in flight
    /// and a control exists. Must be called with _sync held.
    /// </summary>
    private void FlushPendingHoldTerminationLocked()
    {
        if (_runtimeInFlight)
            return;

        var termination = _retryCancellation ?? _pendingHoldTermination;
        if (termination is null || _control is null)
            return;
        // The slot is recorded by reference so RemovePending clears the slot the termination came
        // from.
        bool retry = ReferenceEquals(termination, _retryCancellation);
        void RemovePending()
        {
            if (retry) _retryCancellation = null;
            else _pendingHoldTermination = null;
        }

        // A retried cancel that the control can no longer cancel but can dismiss as an overlay is
        // turned into an overlay dismiss instead.
        bool dismissRetry = retry
            && !_control.CanCancel
            && _control.CanDismissOverlay;
        var rejection = PendingTerminationRejection(_control, termination);
        // An identity, scope or deadline rejection discards the termination. A rejection is
        // reported only for the dismiss case; other terminations are dropped without a message.
        if (rejection is not KeyboardRejectionReason.None)
        {
            RemovePending();
            if (dismissRetry)
                HelperEventSink.ReportDismissRejection(
                    this,
                    termination.KeyboardEvent,
                    rejection,
                    termination.DeadlineMonotonic);
            return;
        }

        // Waits until the host has moved past the revision the termination was recorded against.
        // Example: a termination at runtime revision 12 waits while the control shows 12 and
        // proceeds at 13. A retry also proceeds when only the control revision has advanced.
        if (_control.RuntimeRevision <= termination.RuntimeRevision
            && (!retry || _control.ControlRevision <= termination.ControlRevision))
            return;

        if (dismissRetry)
        {
            RemovePending();
            // The dismiss goes out only when the dismiss target and runtime policy generation
            // still match what was observed. TryWriteOverlayDismiss repeats its own checks against
            // the current control.
            if (termination.OverlayDismissTarget != _control.OverlayDismissTarget)
                HelperEventSink.ReportDismissRejection(
                    this,
                    termination.KeyboardEvent,
                    KeyboardRejectionReason.DismissTargetChanged,
                    termination.DeadlineMonotonic);
            else if (termination.RuntimePolicyGeneration != _control.RuntimePolicyGeneration)
                HelperEventSink.ReportDismissRejection(
                    this,
                    termination.KeyboardEvent,
                    KeyboardRejectionReason.RuntimePolicyChanged,
                    termination.DeadlineMonotonic);
            else
                HelperEventSink.TryWriteOverlayDismiss(
                    this,
                    termination.KeyboardEvent,
                    _control,
                    termination.DeadlineMonotonic);
            return;
        }

        if (!IsPendingTerminationAllowed(_control, termination))
        {
            // For a non-retry termination the runtime revision has already advanced at this point,
            // so ShouldRetainPendingTermination returns false and the termination is dropped. A
            // retry that got here only through a control-revision change can be kept.
            if (!ShouldRetainPendingTermination(_control, termination))
                RemovePending();
            return;
        }

        // The slot is cleared before the write, and the pending record is passed along so the
        // command reuses its deadline and overlay data.
        RemovePending();
        HelperEventSink.TryWriteRuntimeCommandLocked(
            this,
            termination.KeyboardEvent,
            _control,
            termination.GestureKind,
            termination.Action,
            termination);
    }


    /// <summary>
    /// Converts raw ticks to elapsed time. Example: a timestamp of 30,000,000 at a frequency of
    /// 10,000,000 gives 3 s. This matches the computation in TryWriteRuntimeCommandLocked, so
    /// deadlines compare consistently.
    /// </summary>
    private TimeSpan GetMonotonicNow()
    {
        return TimeSpan.FromSeconds(
            (double)_timeProvider.GetTimestamp() / _timeProvider.TimestampFrequency);
    }

    /// <summary>
    /// The first failing check gives the reason. Scope, consumer id, session and runtime-enabled
    /// checks apply only to scoped cancellations. Terminations stored by TryWriteRuntimeCommand
    /// carry no deadline, so only cancel copies made when a command is issued can expire here.
    /// </summary>
    private KeyboardRejectionReason PendingTerminationRejection(
        KeyboardHelperControlUpdate control,
        PendingRuntimeTermination termination)
    {
        if (control.ConsumerGeneration != termination.ConsumerGeneration)
            return KeyboardRejectionReason.ConsumerChanged;
        if (control.EngineEpoch != termination.KeyboardEvent.EngineEpoch)
            return KeyboardRejectionReason.EngineEpochChanged;
        if (control.KeyboardRevision != termination.KeyboardEvent.KeyboardRevision)
            return KeyboardRejectionReason.BindingChanged;
        if (termination.CancellationScopeId is not null)
        {
            if (control.CancellationScopeId != termination.CancellationScopeId)
                return KeyboardRejectionReason.ScopeRestarted;
            if (control.ConsumerId != termination.ConsumerId)
                return KeyboardRejectionReason.ConsumerChanged;
            if (control.SessionGeneration != termination.KeyboardEvent.SessionGeneration)
                return KeyboardRejectionReason.SessionChanged;
            if (!control.RuntimeEnabled)
                return KeyboardRejectionReason.RuntimeDisabled;
        }
        if (termination.DeadlineMonotonic is { } deadline
            && GetMonotonicNow() >= deadline)
            return KeyboardRejectionReason.DeadlineExceeded;
        return KeyboardRejectionReason.None;
    }

    /// <summary>
    /// Keeps a termination only while its identity still matches, it is not yet allowed, and the
    /// runtime revision has not moved past the one it waits for.
    /// </summary>
    internal static bool ShouldRetainPendingTermination(
        KeyboardHelperControlUpdate control,
        PendingRuntimeTermination termination)
    {
        return control.ConsumerGeneration == termination.ConsumerGeneration
            && control.EngineEpoch == termination.KeyboardEvent.EngineEpoch
            && control.KeyboardRevision == termination.KeyboardEvent.KeyboardRevision
            && !IsPendingTerminationAllowed(control, termination)
            && control.RuntimeRevision <= termination.RuntimeRevision;
    }

    /// <summary>
    /// Uses a resync snapshot to resolve the in-flight command when an acknowledgement did not
    /// arrive. Unlike acknowledgements, a missing control or a future consumer generation fails
    /// closed. An unknown outcome leaves the command in flight, so the resync timer asks again.
    /// </summary>
    private void HandleResyncSnapshot(
        KeyboardHelperResyncSnapshot snapshot)
    {
        lock (_sync)
        {
            var currentControl = _control;
            if (currentControl is null
                || snapshot.HelperInstanceGeneration != _arguments.HelperInstanceGeneration)
            {
                FailClosed("ResyncIdentityMismatch",
                    "Resync snapshot helper generation did not match.");
                return;
            }

            if (snapshot.ConsumerGeneration < currentControl.ConsumerGeneration)
                return;

            if (snapshot.ConsumerGeneration > currentControl.ConsumerGeneration)
            {
                FailClosed("ResyncFutureGeneration",
                    "Resync snapshot referenced a future consumer generation.");
                return;
            }

            // With nothing in flight, only a repeat of the last resolved command or an older
            // sequence is tolerated; any other snapshot is a fork.
            if (!_runtimeInFlight)
            {
                if (snapshot.ProvisionalCommandId == _lastResolvedCommandId
                    && snapshot.ProvisionalCommandSequence == _lastResolvedCommandSequence)
                    return;

                if (snapshot.ProvisionalCommandSequence is { } sequence
                    && sequence < _lastIssuedCommandSequence)
                    return;

                FailClosed("ResyncCommandFork",
                    "Resync snapshot did not match the current provisional command.");
                return;
            }

            // A snapshot about an older command than the one in flight is stale and ignored.
            if (snapshot.ProvisionalCommandSequence is { } snapshotSequence
                && _provisionalCommandSequence is { } provisionalSequence
                && snapshotSequence < provisionalSequence)
                return;

            // The snapshot must name the in-flight command exactly, and its watermark must not
            // exceed the last sequence this helper issued.
            if (snapshot.ProvisionalCommandId != _provisionalCommandId
                || snapshot.ProvisionalCommandSequence != _provisionalCommandSequence
                || snapshot.LastAppliedCommandSequence > _lastIssuedCommandSequence)
            {
                FailClosed("ResyncCommandFork",
                    "Resync snapshot command identity or sequence was invalid.");
                return;
            }

            if (!IsProvisionalIdentity(snapshot))
                return;

            // A watermark below the one already recorded is ignored, so the applied watermark
            // never moves back.
            if (snapshot.LastAppliedCommandSequence < _lastAppliedCommandSequence)
                return;

            if (!snapshot.GenerationValid)
            {
                FailClosed("ResyncGenerationInvalid",
                    "Runtime generation was invalid during resync.");
                return;
            }

            // Returns with the command still in flight; only a known outcome resolves it.
            if (!snapshot.OutcomeKnown)
                return;

            _lastAppliedCommandSequence = snapshot.LastAppliedCommandSequence;
            // The snapshot has been matched to the provisional command, so its id and sequence
            // become the resolved markers.
            _lastResolvedCommandId = _provisionalCommandId;
            _lastResolvedCommandSequence = _provisionalCommandSequence ?? 0;
            var resolvedAction = _provisionalAction;
            var resolvedCancellation = _provisionalCancellation;
            _provisionalCancellation = null;
            _runtimeInFlight = false;
            _provisionalCommandId = null;
            _provisionalCommandSequence = null;
            _provisionalGestureId = null;
            _provisionalConsumerGeneration = null;
            _provisionalAction = null;
            _provisionalEngineEpoch = null;
            _provisionalKeyboardRevision = null;
            _provisionalControlRevision = null;
            _provisionalRuntimeRevision = null;
            ResolvePendingTerminationLocked(
                resolvedAction,
                resolvedCancellation,
                snapshot.Outcome);
        }
    }

    private bool IsProvisionalIdentity(KeyboardHelperResyncSnapshot snapshot)
    {
        return IsResyncSnapshotIdentityCompatible(
            snapshot,
            _provisionalEngineEpoch,
            _provisionalKeyboardRevision,
            _provisionalControlRevision,
            _provisionalRuntimeRevision);
    }

    /// <summary>
    /// All four recorded values must be present and equal to the snapshot's. A missing value,
    /// meaning no command is in flight, makes the check fail.
    /// </summary>
    internal static bool IsResyncSnapshotIdentityCompatible(
        KeyboardHelperResyncSnapshot snapshot,
        long? engineEpoch,
        long? keyboardRevision,
        long? controlRevision,
        long? runtimeRevision)
    {
        return engineEpoch is not null
            && keyboardRevision is not null
            && controlRevision is not null
            && runtimeRevision is not null
            && snapshot.EngineEpoch == engineEpoch.Value
            && snapshot.KeyboardRevision == keyboardRevision.Value
            && snapshot.ControlRevision == controlRevision.Value
            && snapshot.RuntimeRevision == runtimeRevision.Value;
    }

    /// <summary>
    /// Like the resync check, but it also requires the consumer generation and gesture id to match,
    /// and it rejects an empty gesture id.
    /// </summary>
    internal static bool IsProvisionalAcknowledgementIdentityCompatible(
        KeyboardHelperRuntimeAcknowledgement acknowledgement,
        long? engineEpoch,
        long? keyboardRevision,
        long? controlRevision,
        long? runtimeRevision,
        long? consumerGeneration,
        Guid? gestureId)
    {
        return engineEpoch is not null
            && keyboardRevision is not null
            && controlRevision is not null
            && runtimeRevision is not null
            && consumerGeneration is not null
            && gestureId is not null
            && acknowledgement.EngineEpoch == engineEpoch.Value
            && acknowledgement.KeyboardRevision == keyboardRevision.Value
            && acknowledgement.ControlRevision == controlRevision.Value
            && acknowledgement.RuntimeRevision == runtimeRevision.Value
            && acknowledgement.ConsumerGeneration == consumerGeneration.Value
            && acknowledgement.GestureId == gestureId.Value
            && acknowledgement.GestureId != Guid.Empty;
    }

    /// <summary>
    /// Finish wins when both flags are set; with neither set, the result is null and the gesture is
    /// swallowed. Example: canStart true and canFinish true gives PressToggleHoldFinish.
    /// </summary>
    internal static RuntimeKeyboardAction? ResolvePressToggleAction(
        bool canStart,
        bool canFinish)
    {
        if (canFinish) return RuntimeKeyboardAction.PressToggleHoldFinish;
        if (canStart) return RuntimeKeyboardAction.PressToggleHoldStart;
        return null;
    }

    /// <summary>
    /// Maps intent and trigger mode to a gesture kind. PressToggle needs PressToggle mode; Hold,
    /// Release and Press need PressHold mode. Cancel maps to the PressToggle kind in either mode.
    /// Any other pairing returns null.
    /// </summary>
    internal static RuntimeKeyboardGestureKind? ResolveRuntimeGestureKind(
        KeyboardGestureIntent intent,
        VoiceShortcutTriggerMode triggerMode)
    {
        return (intent, triggerMode) switch
        {
            (KeyboardGestureIntent.PressToggle, VoiceShortcutTriggerMode.PressToggle) =>
                RuntimeKeyboardGestureKind.PressToggle,
            (KeyboardGestureIntent.Hold or KeyboardGestureIntent.Release
                or KeyboardGestureIntent.Press, VoiceShortcutTriggerMode.PressHold) =>
                RuntimeKeyboardGestureKind.Hold,
            (KeyboardGestureIntent.Cancel, VoiceShortcutTriggerMode.PressToggle
                or VoiceShortcutTriggerMode.PressHold) =>
                RuntimeKeyboardGestureKind.PressToggle,
            _ => null
        };
    }

    /// <summary>
    /// Returns false only when the channel refuses the message, either because it is full or
    /// completed. In that case a Fault is attempted and shutdown is requested.
    /// </summary>
    private bool Enqueue(KeyboardHelperMessage message)
    {
        if (_outbound.Writer.TryWrite(message)) return true;
        FailClosed("OutboundQueueOverflow", "Helper outbound protocol queue was full.");
        return false;
    }

    /// <summary>
    /// The Fault uses TryWrite, so with a full queue only the cancellation takes effect.
    /// </summary>
    private void FailClosed(string code, string message)
    {
        _outbound.Writer.TryWrite(KeyboardHelperProtocolCodec.Create(
            KeyboardHelperMessageType.Fault,
            new KeyboardHelperFault(code, message, true)));
        _shutdown.Cancel();
    }

    /// <summary>
    /// Reads without a cancellation token, so it keeps draining until RunAsync completes the
    /// channel. A write exception ends the loop and is swallowed when RunAsync awaits it.
    /// </summary>
    private async Task WriteLoopAsync()
    {
        if (_pipe is null) return;
        await foreach (var message in _outbound.Reader.ReadAllAsync(CancellationToken.None))
        {
            await WriteMessageAsync(message).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Neither wait nor write can be cancelled, so a frame that has started is always finished or
    /// fails with an exception.
    /// </summary>
    private async Task WriteMessageAsync(KeyboardHelperMessage message)
    {
        await _wireWrite.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            await KeyboardHelperProtocolCodec.WriteAsync(
                _pipe!,
                message,
                CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _wireWrite.Release();
        }
    }

    /// <summary>
    /// Polls the learning buffer every 10 ms. It reports a fault once per buffer id and sends each
    /// applied transition that yields a physical key set, numbering them with a sequence that keeps
    /// counting across subscriptions. Shutdown makes Task.Delay throw OperationCanceledException,
    /// which RunAsync swallows.
    /// </summary>
    private async Task WriteLearningLoopAsync()
    {
        long sequence = 0; Guid? reportedFault = null;
        while (!_shutdown.IsCancellationRequested)
        {
            var buffer = Volatile.Read(ref _learning);
            if (buffer is not null)
            {
                if (buffer.Faulted && reportedFault != buffer.Id)
                {
                    reportedFault = buffer.Id;
                    await WriteMessageAsync(KeyboardHelperProtocolCodec.Create(KeyboardHelperMessageType.LearningFault, new KeyboardLearningActivityFault(buffer.Id, _arguments.HelperInstanceGeneration))).ConfigureAwait(false);
                }
                // The Faulted check is repeated on each iteration, so reading stops as soon as the
                // buffer faults mid-drain.
                while (!buffer.Faulted && buffer.TryRead(out var transition))
                {
                    var physicalKeys = buffer.Apply(transition);
                    if (physicalKeys is not null)
                        await WriteMessageAsync(KeyboardHelperProtocolCodec.Create(KeyboardHelperMessageType.LearningActivity, new KeyboardLearningActivity(buffer.Id, _arguments.HelperInstanceGeneration, ++sequence, transition.Timestamp, physicalKeys))).ConfigureAwait(false);
                }
            }
            await Task.Delay(10, _shutdown.Token).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// The high-order bit of the result, 0x8000, is set while the key is down; the code tests only
    /// that bit.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    /// <summary>
    /// Builds the binding from the update's modifier ints and optional primary key, then validates
    /// it. An invalid binding throws InvalidDataException.
    /// </summary>
    private ShortcutBindingSet BuildBindingSet(KeyboardHelperControlUpdate update)
    {
        var modifiers = update.Binding.Modifiers
            .Select(value => (PhysicalModifier)value);
        var primaryVirtualKey = update.Binding.PrimaryVirtualKey is { } primary
            ? new VirtualKeyCode(primary)
            : (VirtualKeyCode?)null;
        var inputEvents = new ShortcutBinding(modifiers, primaryVirtualKey);
        var validation = ShortcutBindingValidator.Validate(inputEvents);
        if (!validation.IsValid)
            throw new InvalidDataException("Keyboard helper shortcut binding is invalid.");

        return new ShortcutBindingSet(
            inputEvents,
            update.KeyboardRevision,
            triggerMode: (VoiceShortcutTriggerMode)update.TriggerMode);
    }

    /// <summary>
    /// Hashes the sorted pressed binding keys, each turned into its BitConverter bytes, with
    /// SHA-256 and formats the result as hex. Sorting makes the digest independent of the order of
    /// modifiers in the binding. When no key is held, the input is empty and the digest is still a
    /// fixed value.
    /// </summary>
    private static string GetPhysicalStateDigest(KeyboardHelperControlUpdate update)
    {
        var bytes = GetPressedVirtualKeys(update)
            .SelectMany(BitConverter.GetBytes)
            .ToArray();
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Checks only the binding's own keys: the primary key plus the side-specific codes for each
    /// modifier. Duplicates are removed and the result is sorted ascending. Example: primary 0x41
    /// with LeftControl, both held, gives [0x41, 0xA2].
    /// </summary>
    private static int[] GetPressedVirtualKeys(KeyboardHelperControlUpdate update)
    {
        const int keyDownMask = 0x8000;
        var keys = new HashSet<int>();

        var binding = update.Binding;
        var candidateKeys = (binding.PrimaryVirtualKey is { } primary
                ? new[] { primary }
                : Array.Empty<int>())
            .Concat(binding.Modifiers.SelectMany(MapModifierVirtualKeys));

        foreach (var virtualKey in candidateKeys)
        {
            if ((GetAsyncKeyState(virtualKey) & keyDownMask) != 0)
                keys.Add(virtualKey);
        }

        return [.. keys.Order()];
    }

    /// <summary>
    /// Converts the held binding keys into listener keys. The primary key becomes a primary key;
    /// any other code is matched against each PhysicalModifier's code and becomes that modifier.
    /// Codes that match neither are left out.
    /// </summary>
    private static KeyboardKey[] GetPressedKeyboardKeys(KeyboardHelperControlUpdate update)
    {
        const int keyDownMask = 0x8000;
        var bindingKeys = new HashSet<int>(update.Binding.PrimaryVirtualKey is { } primary
            ? new[] { primary }
            : Array.Empty<int>());
        var result = new List<KeyboardKey>();
        foreach (var virtualKey in GetPressedVirtualKeys(update))
        {
            if (bindingKeys.Contains(virtualKey))
            {
                result.Add(KeyboardKey.FromPrimary(new VirtualKeyCode(virtualKey)));
                continue;
            }
            foreach (PhysicalModifier modifier in Enum.GetValues<PhysicalModifier>())
            {
                if (MapModifierVirtualKeys((int)modifier).Contains(virtualKey)) { result.Add(KeyboardKey.FromModifier(modifier)); break; }
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Scans every key from 1 to 254, not just the binding, so the listener can reconcile its whole
    /// view of physical state. Codes 0x10, 0x11 and 0x12 are skipped; the side-specific codes are
    /// mapped to PhysicalModifier values below.
    /// </summary>
    private static KeyboardKey[] GetAllPressedKeyboardKeys()
    {
        var keys = new List<KeyboardKey>();
        for (int virtualKey = 1; virtualKey <= 254; virtualKey++)
        {
            if (virtualKey is 0x10 or 0x11 or 0x12) continue;
            if ((GetAsyncKeyState(virtualKey) & unchecked((short)0x8000)) == 0) continue;
            PhysicalModifier? modifier = virtualKey switch
            {
                0xA4 => PhysicalModifier.LeftAlt,
                0xA5 => PhysicalModifier.RightAlt,
                0xA2 => PhysicalModifier.LeftControl,
                0xA3 => PhysicalModifier.RightControl,
                0xA0 => PhysicalModifier.LeftShift,
                0xA1 => PhysicalModifier.RightShift,
                _ => null
            };
            keys.Add(modifier is { } value
                ? KeyboardKey.FromModifier(value)
                : KeyboardKey.FromPrimary(new VirtualKeyCode(virtualKey)));
        }
        return keys.ToArray();
    }
    /// <summary>
    /// Cancels any earlier wait first. If no binding key is held and the listener has no cleanup
    /// barrier, Ready is published at once. Otherwise a baseline-only snapshot goes out and a
    /// polling task waits for release. That task is started fire-and-forget, with its own linked
    /// token source.
    /// </summary>
    private void StartOrAwaitPhysicalBaseline(KeyboardHelperControlUpdate update)
    {
        CancelBaselineRelease();
        if (GetPressedVirtualKeys(update).Length == 0 && !HasActualCleanupBarrier())
        {
            PublishReady(update, baselineOnly: false);
            return;
        }

        PublishPhysicalState(update, baselineOnly: true);
        var baselineCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        _baselineReleaseCancellation = baselineCancellation;
        _ = AwaitPhysicalBaselineReleaseAsync(update, baselineCancellation);
    }

    /// <summary>
    /// Exchange takes the source out of the field, so only one caller cancels it.
    /// ObjectDisposedException is ignored because the polling task disposes its own source when it
    /// ends.
    /// </summary>
    private void CancelBaselineRelease()
    {
        if (Interlocked.Exchange(ref _baselineReleaseCancellation, null) is { } old)
        {
            try
            {
                old.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Every 50 ms, tells the listener which keys are held and checks again. Ready is published
    /// once the binding keys are up and no cleanup barrier remains. Cancellation, from a new
    /// control or from shutdown, exits without publishing Ready.
    /// </summary>
    private async Task AwaitPhysicalBaselineReleaseAsync(
        KeyboardHelperControlUpdate update,
        CancellationTokenSource baselineCancellation)
    {
        try
        {
            while (true)
            {
                _listener?.ReconcilePhysicalState(GetAllPressedKeyboardKeys());
                if (GetPressedVirtualKeys(update).Length == 0 && !HasActualCleanupBarrier())
                    break;
                await Task.Delay(
                    TimeSpan.FromMilliseconds(50),
                    baselineCancellation.Token).ConfigureAwait(false);
            }

            PublishReady(update, baselineOnly: false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            baselineCancellation.Dispose();
            // Clears the field only if it still holds this task's source. A newer wait that has
            // already replaced it is left alone.
            Interlocked.CompareExchange(
                ref _baselineReleaseCancellation,
                null,
                baselineCancellation);
        }
    }

    /// <summary>
    /// Sends a physical-state snapshot, then Ready, with the same identity fields as
    /// ControlApplied. Its last field is 1 for a baseline-only publish, a command in flight, or a
    /// cleanup barrier.
    /// </summary>
    private void PublishReady(
        KeyboardHelperControlUpdate update,
        bool baselineOnly)
    {
        PublishPhysicalState(update, baselineOnly);
        Enqueue(KeyboardHelperProtocolCodec.Create(
            KeyboardHelperMessageType.Ready,
            new KeyboardHelperControlAppliedAcknowledgement(
                update.HelperInstanceGeneration,
                update.ControlRevision,
                update.EngineEpoch,
                update.KeyboardRevision,
                update.ConsumerGeneration,
                update.RuntimeRevision,
                Interlocked.Read(ref _lastAppliedCommandSequence),
                GetPhysicalStateDigest(update),
                (baselineOnly || _runtimeInFlight || HasActualCleanupBarrier()) ? 1 : 0)));
    }

    /// <summary>
    /// Reports the held binding keys, their digest and the barrier flag. The final field tells the
    /// receiver whether this is only the pre-release baseline.
    /// </summary>
    private void PublishPhysicalState(
        KeyboardHelperControlUpdate update,
        bool baselineOnly)
    {
        Enqueue(KeyboardHelperProtocolCodec.Create(
            KeyboardHelperMessageType.PhysicalStateSnapshot,
            new KeyboardHelperPhysicalStateSnapshot(
                update.HelperInstanceGeneration,
                update.ControlRevision,
                update.EngineEpoch,
                update.KeyboardRevision,
                update.ConsumerGeneration,
                update.RuntimeRevision,
                Interlocked.Read(ref _lastAppliedCommandSequence),
                GetPhysicalStateDigest(update),
                GetPressedVirtualKeys(update),
                (baselineOnly || _runtimeInFlight || HasActualCleanupBarrier()) ? 1 : 0,
                baselineOnly)));
    }

    private bool HasActualCleanupBarrier()
    {
        // With no listener yet, the code reports a barrier, so Ready is not published as if
        // cleanup were finished.
        return _listener?.HasCleanupBarrier ?? true;
    }


    /// <summary>
    /// Maps each modifier to the virtual-key code used in GetAsyncKeyState queries. Unrecognised
    /// values return an empty list, so they add no candidate keys.
    /// </summary>
    private static IEnumerable<int> MapModifierVirtualKeys(int value)
    {
        return (PhysicalModifier)value switch
        {
            PhysicalModifier.LeftControl => [0xA2],
            PhysicalModifier.RightControl => [0xA3],
            PhysicalModifier.LeftAlt => [0xA4],
            PhysicalModifier.RightAlt => [0xA5],
            PhysicalModifier.LeftShift => [0xA0],
            PhysicalModifier.RightShift => [0xA1],
            _ => Array.Empty<int>()
        };
    }

    /// <summary>
    /// Receives listener callbacks and turns them into outbound protocol messages. Semantic events
    /// become runtime commands, overlay dismiss requests or plain semantic-event messages,
    /// depending on the current control.
    /// </summary>
    private sealed class HelperEventSink : IKeyboardPlatformEventSink
    {
        private readonly KeyboardHelperHost _owner;

        public HelperEventSink(KeyboardHelperHost owner) => _owner = owner;

        /// <summary>
        /// Reads the current control under the lock but decides outside it. Without a control, an
        /// overlay dismiss is rejected as RuntimeDisabled and reported as handled, and any other
        /// event returns false. Runtime intents that resolve to no gesture kind or no action are
        /// swallowed with true. Every other event falls through to a SemanticEvent message.
        /// </summary>
        public bool TryWriteSemanticEvent(
            in KeyboardSemanticEvent keyboardEvent)
        {
            KeyboardHelperControlUpdate? control;
            lock (_owner._sync) control = _owner._control;

            if (control is null)
            {
                if (keyboardEvent.Intent == KeyboardGestureIntent.OverlayDismiss)
                {
                    ReportDismissRejection(
                        _owner,
                        keyboardEvent,
                        KeyboardRejectionReason.RuntimeDisabled,
                        null);
                    return true;
                }
                return false;
            }

            if (keyboardEvent.Intent == KeyboardGestureIntent.OverlayDismiss)
                return TryWriteOverlayDismiss(_owner, keyboardEvent, control);

            // An event tied to a session is eligible for runtime handling only while onboarding is
            // enabled. A Cancel additionally needs CanCancel.
            bool allowed = control.OnboardingEnabled
                && keyboardEvent.SessionGeneration is not null
                && (keyboardEvent.Intent != KeyboardGestureIntent.Cancel || control.CanCancel);
            RuntimeKeyboardGestureKind? gestureKind = null;
            if (control.RuntimeEnabled
                && (keyboardEvent.SessionGeneration is null || allowed))
            {
                gestureKind = ResolveRuntimeGestureKind(
                    keyboardEvent.Intent,
                    (VoiceShortcutTriggerMode)control.TriggerMode);
                if (gestureKind is null
                    && keyboardEvent.Intent is
                        KeyboardGestureIntent.Press
                        or KeyboardGestureIntent.Hold
                        or KeyboardGestureIntent.Release
                        or KeyboardGestureIntent.PressToggle
                        or KeyboardGestureIntent.Cancel)
                    return true;
                if (gestureKind is { } resolvedGestureKind)
            {
                var action = ResolveAction(keyboardEvent.Intent, control);
                if (action is null) return true;
                return TryWriteRuntimeCommand(
                    _owner,
                    keyboardEvent,
                    control,
                    resolvedGestureKind,
                    action.Value);
            }
            }

            _owner.Enqueue(KeyboardHelperProtocolCodec.Create(
                KeyboardHelperMessageType.SemanticEvent,
                new KeyboardHelperSemanticEvent(
                    keyboardEvent.EngineEpoch,
                    keyboardEvent.KeyboardRevision,
                    keyboardEvent.SessionGeneration,
                    keyboardEvent.GestureId,
                    keyboardEvent.Intent.ToString(),
                    keyboardEvent.ObservedAtMonotonic.Ticks)));
            return true;
        }

        /// <summary>
        /// Checks a dismiss against the control it was observed under and against the current
        /// control. The first mismatch sends a rejection and returns true, because the event has
        /// been answered. On success it queues the request and returns Enqueue's result.
        /// </summary>
        internal static bool TryWriteOverlayDismiss(
            KeyboardHelperHost owner,
            KeyboardSemanticEvent keyboardEvent,
            KeyboardHelperControlUpdate control,
            TimeSpan? originalDeadline = null)
        {
            var observation = ObserveDismiss(owner, keyboardEvent, originalDeadline);
            bool Reject(KeyboardRejectionReason reason)
            {
                WriteDismissRejection(owner, observation, reason);
                return true;
            }

            // The observed control must carry a runtime gate with a dismiss target, the
            // observation must have both a time and a deadline, and the current control must name
            // a consumer. Failing any of these is reported as TimeInvalid.
            if (keyboardEvent.ObservedControl is not
                {
                    RuntimeGate:
                    {
                        OverlayDismissTarget: { } dismissTarget
                    } observedGate
                } observedControl ||
                observation.ObservedAtMonotonicTicks is not { } observedAtTicks ||
                observation.DeadlineMonotonicTicks is not { } deadlineTicks ||
                control.ConsumerId == Guid.Empty || control.ConsumerGeneration <= 0)
                return Reject(KeyboardRejectionReason.TimeInvalid);

            if (!control.RuntimeEnabled || !control.CanDismissOverlay)
                return Reject(KeyboardRejectionReason.RuntimeDisabled);
            if (observedControl.HelperInstanceGeneration != control.HelperInstanceGeneration)
                return Reject(KeyboardRejectionReason.HelperGenerationChanged);
            if (keyboardEvent.EngineEpoch != control.EngineEpoch
                || observedControl.EngineEpoch != control.EngineEpoch)
                return Reject(KeyboardRejectionReason.EngineEpochChanged);
            if (keyboardEvent.KeyboardRevision != control.KeyboardRevision
                || observedControl.BindingSet.KeyboardRevision != control.KeyboardRevision)
                return Reject(KeyboardRejectionReason.BindingChanged);
            if (observedGate.ConsumerId != control.ConsumerId
                || observedGate.ConsumerGeneration != control.ConsumerGeneration)
                return Reject(KeyboardRejectionReason.ConsumerChanged);
            if (observedControl.RuntimePolicyGeneration != control.RuntimePolicyGeneration)
                return Reject(KeyboardRejectionReason.RuntimePolicyChanged);
            if (dismissTarget != control.OverlayDismissTarget)
                return Reject(KeyboardRejectionReason.DismissTargetChanged);
            // Checked last, against the same monotonic clock that ObserveDismiss used to build the
            // deadline.
            if (KeyboardMonotonicClock.Now(owner._timeProvider).Ticks >= deadlineTicks)
                return Reject(KeyboardRejectionReason.DeadlineExceeded);

            return owner.Enqueue(KeyboardHelperProtocolCodec.Create(
                KeyboardHelperMessageType.OverlayDismissRequest,
                new KeyboardHelperOverlayDismissRequest(
                    observation.RequestId,
                    keyboardEvent.GestureId,
                    dismissTarget,
                    owner._arguments.HelperInstanceGeneration,
                    keyboardEvent.EngineEpoch,
                    keyboardEvent.KeyboardRevision,
                    observedGate.ConsumerId,
                    observedGate.ConsumerGeneration,
                    observedControl.RuntimePolicyGeneration,
                    observedControl.ControlRevision,
                    observedGate.RuntimeRevision,
                    observedAtTicks,
                    deadlineTicks)));
        }

        /// <summary>
        /// Builds a fresh observation of the event and sends it as a rejection with the given
        /// reason.
        /// </summary>
        internal static void ReportDismissRejection(
            KeyboardHelperHost owner,
            KeyboardSemanticEvent keyboardEvent,
            KeyboardRejectionReason reason,
            TimeSpan? originalDeadline)
        {
            WriteDismissRejection(
                owner,
                ObserveDismiss(owner, keyboardEvent, originalDeadline),
                reason);
        }

        private static void WriteDismissRejection(
            KeyboardHelperHost owner,
            OverlayDismissRejection observation,
            KeyboardRejectionReason reason)
        {
            // The observation is copied with only Reason replaced.
            owner.Enqueue(KeyboardHelperProtocolCodec.Create(
                KeyboardHelperMessageType.OverlayDismissCapabilityRejected,
                observation with { Reason = reason }));
        }

        /// <summary>
        /// Captures the event's identity for a dismiss request or rejection and gives it a new
        /// request id. The deadline is the observation time plus OverlayDismissTimeout, or the
        /// earlier original deadline when one is given. Example: if observation plus timeout gives
        /// 12 s and the original deadline is 11 s, 11 s is used. Missing gate fields become
        /// Guid.Empty or 0.
        /// </summary>
        private static OverlayDismissRejection ObserveDismiss(
            KeyboardHelperHost owner,
            KeyboardSemanticEvent keyboardEvent,
            TimeSpan? originalDeadline)
        {
            var gate = keyboardEvent.ObservedControl?.RuntimeGate;
            var observed = keyboardEvent.ObservedAtSystemMonotonic;
            var systemDeadline = observed is { } value
                ? value + KeyboardMonotonicClock.OverlayDismissTimeout
                : (TimeSpan?)null;
            if (originalDeadline is { } original
                && (systemDeadline is not { } active || original < active))
                systemDeadline = original;
            return new OverlayDismissRejection(
                Guid.NewGuid(),
                keyboardEvent.GestureId,
                gate?.OverlayDismissTarget,
                owner._arguments.HelperInstanceGeneration,
                keyboardEvent.EngineEpoch,
                keyboardEvent.KeyboardRevision,
                gate?.ConsumerId ?? Guid.Empty,
                gate?.ConsumerGeneration ?? 0,
                keyboardEvent.ObservedControl?.RuntimePolicyGeneration ?? 0,
                keyboardEvent.ObservedControl?.ControlRevision ?? 0,
                gate?.RuntimeRevision ?? 0,
                observed?.Ticks,
                systemDeadline?.Ticks,
                KeyboardRejectionReason.None);
        }

        /// <summary>
        /// Flattens the session handle and candidate binding into the protocol message. A missing
        /// binding gives a null primary key and no modifiers. It returns true even when Enqueue
        /// refused the message, since Enqueue has already failed closed.
        /// </summary>
        public bool TryWriteCaptureCandidate(
            in KeyboardCaptureCandidateEvent candidateEvent)
        {
            _owner.Enqueue(KeyboardHelperProtocolCodec.Create(
                KeyboardHelperMessageType.CaptureCandidate,
                new KeyboardHelperCaptureCandidate(
                    candidateEvent.SessionHandle.SessionId,
                    candidateEvent.SessionHandle.SessionGeneration,
                    candidateEvent.SessionHandle.EngineEpoch,
                    (int)candidateEvent.SessionHandle.Mode,
                    candidateEvent.SessionHandle.ContextId,
                    candidateEvent.SessionHandle.ControlId,
                    candidateEvent.SessionHandle.StartingDocumentRevision,
                    candidateEvent.SessionHandle.StartingKeyboardRevision,
                    candidateEvent.Candidate.Binding?.PrimaryVirtualKey?.Value,
                    candidateEvent.Candidate.Binding?.PhysicalModifiers
                        .Select(modifier => (int)modifier)
                        .ToArray() ?? Array.Empty<int>(),
                    candidateEvent.Candidate.IsValid,
                    candidateEvent.PhysicalCleanupComplete,
                    candidateEvent.ObservedAtMonotonic.Ticks)));
            return true;
        }

        public bool TryWriteRuntimeCandidate(
            in KeyboardRuntimeCandidateEvent candidate)
        {
            // Only PressToggle and Hold candidates can be sent; any other kind throws.
            var gestureKind = candidate.GestureKind switch
            {
                RuntimeKeyboardGestureKind.PressToggle =>
                    KeyboardHelperGestureKind.PressToggle,
                RuntimeKeyboardGestureKind.Hold =>
                    KeyboardHelperGestureKind.Hold,
                _ => throw new ArgumentOutOfRangeException(nameof(candidate))
            };
            _owner.Enqueue(KeyboardHelperProtocolCodec.Create(
                KeyboardHelperMessageType.RuntimeCandidate,
                new KeyboardHelperRuntimeCandidate(
                    _owner._arguments.HelperInstanceGeneration,
                    candidate.EngineEpoch,
                    candidate.KeyboardRevision,
                    candidate.ControlRevision,
                    candidate.ConsumerId,
                    candidate.ConsumerGeneration,
                    candidate.RuntimeRevision,
                    candidate.GestureId,
                    gestureKind,
                    candidate.ObservedAtMonotonic.Ticks,
                    candidate.Cancelled)));
            return true;
        }

        /// <summary>
        /// Runtime commands are sent by the static overloads below from semantic events. This entry
        /// writes nothing and returns false.
        /// </summary>
        public bool TryWriteRuntimeCommand(
            in KeyboardRuntimeCommandEvent command)
        {
            return false;
        }

        /// <summary>
        /// Forwards a listener failure as a Fault naming the failure code.
        /// </summary>
        public void ReportEngineFailure(
            long engineEpoch,
            EngineFailureCode failure)
        {
            _owner.Enqueue(KeyboardHelperProtocolCodec.Create(
                KeyboardHelperMessageType.Fault,
                new KeyboardHelperFault(
                    failure.ToString(),
                    "Keyboard listener reported a failure.",
                    true)));
        }

        /// <summary>
        /// Hold starts and Release finishes. Press, Cancel and any other intent map to
        /// CancelFromCurrentGate. PressToggle starts or finishes according to the control's flags
        /// and may give null.
        /// </summary>
        private static RuntimeKeyboardAction? ResolveAction(
            KeyboardGestureIntent intent,
            KeyboardHelperControlUpdate control)
        {
            return intent switch
            {
                KeyboardGestureIntent.Hold => RuntimeKeyboardAction.PressToggleHoldStart,
                KeyboardGestureIntent.Release => RuntimeKeyboardAction.PressToggleHoldFinish,
                KeyboardGestureIntent.Press => RuntimeKeyboardAction.CancelFromCurrentGate,
                KeyboardGestureIntent.PressToggle => ResolvePressToggleAction(
                    control.CanStartPressToggle,
                    control.CanFinishPressToggle),
                _ => RuntimeKeyboardAction.CancelFromCurrentGate
            };
        }

        /// <summary>
        /// While a command is in flight, a new command is not sent. A cancel, or a hold finish, is
        /// stored as the pending termination; any other action is dropped and reported as handled.
        /// A stored cancel is never replaced by a finish, while a newer cancel replaces whatever is
        /// stored.
        /// </summary>
        private static bool TryWriteRuntimeCommand(
            KeyboardHelperHost owner,
            KeyboardSemanticEvent keyboardEvent,
            KeyboardHelperControlUpdate control,
            RuntimeKeyboardGestureKind gestureKind,
            RuntimeKeyboardAction action)
        {
            lock (owner._sync)
            {
                if (owner._runtimeInFlight)
                {
                    if (action == RuntimeKeyboardAction.CancelFromCurrentGate
                        || gestureKind == RuntimeKeyboardGestureKind.Hold
                        && action == RuntimeKeyboardAction.PressToggleHoldFinish)
                    {
                        var pending = owner._pendingHoldTermination;
                        if (pending is null
                            || pending.Action != RuntimeKeyboardAction.CancelFromCurrentGate
                            || action == RuntimeKeyboardAction.CancelFromCurrentGate)
                        {
                            owner._pendingHoldTermination = new PendingRuntimeTermination(
                                keyboardEvent,
                                control.ConsumerGeneration,
                                gestureKind,
                                action,
                                owner._provisionalRuntimeRevision ?? control.RuntimeRevision,
                                keyboardEvent.Intent == KeyboardGestureIntent.Cancel
                                    ? control.CancellationScopeId
                                    : null,
                                control.ConsumerId,
                                owner._provisionalControlRevision ?? control.ControlRevision,
                                OverlayDismissTarget:
                                    keyboardEvent.ObservedControl?.RuntimeGate?.OverlayDismissTarget,
                                RuntimePolicyGeneration:
                                    keyboardEvent.ObservedControl?.RuntimePolicyGeneration ?? 0);
                        }
                    }
                    return true;
                }

                return TryWriteRuntimeCommandLocked(
                    owner,
                    keyboardEvent,
                    control,
                    gestureKind,
                    action);
            }
        }

        /// <summary>
        /// Sends a command only when a consumer exists; otherwise it returns true without sending.
        /// On a refused enqueue it returns false and leaves all state unchanged. Otherwise it marks
        /// the command in flight, records its identity, keeps a copy of Cancel-intent commands for
        /// a possible retry, and starts the resync timer. Must be called with _sync held.
        /// </summary>
        internal static bool TryWriteRuntimeCommandLocked(
            KeyboardHelperHost owner,
            KeyboardSemanticEvent keyboardEvent,
            KeyboardHelperControlUpdate control,
            RuntimeKeyboardGestureKind gestureKind,
            RuntimeKeyboardAction action,
            PendingRuntimeTermination? pending = null)
        {
            if (control.ConsumerGeneration <= 0
                || control.ConsumerId == Guid.Empty)
                return true;

            var now = TimeSpan.FromSeconds(
                (double)owner._timeProvider.GetTimestamp()
                / owner._timeProvider.TimestampFrequency);
            // A retried termination keeps its original deadline, and a new command gets 250 ms
            // from now. Example: issued at 3.000 s, the deadline is 3.250 s.
            var deadline = pending?.DeadlineMonotonic ?? now + TimeSpan.FromMilliseconds(250);
            var commandId = Guid.NewGuid();
            // checked makes an overflow of the sequence throw instead of wrapping to a negative
            // value.
            var commandSequence = checked(owner._lastIssuedCommandSequence + 1);
            if (!owner.Enqueue(KeyboardHelperProtocolCodec.Create(
                KeyboardHelperMessageType.RuntimeCommand,
                new KeyboardHelperRuntimeCommand(
                    owner._arguments.HelperInstanceGeneration,
                    keyboardEvent.EngineEpoch,
                    keyboardEvent.KeyboardRevision,
                    control.ControlRevision,
                    control.ConsumerId,
                    control.ConsumerGeneration,
                    control.RuntimeRevision,
                    commandId,
                    commandSequence,
                    keyboardEvent.GestureId,
                    gestureKind switch
                    {
                        RuntimeKeyboardGestureKind.PressToggle =>
                            KeyboardHelperGestureKind.PressToggle,
                        _ => KeyboardHelperGestureKind.Hold
                    },
                    action switch
                    {
                        RuntimeKeyboardAction.PressToggleHoldStart =>
                            KeyboardHelperRuntimeAction.PressToggleHoldStart,
                        RuntimeKeyboardAction.PressToggleHoldFinish =>
                            KeyboardHelperRuntimeAction.PressToggleHoldFinish,
                        _ => KeyboardHelperRuntimeAction.CancelFromCurrentGate
                    },
                    now.Ticks,
                    deadline.Ticks,
                    owner._lastAppliedCommandSequence,
                    commandId,
                    commandSequence))))
                return false;

            owner._lastIssuedCommandSequence = commandSequence;
            owner._runtimeInFlight = true;
            owner._provisionalCommandId = commandId;
            owner._provisionalCommandSequence = commandSequence;
            owner._provisionalGestureId = keyboardEvent.GestureId;
            owner._provisionalConsumerGeneration = control.ConsumerGeneration;
            owner._provisionalAction = action;
            owner._provisionalEngineEpoch = keyboardEvent.EngineEpoch;
            owner._provisionalKeyboardRevision = keyboardEvent.KeyboardRevision;
            owner._provisionalControlRevision = control.ControlRevision;
            owner._provisionalRuntimeRevision = control.RuntimeRevision;
            // Only a CancelFromCurrentGate produced by a Cancel intent is kept, with scope and
            // deadline. ResolvePendingTerminationLocked can then retry it after a stale rejection.
            owner._provisionalCancellation = action == RuntimeKeyboardAction.CancelFromCurrentGate
                && keyboardEvent.Intent == KeyboardGestureIntent.Cancel
                ? new PendingRuntimeTermination(
                    keyboardEvent,
                    control.ConsumerGeneration,
                    gestureKind,
                    action,
                    control.RuntimeRevision,
                    control.CancellationScopeId,
                    control.ConsumerId,
                    control.ControlRevision,
                    deadline,
                    pending is not null
                        ? pending.OverlayDismissTarget
                        : keyboardEvent.ObservedControl?.RuntimeGate?.OverlayDismissTarget,
                    pending?.RuntimePolicyGeneration
                        ?? keyboardEvent.ObservedControl?.RuntimePolicyGeneration ?? 0)
                : null;
            _ = RequestResyncIfUnacknowledgedAsync(
                owner,
                commandId,
                commandSequence,
                control.ConsumerGeneration);
            return true;
        }

        /// <summary>
        /// Sends a ResyncRequest after 250 ms, 500 ms and 1 s while the same command is still in
        /// flight. It stops early once the command resolves or an enqueue fails. After the third
        /// request is queued the loop ends and FailClosed runs at once, so a command still
        /// unresolved about 1.75 s after issue shuts the helper down.
        /// </summary>
        private static async Task RequestResyncIfUnacknowledgedAsync(
            KeyboardHelperHost owner,
            Guid commandId,
            long commandSequence,
            long consumerGeneration)
        {
            TimeSpan[] delays =
            [
                TimeSpan.FromMilliseconds(250),
                TimeSpan.FromMilliseconds(500),
                TimeSpan.FromSeconds(1)
            ];
            foreach (var delay in delays)
            {
                await Task.Delay(delay, owner._shutdown.Token).ConfigureAwait(false);
                lock (owner._sync)
                {
                    // Identity is compared by id and sequence, so a timer left from an earlier
                    // command stops when a newer command is in flight.
                    if (!owner._runtimeInFlight
                        || owner._provisionalCommandId != commandId
                        || owner._provisionalCommandSequence != commandSequence)
                        return;
                    if (!owner.Enqueue(KeyboardHelperProtocolCodec.Create(
                        KeyboardHelperMessageType.ResyncRequest,
                        new KeyboardHelperResyncRequest(
                            owner._arguments.HelperInstanceGeneration,
                            consumerGeneration,
                            commandId,
                            commandSequence,
                            owner._lastAppliedCommandSequence))))
                        return;
                }
            }
            owner.FailClosed("RuntimeResyncExhausted",
                "Runtime acknowledgement and resync did not complete.");
        }

        /// <summary>
        /// Explicit interface members forward to the public methods above, so both the interface
        /// and direct calls use the same code.
        /// </summary>
        bool IKeyboardPlatformEventSink.TryWriteSemanticEvent(
            in KeyboardSemanticEvent keyboardEvent)
        {
            return TryWriteSemanticEvent(keyboardEvent);
        }

        bool IKeyboardPlatformEventSink.TryWriteRuntimeCommand(
            in KeyboardRuntimeCommandEvent command)
        {
            return TryWriteRuntimeCommand(command);
        }

        bool IKeyboardPlatformEventSink.TryWriteRuntimeCandidate(
            in KeyboardRuntimeCandidateEvent candidate)
        {
            return TryWriteRuntimeCandidate(candidate);
        }

        bool IKeyboardPlatformEventSink.TryWriteCaptureCandidate(
            in KeyboardCaptureCandidateEvent candidateEvent)
        {
            return TryWriteCaptureCandidate(candidateEvent);
        }
    }
}
