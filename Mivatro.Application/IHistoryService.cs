/*
 * Facade for history that covers paged search by query with a nullable string cursor, reading and
 * setting the retention policy, per-entry retry, audio download and delete by entry id, and
 * copying arbitrary text. Every method takes a cancellation token.
 */
namespace Mivatro.Application;

public interface IHistoryService
{
    Task<HistoryPage> GetPageAsync(
        string query,
        int pageSize,
        string? cursor,
        CancellationToken cancellationToken);

    Task<HistoryRetentionPolicy> GetRetentionPolicyAsync(CancellationToken cancellationToken);

    Task<HistoryOperationResult> CopyTextAsync(string text, CancellationToken cancellationToken);

    Task<HistoryOperationResult> RetryAsync(Guid entryId, CancellationToken cancellationToken);

    Task<HistoryOperationResult> DownloadAudioAsync(Guid entryId, CancellationToken cancellationToken);

    Task<HistoryOperationResult> DeleteAsync(Guid entryId, CancellationToken cancellationToken);

    /// <summary>
    /// deleteExpiredEntries lets the caller choose whether setting the policy also removes entries
    /// that have already expired.
    /// </summary>
    Task<HistoryOperationResult> SetRetentionPolicyAsync(
        HistoryRetentionPolicy policy,
        bool deleteExpiredEntries,
        CancellationToken cancellationToken);
}
