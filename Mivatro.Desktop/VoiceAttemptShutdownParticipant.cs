using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>
/// Each phase starts the voice-attempt lifecycle call once; the orchestrator and the generic host
/// stop share the same tasks.
/// </summary>
internal sealed class VoiceAttemptShutdownParticipant(IVoiceAttemptLifecycle lifecycle) : IHostShutdownParticipant
{
    private readonly IVoiceAttemptLifecycle _lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
    private readonly object _sync = new();
    /// <summary>
    /// Each task is null until its phase is first requested, then reused by every later caller.
    /// </summary>
    private Task? _quiesce;
    private Task? _cleanup;

    public string Name => "stage-06-voice-attempt";

    public Task QuiesceAsync(HostShutdownContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return Quiesce(context.CancellationToken);
    }

    public Task CleanupAsync(HostShutdownContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return Cleanup(context.CancellationToken);
    }

    internal async Task StopFromGenericHostAsync(CancellationToken cancellationToken)
    {
        // WaitAsync lets the host stop give up waiting when cancelled while the shared task keeps
        // running. Cleanup starts only after quiesce completes.
        await Quiesce(cancellationToken).WaitAsync(cancellationToken).ConfigureAwait(false);
        await Cleanup(cancellationToken).WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private Task Quiesce(CancellationToken cancellationToken)
    {
        lock (_sync)
            return _quiesce ??= Start(() => _lifecycle.QuiesceAsync(cancellationToken));
    }

    private Task Cleanup(CancellationToken cancellationToken)
    {
        lock (_sync)
            return _cleanup ??= Start(() => _lifecycle.CleanupAsync(cancellationToken));
    }

    private static Task Start(Func<Task> call)
    {
        try
        {
            // A synchronous throw becomes a faulted task, so it is cached like any other result
            // and every caller sees the same failure.
            return call();
        }
        catch (Exception exception)
        {
            return Task.FromException(exception);
        }
    }
}
