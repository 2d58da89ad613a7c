/*
 * Sends context updates and one finish message for a voice operation over a shared WebSocket,
 * following a publication source. Changed records each new publication and starts EncodeLoop.
 * ScheduleUpdate and UpdateAsync then send at most two context_update messages, each only for a
 * newer completed stage whose prepared bytes match the current material version. FinishAsync sends
 * at most one finish, choosing prepared bytes, a clearing finish or a bare one. Writes hold the
 * shared semaphore and run at a publication boundary, with writer state guarded by _sync. A failed
 * write aborts the socket and makes ThrowIfFailed throw.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

internal sealed partial class ContextUploadWriter : IDisposable
{
    private readonly WebSocket _socket;
    private readonly SemaphoreSlim _gate;
    private readonly IContextPublicationSource _source;
    private readonly CancellationToken _account;
    private readonly TimeProvider _time;
    private readonly ILocalDiagnostics _diagnostics;
    private readonly VoiceOperationIdentity _owner;
    private readonly string _finishId;
    private readonly object _sync = new();
    /// <summary>
    /// _lifetime is linked to the account token, so _token fires on account end and also when
    /// Dispose cancels it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime;
    private readonly CancellationToken _token;
    private readonly Func<ContextUploadSnapshot, string, string, ContextUploadProtocol.Encoded> _encode;
    private Mivatro.Application.ContextPublication _pending;
    /// <summary>
    /// Prepared encoding tagged with a material version and stage. It is cleared when a publication
    /// is cleared or released, and when the writer finishes, fails or is disposed.
    /// </summary>
    private Ready _ready;
    /// <summary>
    /// Last snapshot whose update send completed. It is used to skip identical resends and to
    /// decide whether a finish must clear.
    /// </summary>
    private ContextUploadSnapshot _lastWritten;
    private readonly string[] _updateIds = [Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D")];
    private bool _encoding;
    private bool _updating;
    private bool _updatesClosed;
    private bool _finished;
    private bool _disposed;
    /// <summary>
    /// _publishedStage is the highest stage already taken up for sending; _attempts counts update
    /// writes, capped at two.
    /// </summary>
    private int _publishedStage;
    private int _attempts;
    /// <summary>
    /// Set to 1 with Volatile.Write and never reset.
    /// </summary>
    private int _failed;

    internal void ThrowIfFailed()
    {
        if (Volatile.Read(in _failed) != 0)
            throw new WebSocketException("Context transport write failed; connection cannot resume PCM.");
    }

    internal ContextUploadWriter(
        WebSocket socket, SemaphoreSlim gate, IContextPublicationSource source,
        VoiceOperationIdentity owner, string finishId, TimeProvider time, ILocalDiagnostics diagnostics,
        Func<ContextUploadSnapshot, string, string, ContextUploadProtocol.Encoded> encode = null)
    {
        _socket = socket;
        _gate = gate;
        _source = source;
        _owner = owner;
        _finishId = finishId;
        _time = time;
        _diagnostics = diagnostics;
        _account = owner.AccountBinding.LifetimeCancellation;
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(_account);
        _token = _lifetime.Token;
        _encode = encode ?? ContextUploadProtocol.Encode;
        // All fields are set before subscribing because Changed uses them. The direct call then
        // picks up the publication that existed before any change event.
        _source.PublicationChanged += Changed;
        Changed();
    }

    private void Changed()
    {
        var publication = _source.Publication;
        lock (_sync)
        {
            if (_disposed || _finished) return;
            _pending = publication;
            // Once any publication is frozen, cleared or released, updates stay closed for this
            // writer, even if a later publication is not.
            _updatesClosed |= publication.Frozen || publication.Clear || publication.Released;
            if (publication.Clear || publication.Released) _ready = null;
            // If encoding is already under way, only _pending is replaced and no second loop is
            // started.
            if (_encoding) return;
            _encoding = true;
            _ = Task.Run(EncodeLoop);
        }
    }

    /// <summary>
    /// Called while holding _sync. It starts a background update only when none is running, updates
    /// are open, the prepared stage is above the last published one, and fewer than two writes have
    /// been made.
    /// </summary>
    private void ScheduleUpdate()
    {
        if (_updating || _updatesClosed || _finished || _disposed || _token.IsCancellationRequested ||
            _ready?.Stage is not { } stage || (int)stage <= _publishedStage || _attempts >= 2) return;
        _updating = true;
        _ = Task.Run(UpdateAsync);
    }

    private async Task UpdateAsync()
    {
        try
        {
            await _gate.WaitAsync(_token).ConfigureAwait(false);
            Task write;
            ContextUploadSnapshot written;
            try
            {
                write = null;
                written = null;
                // Checks are repeated at the boundary because the publication can change after
                // scheduling. Ready bytes are used only when they match the current material
                // version and completed stage.
                _source.AtPublicationBoundary(publication =>
                {
                    lock (_sync)
                    {
                        if (_disposed || _finished || publication.Frozen || publication.Clear || publication.Released ||
                            _account.IsCancellationRequested || _attempts >= 2) return;
                        var ready = _ready;
                        if (ready is null || ready.Stage is not { } stage || ready.Version != publication.MaterialVersion ||
                            ready.Stage != publication.CompletedStage || (int)stage <= _publishedStage) return;
                        // The stage is marked published before the duplicate check. An unchanged
                        // snapshot therefore uses up the stage without using one of the two
                        // attempts.
                        _publishedStage = (int)stage;
                        if (ready.Bytes.Snapshot == _lastWritten) return;
                        _attempts++;
                        written = ready.Bytes.Snapshot;
                        write = WriteAsync(ready.Bytes.Update, _token);
                    }
                });
                if (write is not null)
                {
                    await write.ConfigureAwait(false);
                    // Recorded only after the send completes.
                    lock (_sync) if (!_disposed) _lastWritten = written;
                }
            }
            finally { _gate.Release(); }
        }
        catch (OperationCanceledException) when (_token.IsCancellationRequested) { }
        catch (Exception) { StopOnFailure(); }
        finally
        {
            // Rescheduling here lets a stage that became ready during this write be sent next.
            lock (_sync) { _updating = false; ScheduleUpdate(); }
        }
    }

    internal async Task FinishAsync(CancellationToken token)
    {
        // Either the caller's token or the writer's lifetime cancels both the wait and the write.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _token);
        await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            Task write = null;
            _source.AtPublicationBoundary(publication =>
            {
                lock (_sync)
                {
                    linked.Token.ThrowIfCancellationRequested();
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    // A second call throws, so at most one finish is sent.
                    if (_finished) throw new InvalidOperationException("Finish already started");
                    _finished = true;
                    var currentUpload = ContextUploadProjection.From(publication.Snapshot);
                    // A clear is needed when something was already sent and the publication is now
                    // cleared or released, or when a field that was sent appears in the cleared
                    // fields.
                    var emptyClear = _lastWritten is not null && (publication.Clear || publication.Released ||
                        (_lastWritten.Fields & currentUpload.ClearedFields) != 0);
                    var ready = !publication.Clear && !publication.Released &&
                        _ready?.Version == publication.MaterialVersion ? _ready : null;
                    // Prepared finish bytes, which carry the context, are used only when they
                    // differ from what was sent. Otherwise a finish with a null context is sent if
                    // a clear is needed and the prepared snapshot has no content, and a bare
                    // finish if not. Example: after an update the user clears, so ready is null
                    // and emptyClear is true, and the finish carries a null context.
                    var bytes = ready is not null && ready.Bytes.Snapshot != _lastWritten
                        ? ready.Bytes.Finish : ContextUploadProtocol.Finish(_finishId,
                            emptyClear && ready?.Bytes.Snapshot.HasContent != true);
                    _pending = null;
                    _ready = null;
                    _lastWritten = null;
                    write = WriteAsync(bytes, linked.Token);
                }
            });
            _source.PublicationChanged -= Changed;
            await write.ConfigureAwait(false);
        }
        catch
        {
            // Any failure, cancellation included, marks the writer failed and aborts the socket
            // before rethrowing.
            StopOnFailure();
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task WriteAsync(byte[] bytes, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Log(ContextContentStage.FinalEgressStarted, bytes);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The send gets its own cancellable token, because the timed wait below only stops waiting
        // and does not end the send.
        Task operation = _socket.SendAsync(bytes.AsMemory(), WebSocketMessageType.Text, WebSocketMessageFlags.EndOfMessage, deadline.Token).AsTask();
        try
        {
            // Waits at most WriteTimeoutMilliseconds, measured by the injected TimeProvider.
            await operation.WaitAsync(TimeSpan.FromMilliseconds(ContextUploadProtocol.WriteTimeoutMilliseconds), _time, token).ConfigureAwait(false);
            Log(ContextContentStage.FinalEgressSucceeded);
        }
        catch
        {
            // Timeout, cancellation and send errors all mark the connection failed and abort it.
            // The abandoned send is then observed in the background.
            Volatile.Write(ref _failed, 1);
            deadline.Cancel();
            _socket.Abort();
            _ = ObserveAbandonedAsync(operation, bytes);
            Log(ContextContentStage.FinalEgressFailed);
            throw;
        }
    }

    /// <summary>
    /// Swallows the abandoned send's exception, then zeroes the payload buffer once the send has
    /// settled.
    /// </summary>
    private static async Task ObserveAbandonedAsync(Task operation, byte[] bytes)
    {
        try { await operation.ConfigureAwait(false); }
        catch (Exception) { }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// The payload text and a true final flag are passed only for the started stage.
    /// </summary>
    private void Log(ContextContentStage stage, byte[] bytes = null) => ContextDiagnostics.RecordContent(_diagnostics,
        _owner, new ContextDiagnosticContent(stage, bytes is null ? null : Encoding.UTF8.GetString(bytes), default,
            stage == ContextContentStage.FinalEgressStarted), feature: DiagnosticFeature.VoiceTransfer);

    /// <summary>
    /// Unlike Dispose, this leaves the lifetime token uncancelled, but it sets _failed and aborts
    /// the socket.
    /// </summary>
    private void StopOnFailure()
    {
        Volatile.Write(ref _failed, 1);
        lock (_sync)
        {
            _finished = true;
            _pending = null;
            _ready = null;
            _lastWritten = null;
        }
        _source.PublicationChanged -= Changed;
        _socket.Abort();
    }

    /// <summary>
    /// Repeat calls do nothing. Cancelling _lifetime during an update write aborts the socket
    /// through WriteAsync, and UpdateAsync then ignores the cancellation.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _pending = null;
            _ready = null;
            _lastWritten = null;
        }
        _source.PublicationChanged -= Changed;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Stage is nullable, and a Ready without a stage is never sent as an update.
    /// </summary>
    private sealed record Ready(long Version, ContextCaptureStage? Stage, ContextUploadProtocol.Encoded Bytes);
}
