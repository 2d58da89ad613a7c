/*
 * Records the final outcome of one attempt on a history record, all inside one SQLite transaction.
 * It reads the record and its delivery row, filtered by record id, user and owner generation. A
 * missing or DeletePending record is a conflict, and a stored outcome that differs from the new
 * one is a storage fault. For a success it then inserts a delivery row or moves a pending one to
 * Observed, chooses Visible or AwaitingDelivery, and writes the record under a RowVersion check.
 * When the record newly turns visible or its delivery changes, it bumps the user's query revision
 * and publishes a HistoryChange after the commit.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
{
    /// <summary>
    /// Records the attempt outcome for one owned entry, registers or observes its delivery, and sets
    /// it to Visible or AwaitingDelivery. All writes are in one transaction.
    /// </summary>
    public async Task<HistoryFactWriteResult> UpdateTerminalAsync(
        HistoryAttemptTerminal terminal,
        HistoryDeliveryPending? delivery,
        HistoryDeliveryResultEnvelope? result,
        CancellationToken cancellationToken)
    {
        return await ExecuteWriteAsync(async (connection, token) =>
        {
            try
            {
                // Passing false asks Microsoft.Data.Sqlite for a non-deferred transaction, so the
                // write lock is taken before the read and the state read below cannot be changed
                // by another writer before the updates run.
                await using var transaction = connection.BeginTransaction(false);
                await using var read = connection.CreateCommand();
                read.Transaction = transaction;
                // The LEFT JOIN still returns a record that has no delivery row, with the delivery
                // columns null; a wrong user or an outdated owner generation returns no row at
                // all.
                read.CommandText = """
                    SELECT r.RecordState, r.Stage6Outcome, r.Stage6FailureCode,
                           r.EffectiveText, r.TextSource, r.Stage6TerminalAtUtcMs,
                           r.RowVersion, d.DeliveryGeneration, d.ObservationState,
                           d.CanonicalOutcome, d.RegisteredAtUtcMs
                    FROM history_records AS r
                    LEFT JOIN history_delivery AS d
                      ON d.HistoryRecordId = r.HistoryRecordId
                    WHERE r.HistoryRecordId = $recordId
                      AND r.UserId = $userId
                      AND r.OwnerGeneration = $ownerGeneration;
                    """;
                AddParameter(read, "$recordId", CanonicalId(terminal.Identity.RecordId.Value));
                AddParameter(read, "$userId", terminal.Identity.UserId);
                AddParameter(read, "$ownerGeneration", terminal.Identity.OwnerGeneration);
                await using var reader = await read.ExecuteReaderAsync(token).ConfigureAwait(false);
                // No row means the record is absent, belongs to another user, or its owner
                // generation has moved on, so this is a Conflict.
                if (!await reader.ReadAsync(token).ConfigureAwait(false))
                    return HistoryFactWriteResult.Conflict;
                var priorState = reader.GetString(0);
                if (string.Equals(priorState, "DeletePending", StringComparison.Ordinal))
                    return HistoryFactWriteResult.Conflict;
                // A null Stage6Outcome means no outcome is stored yet; otherwise this call is a
                // replay and must match the stored outcome according to TerminalMatches, or the
                // result is StorageFault.
                var priorOutcomeNull = reader.IsDBNull(1);
                var priorExact = priorOutcomeNull || TerminalMatches(reader, terminal);
                if (!priorOutcomeNull && !priorExact)
                    return HistoryFactWriteResult.StorageFault;
                var priorVersion = reader.GetInt64(6);
                var priorGeneration = reader.IsDBNull(7) ? (long?)null : reader.GetInt64(7);
                var priorObservation = NullableString(reader, 8);
                var priorCanonical = NullableString(reader, 9);
                var priorRegisteredAt = reader.IsDBNull(10) ? (long?)null : reader.GetInt64(10);
                // The reader is closed here so the commands below run on the connection with no
                // open reader.
                await reader.DisposeAsync().ConfigureAwait(false);

                var now = _timeProvider.GetUtcNow();
                // Only a success carries a delivery; if BuildStorageDelivery returns null for a
                // success, the result is StorageFault.
                var changeDelivery = terminal.Outcome == HistoryAttemptOutcome.Success
                    ? BuildStorageDelivery(
                        delivery,
                        result,
                        terminal.Identity.RecordId.Value,
                        now)
                    : null;
                if (terminal.Outcome == HistoryAttemptOutcome.Success && changeDelivery is null)
                    return HistoryFactWriteResult.StorageFault;
                // A non-success record must never have a delivery row, so an existing one
                // contradicts the stored state.
                if (terminal.Outcome != HistoryAttemptOutcome.Success &&
                    priorGeneration is not null)
                    return HistoryFactWriteResult.StorageFault;
                // A replayed success must keep the stored delivery generation and registration
                // time, compared in Unix milliseconds; for example, stored generation 3 against a
                // new generation of 4 gives StorageFault.
                if (changeDelivery is not null &&
                    priorGeneration is not null &&
                    (priorGeneration != changeDelivery.DeliveryGeneration ||
                     priorRegisteredAt != ToUnixMilliseconds(changeDelivery.RegisteredAtUtc)))
                    return HistoryFactWriteResult.StorageFault;

                var deliveryCreated = false;
                // With no delivery row yet, the new row is inserted, and its observation state and
                // canonical outcome become the current values for the visibility decision below.
                if (changeDelivery is not null && priorGeneration is null)
                {
                    await InsertDeliveryAsync(connection, transaction, changeDelivery, token)
                        .ConfigureAwait(false);
                    priorObservation = changeDelivery.ObservationState.ToString();
                    priorCanonical = changeDelivery.CanonicalOutcome?.ToString();
                    deliveryCreated = true;
                }
                else if (changeDelivery is not null &&
                         result is not null &&
                         priorObservation is "Pending" or "DeliveryObservationUnavailable")
                {
                    // A result that arrives while the delivery is Pending or
                    // DeliveryObservationUnavailable marks it Observed; the WHERE clause repeats
                    // the generation and state checks, so a row changed in between makes zero rows
                    // match.
                    await using var observe = connection.CreateCommand();
                    observe.Transaction = transaction;
                    observe.CommandText = """
                        UPDATE history_delivery
                        SET ObservationState = 'Observed',
                            CanonicalOutcome = $canonicalOutcome,
                            ResolvedAtUtcMs = $resolvedAtUtcMs,
                            ObservedAtUtcMs = $observedAtUtcMs,
                            RowVersion = RowVersion + 1
                        WHERE HistoryRecordId = $recordId
                          AND DeliveryGeneration = $deliveryGeneration
                          AND ObservationState IN (
                              'Pending', 'DeliveryObservationUnavailable');
                        """;
                    AddParameter(observe, "$canonicalOutcome", result.Outcome.ToString());
                    AddParameter(observe, "$resolvedAtUtcMs", ToUnixMilliseconds(now));
                    AddParameter(observe, "$observedAtUtcMs", ToUnixMilliseconds(now));
                    AddParameter(observe, "$recordId", CanonicalId(terminal.Identity.RecordId.Value));
                    AddParameter(observe, "$deliveryGeneration", changeDelivery.DeliveryGeneration);
                    if (await observe.ExecuteNonQueryAsync(token).ConfigureAwait(false) != 1)
                        return HistoryFactWriteResult.Conflict;
                    // The delivery counts as changed here, as if created, so the query revision is
                    // bumped and the call reports Updated.
                    priorObservation = "Observed";
                    priorCanonical = result.Outcome.ToString();
                    deliveryCreated = true;
                }
                else if (changeDelivery is not null &&
                         result is not null &&
                         priorObservation == "Observed" &&
                         !string.Equals(priorCanonical, result.Outcome.ToString(), StringComparison.Ordinal))
                {
                    // An Observed delivery whose stored outcome differs from the result supplied
                    // now is a contradiction, not a replay.
                    return HistoryFactWriteResult.StorageFault;
                }

                // Failures and successes with a result become Visible; a success without a result
                // is Visible only if the delivery is Observed or observation is unavailable.
                // Example: success, no result, delivery just inserted as Pending gives
                // AwaitingDelivery.
                var visiblePredicate = terminal.Outcome != HistoryAttemptOutcome.Success || result is not null;
                if (!visiblePredicate)
                {
                    visiblePredicate = priorObservation is "Observed" or "DeliveryObservationUnavailable";
                }
                var desiredState = visiblePredicate
                    ? "Visible"
                    : "AwaitingDelivery";
                // The record row is written only for a first outcome or a state change; an exact
                // replay already in the desired state skips this write.
                var mustGuardRow = priorOutcomeNull ||
                                   !string.Equals(priorState, desiredState, StringComparison.Ordinal);
                if (mustGuardRow)
                {
                    await using var update = connection.CreateCommand();
                    update.Transaction = transaction;
                    if (priorOutcomeNull)
                    {
                        // The first outcome writes every outcome field; RowVersion and
                        // Stage6Outcome IS NULL in the WHERE clause make a concurrent first write
                        // end as Conflict instead of overwriting it.
                        update.CommandText = """
                            UPDATE history_records
                            SET RecordState = $recordState,
                                Stage6Outcome = $outcome,
                                Stage6FailureCode = $failureCode,
                                EffectiveText = $effectiveText,
                                TextOrigin = $textOrigin,
                                TextSource = $textSource,
                                SearchTextNormalized = $searchTextNormalized,
                                Stage6TerminalAtUtcMs = $terminalAtUtcMs,
                                ResolvedAtUtcMs = $resolvedAtUtcMs,
                                UpdatedAtUtcMs = $updatedAtUtcMs,
                                RowVersion = RowVersion + 1
                            WHERE HistoryRecordId = $recordId
                              AND UserId = $userId
                              AND OwnerGeneration = $ownerGeneration
                              AND RowVersion = $rowVersion
                              AND Stage6Outcome IS NULL;
                            """;
                        AddParameter(update, "$outcome", terminal.Outcome.ToString());
                        AddParameter(update, "$failureCode", terminal.FailureCode?.ToString());
                        AddParameter(update, "$effectiveText", terminal.EffectiveText);
                        // TextOrigin is set only for a success; other outcomes store null.
                        AddParameter(
                            update,
                            "$textOrigin",
                            terminal.Outcome == HistoryAttemptOutcome.Success ? "InitialAttempt" : null);
                        AddParameter(update, "$textSource", terminal.TextSource?.ToString());
                        // SearchTextNormalized stays null when there is no effective text.
                        AddParameter(
                            update,
                            "$searchTextNormalized",
                            terminal.EffectiveText is null ? null : NormalizeSearch(terminal.EffectiveText));
                        AddParameter(update, "$terminalAtUtcMs", ToUnixMilliseconds(terminal.TerminalAtUtc));
                    }
                    else
                    {
                        // A later call only changes the state, and only from AwaitingDelivery, so
                        // a Visible record never drops back to AwaitingDelivery; such an attempt
                        // changes zero rows and ends as Conflict.
                        update.CommandText = """
                            UPDATE history_records
                            SET RecordState = $recordState,
                                ResolvedAtUtcMs = $resolvedAtUtcMs,
                                UpdatedAtUtcMs = $updatedAtUtcMs,
                                RowVersion = RowVersion + 1
                            WHERE HistoryRecordId = $recordId
                              AND UserId = $userId
                              AND OwnerGeneration = $ownerGeneration
                              AND RowVersion = $rowVersion
                              AND RecordState = 'AwaitingDelivery';
                            """;
                    }
                    AddParameter(update, "$recordState", desiredState);
                    // ResolvedAtUtcMs takes the attempt's terminal time, while UpdatedAtUtcMs
                    // takes the store clock.
                    AddParameter(update, "$resolvedAtUtcMs", ToUnixMilliseconds(terminal.TerminalAtUtc));
                    AddParameter(update, "$updatedAtUtcMs", ToUnixMilliseconds(now));
                    AddParameter(update, "$recordId", CanonicalId(terminal.Identity.RecordId.Value));
                    AddParameter(update, "$userId", terminal.Identity.UserId);
                    AddParameter(update, "$ownerGeneration", terminal.Identity.OwnerGeneration);
                    AddParameter(update, "$rowVersion", priorVersion);
                    if (await update.ExecuteNonQueryAsync(token).ConfigureAwait(false) != 1)
                        return HistoryFactWriteResult.Conflict;
                    // This matches the RowVersion + 1 in the SQL, so the published change carries
                    // the new row version.
                    priorVersion++;
                }
                var wasVisible = string.Equals(
                    priorState,
                    "Visible",
                    StringComparison.Ordinal);
                // A change is reported only when the record ends Visible and was not Visible
                // before, or its delivery row was created or observed; for example, a replay on an
                // already Visible record reports nothing.
                var changed = visiblePredicate && (!wasVisible || deliveryCreated);
                long queryRevision = 0;
                if (changed)
                {
                    // The revision is bumped and read back inside the transaction, so the
                    // published revision is the one that gets committed; a missing policy row
                    // gives 0.
                    await IncrementQueryRevisionAsync(
                            connection,
                            transaction,
                            terminal.Identity.UserId,
                            _timeProvider.GetUtcNow(),
                            token)
                        .ConfigureAwait(false);
                    var policy = await ReadPolicyAsync(connection, transaction, terminal.Identity.UserId, token)
                        .ConfigureAwait(false);
                    queryRevision = policy?.QueryRevision ?? 0;
                }
                await transaction.CommitAsync(token).ConfigureAwait(false);
                if (changed)
                {
                    // Publishing happens only after the commit, so subscribers never see a change
                    // that could still roll back; a record that was already Visible is reported as
                    // Updated, any other as Visible.
                    PublishHistoryChange(
                        terminal.Identity.UserId,
                        new HistoryChange(
                            terminal.Identity.RecordId,
                            priorVersion,
                            wasVisible ? HistoryChangeKind.Updated : HistoryChangeKind.Visible,
                            queryRevision));
                }
                // Updated means the record or delivery row was written; NoOp means an exact replay
                // that changed nothing.
                return mustGuardRow || deliveryCreated ? HistoryFactWriteResult.Updated : HistoryFactWriteResult.NoOp;
            }
            catch (SqliteException ex) when (IsConstraint(ex))
            {
                // Only constraint violations become StorageFault; other exceptions pass through to
                // the caller.
                return HistoryFactWriteResult.StorageFault;
            }
        }, cancellationToken).ConfigureAwait(false);
    }
}
