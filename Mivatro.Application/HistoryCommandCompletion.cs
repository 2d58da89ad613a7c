/*
 * Outcome of a deferred history command and when it settled.
 */
namespace Mivatro.Application;

public sealed record HistoryCommandCompletion(
    HistoryCommandStatus? Status,
    AnalyticsInstant OccurredAt);
