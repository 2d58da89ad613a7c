using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>
/// Adapts the delivery-domain lifecycle into the host's ordered graceful-shutdown and final
/// cleanup phases. Quiescence happens after delivery admission stops but before the runtime's
/// typed-effect owner shuts down; cleanup remains a separate final reclamation phase.
/// </summary>
internal sealed class TextDeliveryShutdownParticipant(ITextDeliveryLifecycle lifecycle)
    : IHostShutdownParticipant
{
    /// <summary>
    /// Quiesce and cleanup have separate locks so a slow quiesce call cannot block the start of
    /// cleanup.
    /// </summary>
    private readonly object _cleanupGate = new();
    private readonly object _quiesceGate = new();
    private readonly ITextDeliveryLifecycle _lifecycle =
        lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
    private Task? _cleanupTask;
    private Task? _quiesceTask;

    public string Name => "stage-08-text-delivery";

    /// <summary>
    /// Idempotent. The first caller starts the lifecycle quiesce, and every later caller gets the
    /// same task, even if its token differs.
    /// </summary>
    public Task QuiesceAsync(HostShutdownContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        lock (_quiesceGate)
        {
            if (_quiesceTask is not null)
            {
                return _quiesceTask;
            }

            try
            {
                _quiesceTask = _lifecycle.QuiesceAsync(context.CancellationToken);
            }
            catch (Exception exception)
            {
                // A synchronous throw is stored as a faulted task, so repeat calls see the same
                // failure instead of re-running the lifecycle.
                _quiesceTask = Task.FromException(exception);
            }

            return _quiesceTask;
        }
    }

    /// <summary>
    /// Same once-only pattern as quiesce. Cleanup runs at most once, and its outcome is cached for
    /// every later caller.
    /// </summary>
    public Task CleanupAsync(HostShutdownContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        lock (_cleanupGate)
        {
            if (_cleanupTask is not null)
            {
                return _cleanupTask;
            }

            try
            {
                _cleanupTask = _lifecycle.CleanupAsync(context.CancellationToken);
            }
            catch (Exception exception)
            {
                _cleanupTask = Task.FromException(exception);
            }

            return _cleanupTask;
        }
    }
}
