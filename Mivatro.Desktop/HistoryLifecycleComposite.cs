/*
 * Fans the quiesce and cleanup phases out to five history lifecycle components in a fixed order:
 * user operations, retry, WAV export, history, then maintenance. Each phase runs at most once per
 * instance, with its task cached behind its own lock. Every component is called even after an
 * earlier one fails, and the failures are rethrown together when the phase ends. Cleanup first
 * awaits the shared quiesce task, so components are quiesced before any is cleaned up.
 */
using System.Runtime.ExceptionServices;
using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>
/// Coordinates the desktop history lifecycle components, running each phase in a fixed
/// order and collecting the failures.
/// </summary>
internal sealed class HistoryLifecycleComposite : IHistoryLifecycle
{
    private readonly IHistoryLifecycle _history;
    private readonly IHistoryLifecycle _maintenance;
    private readonly IHistoryLifecycle _retry;
    private readonly object _cleanupGate = new();
    private readonly IHistoryLifecycle _userOperations;
    private readonly IHistoryLifecycle _wavExport;
    private readonly object _quiesceGate = new();
    /// <summary>
    /// Cached phase tasks. Once set, they are returned to every later caller, including when they
    /// faulted or were canceled.
    /// </summary>
    private Task? _cleanupTask;
    private Task? _quiesceTask;

    public HistoryLifecycleComposite(
        IHistoryLifecycle userOperations,
        IHistoryLifecycle retry,
        IHistoryLifecycle wavExport,
        IHistoryLifecycle history,
        IHistoryLifecycle maintenance)
    {
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _maintenance = maintenance ?? throw new ArgumentNullException(nameof(maintenance));
        _retry = retry ?? throw new ArgumentNullException(nameof(retry));
        _userOperations = userOperations ?? throw new ArgumentNullException(nameof(userOperations));
        _wavExport = wavExport ?? throw new ArgumentNullException(nameof(wavExport));
    }

    public Task QuiesceAsync(CancellationToken cancellationToken = default)
    {
        lock (_quiesceGate)
        {
            // The first call's token is the one used, and later calls get the same task whatever
            // their token. The core method starts while the lock is held, so its synchronous part
            // up to the first pending await runs under the lock.
            return _quiesceTask ??= QuiesceCoreAsync(cancellationToken);
        }
    }

    public Task CleanupAsync(CancellationToken cancellationToken = default)
    {
        lock (_cleanupGate)
        {
            return _cleanupTask ??= CleanupCoreAsync(cancellationToken);
        }
    }

    private async Task QuiesceCoreAsync(CancellationToken cancellationToken)
    {
        List<Exception>? failures = null;

        await InvokeAsync(() => _userOperations.QuiesceAsync(cancellationToken), exception =>
            (failures ??= []).Add(exception)).ConfigureAwait(false);
        await InvokeAsync(() => _retry.QuiesceAsync(cancellationToken), exception =>
            (failures ??= []).Add(exception)).ConfigureAwait(false);
        await InvokeAsync(() => _wavExport.QuiesceAsync(cancellationToken), exception =>
            (failures ??= []).Add(exception)).ConfigureAwait(false);
        await InvokeAsync(() => _history.QuiesceAsync(cancellationToken), exception =>
            (failures ??= []).Add(exception)).ConfigureAwait(false);
        await InvokeAsync(() => _maintenance.QuiesceAsync(cancellationToken), exception =>
            (failures ??= []).Add(exception)).ConfigureAwait(false);

        ThrowIfFailed(failures, cancellationToken);
    }

    private async Task CleanupCoreAsync(CancellationToken cancellationToken)
    {
        List<Exception>? failures = null;

        // Goes through QuiesceAsync so an earlier or concurrent quiesce is reused rather than
        // repeated. A quiesce failure is recorded and cleanup still continues.
        await InvokeAsync(() => QuiesceAsync(cancellationToken), exception =>
            (failures ??= []).Add(exception)).ConfigureAwait(false);
        await InvokeAsync(() => _userOperations.CleanupAsync(cancellationToken), exception =>
            (failures ??= []).Add(exception)).ConfigureAwait(false);
        await InvokeAsync(() => _retry.CleanupAsync(cancellationToken), exception =>
            (failures ??= []).Add(exception)).ConfigureAwait(false);
        await InvokeAsync(() => _wavExport.CleanupAsync(cancellationToken), exception =>
            (failures ??= []).Add(exception)).ConfigureAwait(false);
        await InvokeAsync(() => _history.CleanupAsync(cancellationToken), exception =>
            (failures ??= []).Add(exception)).ConfigureAwait(false);
        await InvokeAsync(() => _maintenance.CleanupAsync(cancellationToken), exception =>
            (failures ??= []).Add(exception)).ConfigureAwait(false);

        ThrowIfFailed(failures, cancellationToken);
    }

    /// <summary>
    /// Calling action inside the try catches both a synchronous throw from the call and a fault or
    /// cancellation of the returned task.
    /// </summary>
    private static async Task InvokeAsync(Func<Task> action, Action<Exception> recordFailure)
    {
        try
        {
            await action().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            recordFailure(exception);
        }
    }

    private static void ThrowIfFailed(
        IReadOnlyList<Exception>? failures,
        CancellationToken cancellationToken)
    {
        if (failures is null || failures.Count == 0)
        {
            return;
        }

        // Example: with the token canceled and three failures that are all
        // OperationCanceledException, callers see one fresh OperationCanceledException. If any
        // failure is another type, the rules below apply instead.
        if (cancellationToken.IsCancellationRequested &&
            failures.All(exception => exception is OperationCanceledException))
        {
            throw new OperationCanceledException(cancellationToken);
        }

        if (failures.Count == 1)
        {
            // A single failure is rethrown with its original stack trace. Two or more become an
            // AggregateException, which during cleanup may nest the AggregateException from
            // quiesce.
            ExceptionDispatchInfo.Capture(failures[0]).Throw();
        }

        throw new AggregateException(failures);
    }
}
