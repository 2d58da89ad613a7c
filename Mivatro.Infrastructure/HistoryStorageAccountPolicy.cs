/*
 * Holds one user's history retention policy alongside its generation and revision counters, update
 * time and row version, with value-based equality as a record.
 */
using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed record HistoryStorageAccountPolicy(
    string UserId,
    HistoryRetentionPolicy RetentionPolicy,
    long PolicyGeneration,
    long QueryRevision,
    DateTimeOffset UpdatedAtUtc,
    long RowVersion);
