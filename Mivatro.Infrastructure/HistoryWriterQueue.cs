/*
 * Buffers pending SQLite operations in four FIFO queues indexed by priority and hands them to a
 * reader that waits on a semaphore. TryWrite enqueues under the lock and releases the semaphore
 * once per item. ReadAsync scans from index 0 upward, so lower indexes drain first, and returns
 * null only once Complete has run and every queue is empty.
 */
using System.Threading.Channels;
using Microsoft.Data.Sqlite;

namespace Mivatro.Infrastructure;

/// <summary>
/// Holds pending history write operations in priority order; lower priority values are dequeued first.
/// </summary>
internal sealed class HistoryWriterQueue : IDisposable
{
    private readonly object _sync = new();
    /// <summary>
    /// One queue per priority value, so a priority must cast to an index from 0 to 3.
    /// </summary>
    private readonly Queue<Func<SqliteConnection, Task>>[] _queues = Enumerable.Range(0, 4).Select(_ => new Queue<Func<SqliteConnection, Task>>()).ToArray();
    private readonly SemaphoreSlim _signal = new(0);
    private bool _completed;

    internal bool TryWrite(HistoryWriterPriority priority, Func<SqliteConnection, Task> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        lock (_sync)
        {
            if (_completed)
                return false;

            _queues[(int)priority].Enqueue(operation);
        }

        // Each release lets one waiting ReadAsync wake and rescan the queues.
        _signal.Release();
        return true;
    }

    internal void Complete()
    {
        lock (_sync)
        {
            if (_completed)
                return;

            _completed = true;
        }

        // This extra release wakes a waiting reader so it sees _completed and returns null once
        // the queues are empty.
        _signal.Release();
    }

    internal async ValueTask<Func<SqliteConnection, Task>> ReadAsync()
    {
        while (true)
        {
            lock (_sync)
            {
                foreach (var queue in _queues)
                {
                    if (queue.TryDequeue(out var operation))
                        return operation;
                }

                if (_completed)
                    return null;
            }

            // The semaphore count can exceed the items left because Complete also releases, so a
            // surplus wake just loops and rescans.
            await _signal.WaitAsync().ConfigureAwait(false);
        }
    }

    public void Dispose() => _signal.Dispose();
}
