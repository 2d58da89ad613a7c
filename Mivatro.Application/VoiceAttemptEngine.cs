/*
 * Applies events for one voice attempt one at a time, in posting order, on a single background
 * loop that reads a bounded channel. Each event is checked against the currency predicate twice:
 * when it is posted and again just before it is applied. If applying an event throws, the loop
 * reports the failure through that event's own completion source, chosen by its record type, and
 * then keeps reading. FlushAsync queues a barrier event behind everything admitted so far and
 * waits for it. DisposeAsync closes writing, stops the loop, waits for it, and then passes any
 * unread events to the drop callback.
 */
namespace Mivatro.Application;

using System.Threading.Channels;

/// <summary>Serializes current-generation events for one voice attempt after admission.</summary>
internal sealed class VoiceAttemptEngine : IAsyncDisposable
{
    private readonly Func<VoiceEngineEvent, bool> _isCurrent;
    private readonly Func<VoiceEngineEvent, ValueTask> _apply;
    private readonly Action<VoiceEngineEvent>? _onDropped;
    /// <summary>
    /// The channel holds at most 256 events and FullMode is Wait, so a writer waits asynchronously
    /// for space instead of losing an event. Many callers may post, but only RunAsync reads.
    /// </summary>
    private readonly Channel<VoiceEngineEvent> _events = System.Threading.Channels.Channel.CreateBounded<VoiceEngineEvent>(
        new BoundedChannelOptions(256)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false
        });

    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _loop;

    /// <summary>Initializes a new instance of the <see cref="VoiceAttemptEngine"/> class.</summary>
    internal VoiceAttemptEngine(
        Func<VoiceEngineEvent, bool> isCurrent,
        Func<VoiceEngineEvent, ValueTask> apply,
        Action<VoiceEngineEvent>? onDropped = null)
    {
        _isCurrent = isCurrent ?? throw new ArgumentNullException(nameof(isCurrent));
        _apply = apply ?? throw new ArgumentNullException(nameof(apply));
        _onDropped = onDropped;
        // The loop starts only after both delegates are assigned, so its first read already sees
        // them.
        _loop = Task.Run(RunAsync);
    }

    /// <summary>Posts an event only when its correlation currently matches this attempt.</summary>
    internal async ValueTask<bool> PostAsync(VoiceEngineEvent engineEvent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(engineEvent);
        // A stale event is never queued, and false tells the caller it was not admitted.
        if (!_isCurrent(engineEvent))
        {
            return false;
        }

        try
        {
            await _events.Writer.WriteAsync(engineEvent, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (ChannelClosedException)
        {
            // After DisposeAsync completes the writer, posting returns false instead of throwing.
            // A cancelled token still throws.
            return false;
        }
    }

    /// <summary>Waits until inputs already admitted for this attempt have been observed.</summary>
    internal async ValueTask FlushAsync(VoiceOperationIdentity identity, CancellationToken cancellationToken)
    {
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!await PostAsync(new VoiceEngineBarrierEvent(identity, completion), cancellationToken).ConfigureAwait(false))
        {
            // If the barrier was not admitted, nothing would complete it, so the method returns at
            // once rather than waiting.
            return;
        }

        // WaitAsync only stops this caller's wait. The barrier stays in the queue.
        await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task RunAsync()
    {
        try
        {
            // The loop ends when the completed channel is empty, or when the shutdown token
            // throws, which the outer catch absorbs.
            await foreach (var engineEvent in _events.Reader.ReadAllAsync(_shutdown.Token).ConfigureAwait(false))
            {
                // An event can stop being current while it waits in the queue.
                if (!_isCurrent(engineEvent))
                {
                    Drop(engineEvent);
                    continue;
                }

                // The first catch whose filter matches is used. Failures of types without a
                // completion source are swallowed, so one bad event cannot stop the loop.
                try
                {
                    await _apply(engineEvent).ConfigureAwait(false);
                }
                catch (Exception exception) when (engineEvent is VoiceEngineCommandEvent command)
                {
                    command.Completion.TrySetException(exception);
                }
                catch (Exception) when (engineEvent is VoiceEngineOperationEvent operation)
                {
                    operation.Completion.TrySetResult(false);
                }
                catch (OperationCanceledException) when (engineEvent is VoiceEngineManualStartEvent manual
                    && manual.CallerCancellation.IsCancellationRequested)
                {
                    // This filter comes before the general manual-start catch, so a cancellation
                    // the caller asked for ends as cancelled, not as faulted.
                    manual.Completion.TrySetCanceled(manual.CallerCancellation);
                }
                catch (Exception exception) when (engineEvent is VoiceEngineManualStartEvent manual)
                {
                    manual.Completion.TrySetException(exception);
                }
                catch (Exception) when (engineEvent is VoiceEngineBarrierEvent barrier)
                {
                    barrier.Completion.TrySetResult(false);
                }
                catch (Exception)
                {
                }
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
    }

    private void Drop(VoiceEngineEvent engineEvent)
    {
        try
        {
            // Callback exceptions are swallowed so that neither the loop nor disposal can fail
            // here.
            _onDropped?.Invoke(engineEvent);
        }
        catch (Exception)
        {
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The writer is completed first, so new posts get false while the loop is being cancelled.
        _events.Writer.TryComplete();
        _shutdown.Cancel();
        try
        {
            await _loop.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        // Events still queued after cancellation are handed to the drop callback instead of being
        // applied.
        while (_events.Reader.TryRead(out var engineEvent))
        {
            Drop(engineEvent);
        }

        // This runs only after the loop has finished, so the loop never reads a disposed token.
        _shutdown.Dispose();
    }
}
