/*
 * Immutable record of one history change: optional record ID and row version, kind, and query
 * revision.
 */
namespace Mivatro.Application;

public sealed record HistoryChange(
    HistoryRecordId? RecordId,
    long? NewRowVersion,
    HistoryChangeKind Kind,
    long QueryRevision);
