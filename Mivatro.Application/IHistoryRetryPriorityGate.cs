/*
 * A gate admits retry operations by operation id through an asynchronous admission result. A lease
 * is asynchronously disposable and exposes a Preemption cancellation token.
 */
namespace Mivatro.Application;

public interface IHistoryRetryPriorityGate
{
    ValueTask<HistoryRetryPriorityAdmission> TryAcquireAsync(
        Guid operationId,
        CancellationToken cancellationToken);
}

public interface IHistoryRetryPriorityLease : IAsyncDisposable
{
    CancellationToken Preemption
    {
        get;
    }
}
