/*
 * Exposes the history lifecycle as a named host shutdown participant. It forwards each phase with
 * the context's cancellation token and caches the resulting task so each phase runs at most once.
 */
using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>
/// Adapts the desktop history lifecycle to the ordered service-host shutdown
/// sequence. Both idempotent phases delegate to the existing lifecycle implementation.
/// </summary>
internal sealed class HistoryShutdownParticipant : IHostShutdownParticipant
{
    private readonly object _cleanupGate = new();
    private readonly object _quiesceGate = new();
    private readonly IHistoryLifecycle _lifecycle;
    private Task? _cleanupTask;
    private Task? _quiesceTask;

    public HistoryShutdownParticipant(IHistoryLifecycle lifecycle)
    {
        _lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
    }

    public string Name => "stage-09-history";

    public Task QuiesceAsync(HostShutdownContext context)
    {
        // A null context throws before the lock, so nothing is cached and a later valid call still
        // starts the phase.
        ArgumentNullException.ThrowIfNull(context);
        lock (_quiesceGate)
        {
            return _quiesceTask ??= Invoke(() => _lifecycle.QuiesceAsync(context.CancellationToken));
        }
    }

    public Task CleanupAsync(HostShutdownContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        lock (_cleanupGate)
        {
            return _cleanupTask ??= Invoke(() => _lifecycle.CleanupAsync(context.CancellationToken));
        }
    }

    /// <summary>
    /// A synchronous throw from the lifecycle becomes a faulted task, so it is cached like any
    /// other outcome. Repeated calls then return the same failure instead of calling the lifecycle
    /// again.
    /// </summary>
    private static Task Invoke(Func<Task> action)
    {
        try
        {
            return action();
        }
        catch (Exception exception)
        {
            return Task.FromException(exception);
        }
    }
}
