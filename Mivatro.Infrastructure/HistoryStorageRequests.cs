/*
 * Records carrying a create request and the outcome of a storage write.
 */
namespace Mivatro.Infrastructure;

public sealed record HistoryStorageCreateRecordRequest(
    HistoryStorageRecord Record,
    HistoryStorageAudio Audio,
    HistoryStorageDelivery? Delivery = null);

/// <summary>
/// Only Kind is required; the other fields default to null.
/// </summary>
public sealed record HistoryStorageWriteResult(
    HistoryStorageWriteResultKind Kind,
    long? RowVersion = null,
    long? PolicyGeneration = null,
    long? QueryRevision = null,
    string? FailureCode = null);
