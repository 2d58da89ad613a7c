/*
 * Adapts the dictionary learning lifecycle to host shutdown, starting quiesce and cleanup at most
 * once each and returning that same task to every later caller.
 */
using Mivatro.Application;

namespace Mivatro.Desktop;

internal sealed class DictionaryLearningShutdownParticipant : IHostShutdownParticipant
{
    private readonly IDictionaryLearningLifecycle _lifecycle;
    private readonly object _sync;
    private Task? _quiesce;
    private Task? _cleanup;

    public DictionaryLearningShutdownParticipant(IDictionaryLearningLifecycle lifecycle)
    {
        _lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
        _sync = new object();
    }

    public string Name => "stage-10-dictionary";

    public Task QuiesceAsync(HostShutdownContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The lock around ??= makes concurrent callers share the first task; only the first
        // context's token reaches the lifecycle.
        lock (_sync)
            return _quiesce ??= _lifecycle.QuiesceAsync(context.CancellationToken);
    }

    public Task CleanupAsync(HostShutdownContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        lock (_sync)
            return _cleanup ??= _lifecycle.CleanupAsync(context.CancellationToken);
    }
}
