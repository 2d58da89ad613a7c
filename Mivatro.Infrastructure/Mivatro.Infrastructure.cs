/*
 * Stores per-user history records, their audio metadata, delivery rows and account retention
 * policies in one SQLite database. OpenAsync settles how much of that the store can offer: full
 * access, read-only access, or none. Writes run as lambdas handed to EnqueueWriteAsync with a
 * priority, and each opens an immediate transaction. Page reads open their own read connection and
 * return keyset cursors tied to a query revision, so any committed change that bumps the revision
 * makes older cursors fail. Change notifications, the dropping of in-memory admitted operations
 * and maintenance signals happen only after a transaction has committed. Writes that delete or
 * change a policy first revoke audio read leases and then hold _audioReadCommitFence for as long
 * as the write runs.
 */
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Mivatro.Application;
using Mivatro.Domain;
using Mivatro.Windows.KeyboardProtocol;

#pragma warning disable CA1416, CS0649, CS8632

namespace Mivatro.Infrastructure
{
    public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
    {
        /// <summary>
        /// Keyed by attempt id. MarkDeletePendingAsync and ExpandRetentionSweepAsync look entries
        /// up here after a deletion commits and forget the matching admitted operation.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, AdmittedOperation> _admittedOperations = new();
        private readonly ConcurrentDictionary<Guid, ActiveAudioWriter> _audioWriters = new();
        private readonly ConcurrentDictionary<Guid, HistoryAudioFinalization> _pendingFinalizations = new();
        private readonly ConcurrentDictionary<Guid, HistoryAttemptTerminal> _pendingTerminals = new();
        private readonly ConcurrentDictionary<Guid, HistoryDeliveryPending> _pendingDeliveries = new();
        private readonly ConcurrentDictionary<Guid, HistoryDeliveryResultEnvelope> _deliveryResults = new();
        /// <summary>
        /// Only the keys matter here, so the byte value gives this dictionary the role of a
        /// concurrent set of attempt ids.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, byte> _conflictedDeliveries = new();
        /// <summary>
        /// Another concurrent set, keyed by user id. Ordinal comparison means user ids that differ
        /// only in case or culture count as separate entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _doNotSaveSuppressedUsers =
            new(StringComparer.Ordinal);
        private long _capabilityRevision = 1;

        private readonly ConcurrentDictionary<long, HistoryChangeSubscription> _changeSubscriptions = new();
        /// <summary>
        /// Drawn from a cryptographic random generator once per instance, so any value derived from
        /// this key can only be reproduced by the same store instance.
        /// </summary>
        private readonly byte[] _cursorKey = RandomNumberGenerator.GetBytes(32);
        private readonly SemaphoreSlim _capabilityGate = new(1, 1);
        private readonly object _pendingCommandGate = new();
        private readonly Dictionary<Guid, List<HistoryDeferredCommand>> _pendingDeletions = new();
        private readonly ConcurrentDictionary<Guid, AudioReadLeaseState> _audioReadLeases = new();
        /// <summary>
        /// Holds one slot. MarkDeletePendingAsync and ChangeRetentionPolicyAsync each hold it for
        /// the whole of their enqueued write, so at most one of those writes is in flight at any
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _audioReadCommitFence = new(1, 1);

        /// <summary>
        /// Private, so OpenAsync is the only way to build a store here. It is always called with a
        /// capability and failure code that OpenAsync has already worked out.
        /// </summary>
        private SqliteHistoryStore(
            string databasePath,
            TimeProvider timeProvider,
            HistoryStorageCapability capability,
            string? failureCode,
            SqliteConnection? writerConnection,
            bool databaseCreationAllowed)
        {
            _databasePath = databasePath;
            _timeProvider = timeProvider;
            _pendingCommandClock = new AnalyticsClock(timeProvider);
            // Capability is kept as an int so that the Capability property can read it with
            // Volatile.Read. The same applies to the failure code.
            _capability = (int)capability;
            _failureCode = failureCode;
            // The flag is kept as 0 or 1 rather than a bool.
            _databaseCreationAllowed = databaseCreationAllowed ? 1 : 0;
            // A writer runtime exists only when a writable connection was opened. Read-only and
            // unavailable stores are built with a null connection and get none.
            if (writerConnection is not null)
                _writerRuntime = CreateWriterRuntime(writerConnection);
        }

        /// <summary>
        /// Volatile reads give every thread the latest stored capability without taking a lock.
        /// </summary>
        public HistoryStorageCapability Capability => (HistoryStorageCapability)Volatile.Read(ref _capability);
        public string? FailureCode => Volatile.Read(ref _failureCode);
        public string DatabasePath => _databasePath;

        /// <summary>
        /// Storage failures do not escape from this method; they become a degraded store instead. A
        /// validation failure gives Unavailable with the exception's code. Any other storage error
        /// leads to a read-only open; if that validates, the result is ReadOnly with
        /// "WriteUnavailable", and otherwise Unavailable with "OpenFailed". Only a blank path, or
        /// exceptions that match none of these catches, reach the caller.
        /// </summary>
        public static async Task<SqliteHistoryStore> OpenAsync(
            string databasePath,
            TimeProvider? timeProvider = null,
            CancellationToken cancellationToken = default)
        {
            // This check is outside the try, so a blank path throws ArgumentException to the
            // caller instead of producing an Unavailable store.
            if (string.IsNullOrWhiteSpace(databasePath))
                throw new ArgumentException("A database path is required.", nameof(databasePath));
            string fullPath = Path.GetFullPath(databasePath);
            TimeProvider effectiveTimeProvider = timeProvider ?? TimeProvider.System;
            // Captured before the ReadWriteCreate open, which may create the file. Database
            // creation is allowed on an Unavailable store only when no file existed before this
            // call.
            bool databaseExisted = File.Exists(fullPath);
            try
            {
                string? directory = Path.GetDirectoryName(fullPath);
                // A bare file name has no directory part. In that case nothing is created and the
                // file lands in the current directory.
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                SqliteConnection writer = await OpenConnectionAsync(
                    fullPath,
                    SqliteOpenMode.ReadWriteCreate,
                    writable: true,
                    cancellationToken).ConfigureAwait(false);
                // The inner try disposes the writer connection before the outer catches decide
                // which degraded store to return. The fallback paths never take over this
                // connection.
                try
                {
                    await InitializeOrValidateAsync(writer, effectiveTimeProvider.GetUtcNow(), cancellationToken).ConfigureAwait(false);
                    SqliteHistoryStore store = new(
                        fullPath,
                        effectiveTimeProvider,
                        HistoryStorageCapability.Available,
                        failureCode: null,
                        writer,
                        databaseCreationAllowed: false);
                    // Seeds the in-memory admission counter from the largest stored sequence. An
                    // empty table gives 0.
                    store._nextAdmissionSequence = await ExecuteScalarInt64Async(
                        writer,
                        null,
                        "SELECT coalesce(max(AdmissionSequence), 0) FROM history_records;",
                        cancellationToken).ConfigureAwait(false);
                    return store;
                }
                catch
                {
                    await writer.DisposeAsync().ConfigureAwait(false);
                    throw;
                }
            }
            catch (HistoryStorageValidationException exception)
            {
                return new SqliteHistoryStore(
                    fullPath,
                    effectiveTimeProvider,
                    HistoryStorageCapability.Unavailable,
                    exception.Code,
                    writerConnection: null,
                    databaseCreationAllowed: !databaseExisted);
            }
            catch (Exception exception) when (IsStorageException(exception))
            {
                // The read-only connection is only used to validate the schema. It is disposed
                // when this try block ends, and the ReadOnly store opens its own connections
                // later.
                try
                {
                    await using SqliteConnection reader = await OpenConnectionAsync(
                        fullPath,
                        SqliteOpenMode.ReadOnly,
                        writable: false,
                        cancellationToken).ConfigureAwait(false);
                    await ValidateExistingAsync(reader, cancellationToken).ConfigureAwait(false);
                    return new SqliteHistoryStore(
                        fullPath,
                        effectiveTimeProvider,
                        HistoryStorageCapability.ReadOnly,
                        "WriteUnavailable",
                        writerConnection: null,
                        databaseCreationAllowed: false);
                }
                catch
                {
                    return new SqliteHistoryStore(
                        fullPath,
                        effectiveTimeProvider,
                        HistoryStorageCapability.Unavailable,
                        "OpenFailed",
                        writerConnection: null,
                        databaseCreationAllowed: !databaseExisted);
                }
            }
        }

        public HistoryStorageStatus GetStatus()
        {
            ThrowIfDisposed();
            // Free space is only checked when the store is fully Available. ReadOnly and
            // Unavailable stores always report no space for new records.
            bool spaceAvailable = Capability == HistoryStorageCapability.Available && HasAdmissionFreeSpace();
            return new HistoryStorageStatus(Capability, spaceAvailable, FailureCode);
        }

        public async Task<HistoryStorageAccountPolicy?> GetAccountPolicyAsync(
            string userId,
            CancellationToken cancellationToken = default)
        {
            ValidateUserId(userId);
            ThrowIfDisposed();
            // A ReadOnly store still reads policies. Only an Unavailable store returns null
            // without touching the database.
            if (Capability == HistoryStorageCapability.Unavailable)
                return null;
            await using SqliteConnection connection = await OpenReadConnectionAsync(cancellationToken).ConfigureAwait(false);
            return await ReadPolicyAsync(connection, transaction: null, userId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Idempotent. The first call inserts a 'Forever' policy with generation and query revision
        /// both 1. Later calls keep the existing row unchanged because of ON CONFLICT DO NOTHING.
        /// The stored row is returned either way.
        /// </summary>
        public Task<HistoryStorageAccountPolicy> EnsureAccountAsync(
            string userId,
            DateTimeOffset? nowUtc = null,
            CancellationToken cancellationToken = default)
        {
            ValidateUserId(userId);
            // The default timestamp is taken when the call is made, not when the queued write
            // finally runs.
            DateTimeOffset updatedAtUtc = nowUtc ?? _timeProvider.GetUtcNow();
            return EnqueueWriteAsync(
                HistoryWriterPriority.P0Lifecycle,
                async (connection, token) =>
                {
                    // deferred: false starts an immediate transaction, so the write lock is taken
                    // at the start and not on the first write. The insert and the read-back
                    // therefore see the same state.
                    await using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
                    await using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText =
                            """
                            INSERT INTO history_account_policies(
                                UserId, RetentionPolicy, PolicyGeneration, QueryRevision,
                                UpdatedAtUtcMs, RowVersion)
                            VALUES($userId, 'Forever', 1, 1, $updatedAtUtcMs, 1)
                            ON CONFLICT(UserId) DO NOTHING;
                            """;
                        command.Parameters.AddWithValue("$userId", userId);
                        command.Parameters.AddWithValue("$updatedAtUtcMs", ToUnixMilliseconds(updatedAtUtc));
                        await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                    }
                    // If the row is still missing, throwing here disposes the transaction without
                    // a commit, which rolls back the insert attempt.
                    HistoryStorageAccountPolicy policy =
                        await ReadPolicyAsync(connection, transaction, userId, token).ConfigureAwait(false)
                        ?? throw new HistoryStorageValidationException("AccountMissing");
                    await transaction.CommitAsync(token).ConfigureAwait(false);
                    return policy;
                },
                cancellationToken);
        }

        /// <summary>
        /// Admission happens in one transaction: check the policy, insert the record, audio and
        /// optional delivery, validate the result, then bump the query revision. A constraint
        /// violation becomes a Rejected result instead of an exception. The change notification and
        /// maintenance signal are sent only after a successful commit.
        /// </summary>
        public async Task<HistoryStorageWriteResult> CreateRecordAsync(
            HistoryStorageCreateRecordRequest request,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            ValidateCreateRecordRequest(request);
            HistoryStorageWriteResult result = await EnqueueWriteAsync(
                HistoryWriterPriority.P0Lifecycle,
                async (connection, token) =>
                {
                    try
                    {
                        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
                        HistoryStorageAccountPolicy? policy = await ReadPolicyAsync(
                            connection,
                            transaction,
                            request.Record.UserId,
                            token).ConfigureAwait(false);
                        // A missing account or a 'Nothing' retention policy rejects the record.
                        // Returning before the commit leaves the transaction to roll back when it
                        // is disposed.
                        if (policy is null || policy.RetentionPolicy == HistoryRetentionPolicy.Nothing)
                        {
                            return new HistoryStorageWriteResult(
                                HistoryStorageWriteResultKind.Rejected,
                                FailureCode: "AdmissionRejected");
                        }
                        await InsertRecordAsync(connection, transaction, request.Record, token).ConfigureAwait(false);
                        await InsertAudioAsync(connection, transaction, request.Audio, token).ConfigureAwait(false);
                        // Audio stored as Unavailable that still has a relative path gets an
                        // audio-only deletion job in the same transaction. Maintenance is then
                        // signalled after the commit.
                        if (request.Audio.State == HistoryStorageAudioState.Unavailable && request.Audio.RelativePath is not null)
                        {
                            await UpsertAudioOnlyDeletionJobAsync(
                                connection,
                                transaction,
                                request.Record.UserId,
                                request.Record.AttemptId,
                                request.Audio.UpdatedAtUtc,
                                token).ConfigureAwait(false);
                        }
                        if (request.Delivery is not null)
                        {
                            await InsertDeliveryAsync(connection, transaction, request.Delivery, token).ConfigureAwait(false);
                        }
                        // Runs before the commit, so a failed postcondition discards every insert
                        // made above.
                        await ValidateRecordPostconditionAsync(
                            connection,
                            transaction,
                            request.Record.AttemptId,
                            token).ConfigureAwait(false);
                        // Only visible records change what queries return, so only they bump the
                        // query revision and invalidate cursors handed out earlier.
                        if (request.Record.State == HistoryStorageRecordState.Visible)
                        {
                            await IncrementQueryRevisionAsync(
                                connection,
                                transaction,
                                request.Record.UserId,
                                request.Record.UpdatedAtUtc,
                                token).ConfigureAwait(false);
                        }
                        // Read after the revision bump, so the result reports the revision that
                        // includes this record.
                        HistoryStorageAccountPolicy? resultPolicy = await ReadPolicyAsync(
                            connection,
                            transaction,
                            request.Record.UserId,
                            token).ConfigureAwait(false);
                        await transaction.CommitAsync(token).ConfigureAwait(false);
                        return new HistoryStorageWriteResult(
                            HistoryStorageWriteResultKind.Committed,
                            request.Record.RowVersion,
                            resultPolicy?.PolicyGeneration,
                            resultPolicy?.QueryRevision,
                            FailureCode: null);
                    }
                    catch (SqliteException exception) when (IsConstraint(exception))
                    {
                        return new HistoryStorageWriteResult(
                            HistoryStorageWriteResultKind.Rejected,
                            FailureCode: "ConstraintRejected");
                    }
                },
                cancellationToken).ConfigureAwait(false);
            // Published outside the writer lambda, so subscribers are only told about committed,
            // visible records. A missing query revision is reported as 0.
            if (result.Kind == HistoryStorageWriteResultKind.Committed
                && request.Record.State == HistoryStorageRecordState.Visible)
            {
                PublishHistoryChange(
                    request.Record.UserId,
                    new HistoryChange(
                        new HistoryRecordId(request.Record.AttemptId),
                        result.RowVersion,
                        HistoryChangeKind.Created,
                        result.QueryRevision.GetValueOrDefault()));
            }
            if (result.Kind == HistoryStorageWriteResultKind.Committed
                && request.Audio.State == HistoryStorageAudioState.Unavailable
                && request.Audio.RelativePath is not null)
            {
                SignalMaintenanceRequested();
            }
            return result;
        }

        /// <summary>
        /// Results are keyset-paged against a fixed snapshot. The first page records the highest
        /// admission sequence and the total count. Later pages reuse both values from the cursor,
        /// so rows admitted later and any count drift stay out of the sequence. A change in query
        /// revision, user, generation or query fingerprint makes the caller start again.
        /// </summary>
        public async Task<HistoryStoragePageResult> GetPageAsync(
            HistoryStoragePageRequest request,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            ValidateUserId(request.UserId);
            ThrowIfDisposed();
            if (Capability == HistoryStorageCapability.Unavailable)
                return UnavailablePage();
            // Page sizes must lie between 1 and HistoryStateMachine.MaximumPageSize. A generation
            // of zero or below is rejected before any database work.
            if (request.AccountGeneration <= 0 || request.PageSize is < 1 or > HistoryStateMachine.MaximumPageSize)
                return RejectedPage("InvalidRequest");
            string normalizedQuery;
            try
            {
                // Normalization signals a query that is too long by throwing ArgumentException,
                // which is mapped to a "QueryTooLong" page here.
                normalizedQuery = NormalizeSearch(request.Query);
            }
            catch (ArgumentException)
            {
                return RejectedPage("QueryTooLong");
            }
            // The fingerprint binds a cursor to the normalized query, so the same cursor used with
            // a different search text requires a refresh.
            string queryFingerprint = ComputeFingerprint(normalizedQuery);
            CursorPayload? cursor = null;
            if (request.Cursor is not null)
            {
                // Cheap checks on the cursor itself come first. The revision check needs the
                // stored policy and follows once the read transaction is open.
                if (!TryDecodeCursor(request.Cursor, out cursor)
                    || cursor.Version != 1
                    || cursor.UserId != request.UserId
                    || cursor.AccountGeneration != request.AccountGeneration
                    || cursor.QueryFingerprint != queryFingerprint)
                {
                    return RefreshRequiredPage();
                }
            }
            await using SqliteConnection connection = await OpenReadConnectionAsync(cancellationToken).ConfigureAwait(false);
            // Policy, count and rows are all read inside this one transaction, so they come from a
            // single view of the database.
            await using SqliteTransaction transaction = connection.BeginTransaction();
            HistoryStorageAccountPolicy? policy = await ReadPolicyAsync(
                connection,
                transaction,
                request.UserId,
                cancellationToken).ConfigureAwait(false);
            if (policy is null)
                return RejectedPage("AccountMissing");
            // Any committed change that bumped the query revision since the cursor was issued
            // forces a refresh instead of returning rows that may have moved.
            if (cursor is not null && cursor.QueryRevision != policy.QueryRevision)
                return RefreshRequiredPage();
            // A first page has no cursor and reads the snapshot bound here. Later pages reuse the
            // bound from the cursor, so records admitted in between never appear mid-sequence.
            long snapshotMax = cursor?.SnapshotMaxAdmissionSequence
                ?? await ReadSnapshotMaxAdmissionSequenceAsync(
                    connection,
                    transaction,
                    request.UserId,
                    cancellationToken).ConfigureAwait(false);
            long totalCount = cursor?.TotalCount
                ?? await ReadTotalCountAsync(
                    connection,
                    transaction,
                    request.UserId,
                    normalizedQuery,
                    snapshotMax,
                    cancellationToken).ConfigureAwait(false);
            List<HistoryStorageRecordProjection> rows = await ReadPageRowsAsync(
                connection,
                transaction,
                request.UserId,
                normalizedQuery,
                snapshotMax,
                cursor,
                request.PageSize + 1,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            bool hasMore = rows.Count > request.PageSize;
            if (hasMore)
                rows.RemoveAt(rows.Count - 1);
            string? nextCursor = null;
            if (hasMore && rows.Count > 0)
            {
                HistoryStorageRecordProjection last = rows[^1];
                // The cursor records the last row's creation time in milliseconds and its
                // admission sequence as the keyset position, along with everything the validation
                // above compares.
                nextCursor = EncodeCursor(new CursorPayload(
                    1,
                    request.UserId,
                    request.AccountGeneration,
                    queryFingerprint,
                    policy.QueryRevision,
                    snapshotMax,
                    totalCount,
                    ToUnixMilliseconds(last.CreatedAtUtc),
                    last.AdmissionSequence));
            }
            return new HistoryStoragePageResult(
                HistoryStoragePageResultKind.Success,
                rows,
                totalCount,
                nextCursor,
                policy.QueryRevision,
                snapshotMax,
                null);
        }

        /// <summary>
        /// Moves one record to delete-pending under optimistic concurrency on its row version. It
        /// revokes audio read leases for the attempt, waits on the fence, runs the write and
        /// releases the fence. After a commit it forgets the admitted operation, publishes
        /// DeletePending and asks for maintenance.
        /// </summary>
        public async Task<HistoryStorageWriteResult> MarkDeletePendingAsync(
            string userId,
            Guid attemptId,
            long expectedRowVersion,
            DateTimeOffset? requestedAtUtc = null,
            CancellationToken cancellationToken = default)
        {
            ValidateUserId(userId);
            // Guid.Empty or a row version of zero or less throws instead of returning a Rejected
            // result.
            if (attemptId == Guid.Empty || expectedRowVersion <= 0)
                throw new ArgumentException("A record identity and row version are required.");
            DateTimeOffset now = requestedAtUtc ?? _timeProvider.GetUtcNow();
            // Leases are revoked before the fence is awaited, so no new reads of this attempt's
            // audio are handed out while the delete waits its turn.
            RevokeAudioReadLeases(attemptId, null);
            // The wait sits outside the try, so a cancelled wait never releases a slot it did not
            // take.
            await _audioReadCommitFence.WaitAsync(cancellationToken).ConfigureAwait(false);
            HistoryStorageWriteResult result;
            try
            {
                result = await EnqueueWriteAsync(
                    HistoryWriterPriority.P1IrreversibleIntent,
                    async (connection, token) =>
                    {
                        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
                        // Fails with "RecordChanged" when the record no longer matches the user or
                        // the expected row version, for example after a concurrent delete. Nothing
                        // is written in that case.
                        if (!await IsUserOperableAsync(
                            connection,
                            transaction,
                            userId,
                            attemptId,
                            expectedRowVersion,
                            token).ConfigureAwait(false))
                        {
                            return new HistoryStorageWriteResult(
                                HistoryStorageWriteResultKind.Rejected,
                                FailureCode: "RecordChanged");
                        }
                        await TransitionRecordToDeletePendingAsync(
                            connection,
                            transaction,
                            userId,
                            attemptId,
                            now,
                            token).ConfigureAwait(false);
                        await IncrementQueryRevisionAsync(connection, transaction, userId, now, token).ConfigureAwait(false);
                        HistoryStorageAccountPolicy? policy = await ReadPolicyAsync(
                            connection,
                            transaction,
                            userId,
                            token).ConfigureAwait(false);
                        await transaction.CommitAsync(token).ConfigureAwait(false);
                        // Reports the new row version as expectedRowVersion + 1; an expected
                        // version of 4 is returned as 5. The kind is Pending, not Committed, and
                        // the post-commit steps check for that.
                        return new HistoryStorageWriteResult(
                            HistoryStorageWriteResultKind.Pending,
                            expectedRowVersion + 1,
                            policy?.PolicyGeneration,
                            policy?.QueryRevision,
                            FailureCode: null);
                    },
                    cancellationToken).ConfigureAwait(false);
            }
            finally { _audioReadCommitFence.Release(); }
            if (result.Kind == HistoryStorageWriteResultKind.Pending)
            {
                // Only operations still tracked in memory are forgotten. A missing entry is not an
                // error.
                if (_admittedOperations.TryGetValue(attemptId, out AdmittedOperation? admitted))
                    await ForgetAdmittedOperationAsync(admitted.Admission.Identity).ConfigureAwait(false);
                PublishHistoryChange(
                    userId,
                    new HistoryChange(
                        new HistoryRecordId(attemptId),
                        result.RowVersion,
                        HistoryChangeKind.DeletePending,
                        result.QueryRevision.GetValueOrDefault()));
                SignalMaintenanceRequested();
            }
            return result;
        }

        /// <summary>
        /// Changes a user's retention policy with a generation check. The two expected generations
        /// must agree, and the new generation must be exactly one higher. Every listed active
        /// target must still be operable, and the conditional UPDATE must hit exactly one row. Any
        /// failure returns before the commit, so nothing is written. Leases for the whole user are
        /// revoked first.
        /// </summary>
        public async Task<HistoryStorageWriteResult> ChangeRetentionPolicyAsync(
            HistoryStoragePolicyChangeRequest request,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            ValidateUserId(request.UserId);
            ValidateActiveTargets(request);
            string userId = request.UserId;
            RevokeAudioReadLeases(null, userId);
            await _audioReadCommitFence.WaitAsync(cancellationToken).ConfigureAwait(false);
            HistoryStorageWriteResult result;
            try
            {
                result = await EnqueueWriteAsync(
                    HistoryWriterPriority.P1IrreversibleIntent,
                    async (connection, token) =>
                    {
                        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
                        // Compares two fields of the request itself. A mismatch returns Stale
                        // before any statement runs.
                        if (request.ExpectedPolicyGeneration != request.ExpectedCurrentPolicyGeneration)
                        {
                            return new HistoryStorageWriteResult(
                                HistoryStorageWriteResultKind.Stale,
                                FailureCode: "PolicyConflict");
                        }
                        // For example, expected generation 7 only accepts 8. When the expected
                        // value is long.MaxValue this comparison is skipped, because adding 1
                        // would overflow.
                        if (request.ExpectedPolicyGeneration != long.MaxValue
                            && request.ExpectedPolicyGeneration + 1 != request.NewPolicyGeneration)
                        {
                            return new HistoryStorageWriteResult(
                                HistoryStorageWriteResultKind.Rejected,
                                FailureCode: "InvalidPolicyGeneration");
                        }
                        // A null target list counts as empty. One stale target fails the whole
                        // change, and the account row stays as it was.
                        foreach (HistoryStorageActiveDeletionTarget target in request.ActiveTargets
                                     ?? Array.Empty<HistoryStorageActiveDeletionTarget>())
                        {
                            // The target's OwnerGeneration is passed in the row-version position
                            // of the operability check.
                            if (!await IsUserOperableAsync(
                                connection,
                                transaction,
                                target.UserId,
                                target.AttemptId,
                                target.OwnerGeneration,
                                token).ConfigureAwait(false))
                            {
                                return new HistoryStorageWriteResult(
                                    HistoryStorageWriteResultKind.Stale,
                                    FailureCode: "ActiveTargetStale");
                            }
                        }
                        await using (SqliteCommand update = connection.CreateCommand())
                        {
                            update.Transaction = transaction;
                            update.CommandText =
                                """
                                UPDATE history_account_policies
                                SET RetentionPolicy = $policy,
                                    PolicyGeneration = $newGeneration,
                                    UpdatedAtUtcMs = $updatedAtUtcMs
                                WHERE UserId = $userId
                                  AND PolicyGeneration = $expectedGeneration;
                                """;
                            update.Parameters.AddWithValue("$userId", request.UserId);
                            update.Parameters.AddWithValue("$policy", ToStoredText(request.NewPolicy));
                            update.Parameters.AddWithValue("$newGeneration", request.NewPolicyGeneration);
                            update.Parameters.AddWithValue("$expectedGeneration", request.ExpectedPolicyGeneration);
                            update.Parameters.AddWithValue("$updatedAtUtcMs", ToUnixMilliseconds(request.RequestedAtUtc));
                            // The WHERE clause also matches on the expected generation. If no row
                            // matches, because the account is missing or a concurrent change
                            // already moved the generation, the result is "PolicyConflict".
                            if (await update.ExecuteNonQueryAsync(token).ConfigureAwait(false) != 1)
                            {
                                return new HistoryStorageWriteResult(
                                    HistoryStorageWriteResultKind.Stale,
                                    FailureCode: "PolicyConflict");
                            }
                        }
                        // An active deletion job is recorded only when the new policy is 'Nothing'
                        // and at least one active target was given.
                        if (request.NewPolicy == HistoryRetentionPolicy.Nothing
                            && request.ActiveTargets is { Count: > 0 })
                        {
                            await UpsertActiveDeletionJobAsync(
                                connection,
                                transaction,
                                request,
                                token).ConfigureAwait(false);
                        }
                        await IncrementQueryRevisionAsync(
                            connection,
                            transaction,
                            request.UserId,
                            request.RequestedAtUtc,
                            token).ConfigureAwait(false);
                        HistoryStorageAccountPolicy? current = await ReadPolicyAsync(
                            connection,
                            transaction,
                            request.UserId,
                            token).ConfigureAwait(false);
                        await transaction.CommitAsync(token).ConfigureAwait(false);
                        return new HistoryStorageWriteResult(
                            HistoryStorageWriteResultKind.Committed,
                            PolicyGeneration: current?.PolicyGeneration,
                            QueryRevision: current?.QueryRevision,
                            FailureCode: null);
                    },
                    cancellationToken).ConfigureAwait(false);
            }
            finally { _audioReadCommitFence.Release(); }
            if (result.Kind == HistoryStorageWriteResultKind.Committed)
            {
                // After a commit to 'Nothing', each active target's admitted operation is
                // forgotten, using identities built from the request and not looked up by attempt
                // id.
                if (request.NewPolicy == HistoryRetentionPolicy.Nothing)
                {
                    foreach (HistoryStorageActiveDeletionTarget target in request.ActiveTargets
                                 ?? Array.Empty<HistoryStorageActiveDeletionTarget>())
                    {
                        await ForgetAdmittedOperationAsync(new HistoryOperationIdentity(
                            new HistoryRecordId(target.AttemptId),
                            target.OwnerGeneration,
                            target.UserId)).ConfigureAwait(false);
                    }
                }
                // No record id or row version is attached, because the change affects the whole
                // account and not one record.
                PublishHistoryChange(
                    request.UserId,
                    new HistoryChange(
                        null,
                        null,
                        HistoryChangeKind.RetentionPolicyChanged,
                        result.QueryRevision.GetValueOrDefault()));
                SignalMaintenanceRequested();
            }
            return result;
        }

        /// <summary>
        /// Moves one batch of a retention sweep job to delete-pending. If the batch is smaller than
        /// maxItems the job is deleted; otherwise its cursor moves to the batch's last candidate.
        /// For example, with maxItems 100, a batch of 100 keeps the job and a batch of 37 removes
        /// it. A full final batch leaves one more call that returns 0 and removes the job.
        /// </summary>
        public async Task<int> ExpandRetentionSweepAsync(
            string jobKey,
            int maxItems,
            DateTimeOffset? nowUtc = null,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(jobKey))
                throw new ArgumentException("A job key is required.", nameof(jobKey));
            // Batch sizes are limited to between 1 and 1,000 so that one transaction stays
            // bounded.
            if (maxItems is < 1 or > 1_000)
                throw new ArgumentOutOfRangeException(nameof(maxItems));
            DateTimeOffset now = nowUtc ?? _timeProvider.GetUtcNow();
            Guid[] deletedAttempts = await EnqueueWriteAsync(
                HistoryWriterPriority.P3BulkMaintenance,
                async (connection, token) =>
                {
                    await using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
                    RetentionSweep? sweep = await ReadRetentionSweepAsync(
                        connection,
                        transaction,
                        jobKey,
                        token).ConfigureAwait(false);
                    // A job key with no sweep row yields an empty result and a return value of 0.
                    if (sweep is null)
                        return Array.Empty<Guid>();
                    List<RetentionCandidate> candidates = await ReadRetentionCandidatesAsync(
                        connection,
                        transaction,
                        sweep,
                        maxItems,
                        token).ConfigureAwait(false);
                    foreach (RetentionCandidate candidate in candidates)
                    {
                        await TransitionRecordToDeletePendingAsync(
                            connection,
                            transaction,
                            sweep.UserId,
                            candidate.AttemptId,
                            now,
                            token).ConfigureAwait(false);
                    }
                    // Also covers an empty batch, so candidates[^1] in the else branch always has
                    // an element to read.
                    if (candidates.Count < maxItems)
                    {
                        await using SqliteCommand delete = connection.CreateCommand();
                        delete.Transaction = transaction;
                        delete.CommandText = "DELETE FROM history_deletion_jobs WHERE JobKey = $jobKey;";
                        delete.Parameters.AddWithValue("$jobKey", jobKey);
                        await delete.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                    }
                    else
                    {
                        RetentionCandidate last = candidates[^1];
                        await using SqliteCommand update = connection.CreateCommand();
                        update.Transaction = transaction;
                        // The cursor is stored as the last candidate's creation time in
                        // milliseconds and its admission sequence, and the row version is bumped.
                        // The UPDATE only touches rows whose scope is 'RetentionSweep'.
                        update.CommandText =
                            """
                            UPDATE history_deletion_jobs
                            SET CursorCreatedAtUtcMs = $createdAtUtcMs,
                                CursorAdmissionSequence = $admissionSequence,
                                RowVersion = RowVersion + 1
                            WHERE JobKey = $jobKey
                              AND DeletionScope = 'RetentionSweep';
                            """;
                        update.Parameters.AddWithValue("$createdAtUtcMs", ToUnixMilliseconds(last.CreatedAtUtc));
                        update.Parameters.AddWithValue("$admissionSequence", last.AdmissionSequence);
                        update.Parameters.AddWithValue("$jobKey", jobKey);
                        await update.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                    }
                    await transaction.CommitAsync(token).ConfigureAwait(false);
                    return candidates.Select(candidate => candidate.AttemptId).ToArray();
                },
                cancellationToken).ConfigureAwait(false);
            // Admitted operations are forgotten only after the batch commits. A rolled-back batch
            // leaves in-memory tracking as it was.
            foreach (Guid deletedAttempt in deletedAttempts)
            {
                if (_admittedOperations.TryGetValue(deletedAttempt, out AdmittedOperation? admitted))
                    await ForgetAdmittedOperationAsync(admitted.Admission.Identity).ConfigureAwait(false);
            }
            // The return value counts the records moved in this batch, not the number still left
            // in the sweep.
            return deletedAttempts.Length;
        }
    }
}

#pragma warning restore CA1416, CS0649, CS8632
