/*
 * Applies a user's requested history retention policy change inside one SQLite transaction. It
 * returns either Committed with the resulting policy generation and query revision, or Conflict
 * with a failure code. The stored account policy is read first and checked against an optional
 * expected generation. A real change then bumps the generation, records a retention sweep if the
 * new policy is shorter, and upserts active deletion targets if it is NeverDelete. Constraint
 * failures become a ConstraintRejected conflict.
 */
using System.Security.Cryptography;
using System.Text.Json;

using Microsoft.Data.Sqlite;
using Mivatro.Application;
using Mivatro.Domain;

namespace Mivatro.Infrastructure;

public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
{
    public async Task<HistoryStorageWriteResult> ApplyRetentionPolicyAsync(HistoryStoragePolicyChangeRequest request, CancellationToken token)
    {
        await using SqliteConnection connection = await OpenOrCreateConnectionAsync(token);

        try
        {
            await using SqliteTransaction transaction = connection.BeginTransaction(false);

            HistoryStorageAccountPolicy? policy = await ReadPolicyAsync(connection, transaction, request.UserId, token)
                .ConfigureAwait(false);
            if (policy is null)
            {
                // Returning before CommitAsync leaves the transaction uncommitted, so disposing it
                // discards the read and nothing is written.
                return new HistoryStorageWriteResult(HistoryStorageWriteResultKind.Conflict, FailureCode: "AccountMissing");
            }

            // A null expected generation skips this check. For example, expected 4 against stored
            // 5 conflicts and reports the current generation and revision so the caller can
            // re-read and retry.
            if (request.ExpectedPolicyGeneration is long expectedGeneration
                && policy.PolicyGeneration != expectedGeneration)
            {
                return new HistoryStorageWriteResult(
                    HistoryStorageWriteResultKind.Conflict,
                    PolicyGeneration: policy.PolicyGeneration,
                    QueryRevision: policy.QueryRevision,
                    FailureCode: "PolicyGenerationChanged");
            }

            // Requesting the policy already in force changes neither counter, but NeverDelete
            // targets are still upserted and committed.
            if (policy.RetentionPolicy == request.NewPolicy)
            {
                if (request.NewPolicy == HistoryRetentionPolicy.NeverDelete)
                {
                    foreach (HistoryStorageActiveDeletionTarget target in request.ActiveTargets ?? [])
                    {
                        await UpsertActiveDeletionTargetAsync(connection, transaction, target, request.EvaluatedAtUtc, token)
                            .ConfigureAwait(false);
                    }
                }

                await transaction.CommitAsync(token).ConfigureAwait(false);
                return new HistoryStorageWriteResult(
                    HistoryStorageWriteResultKind.Committed,
                    PolicyGeneration: policy.PolicyGeneration,
                    QueryRevision: policy.QueryRevision);
            }

            bool shortening = IsPolicyShortening(policy.RetentionPolicy, request.NewPolicy);
            // Shortening needs explicit confirmation; without it nothing is written and no
            // counters change.
            if (shortening && !request.ShorteningConfirmed)
            {
                return new HistoryStorageWriteResult(
                    HistoryStorageWriteResultKind.Conflict,
                    FailureCode: "ConfirmationRequired");
            }

            // Every real change bumps the generation, but the query revision moves only when
            // shortening. For example, generation 7 and revision 3 become 8 and 4 when shortening,
            // or 8 and 3 otherwise; overflow throws OverflowException, which the catch below does
            // not handle.
            long nextGeneration = checked(policy.PolicyGeneration + 1);
            long nextRevision = checked(policy.QueryRevision + (shortening ? 1 : 0));

            await using (SqliteCommand update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                update.CommandText = """
                UPDATE history_account_policies
                SET RetentionPolicy = $policy,
                    PolicyGeneration = $generation,
                    QueryRevision = $queryRevision,
                    UpdatedAtUtcMs = $updatedAtUtcMs,
                    RowVersion = RowVersion + 1
                WHERE UserId = $userId;
                """;
                // The policy is stored as its enum name, not its numeric value.
                update.Parameters.AddWithValue("$policy", request.NewPolicy.ToString());
                update.Parameters.AddWithValue("$generation", nextGeneration);
                update.Parameters.AddWithValue("$queryRevision", nextRevision);
                update.Parameters.AddWithValue("$updatedAtUtcMs", ToUnixMilliseconds(request.EvaluatedAtUtc));
                update.Parameters.AddWithValue("$userId", request.UserId);
                await update.ExecuteNonQueryAsync(token).ConfigureAwait(false);
            }

            if (shortening)
            {
                // The sweep is tagged with the new generation and with the highest admission
                // sequence read at this point in the same transaction.
                long maxSequence = await ReadSnapshotMaxAdmissionSequenceAsync(
                        connection,
                        transaction,
                        request.UserId,
                        token)
                    .ConfigureAwait(false);
                await InsertRetentionSweepAsync(
                        connection,
                        transaction,
                        request.UserId,
                        request.NewPolicy,
                        nextGeneration,
                        request.EvaluatedAtUtc,
                        maxSequence,
                        token)
                    .ConfigureAwait(false);
            }

            // This runs after the policy row update, so the upserts commit together with the new
            // policy.
            if (request.NewPolicy == HistoryRetentionPolicy.NeverDelete)
            {
                foreach (HistoryStorageActiveDeletionTarget target in request.ActiveTargets ?? [])
                {
                    await UpsertActiveDeletionTargetAsync(connection, transaction, target, request.EvaluatedAtUtc, token)
                        .ConfigureAwait(false);
                }
            }

            await transaction.CommitAsync(token).ConfigureAwait(false);
            return new HistoryStorageWriteResult(
                HistoryStorageWriteResultKind.Committed,
                PolicyGeneration: nextGeneration,
                QueryRevision: nextRevision);
        }
        catch (SqliteException exception) when (IsConstraint(exception))
        {
            return new HistoryStorageWriteResult(
                HistoryStorageWriteResultKind.Conflict,
                FailureCode: "ConstraintRejected");
        }
    }
}
