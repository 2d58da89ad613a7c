/*
 * Contract for one cancellable WAV export that takes an account scope and target and returns a
 * command result.
 */
namespace Mivatro.Application;

public interface IHistoryWavExportCoordinator
{
    Task<HistoryCommandResult> ExportAsync(HistoryAccountScope account, HistoryOperationTarget target, CancellationToken cancellationToken);
}
