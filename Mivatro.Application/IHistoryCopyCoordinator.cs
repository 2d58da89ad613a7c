/*
 * Contract for one cancellable asynchronous copy that takes an account scope and an operation
 * target and returns a HistoryCommandResult.
 */
namespace Mivatro.Application;

public interface IHistoryCopyCoordinator
{
    Task<HistoryCommandResult> CopyAsync(HistoryAccountScope account, HistoryOperationTarget target, CancellationToken cancellationToken);
}
