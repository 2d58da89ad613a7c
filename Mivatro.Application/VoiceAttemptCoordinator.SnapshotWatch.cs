/*
 * Gives each subscriber its own bounded channel, registered in _snapshotSubscribers under _sync
 * and seeded with the current or last snapshot, then yields from that channel until it is
 * cancelled or completed. On exit, the subscriber is unregistered and its channel completed. The
 * file also declares the states of a finish send.
 */
namespace Mivatro.Application;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;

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
    /// Streams the current attempt snapshot, if any, followed by every later one.
    /// A subscriber that falls behind loses its oldest pending snapshots.
    /// </summary>
    public async IAsyncEnumerable<VoiceAttemptSnapshot> WatchSnapshotsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        Channel<VoiceAttemptSnapshot> channel;
        long subscriberId;

        // As an async iterator, this body runs only when enumeration starts, not when the method
        // is called.
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            channel = Channel.CreateBounded<VoiceAttemptSnapshot>(
                new BoundedChannelOptions(SnapshotSubscriberCapacity)
                {
                    SingleReader = true,
                    SingleWriter = false,
                    AllowSynchronousContinuations = false,
                    FullMode = BoundedChannelFullMode.DropOldest
                });

            // checked makes the counter throw on overflow rather than wrap around to an id that
            // may still be registered.
            subscriberId = checked(++_nextSnapshotSubscriberId);
            _snapshotSubscribers.Add(subscriberId, channel);

            // The active attempt's snapshot takes precedence over the last attempt's; when both
            // are null, the subscriber receives nothing until a later snapshot arrives.
            VoiceAttemptSnapshot? current = _activeAttempt?.Snapshot ?? _lastAttempt;
            if (current is not null)
            {
                channel.Writer.TryWrite(current);
            }
        }

        try
        {
            await foreach (VoiceAttemptSnapshot snapshot in channel.Reader
                .ReadAllAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                yield return snapshot;
            }
        }
        finally
        {
            // Runs on cancellation, on an exception, or when the consumer stops early, so the
            // registry never keeps a channel that nobody reads.
            lock (_sync)
            {
                _snapshotSubscribers.Remove(subscriberId);
                channel.Writer.TryComplete();
            }
        }
    }

    private enum VoiceFinishSendState
    {
        NotStarted,
        InFlight,
        Succeeded,
        Failed,
        FailedAwaitingAuthoritativeCompletion
    }
}
