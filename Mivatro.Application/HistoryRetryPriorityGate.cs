/*
 * Coordinates retry operations with live voice sessions. A retry is admitted only while no voice
 * session is active. Entering a voice session cancels the preemption token of every retry lease
 * still registered. Admitted leases sit in a dictionary keyed by operation ID, next to a count of
 * active voice sessions, and both are guarded by one gate lock. Disposing a retry lease removes
 * its own entry. Disposing a voice lease decrements the count once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Mivatro.Application
{
    public sealed class HistoryRetryPriorityGate : IHistoryRetryPriorityGate, IHistoryLiveVoicePriorityGate
    {
        private readonly object _sync = new();
        /// <summary>
        /// Holds only retry leases that have not yet been disposed, since each lease removes its
        /// own entry in DisposeAsync.
        /// </summary>
        private readonly Dictionary<Guid, RetryLease> _retries = new();
        /// <summary>
        /// While this is above zero, TryAcquireAsync returns VoiceActive with no lease instead of
        /// registering a new retry.
        /// </summary>
        private int _activeVoiceCount;

        public ValueTask<HistoryRetryPriorityAdmission> TryAcquireAsync(
            Guid operationId,
            CancellationToken cancellationToken)
        {
            if (operationId == Guid.Empty)
            {
                throw new ArgumentException(
                    "A retry operation ID must not be empty.",
                    nameof(operationId));
            }
            // Cancellation is observed only here, before the lock; once admitted, the lease's own
            // Preemption token is the signal that matters.
            cancellationToken.ThrowIfCancellationRequested();

            lock (_sync)
            {
                if (_activeVoiceCount > 0)
                {
                    return ValueTask.FromResult(
                        new HistoryRetryPriorityAdmission(
                            HistoryRetryPriorityAdmissionStatus.VoiceActive,
                            null));
                }

                var lease = new RetryLease(this, operationId);
                // Add throws ArgumentException if the same operation ID still holds an undisposed
                // lease, so one ID has at most one live lease.
                _retries.Add(operationId, lease);
                return ValueTask.FromResult(
                    new HistoryRetryPriorityAdmission(
                        HistoryRetryPriorityAdmissionStatus.Granted,
                        lease));
            }
        }

        public IDisposable EnterLiveVoice()
        {
            RetryLease[] toPreempt;
            lock (_sync)
            {
                // The count is raised in the same lock as the snapshot, so no retry can be
                // admitted after the snapshot and escape preemption. Overflow throws before
                // anything is preempted.
                _activeVoiceCount = checked(_activeVoiceCount + 1);
                toPreempt = _retries.Values.ToArray();
            }

            // Preempt runs outside the gate lock. A lease's DisposeAsync takes the lease lock and
            // then the gate lock, so preempting under the gate lock would take them in the
            // opposite order and could deadlock.
            foreach (RetryLease retry in toPreempt)
            {
                retry.Preempt();
            }

            return new LiveVoiceLease(this);
        }

        private void ReleaseRetry(RetryLease lease)
        {
            lock (_sync)
            {
                // Removes the entry only if it still maps to this exact lease, so a release never
                // drops a different lease registered under the same ID.
                if (_retries.TryGetValue(lease.OperationId, out RetryLease? current)
                    && ReferenceEquals(current, lease))
                {
                    _ = _retries.Remove(lease.OperationId);
                }
            }
        }

        private void ReleaseLiveVoice()
        {
            lock (_sync)
            {
                // Throws when releases outnumber entries. LiveVoiceLease's once-only guard keeps a
                // single lease from decrementing twice.
                if (_activeVoiceCount <= 0)
                {
                    throw new InvalidOperationException(
                        "The live voice priority lease is unbalanced.");
                }
                _activeVoiceCount--;
            }
        }

        private sealed class RetryLease : IHistoryRetryPriorityLease, IAsyncDisposable
        {
            private readonly HistoryRetryPriorityGate _owner;
            private readonly object _sync;
            private readonly CancellationTokenSource _preemption;
            /// <summary>
            /// Guarded by this lease's own lock, shared by Preempt and DisposeAsync, so Cancel
            /// never runs on a disposed source.
            /// </summary>
            private bool _disposed;

            public RetryLease(
                HistoryRetryPriorityGate owner,
                Guid operationId)
            {
                _owner = owner;
                _sync = new object();
                _preemption = new CancellationTokenSource();
                OperationId = operationId;
            }

            internal Guid OperationId { get; }

            public CancellationToken Preemption
                => _preemption.Token;

            internal void Preempt()
            {
                lock (_sync)
                {
                    if (!_disposed)
                    {
                        _preemption.Cancel();
                    }
                }
            }

            public ValueTask DisposeAsync()
            {
                lock (_sync)
                {
                    if (_disposed)
                    {
                        return ValueTask.CompletedTask;
                    }
                    _disposed = true;
                    // Preempt may still be called from an earlier snapshot after this point, but
                    // it sees _disposed under the same lock and skips Cancel.
                    _owner.ReleaseRetry(this);
                    _preemption.Dispose();
                }
                return ValueTask.CompletedTask;
            }
        }

        private sealed class LiveVoiceLease : IDisposable
        {
            private readonly HistoryRetryPriorityGate _owner;
            private int _disposed;

            public LiveVoiceLease(HistoryRetryPriorityGate owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                // The exchange makes repeated or concurrent Dispose calls decrement the voice
                // count exactly once.
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                {
                    _owner.ReleaseLiveVoice();
                }
            }
        }
    }
}
