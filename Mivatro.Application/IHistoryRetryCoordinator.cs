/*
 * Exposes a retry snapshot alongside account-scoped retry and cancel commands, both returning a
 * HistoryCommandResult. Retry also takes a target and a flag confirming that existing text may be
 * replaced.
 */
namespace Mivatro.Application;

public interface IHistoryRetryCoordinator
{
    HistoryRetrySnapshot Snapshot
        { get; }

    Task<HistoryCommandResult> RetryAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        bool confirmTextReplacement,
        CancellationToken cancellationToken);

    Task<HistoryCommandResult> CancelAsync(
        HistoryAccountScope account,
        CancellationToken cancellationToken);
}
