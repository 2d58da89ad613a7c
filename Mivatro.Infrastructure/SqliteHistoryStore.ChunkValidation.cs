/*
 * Advances the stored audio checkpoint for a history record, but only while the record still
 * belongs to the checkpoint's user and owner generation and its audio is in the Writing state. The
 * identity check and the update run inside one transaction on the caller's connection. An
 * identical checkpoint reports AlreadySaved. A checkpoint whose sequence is not newer, or whose
 * length is shorter, reports ConflictPreserved without writing.
 */
using System.Data;

using Microsoft.Data.Sqlite;

using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
{
    private async Task<HistoryFactWriteResult> ValidateChunkCoreAsync(
        SqliteConnection connection,
        HistoryAudioCheckpoint checkpoint,
        CancellationToken token
    )
    {
        const string Sql = "SELECT r.UserId, r.OwnerGeneration, a.AudioState,\n" +
            "       a.VerifiedByteLength, a.VerifiedLastChunkSequence\nFROM history_records AS r\n" +
            "JOIN history_audio AS a ON a.HistoryRecordId = r.HistoryRecordId\nWHERE r.HistoryRecordId = $recordId;";
        SqliteTransaction? transaction = null;

        try
        {
            transaction = connection.BeginTransaction();

            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = Sql;
            // The record id goes through CanonicalId so it matches the form stored in
            // history_records.
            command.Parameters.AddWithValue("$recordId", CanonicalId(checkpoint.Identity.RecordId.Value));

            await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
            // No row, for example when the record has no history_audio entry, is treated the same
            // as an owner, generation or state mismatch.
            if (!await reader.ReadAsync(token).ConfigureAwait(false) ||
                reader.GetString(0) != checkpoint.Identity.UserId ||
                reader.GetInt64(1) != checkpoint.Identity.OwnerGeneration ||
                reader.GetString(2) != "Writing")
            {
                return HistoryFactWriteResult.ConflictPreserved;
            }

            var verifiedLength = reader.GetInt64(3);
            var verifiedSequence = reader.GetInt64(4);
            // The reader is released before the update command runs on the same connection and
            // transaction.
            await reader.DisposeAsync().ConfigureAwait(false);

            // A retried write of the stored length and sequence, such as 4096 bytes at chunk 3, is
            // idempotent.
            if (verifiedLength == checkpoint.DurableByteLength &&
                verifiedSequence == checkpoint.LastChunkSequence)
            {
                return HistoryFactWriteResult.AlreadySaved;
            }

            // If the stored checkpoint is 4096 bytes at chunk 3, then 4096 at chunk 4 passes. Both
            // 2048 at chunk 5 and 8192 at chunk 3 conflict.
            if (verifiedLength > checkpoint.DurableByteLength ||
                verifiedSequence >= checkpoint.LastChunkSequence)
            {
                return HistoryFactWriteResult.ConflictPreserved;
            }

            HistoryFactWriteResult result;
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                // The update repeats the Writing condition and bumps RowVersion, so other writers
                // that compare versions can see the change.
                update.CommandText = "UPDATE history_audio\nSET RelativePath = $relativePath,\n" +
                    "    FormatCode = $formatCode,\n    VerifiedByteLength = $length,\n" +
                    "    VerifiedLastChunkSequence = $sequence,\n    UpdatedAtUtcMs = $updatedAtUtcMs,\n" +
                    "    RowVersion = RowVersion + 1\nWHERE HistoryRecordId = $recordId AND AudioState = 'Writing';";
                update.Parameters.AddWithValue("$relativePath", checkpoint.RelativePath);
                update.Parameters.AddWithValue("$formatCode", checkpoint.Format.ToString());
                update.Parameters.AddWithValue("$length", checkpoint.DurableByteLength);
                update.Parameters.AddWithValue("$sequence", checkpoint.LastChunkSequence);
                update.Parameters.AddWithValue(
                    "$updatedAtUtcMs",
                    ToUnixMilliseconds(_timeProvider.GetUtcNow())
                );
                update.Parameters.AddWithValue("$recordId", CanonicalId(checkpoint.Identity.RecordId.Value));
                await update.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                await transaction.CommitAsync(token).ConfigureAwait(false);
                result = HistoryFactWriteResult.Saved;
            }
            return result;
        }
        finally
        {
            // On early returns and exceptions nothing is committed, so disposing the transaction
            // rolls back.
            if (transaction is not null)
            {
                await transaction.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
