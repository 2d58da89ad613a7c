/*
 * Holds immutable result and request shapes for reading, retaining and changing history.
 * HistoryPage stores summaries and converts them to and from HistoryEntry through its static
 * converters, while the other read results pair a HistoryReadResultKind with an optional payload.
 */
using Mivatro.Domain;

namespace Mivatro.Application;

public sealed record HistoryPage(
    IReadOnlyList<HistoryRecordSummary> Records,
    int TotalCount,
    HistoryCursor? NextCursor,
    long QueryRevision,
    long SnapshotMaxAdmissionSequence)
{
    /// <summary>
    /// Converts each entry to a summary, wraps a non-null cursor string and sets both revision
    /// values to 0; a null entries list throws ArgumentNullException.
    /// </summary>
    public HistoryPage(IReadOnlyList<HistoryEntry> entries, int totalCount, string? nextCursor)
        : this((entries ?? throw new ArgumentNullException(nameof(entries))).Select(HistoryEntry.ToSummary).ToArray(), totalCount, nextCursor is null ? null : new HistoryCursor(nextCursor), 0, 0)
    {
    }

    /// <summary>
    /// Rebuilt from Records on every read, so each access allocates a new array.
    /// </summary>
    public IReadOnlyList<HistoryEntry> Entries => Records.Select(HistoryEntry.FromSummary).ToArray();
}
public sealed record HistoryPageResult(HistoryReadResultKind Kind, HistoryPage? Page = null);
public sealed record HistoryDetailResult(HistoryReadResultKind Kind, HistoryRecordDetail? Detail = null);
public sealed record HistoryRetentionResult(HistoryReadResultKind Kind, HistoryRetentionPolicy? Policy = null, long? PolicyGeneration = null);
public sealed record HistoryCommandResult(
    HistoryCommandStatus Status,
    HistoryRecordSummary? UpdatedRecord = null)
{
    public HistoryDeferredCommand? DeferredCompletion { get; init; }
}
public sealed record HistoryRetentionChange(
    HistoryAccountScope Account,
    HistoryRetentionPolicy Policy,
    bool ConfirmDestructiveChange,
    long ExpectedPolicyGeneration)
{
    /// <summary>
    /// Starts as an empty list when the initializer does not set it.
    /// </summary>
    public IReadOnlyList<HistoryActiveDeletionTarget> ActiveTargets { get; init; } = [];
}
