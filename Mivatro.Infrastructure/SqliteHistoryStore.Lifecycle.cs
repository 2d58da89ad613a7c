/*
 * Records the final audio outcome of a history record in the SQLite store. It first checks that an
 * unavailable reason is given exactly when the state is Unavailable. Then, inside one transaction,
 * it confirms the record still belongs to the caller's user and owner generation and treats a
 * request that already matches the stored row as idempotent. Audio is moved only out of the
 * Writing state; afterwards an audio-only deletion job may be queued and, for visible records, the
 * user's query revision is bumped before commit and a maintenance signal. Only the write result
 * reaches the caller, although the lambda also computes visibility and the new revision.
 */
using Microsoft.Data.Sqlite;
using Mivatro.Application;
using Mivatro.Domain;

namespace Mivatro.Infrastructure;

public sealed partial class SqliteHistoryStore
{
    public async ValueTask<HistoryFactWriteResult> FinalizeAudioAsync(
        HistoryAudioFinalization finalization,
        CancellationToken cancellationToken = default)
    {
        // Unavailable without a reason, or any other state with a reason, is rejected before a
        // connection is opened.
        ArgumentNullException.ThrowIfNull(finalization);
        if (finalization.State == HistoryAudioState.Unavailable &&
            finalization.UnavailableReason is null)
        {
            return HistoryFactWriteResult.InvalidRequest;
        }
        if (finalization.State != HistoryAudioState.Unavailable &&
            finalization.UnavailableReason is not null)
        {
            return HistoryFactWriteResult.InvalidRequest;
        }

        Func<SqliteConnection, CancellationToken, Task<(HistoryFactWriteResult, bool, long)>> finalize =
            async (connection, token) =>
            {
                try
                {
                    // A non-deferred transaction begins immediately and takes the write lock up
                    // front, so the read, the checks and the update below are not interleaved with
                    // another writer's changes.
                    await using var transaction = connection.BeginTransaction(deferred: false);
                    await using var read = connection.CreateCommand();
                    read.Transaction = transaction;
                    read.CommandText = """
                        SELECT r.UserId, r.OwnerGeneration, r.RecordState,
                               a.AudioState, a.RelativePath, a.FormatCode,
                               a.VerifiedByteLength, a.VerifiedLastChunkSequence,
                               a.ContentSha256, a.UnavailableReason
                        FROM history_records AS r
                        JOIN history_audio AS a
                          ON a.HistoryRecordId = r.HistoryRecordId
                        WHERE r.HistoryRecordId = $recordId;
                        """;
                    read.Parameters.AddWithValue(
                        "$recordId",
                        CanonicalId(finalization.Identity.RecordId.Value));
                    await using var reader = await read
                        .ExecuteReaderAsync(token)
                        .ConfigureAwait(false);
                    // The inner join means a missing record or a missing audio row yields no row;
                    // that, a different user or a different owner generation all report
                    // StaleGeneration rather than a separate not-found result.
                    if (!await reader.ReadAsync(token)
                            .ConfigureAwait(false) ||
                        !string.Equals(
                            reader.GetString(0),
                            finalization.Identity.UserId,
                            StringComparison.Ordinal) ||
                        reader.GetInt64(1) != finalization.Identity.OwnerGeneration)
                    {
                        return (HistoryFactWriteResult.StaleGeneration, false, 0L);
                    }

                    var visible = string.Equals(
                        reader.GetString(2),
                        nameof(HistoryVisibility.Visible),
                        StringComparison.Ordinal);
                    // All needed columns are captured before the reader is closed, because the
                    // update below runs on the same connection and transaction.
                    var alreadyMatches = FinalizationMatches(reader, finalization);
                    var state = reader.GetString(3);
                    await reader.DisposeAsync().ConfigureAwait(false);
                    // The match check runs before the Writing check, so repeating an already
                    // applied finalization succeeds as Idempotent instead of failing as Conflict
                    // once the state has left Writing.
                    if (alreadyMatches)
                    {
                        return (HistoryFactWriteResult.Idempotent, false, 0L);
                    }

                    if (!string.Equals(
                            state,
                            nameof(HistoryAudioState.Writing),
                            StringComparison.Ordinal))
                    {
                        return (HistoryFactWriteResult.Conflict, false, 0L);
                    }

                    // The WHERE clause repeats the Writing condition, so the update touches either
                    // one row or none; none is reported below as StaleGeneration.
                    await using var update = connection.CreateCommand();
                    update.Transaction = transaction;
                    update.CommandText = """
                        UPDATE history_audio
                        SET AudioState = $state,
                            RelativePath = $relativePath,
                            FormatCode = $formatCode,
                            VerifiedByteLength = $verifiedByteLength,
                            VerifiedLastChunkSequence = $verifiedLastChunkSequence,
                            ContentSha256 = $contentSha256,
                            UnavailableReason = $unavailableReason,
                            UpdatedAtUtcMs = $updatedAtUtcMs,
                            RowVersion = RowVersion + 1
                        WHERE HistoryRecordId = $recordId AND AudioState = 'Writing';
                        """;
                    AddParameter(update, "$state", finalization.State.ToString());
                    AddParameter(update, "$relativePath", finalization.RelativePath);
                    AddParameter(
                        update,
                        "$formatCode",
                        finalization.Format?.ToString());
                    AddParameter(
                        update,
                        "$verifiedByteLength",
                        finalization.VerifiedByteLength);
                    AddParameter(
                        update,
                        "$verifiedLastChunkSequence",
                        finalization.VerifiedLastChunkSequence);
                    // An empty hash is stored as NULL rather than as a zero-length blob.
                    AddParameter(
                        update,
                        "$contentSha256",
                        finalization.ContentSha256.IsEmpty
                            ? null
                            : finalization.ContentSha256.ToArray());
                    AddParameter(
                        update,
                        "$unavailableReason",
                        finalization.UnavailableReason?.ToString());
                    // The update time is stored as Unix milliseconds taken from the injected time
                    // provider.
                    AddParameter(
                        update,
                        "$updatedAtUtcMs",
                        ToUnixMilliseconds(_timeProvider.GetUtcNow()));
                    AddParameter(
                        update,
                        "$recordId",
                        CanonicalId(finalization.Identity.RecordId.Value));
                    if (await update.ExecuteNonQueryAsync(token)
                            .ConfigureAwait(false) != 1)
                    {
                        return (HistoryFactWriteResult.StaleGeneration, false, 0L);
                    }

                    // Unavailable with a relative path means audio was stored under that path; the
                    // deletion job is queued in the same transaction, so it commits or rolls back
                    // together with the state change.
                    if (finalization.State == HistoryAudioState.Unavailable &&
                        finalization.RelativePath is not null)
                    {
                        await UpsertAudioOnlyDeletionJobAsync(
                                connection,
                                transaction,
                                finalization.Identity.UserId,
                                finalization.Identity.RecordId.Value,
                                _timeProvider.GetUtcNow(),
                                token)
                            .ConfigureAwait(false);
                    }

                    // The revision stays 0 for records that are not visible, and also when no
                    // policy row is read back.
                    long totalizedRevision = 0;
                    if (visible)
                    {
                        await IncrementQueryRevisionAsync(
                                connection,
                                transaction,
                                finalization.Identity.UserId,
                                _timeProvider.GetUtcNow(),
                                token)
                            .ConfigureAwait(false);
                        // Same transaction, exact just-incremented revision — no
                        // second-connection read.
                        var policyAfter = await ReadPolicyAsync(
                                connection,
                                transaction,
                                finalization.Identity.UserId,
                                token)
                            .ConfigureAwait(false);
                        totalizedRevision = policyAfter?.QueryRevision ?? 0L;
                    }
                    // Maintenance is signalled only after a successful commit; every earlier
                    // return leaves the transaction uncommitted when it is disposed.
                    await transaction.CommitAsync(token)
                        .ConfigureAwait(false);
                    SignalMaintenanceRequested();
                    return (HistoryFactWriteResult.Inserted, visible, totalizedRevision);
                }
                catch (SqliteException exception) when (IsConstraint(exception))
                {
                    return (HistoryFactWriteResult.Conflict, false, 0L);
                }
            };

        // The connection is disposed asynchronously when the method returns, after the lambda has
        // finished with it.
        var connection = await OpenOrCreateConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var _ = connection.ConfigureAwait(false);
        var outcome = await finalize(connection, cancellationToken)
            .ConfigureAwait(false);
        // Visibility and the totalized revision are discarded here; callers see only the write
        // result.
        return outcome.Item1;
    }
}
