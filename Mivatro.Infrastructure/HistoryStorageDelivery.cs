/*
 * Immutable record of an attempt's delivery generation and its observation state.
 */
namespace Mivatro.Infrastructure;

/// <summary>
/// ResolvedAtUtc, ObservedAtUtc and CanonicalOutcome may be null.
/// </summary>
public sealed record HistoryStorageDelivery(
    Guid AttemptId,
    long DeliveryGeneration,
    HistoryStorageObservationState ObservationState,
    HistoryStorageCanonicalOutcome? CanonicalOutcome,
    DateTimeOffset RegisteredAtUtc,
    DateTimeOffset? ResolvedAtUtc,
    DateTimeOffset? ObservedAtUtc,
    long RowVersion = 1);
