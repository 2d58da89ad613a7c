/*
 * Builds a deferred write that marks a pending delivery observation as unavailable and makes its
 * history record visible again, all in one SQLite transaction. The returned delegate runs later
 * with a connection and token. It first claims the delivery row for the given generation, then
 * updates the record owned by that user and owner generation, then bumps the user's query revision
 * before committing. Losing the delivery row gives a conflict result, while a record mismatch
 * after a successful claim throws, so nothing is committed.
 */
using Microsoft.Data.Sqlite;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
{
    private Func<SqliteConnection, CancellationToken, Task<HistoryFactWriteResult>> ExpireDelivery(
        HistoryDeliveryMetadata metadata)
    {
        return async (connection, token) =>
        {
            // Passing deferred false starts an immediate transaction, which takes the write lock
            // before the first statement rather than when the first write runs.
            await using var transaction = connection.BeginTransaction(deferred: false);

            await using (var delivery = connection.CreateCommand())
            {
                delivery.Transaction = transaction;
                delivery.CommandText = """
                    UPDATE history_delivery
                    SET ObservationState = 'DeliveryObservationUnavailable',
                        ResolvedAtUtcMs = $resolvedAtUtcMs,
                        RowVersion = RowVersion + 1
                    WHERE HistoryRecordId = $recordId
                      AND DeliveryGeneration = $deliveryGeneration
                      AND ObservationState = 'Pending';
                    """;
                delivery.Parameters.AddWithValue(
                    "$resolvedAtUtcMs",
                    ToUnixMilliseconds(_timeProvider.GetUtcNow()));
                delivery.Parameters.AddWithValue(
                    "$recordId",
                    CanonicalId(metadata.Operation.RecordId.Value));
                delivery.Parameters.AddWithValue(
                    "$deliveryGeneration",
                    metadata.DeliveryGeneration);

                // The WHERE clause matches only a Pending row of this exact generation, so zero
                // rows means it was already resolved or superseded; returning Conflict leaves the
                // transaction uncommitted, and disposal discards it.
                if (await delivery.ExecuteNonQueryAsync(token).ConfigureAwait(false) != 1)
                {
                    return HistoryFactWriteResult.Conflict;
                }
            }

            await using (var record = connection.CreateCommand())
            {
                record.Transaction = transaction;
                record.CommandText = """
                    UPDATE history_records
                    SET RecordState = 'Visible',
                        UpdatedAtUtcMs = $updatedAtUtcMs,
                        RowVersion = RowVersion + 1
                    WHERE HistoryRecordId = $recordId
                      AND UserId = $userId
                      AND OwnerGeneration = $ownerGeneration
                      AND RecordState = 'AwaitingDelivery';
                    """;
                record.Parameters.AddWithValue(
                    "$updatedAtUtcMs",
                    ToUnixMilliseconds(_timeProvider.GetUtcNow()));
                record.Parameters.AddWithValue(
                    "$recordId",
                    CanonicalId(metadata.Operation.RecordId.Value));
                record.Parameters.AddWithValue("$userId", metadata.Operation.UserId);
                record.Parameters.AddWithValue(
                    "$ownerGeneration",
                    metadata.Operation.OwnerGeneration);

                // After the delivery row is claimed, the record must still be AwaitingDelivery for
                // the same user and owner generation; otherwise the exception stops the commit.
                if (await record.ExecuteNonQueryAsync(token).ConfigureAwait(false) != 1)
                {
                    throw new HistoryStorageValidationException("DeliveryExpirePostcondition");
                }
            }

            // The revision bump shares the transaction, so it commits or rolls back together with
            // both updates.
            await IncrementQueryRevisionAsync(
                    connection,
                    transaction,
                    metadata.Operation.UserId,
                    _timeProvider.GetUtcNow(),
                    token)
                .ConfigureAwait(false);

            await transaction.CommitAsync(token).ConfigureAwait(false);
            return HistoryFactWriteResult.Applied;
        };
    }
}
