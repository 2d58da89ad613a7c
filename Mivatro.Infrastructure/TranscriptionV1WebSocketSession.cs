/*
 * Wraps a connected WebSocket as a transcription connection. Audio frames and JSON controls go out
 * under one send gate, while server messages are reassembled, size-checked, decoded and mapped to
 * application events under a separate receive gate. Each send and receive checks the dispose flag
 * both before and after taking its gate, and all except close also link the account lifetime into
 * cancellation. A receive cancelled mid-flight keeps running detached and holds the receive gate
 * until it ends, so the next receive or dispose waits for it. Disposal runs once: it disposes the
 * socket, drains both gates and any abandoned receive, then signals concurrent disposers.
 */
using System.Net.WebSockets;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>
/// One connected transcription stream. PCM audio frames are sent as complete
/// binary WebSocket messages; JSON controls are sent as complete text messages.
/// Received text messages are decoded into closed control events. One writer and
/// one reader use independent gates, so a receive loop cannot consume a pending send.
/// </summary>
internal sealed class TranscriptionV1WebSocketSession : ITranscriptionConnection
{
    private readonly WebSocket _socket;
    /// <summary>
    /// Linked into audio, finish and receive cancellation so that ending the account lifetime
    /// cancels them; CloseAsync deliberately leaves it out.
    /// </summary>
    private readonly CancellationToken _accountLifetime;
    private readonly TranscriptionV1ProtocolLimits _limits;
    private readonly TranscriptionV1EventDecoder _decoder;
    private readonly string? _finishRequestId;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly SemaphoreSlim _receiveGate = new(1, 1);
    private readonly object _receiveStateGate = new();
    /// <summary>
    /// Completed, or faulted with the exception, when the first DisposeAsync finishes, so later
    /// DisposeAsync calls can await that outcome. Asynchronous continuations keep those waiters off
    /// the disposing thread.
    /// </summary>
    private readonly TaskCompletionSource _released = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ContextUploadWriter? _contextWriter;
    /// <summary>
    /// Set under _receiveStateGate when a cancelled receive is detached; DisposeAsync awaits it
    /// before disposing the gates.
    /// </summary>
    private Task? _abandonedReceive;
    /// <summary>
    /// Becomes 1 once a completed event has been decoded and is never reset.
    /// </summary>
    private int _completedObserved;
    /// <summary>
    /// Swapped from 0 to 1 by the first DisposeAsync through Interlocked.Exchange.
    /// </summary>
    private int _disposeStarted;

    internal TranscriptionV1WebSocketSession(
        WebSocket socket,
        CancellationToken accountLifetime,
        TranscriptionV1ProtocolLimits limits,
        VoiceOperationIdentity identity,
        long connectionGeneration,
        string? finishRequestId,
        string? sessionId = null,
        string? upgradeRequestId = null,
        IContextPublicationSource? context = null,
        TimeProvider? timeProvider = null,
        ILocalDiagnostics? diagnostics = null)
    {
        _socket = socket ?? throw new ArgumentNullException(nameof(socket));
        _accountLifetime = accountLifetime;
        _limits = limits ?? throw new ArgumentNullException(nameof(limits));
        Identity = identity ?? throw new ArgumentNullException(nameof(identity));
        ConnectionGeneration = connectionGeneration;
        // Blank ids become null and other ids are trimmed before the decoder and the finish
        // message use them.
        _finishRequestId = string.IsNullOrWhiteSpace(finishRequestId) ? null : finishRequestId.Trim();
        var normalisedSessionId = string.IsNullOrWhiteSpace(sessionId) ? null : sessionId.Trim();
        var normalisedUpgradeRequestId = string.IsNullOrWhiteSpace(upgradeRequestId) ? null : upgradeRequestId.Trim();
        _decoder = new TranscriptionV1EventDecoder(limits, _finishRequestId,
            normalisedSessionId, normalisedUpgradeRequestId);
        if (context is not null)
        {
            // The writer shares _sendGate, so context uploads never interleave with audio or
            // control messages on the socket.
            _contextWriter = new ContextUploadWriter(socket, _sendGate, context, identity,
                _finishRequestId, timeProvider ?? TimeProvider.System,
                diagnostics ?? NullLocalDiagnostics.Instance);
        }
    }

    public VoiceOperationIdentity Identity { get; }
    public long ConnectionGeneration { get; }
    /// <summary>
    /// True only when the server accepted exactly the auto-rewrite subprotocol, compared ordinally.
    /// </summary>
    public bool AutoRewriteSelected => string.Equals(
        _socket.SubProtocol,
        "mivatro.transcription.auto-rewrite.v1",
        StringComparison.Ordinal);
    public bool HasAuthoritativeCompletion =>
        Volatile.Read(ref _completedObserved) != 0;
    public bool HasAuthoritativeRewriteTerminal =>
        _decoder.HasAuthoritativeRewriteTerminal;

    public async Task SendAudioAsync(ReadOnlyMemory<byte> pcm, CancellationToken cancellationToken)
    {
        // The frame size is checked before the gate, so an oversized frame fails without waiting
        // behind other sends.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeStarted) != 0, this);
        // The model owns usable capacity; the transport still has a hard
        // memory-safety ceiling before native PCM enters ClientWebSocket.
        if (pcm.Length > _limits.MaxAudioFrameBytes)
        {
            throw new TranscriptionV1ProtocolException(TranscriptionV1ProtocolFailureKind.AudioFrameCapacityExceeded,
                "The PCM audio frame exceeds capacity.");
        }
        using var linkedCancellation = LinkCancellation(cancellationToken);
        await _sendGate.WaitAsync(linkedCancellation.Token).ConfigureAwait(false);
        try
        {
            // Checked again because disposal may have started while this call was waiting for the
            // gate.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeStarted) != 0, this);
            // Lets the context writer throw a failure of its own here, before any audio frame is
            // sent.
            _contextWriter?.ThrowIfFailed();
            await _socket.SendAsync(pcm, WebSocketMessageType.Binary, WebSocketMessageFlags.EndOfMessage,
                linkedCancellation.Token).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    public Task SendFinishAsync(CancellationToken cancellationToken)
    {
        // With a context writer present, finishing is delegated to it; otherwise the finish
        // control, carrying the normalised finish request id, is sent directly with the account
        // lifetime linked.
        return _contextWriter?.FinishAsync(cancellationToken)
            ?? SendControlAsync(TranscriptionV1Protocol.EncodeFinish(_finishRequestId),
                includeAccountLifetime: true, cancellationToken);
    }

    public Task CloseAsync(CancellationToken cancellationToken)
    {
        // Close is sent with the caller's token alone, so it can still go out after the account
        // lifetime has been cancelled.
        return SendControlAsync(TranscriptionV1Protocol.EncodeClose(), includeAccountLifetime: false, cancellationToken);
    }

    public async Task<TranscriptionEvent> ReceiveAsync(CancellationToken cancellationToken)
    {
        TranscriptionV1ReceiveResult result;
        try
        {
            result = await ReceiveWireAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (TranscriptionV1ProtocolException exception) when (
            exception.FailureKind == TranscriptionV1ProtocolFailureKind.BlankRewriteOutput)
        {
            // Only blank rewrite output is translated into a receive exception, and it carries the
            // decoder's accepted rewrite correlation; other protocol failures propagate unchanged.
            throw new TranscriptionReceiveException(
                TranscriptionReceiveFailureKind.BlankRewriteOutput,
                "The rewrite output was blank.",
                exception,
                _decoder.AcceptedRewriteCorrelation);
        }
        if (result.ConnectionClosed)
        {
            // The close status is converted to int, or left null when the close frame had no
            // status.
            return new TranscriptionClosedEvent(Identity, ConnectionGeneration,
                result.CloseStatus is not null ? (int)result.CloseStatus.Value : null,
                result.CloseDescription, result.HasAuthoritativeCompletion);
        }
        // Event is non-null whenever ConnectionClosed is false, as ReceiveWireCoreAsync builds its
        // results.
        return result.Event! switch
        {
            TranscriptionV1PartialEvent partial => new TranscriptionPartialEvent(
                Identity, ConnectionGeneration, partial.SegmentId, partial.Text),
            TranscriptionV1FinalEvent final => new TranscriptionFinalEvent(
                Identity, ConnectionGeneration, final.SegmentId, final.Text),
            TranscriptionV1CompletedEvent completed => new TranscriptionCompletedEvent(
                Identity, ConnectionGeneration, completed.LastSegmentId,
                completed.RequestId, completed.Vid),
            TranscriptionV1ErrorEvent error => new TranscriptionServerErrorEvent(
                Identity, ConnectionGeneration, error.Code, error.Message),
            TranscriptionV1ClosedEvent => new TranscriptionClosedEvent(Identity, ConnectionGeneration, null, null,
                HasAuthoritativeCompletion),
            TranscriptionV1RewriteStartedEvent rewriteStarted =>
                new TranscriptionRewriteStartedEvent(Identity, ConnectionGeneration,
                    rewriteStarted.SessionId, rewriteStarted.RewriteRequestId, rewriteStarted.ServerRequestId),
            TranscriptionV1RewriteCompletedEvent rewriteCompleted =>
                new TranscriptionRewriteCompletedEvent(Identity, ConnectionGeneration,
                    rewriteCompleted.SessionId, rewriteCompleted.RewriteRequestId,
                    rewriteCompleted.ServerRequestId, rewriteCompleted.Text),
            TranscriptionV1RewriteErrorEvent rewriteError =>
                new TranscriptionRewriteErrorEvent(Identity, ConnectionGeneration,
                    rewriteError.SessionId, rewriteError.RewriteRequestId,
                    rewriteError.ServerRequestId, rewriteError.Code,
                    rewriteError.FailureCode),
            TranscriptionV1SessionFinishedEvent finished =>
                new TranscriptionSessionFinishedEvent(Identity, ConnectionGeneration, finished.SessionId),
            _ => throw new InvalidOperationException("The transcription wire event is unavailable.")
        };
    }

    internal async Task<TranscriptionV1ReceiveResult> ReceiveWireAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeStarted) != 0, this);
        using var linkedCancellation = LinkCancellation(cancellationToken);
        await _receiveGate.WaitAsync(linkedCancellation.Token).ConfigureAwait(false);
        var releaseGate = true;
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeStarted) != 0, this);
            // The core receive ignores cancellation; only the wait on it below is cancelled.
            var receive = ReceiveWireCoreAsync();
            try
            {
                return await receive.WaitAsync(linkedCancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (linkedCancellation.IsCancellationRequested)
            {
                // The gate stays held after cancellation, and ObserveAbandonedReceiveAsync
                // releases it once the detached read finishes, so no new receive starts while that
                // read is still consuming the socket.
                releaseGate = false;
                var abandoned = ObserveAbandonedReceiveAsync(receive);
                lock (_receiveStateGate) _abandonedReceive = abandoned;
                throw;
            }
        }
        finally
        {
            if (releaseGate) _receiveGate.Release();
        }
    }

    private async Task<TranscriptionV1ReceiveResult> ReceiveWireCoreAsync()
    {
        // Reads arrive in 8192-byte chunks and are appended to the MemoryStream until
        // EndOfMessage.
        var buffer = new byte[8192];
        var message = new MemoryStream();
        WebSocketMessageType? messageType = null;
        try
        {
            WebSocketReceiveResult result;
            do
            {
                result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None)
                    .ConfigureAwait(false);
                // A close frame ends the read at once with no event, even part-way through a
                // fragmented message.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return new TranscriptionV1ReceiveResult(null, true,
                        result.CloseStatus, result.CloseStatusDescription, HasAuthoritativeCompletion);
                }
                // The first fragment fixes the message type, and every later fragment must match
                // it.
                messageType ??= result.MessageType;
                if (result.MessageType != messageType)
                {
                    throw new TranscriptionV1ProtocolException(TranscriptionV1ProtocolFailureKind.InvalidShape,
                        "A fragmented transcription message changed type.");
                }
                // The ceiling is checked before accepting each continuation and
                // before invoking the strict JSON decoder on the full message.
                if (message.Length + result.Count > _limits.MaxServerEventMessageBytes)
                {
                    throw new TranscriptionV1ProtocolException(TranscriptionV1ProtocolFailureKind.MessageCapacityExceeded,
                        "The transcription server message exceeds capacity.");
                }
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            // Binary messages are rejected only after they have been fully reassembled and
            // size-checked.
            if (messageType != WebSocketMessageType.Text)
            {
                throw new TranscriptionV1ProtocolException(TranscriptionV1ProtocolFailureKind.UnexpectedMessageType,
                    "The transcription server sent a non-text application message.");
            }
            // GetBuffer avoids a copy, but its array can be longer than the data, so the span is
            // cut to Length; the checked cast throws instead of wrapping.
            var decoded = _decoder.Decode(message.GetBuffer().AsSpan(0, checked((int)message.Length)));
            // The flag is set before the result is built, so the result's completion value
            // includes this event.
            if (decoded is TranscriptionV1CompletedEvent)
                Volatile.Write(ref _completedObserved, 1);
            return new TranscriptionV1ReceiveResult(decoded, false, null, null,
                HasAuthoritativeCompletion);
        }
        finally
        {
            message.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Second and later callers wait for the first disposal to finish, including any exception
        // it raised.
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
        {
            await _released.Task.ConfigureAwait(false);
            return;
        }
        try
        {
            // New operations observe disposal and do not enter the transport.
            // Closing the socket lets a detached receive observe terminate; its
            // result is intentionally not delivered to the already-removed handle.
            _contextWriter?.Dispose();
            // Disposing the socket ends in-flight sends and the detached receive, which lets the
            // gate waits below complete.
            _socket.Dispose();
            // Both gates are taken and never released, so no operation is inside the transport
            // when the gates are disposed.
            await _sendGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            await _receiveGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            Task? abandoned;
            lock (_receiveStateGate) abandoned = _abandonedReceive;
            // The detached receive releases the gate only in its finally block, so by now its task
            // is already done and swallows its own exceptions.
            if (abandoned is not null) await abandoned.ConfigureAwait(false);
            _sendGate.Dispose();
            _receiveGate.Dispose();
            _released.SetResult();
        }
        catch (Exception exception)
        {
            // Faulting the source passes the failure on to concurrent disposers waiting at the top
            // of this method.
            _released.SetException(exception);
            throw;
        }
    }

    private async Task ObserveAbandonedReceiveAsync(Task<TranscriptionV1ReceiveResult> receive)
    {
        try
        {
            await receive.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The dispatcher already observed the connection failure. Keep the
            // abandoned operation's completion separate from the stopped epoch.
        }
        finally
        {
            // Releases the receive gate that ReceiveWireAsync kept held when it abandoned this
            // read.
            _receiveGate.Release();
        }
    }

    private async Task SendControlAsync(byte[] payload, bool includeAccountLifetime,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeStarted) != 0, this);
        // The payload size is checked before taking the gate, so an oversized control never waits
        // for the gate.
        if (payload.Length > TranscriptionV1Protocol.MaxClientMessageBytes)
        {
            throw new TranscriptionV1ProtocolException(TranscriptionV1ProtocolFailureKind.MessageCapacityExceeded,
                "The transcription client message exceeds capacity.");
        }
        // The account lifetime is linked only when requested; otherwise the caller's token is used
        // alone and nothing needs disposing.
        using var linkedCancellation = includeAccountLifetime ? LinkCancellation(cancellationToken) : null;
        var effectiveCancellation = linkedCancellation?.Token ?? cancellationToken;
        await _sendGate.WaitAsync(effectiveCancellation).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeStarted) != 0, this);
            await _socket.SendAsync(payload, WebSocketMessageType.Text, WebSocketMessageFlags.EndOfMessage,
                    effectiveCancellation)
                .ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    private CancellationTokenSource LinkCancellation(CancellationToken cancellationToken)
    {
        // Cancels when either token cancels; the caller must dispose the returned source, which
        // the call sites do with using.
        return CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _accountLifetime);
    }
}
