/*
 * Commits a retry result to SQLite as one guarded write, using the operation's state and commit
 * values. CommitAsync re-reads the record joined to its audio, requiring the expected record and
 * audio RowVersions and a Ready audio state; a miss returns Changed. It then runs an UPDATE with
 * the same guards, bumps the user's query revision, reads the account policy and commits. Only
 * after commit does it build the summary returned with the policy's query revision. Any early
 * return or exception leaves the transaction uncommitted.
 */
using System;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
{
    private sealed partial class RetryCommitOperation
    {
        internal async Task<RetryCommitResult> CommitAsync(
            SqliteConnection connection,
            CancellationToken token)
        {
            // Passing false asks Microsoft.Data.Sqlite for an immediate transaction, so the write
            // lock is taken before the validation read rather than at the first write.
            await using var transaction = connection.BeginTransaction(false);

            await using var validation = connection.CreateCommand();
            validation.Transaction = transaction;
            validation.CommandText =
                "SELECT r.EffectiveText, r.Stage6Outcome, r.Stage6FailureCode,\n" +
                "       r.HistoryRecoveryCode, r.CreatedAtUtcMs, a.VerifiedByteLength\n" +
                "FROM history_records AS r\n" +
                "JOIN history_audio AS a ON a.HistoryRecordId = r.HistoryRecordId\n" +
                "WHERE " + UserOperablePredicate + " AND r.HistoryRecordId = $recordId\n" +
                " AND r.RowVersion = $recordRowVersion\n" +
                " AND a.RowVersion = $audioRowVersion\n" +
                " AND a.AudioState = 'Ready';";
            validation.Parameters.AddWithValue("$userId",
                state.Account.UserId);
            validation.Parameters.AddWithValue("$recordId",
                CanonicalId(state.Audio.RecordId.Value));
            validation.Parameters.AddWithValue("$recordRowVersion",
                state.Audio.RecordRowVersion);
            validation.Parameters.AddWithValue("$audioRowVersion",
                state.Audio.AudioRowVersion);
            await using var valid = await validation.ExecuteReaderAsync(token)
                .ConfigureAwait(false);
            // No row covers several cases at once: the record is missing or not operable for this
            // user, either RowVersion has moved, or the audio is no longer Ready. All are reported
            // as Changed rather than as an error.
            if (!await valid.ReadAsync(token).ConfigureAwait(false))
            {
                return RetryCommitResult.Changed;
            }
            var actualText = NullableString(valid, 0);
            var previousOutcome = valid.IsDBNull(1)
                ? (HistoryAttemptOutcome?)null
                : Enum.Parse<HistoryAttemptOutcome>(valid.GetString(1));
            var previousFailure = valid.IsDBNull(2)
                ? (HistoryAttemptFailureCode?)null
                : Enum.Parse<HistoryAttemptFailureCode>(valid.GetString(2));
            var previousRecovery = valid.IsDBNull(3)
                ? (HistoryRecoveryCode?)null
                : Enum.Parse<HistoryRecoveryCode>(valid.GetString(3));
            var createdAt = FromUnixMilliseconds(valid.GetInt64(4));
            var byteLength = valid.GetInt64(5);
            // The reader is closed here, before the UPDATE runs on the same connection and
            // transaction.
            await valid.DisposeAsync().ConfigureAwait(false);
            // Only Completed and RecoveryCleared replace the text. For any other outcome the
            // stored text is kept, and the CASE expressions below leave the text columns as they
            // are.
            var replacesText = commit.Outcome is HistoryRetryOutcome.Completed
                or HistoryRetryOutcome.RecoveryCleared;
            var text = replacesText ? commit.Text : actualText;
            // This mirrors the UPDATE's RowVersion + 1 for the summary; for example, an expected
            // version of 7 yields 8. checked makes an overflow throw before any row is written.
            var updatedRevision =
                checked(state.Audio.RecordRowVersion + 1);

            await using var guarded = connection.CreateCommand();
            guarded.Transaction = transaction;
            guarded.CommandText =
                "UPDATE history_records\n" +
                "SET EffectiveText = CASE WHEN $replacesText = 1\n" +
                "        THEN $effectiveText ELSE EffectiveText END,\n" +
                "    TextOrigin = CASE WHEN $replacesText = 1\n" +
                "        THEN 'HistoryRetry' ELSE TextOrigin END,\n" +
                "    TextSource = CASE WHEN $replacesText = 1\n" +
                "        THEN $textSource ELSE TextSource END,\n" +
                "    SearchTextNormalized = CASE WHEN $replacesText = 1\n" +
                "        THEN $searchTextNormalized ELSE SearchTextNormalized END,\n" +
                "    UpdatedAtUtcMs = $updatedAtUtcMs,\n" +
                "    RetryCommittedCount = RetryCommittedCount + 1,\n" +
                "    LastRetryCompletedAtUtcMs = $completedAtUtcMs,\n" +
                "    LastRetryOutcome = $retryOutcome,\n" +
                "    RowVersion = RowVersion + 1\n" +
                "WHERE HistoryRecordId = $recordId\n" +
                "  AND UserId = $userId\n" +
                "  AND RowVersion = $recordRowVersion\n" +
                "  AND EXISTS (\n" +
                "      SELECT 1 FROM history_audio AS a\n" +
                "      WHERE a.HistoryRecordId = history_records.HistoryRecordId\n" +
                "        AND a.RowVersion = $audioRowVersion\n" +
                "        AND a.AudioState = 'Ready');";
            guarded.Parameters.AddWithValue("$replacesText",
                replacesText ? 1 : 0);
            // When the text is not being replaced, this still binds the stored text, but the CASE
            // ignores it.
            AddParameter(guarded, "$effectiveText", text);
            AddParameter(guarded, "$textSource",
                replacesText ? commit.Outcome.ToString() : null);
            AddParameter(guarded, "$searchTextNormalized",
                replacesText ? NormalizeSearch(text) : null);
            // UpdatedAtUtcMs and LastRetryCompletedAtUtcMs both receive the same completion
            // instant.
            guarded.Parameters.AddWithValue("$updatedAtUtcMs",
                ToUnixMilliseconds(commit.CompletedAtUtc));
            guarded.Parameters.AddWithValue("$completedAtUtcMs",
                ToUnixMilliseconds(commit.CompletedAtUtc));
            guarded.Parameters.AddWithValue("$retryOutcome", commit.Outcome.ToString());
            guarded.Parameters.AddWithValue("$recordId",
                CanonicalId(state.Audio.RecordId.Value));
            guarded.Parameters.AddWithValue("$userId",
                state.Account.UserId);
            guarded.Parameters.AddWithValue("$recordRowVersion",
                state.Audio.RecordRowVersion);
            guarded.Parameters.AddWithValue("$audioRowVersion",
                state.Audio.AudioRowVersion);
            // The WHERE clause repeats the validation guards, so anything other than exactly one
            // affected row is treated as a concurrent change. Returning here skips CommitAsync,
            // and disposing the transaction discards the write.
            if (await guarded.ExecuteNonQueryAsync(token).ConfigureAwait(false) != 1)
            {
                return RetryCommitResult.Changed;
            }
            // The query revision is bumped inside the same transaction, so it commits or rolls
            // back together with the record update.
            await IncrementQueryRevisionAsync(
                connection, transaction, state.Account.UserId,
                commit.CompletedAtUtc, token).ConfigureAwait(false);
            var policy = await ReadPolicyAsync(
                connection, transaction, state.Account.UserId, token)
                .ConfigureAwait(false);
            // Throwing here happens before commit, so the record update and the revision bump are
            // both discarded.
            if (policy is null)
            {
                throw new HistoryStorageValidationException("AccountMissing");
            }
            await transaction.CommitAsync(token).ConfigureAwait(false);
            // The attempt outcome, failure and recovery fields are not touched by the UPDATE, so
            // the values read during validation are still current.
            var updated = BuildSummary(
                state.Audio.RecordId.Value, updatedRevision, text,
                previousOutcome, previousFailure, previousRecovery,
                commit.Outcome, HistoryAudioState.Ready, byteLength,
                createdAt);
            // The QueryRevision is read after the increment in this transaction, so it includes
            // this commit's bump.
            return new RetryCommitResult(HistoryCommandStatus.Completed,
                updated, policy.QueryRevision);
        }
    }

    /// <summary>
    /// Holds a checkpoint and the owning store in two public mutable fields with no behaviour of
    /// its own.
    /// </summary>
    private sealed class CheckpointWriteOperation
    {
        public HistoryAudioCheckpoint checkpoint;
        public SqliteHistoryStore store;
    }
}
