/*
 * Contract with asynchronous quiesce and cleanup steps, each taking an optional cancellation
 * token.
 */
namespace Mivatro.Application;

public interface IHistoryLifecycle
{
    Task QuiesceAsync(CancellationToken cancellationToken = default);

    Task CleanupAsync(CancellationToken cancellationToken = default);
}
