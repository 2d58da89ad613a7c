/*
 * Marks a history record's Ready audio as Unavailable in one SQLite transaction, guarded by
 * optimistic row versions on both the audio row and its owning record. When the guarded update
 * matches, the record's version and timestamp are bumped, an audio-only deletion job is upserted,
 * the account's query revision is incremented and the policy is reread so the caller gets the new
 * revision. If the audio update does not match, Changed is returned without committing, so
 * disposing the transaction rolls it back.
 */
using Microsoft.Data.Sqlite;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
{
    private async Task<AudioInvalidationResult> WriteReadyAudioInvalidationAsync(
        SqliteConnection connection,
        AudioReadLeaseState state,
        HistoryAudioInvalidationReason reason,
        CancellationToken ct)
    {
        // A single timestamp is taken so the audio row, the record row, the deletion job and the
        // revision bump all carry the same instant.
        var now = _timeProvider.GetUtcNow();
        // Passing false makes the transaction non-deferred, so the write lock is taken at BEGIN
        // rather than at the first UPDATE.
        await using var transaction = connection.BeginTransaction(false);

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Every format and verification column is cleared so no stale length or hash survives.
            // The row matches only if the audio is still Ready at the caller's audio version and
            // the record still passes the user-operable predicate at the caller's record version.
            command.CommandText = $"""
                UPDATE history_audio AS a
                SET AudioState = 'Unavailable',
                    FormatCode = NULL,
                    VerifiedByteLength = NULL,
                    VerifiedLastChunkSequence = NULL,
                    ContentSha256 = NULL,
                    UnavailableReason = $reason,
                    UpdatedAtUtcMs = $updatedAtUtcMs,
                    RowVersion = RowVersion + 1
                WHERE a.HistoryRecordId = $recordId
                  AND a.RowVersion = $audioRowVersion
                  AND a.AudioState = 'Ready'
                  AND EXISTS (
                      SELECT 1
                      FROM history_records AS r
                      WHERE {UserOperablePredicate}
                       AND r.HistoryRecordId = a.HistoryRecordId
                       AND r.RowVersion = $recordRowVersion);
                """;
            command.Parameters.AddWithValue("$userId", state.Account.UserId);
            command.Parameters.AddWithValue("$recordId", CanonicalId(state.Audio.RecordId.Value));
            command.Parameters.AddWithValue("$recordRowVersion", state.Audio.RecordRowVersion);
            command.Parameters.AddWithValue("$audioRowVersion", state.Audio.AudioRowVersion);
            command.Parameters.AddWithValue("$reason", reason.ToString());
            command.Parameters.AddWithValue("$updatedAtUtcMs", ToUnixMilliseconds(now));
            // Any row count other than one is reported as Changed, for example when another writer
            // already bumped either version.
            if (await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
            {
                return AudioInvalidationResult.Changed;
            }
        }

        await using (var recordCommand = connection.CreateCommand())
        {
            recordCommand.Transaction = transaction;
            recordCommand.CommandText = """
                UPDATE history_records
                SET UpdatedAtUtcMs = $updatedAtUtcMs,
                    RowVersion = RowVersion + 1
                WHERE HistoryRecordId = $recordId
                  AND UserId = $userId
                  AND RowVersion = $recordRowVersion;
                """;
            recordCommand.Parameters.AddWithValue("$userId", state.Account.UserId);
            recordCommand.Parameters.AddWithValue("$recordId", CanonicalId(state.Audio.RecordId.Value));
            recordCommand.Parameters.AddWithValue("$recordRowVersion", state.Audio.RecordRowVersion);
            recordCommand.Parameters.AddWithValue("$updatedAtUtcMs", ToUnixMilliseconds(now));
            // The first statement already confirmed this version inside the same transaction, so a
            // miss here breaks an invariant and throws instead of returning Changed.
            if (await recordCommand.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
            {
                throw new HistoryStorageValidationException("AudioInvalidationRecordPostcondition");
            }
        }

        await UpsertAudioOnlyDeletionJobAsync(
                connection,
                transaction,
                state.Account.UserId,
                state.Audio.RecordId.Value,
                now,
                ct)
            .ConfigureAwait(false);
        await IncrementQueryRevisionAsync(connection, transaction, state.Account.UserId, now, ct)
            .ConfigureAwait(false);
        // The policy is read after the increment and inside the transaction, so its QueryRevision
        // includes this write. A missing account aborts the transaction.
        var policy = await ReadPolicyAsync(
                connection,
                transaction,
                state.Account.UserId,
                ct)
            .ConfigureAwait(false)
            ?? throw new HistoryStorageValidationException("AccountMissing");

        await transaction.CommitAsync(ct).ConfigureAwait(false);
        // The returned version matches the record update above. For example, a caller holding 7
        // gets back 8. The checked arithmetic throws rather than wrapping at long.MaxValue.
        return new AudioInvalidationResult(
            true,
            checked(state.Audio.RecordRowVersion + 1L),
            policy.QueryRevision);
    }
}
