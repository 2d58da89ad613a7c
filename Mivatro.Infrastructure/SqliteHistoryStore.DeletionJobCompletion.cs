/*
 * Finishes a history deletion job inside one SQLite transaction. It re-reads the job by key and
 * expected row version, removes the job row, and then either deletes the pending record or clears
 * the audio path, depending on scope. It commits and then tells the owning store that a record
 * deletion finished. Two small helpers sit alongside: an ordinal comparison against an expected
 * key/value map, and a holder for recovered ready-commit data.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
{
    private sealed partial class DeletionJobCompletion
    {
        internal async Task<HistoryStorageWriteResult> CompleteDeletionJobAsync(SqliteConnection connection, CancellationToken token)
        {
            // One transaction covers the identity check, the job removal and the record or audio
            // change, so they take effect together or not at all.
            await using var transaction = connection.BeginTransaction(false);
            var attemptIdentity = await ReadDeletionJobIdentityAsync(
                    connection,
                    transaction,
                    jobKey,
                    expectedRowVersion,
                    token)
                .ConfigureAwait(false);
            // A missing identity (the job is gone or its row version moved) or a retention-sweep
            // scope returns Stale with "JobChanged"; the transaction is disposed uncommitted, so
            // nothing is written.
            if (attemptIdentity is null || attemptIdentity.Scope == HistoryStorageDeletionScope.RetentionSweep)
            {
                return new HistoryStorageWriteResult(HistoryStorageWriteResultKind.Stale, FailureCode: "JobChanged");
            }

            await using (var deleteJob = connection.CreateCommand())
            {
                deleteJob.Transaction = transaction;
                deleteJob.CommandText = "DELETE FROM history_deletion_jobs WHERE JobKey = $jobKey;";
                deleteJob.Parameters.AddWithValue("$jobKey", jobKey);
                await deleteJob.ExecuteNonQueryAsync(token).ConfigureAwait(false);
            }
            // The job row is already deleted at this point. If AttemptId is null, neither branch
            // runs and only the job row goes away.
            if (attemptIdentity.Scope == HistoryStorageDeletionScope.RecordAndAudio && attemptIdentity.AttemptId.HasValue)
            {
                await using var deleteRecord = connection.CreateCommand();
                deleteRecord.Transaction = transaction;
                deleteRecord.CommandText = "DELETE FROM history_records\nWHERE HistoryRecordId = $recordId AND RecordState = 'DeletePending';";
                deleteRecord.Parameters.AddWithValue("$recordId", CanonicalId(attemptIdentity.AttemptId.Value));
                // Exactly one row must match. Zero means the record was not in DeletePending, and
                // throwing here leaves the transaction uncommitted, so the job deletion rolls back
                // too.
                if (await deleteRecord.ExecuteNonQueryAsync(token).ConfigureAwait(false) != 1)
                {
                    throw new HistoryStorageValidationException("DeletionPostcondition");
                }
            }
            else if (attemptIdentity.Scope == HistoryStorageDeletionScope.AudioOnly && attemptIdentity.AttemptId.HasValue)
            {
                await using var markAudio = connection.CreateCommand();
                markAudio.Transaction = transaction;
                // Only audio already marked Unavailable is touched. Incrementing RowVersion lets
                // writers holding the old version see that the row changed.
                markAudio.CommandText = "UPDATE history_audio\nSET RelativePath = NULL,\n    UpdatedAtUtcMs = $updatedAtUtcMs,\n    RowVersion = RowVersion + 1\nWHERE HistoryRecordId = $recordId AND AudioState = 'Unavailable';";
                markAudio.Parameters.AddWithValue("$updatedAtUtcMs", ToUnixMilliseconds(completedAt));
                markAudio.Parameters.AddWithValue("$recordId", CanonicalId(attemptIdentity.AttemptId.Value));
                if (await markAudio.ExecuteNonQueryAsync(token).ConfigureAwait(false) != 1)
                {
                    throw new HistoryStorageValidationException("DeletionPostcondition");
                }
            }
            await transaction.CommitAsync(token).ConfigureAwait(false);
            // The store is notified only after the commit succeeds, so it never reflects a
            // deletion that was rolled back.
            if (attemptIdentity.Scope == HistoryStorageDeletionScope.RecordAndAudio && attemptIdentity.AttemptId.HasValue)
            {
                store.CompletePendingDeletion(attemptIdentity.AttemptId.Value);
            }
            return new HistoryStorageWriteResult(HistoryStorageWriteResultKind.Committed);
        }
    }
    private sealed class ExpectedValueMismatch
    {
        /// <summary>
        /// Must be assigned before DiffersFromExpected is called.
        /// </summary>
        public Dictionary<string, string> expected = null!;
        internal bool DiffersFromExpected(KeyValuePair<string, string> pair)
            {
                // A pair differs when its key is absent or its value fails an ordinal,
                // case-sensitive match; for example, ("a","X") against {"a":"x"} differs.
                return !expected.TryGetValue(pair.Key, out var actual) || !string.Equals(pair.Value, actual, StringComparison.Ordinal);
            }
    }
    private sealed partial class RecoveredReadyCommit
    {
        public HistoryRecoveryCandidate candidate = null!;
        public byte[] contentSha256 = null!;
        public DateTimeOffset recoveredAtUtc;
    }
}
