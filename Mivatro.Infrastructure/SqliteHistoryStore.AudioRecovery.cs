/*
 * Finishes recovery of history audio left in the 'Writing' state, either promoting it to 'Ready'
 * with a content hash or marking it 'Unavailable'. Each method works inside one immediate
 * transaction and uses optimistic concurrency: every guarded UPDATE matches on row versions
 * captured in the candidate. If an UPDATE affects other than exactly one row, another writer got
 * there first, so the method returns without committing and disposal rolls the transaction back.
 * Successful paths raise the user's query revision just before commit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Mivatro.Infrastructure;

public sealed partial class SqliteHistoryStore
{
    /// <summary>
    /// Returns Allowed false with zero revisions when any guard misses; on success it returns the
    /// policy's query revision read after the increment and a record row version derived from the
    /// candidate rather than read back.
    /// </summary>
    private static async Task<(bool Allowed, long QueryRevision, long RecordRowVersion)> TryCompleteRecoveredAudioAsync(
        SqliteConnection connection,
        HistoryRecoveryCandidate candidate,
        byte[] contentSha256,
        DateTimeOffset recoveredAtUtc,
        CancellationToken cancellationToken)
    {
        // Passing false makes the transaction non-deferred, so the write lock is taken at the
        // start rather than at the first write.
        await using (var transaction = connection.BeginTransaction(false))
        {
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                // The guard also compares verified length and last chunk sequence, so audio that
                // changed after the hash was computed is never marked Ready with a stale hash.
                update.CommandText = """
UPDATE history_audio
SET AudioState = 'Ready',
    RelativePath = $relativePath,
    FormatCode = 'PcmS16Le16000MonoV1',
    ContentSha256 = $contentSha256,
    UnavailableReason = NULL,
    UpdatedAtUtcMs = $updatedAtUtcMs,
    RowVersion = RowVersion + 1
WHERE HistoryRecordId = $recordId
  AND AudioState = 'Writing'
  AND RowVersion = $audioRowVersion
  AND VerifiedByteLength = $verifiedByteLength
  AND VerifiedLastChunkSequence = $lastChunkSequence;
""";
                update.Parameters.AddWithValue("$relativePath", ReadyRelativePath(candidate.AttemptId));
                update.Parameters.Add("$contentSha256", SqliteType.Blob).Value = contentSha256;
                update.Parameters.AddWithValue("$updatedAtUtcMs", ToUnixMilliseconds(recoveredAtUtc));
                update.Parameters.AddWithValue("$recordId", CanonicalId(candidate.AttemptId));
                update.Parameters.AddWithValue("$audioRowVersion", candidate.AudioRowVersion);
                update.Parameters.AddWithValue("$verifiedByteLength", candidate.VerifiedByteLength);
                update.Parameters.AddWithValue("$lastChunkSequence", candidate.VerifiedLastChunkSequence);
                // Zero rows means the audio row has already moved on; returning here leaves the
                // transaction uncommitted, so nothing is written.
                if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    return (false, 0, 0);
                }
            }

            // Provisional records become Visible only while Stage6Outcome is still null; every
            // other state is resolved by ResolveRecoveredAwaitingDeliveryAsync.
            if (candidate.RecordState == HistoryStorageRecordState.Provisional)
            {
                await using (var resolve = connection.CreateCommand())
                {
                    resolve.Transaction = transaction;
                    resolve.CommandText = """
UPDATE history_records
SET RecordState = 'Visible',
    HistoryRecoveryCode = 'InterruptedBeforeTerminal',
    ResolvedAtUtcMs = $resolvedAtUtcMs,
    UpdatedAtUtcMs = $updatedAtUtcMs,
    RowVersion = RowVersion + 1
WHERE HistoryRecordId = $recordId
  AND UserId = $userId
  AND RecordState = 'Provisional'
  AND RowVersion = $recordRowVersion
  AND Stage6Outcome IS NULL;
""";
                    AddRecoveryRecordParameters(resolve, candidate, recoveredAtUtc);
                    if (await resolve.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                    {
                        // The audio row has already been updated at this point, but the rollback
                        // discards that change too, so audio and record never diverge.
                        return (false, 0, 0);
                    }
                }
            }
            else
            {
                await ResolveRecoveredAwaitingDeliveryAsync(connection, transaction, candidate, recoveredAtUtc, cancellationToken).ConfigureAwait(false);
            }

            await IncrementQueryRevisionAsync(connection, transaction, candidate.UserId, recoveredAtUtc, cancellationToken).ConfigureAwait(false);
            // If the policy row is missing, the exception leaves the transaction uncommitted,
            // undoing both updates and the revision increment.
            var policy = await ReadPolicyAsync(connection, transaction, candidate.UserId, cancellationToken).ConfigureAwait(false)
                ?? throw new HistoryStorageValidationException("AccountMissing");
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // For a provisional candidate with RecordRowVersion 7 this returns 8, matching the
            // single RowVersion + 1 in the resolve statement.
            return (true, policy.QueryRevision, candidate.RecordRowVersion + 1);
        }
    }

    /// <summary>
    /// Returns false only when the audio guard misses; the delete-pending branch always reports
    /// true.
    /// </summary>
    private static async Task<bool> TryMarkRecoveredAudioUnavailableAsync(
        SqliteConnection connection,
        HistoryRecoveryCandidate candidate,
        DateTimeOffset recoveredAtUtc,
        HistoryStorageAudioUnavailableReason reason,
        CancellationToken cancellationToken)
    {
        await using (var transaction = connection.BeginTransaction(false))
        {
            // A provisional record with no Stage6Outcome is moved to delete-pending as a whole
            // instead of keeping it with unavailable audio; this branch does not raise the query
            // revision itself.
            if (candidate.RecordState == HistoryStorageRecordState.Provisional && !candidate.Stage6Outcome.HasValue)
            {
                await TransitionRecordToDeletePendingAsync(connection, transaction, candidate.UserId, candidate.AttemptId, recoveredAtUtc, cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return true;
            }

            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                // All verification metadata is cleared so an Unavailable row never carries
                // partial-write details, and the guard checks only the row version, not length or
                // sequence.
                update.CommandText = """
UPDATE history_audio
SET AudioState = 'Unavailable',
    FormatCode = NULL,
    VerifiedByteLength = NULL,
    VerifiedLastChunkSequence = NULL,
    ContentSha256 = NULL,
    UnavailableReason = $reason,
    UpdatedAtUtcMs = $updatedAtUtcMs,
    RowVersion = RowVersion + 1
WHERE HistoryRecordId = $recordId
  AND AudioState = 'Writing'
  AND RowVersion = $audioRowVersion;
""";
                // The reason is stored as the enum member name, not its numeric value.
                update.Parameters.AddWithValue("$reason", reason.ToString());
                update.Parameters.AddWithValue("$updatedAtUtcMs", ToUnixMilliseconds(recoveredAtUtc));
                update.Parameters.AddWithValue("$recordId", CanonicalId(candidate.AttemptId));
                update.Parameters.AddWithValue("$audioRowVersion", candidate.AudioRowVersion);
                if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    return false;
                }
            }

            // Queues removal of the audio alone; only AwaitingDelivery records are then resolved,
            // and other record states keep their state.
            await UpsertAudioOnlyDeletionJobAsync(connection, transaction, candidate.UserId, candidate.AttemptId, recoveredAtUtc, cancellationToken).ConfigureAwait(false);
            if (candidate.RecordState == HistoryStorageRecordState.AwaitingDelivery)
            {
                await ResolveRecoveredAwaitingDeliveryAsync(connection, transaction, candidate, recoveredAtUtc, cancellationToken).ConfigureAwait(false);
            }

            await IncrementQueryRevisionAsync(connection, transaction, candidate.UserId, recoveredAtUtc, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
    }
}
