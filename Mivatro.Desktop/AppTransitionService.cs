/*
 * Shows a transition indicator while an async operation runs and keeps it up for at least a
 * minimum time, one second by default. Each RunAsync call takes a generation number under a lock.
 * When a run ends, it hides the indicator only if no newer run has started, so overlapping runs
 * keep it visible until the newest one finishes.
 */
namespace Mivatro.Desktop;

using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

internal sealed class AppTransitionService : IAppTransitionService
{
    private readonly TimeSpan _minimumDuration;
    private readonly object _stateLock = new();
    private long _generation;
    private bool _isVisible;

    internal static TimeSpan DefaultMinimumDuration => TimeSpan.FromSeconds(1);

    internal AppTransitionService()
        : this(DefaultMinimumDuration)
    {
    }

    internal AppTransitionService(TimeSpan minimumDuration, bool initiallyVisible = false)
    {
        // Zero is allowed and means no minimum wait.
        if (minimumDuration < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumDuration));
        }

        _minimumDuration = minimumDuration;
        _isVisible = initiallyVisible;
    }

    public event EventHandler? VisibilityChanged;

    public bool IsVisible
    {
        get
        {
            lock (_stateLock)
            {
                return _isVisible;
            }
        }
    }

    public async Task RunAsync(
        Func<Task> operation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        long startedAt = Stopwatch.GetTimestamp();
        long generation;

        lock (_stateLock)
        {
            // Each run gets a unique number. A later run overwrites it, so earlier runs see a
            // mismatch in their finally block.
            generation = ++_generation;
            SetVisibleLocked(true);
        }

        try
        {
            await operation().ConfigureAwait(false);

            TimeSpan elapsed = Stopwatch.GetElapsedTime(startedAt);
            // This loops because the delay can end slightly early. Example: with a 1 s minimum and
            // a 300 ms operation, it waits about 700 ms and then rechecks. A failed operation
            // skips the wait. Cancellation throws from the delay, and the finally block still
            // runs.
            while (elapsed < _minimumDuration)
            {
                await Task.Delay(_minimumDuration - elapsed, cancellationToken).ConfigureAwait(false);
                elapsed = Stopwatch.GetElapsedTime(startedAt);
            }
        }
        finally
        {
            lock (_stateLock)
            {
                // Example: run A (generation 1) finishes while run B (generation 2) is still
                // going, so A leaves the indicator visible for B.
                if (_generation == generation)
                {
                    SetVisibleLocked(false);
                }
            }
        }
    }

    /// <summary>
    /// The event fires while the lock is held. For the hide, it fires on whatever thread the
    /// awaited work resumed on, since ConfigureAwait(false) is used.
    /// </summary>
    private void SetVisibleLocked(bool value)
    {
        if (_isVisible == value)
        {
            return;
        }

        _isVisible = value;
        VisibilityChanged?.Invoke(this, EventArgs.Empty);
    }
}
