/*
 * Counts active user operations and gives each one a lease. The lease carries a token linked to
 * both the caller's token and a gate-wide shutdown source. The first entry of a busy period
 * installs a fresh drain source, and the exit that brings the count to zero completes it.
 * Quiescing sets a flag under the lock and then cancels the shutdown source. Cleanup quiesces and
 * waits on whichever drain task is current.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Mivatro.Application
{
    /// <summary>
    /// Tracks user-initiated history work and supplies an operation token linked
    /// to shutdown. Quiescence rejects new work and cancels active operations;
    /// cleanup waits until active work drains.
    /// </summary>
    public sealed class HistoryUserOperationGate : IHistoryLifecycle, IDisposable
    {
        private readonly object _sync = new();
        private readonly CancellationTokenSource _shutdown = new();
        private int _activeOperations;
        private bool _quiescing;
        private bool _disposed;
        /// <summary>
        /// Starts already completed, so cleanup with no work ever entered returns at once.
        /// </summary>
        private TaskCompletionSource _drained = CompletedSource();

        internal HistoryUserOperationLease? TryEnter(
            CancellationToken cancellationToken)
        {
            lock (_sync)
            {
                if (_quiescing || _disposed)
                {
                    return null;
                }
                // The post-increment means only the change from zero to one replaces the source.
                // Asynchronous continuations keep awaiters from running inline inside Exit.
                if (_activeOperations++ == 0)
                {
                    _drained = new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                }

                // The linked source belongs to the lease and is disposed in the lease's Dispose.
                return new HistoryUserOperationLease(
                    this,
                    CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken,
                        _shutdown.Token));
            }
        }

        public Task QuiesceAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (_sync)
            {
                // A repeat call returns early. Because Dispose also sets this flag, a later
                // quiesce never cancels the disposed shutdown source.
                if (_quiescing)
                {
                    return Task.CompletedTask;
                }
                _quiescing = true;
            }
            // Cancel runs outside the lock, so callbacks registered on linked tokens run without
            // _sync held.
            _shutdown.Cancel();
            return Task.CompletedTask;
        }

        public async Task CleanupAsync(CancellationToken cancellationToken = default)
        {
            await QuiesceAsync(cancellationToken).ConfigureAwait(false);
            Task drained;
            lock (_sync)
            {
                // Taken after quiescing, when TryEnter can no longer start a new busy period, so
                // this task is the final one. The cancellation token cancels only the wait, not
                // the operations.
                drained = _drained.Task;
            }
            await drained.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                _quiescing = true;
            }
            _shutdown.Cancel();
            _shutdown.Dispose();
        }

        private void Exit()
        {
            TaskCompletionSource? drained = null;
            lock (_sync)
            {
                // TrySetResult runs after the lock is released; completion is idempotent, so a
                // source that is already complete is harmless.
                if (--_activeOperations == 0)
                {
                    drained = _drained;
                }
            }
            drained?.TrySetResult();
        }

        private static TaskCompletionSource CompletedSource()
        {
            var source = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            source.SetResult();
            return source;
        }

        internal sealed class HistoryUserOperationLease : IDisposable
        {
            private HistoryUserOperationGate? _owner;
            private readonly CancellationTokenSource _cancellation;

            internal HistoryUserOperationLease(
                HistoryUserOperationGate owner,
                CancellationTokenSource cancellation)
            {
                _owner = owner;
                _cancellation = cancellation;
            }

            internal CancellationToken Cancellation => _cancellation.Token;

            /// <summary>
            /// Reads false once the lease is disposed, because _owner is cleared then.
            /// </summary>
            internal bool ShutdownRequested
                => _owner?._shutdown.IsCancellationRequested == true;

            public void Dispose()
            {
                // The exchange lets exactly one Dispose call dispose the linked source and call
                // Exit, keeping the active count balanced.
                HistoryUserOperationGate? owner = Interlocked.Exchange(
                    ref _owner,
                    null);
                if (owner is null)
                {
                    return;
                }

                _cancellation.Dispose();
                owner.Exit();
            }
        }
    }
}
