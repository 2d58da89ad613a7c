/*
 * Tracks, reads and retires recorded audio for the SQLite history store. Read paths open their own
 * read connections, while every change here is passed as a delegate to EnqueueWriteAsync at
 * bulk-maintenance priority. Deletion jobs, delivery rows and records are guarded by RowVersion
 * checks, so a caller holding an older snapshot gets no match rather than overwriting newer state.
 * Audio is opened through OpenReadAsync only after the relative path resolves to the one file
 * named by the record id. Commit and invalidation calls on a read lease both take
 * _audioReadCommitFence and the lease's Sync lock, then revoke the attempt's leases and publish a
 * change.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Data;
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Mivatro.Application;
using Mivatro.Domain;

namespace Mivatro.Infrastructure;

public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
{
    /// <summary>
    /// Resolves which attempt and which file a deletion job should remove. Orphan jobs are answered
    /// without a query; record-scoped jobs without an attempt id yield null; otherwise the job row
    /// is joined to its audio row.
    /// </summary>
    internal async Task<HistoryDeletionTarget?> GetDeletionTargetAsync(
        HistoryStorageDeletionJob job,
        CancellationToken cancellationToken)
    {
        // Orphan jobs are inserted with a NULL HistoryRecordId, so there is no audio row to join
        // and the path is left null.
        if (job.Scope is HistoryStorageDeletionScope.OrphanAudio)
        {
            return new HistoryDeletionTarget(job.TargetAttemptId, null);
        }
        if (!job.TargetAttemptId.HasValue)
        {
            return null;
        }
        // Matching on both JobKey and RowVersion means a job that was refreshed or changed after
        // it was read returns no row, which this method reports as null.
        await using SqliteConnection connection = await OpenReadConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT a.RelativePath
            FROM history_deletion_jobs AS j
            JOIN history_audio AS a ON a.HistoryRecordId = j.HistoryRecordId
            WHERE j.JobKey = $jobKey AND j.RowVersion = $rowVersion;
            """;
        command.Parameters.AddWithValue("$jobKey", job.JobKey);
        command.Parameters.AddWithValue("$rowVersion", job.RowVersion);
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteScalarAsync gives null when no row matched and DBNull when the row exists but
        // RelativePath is NULL. The first yields no target; the second yields a target with a null
        // path.
        return value is null
            ? null
            : new HistoryDeletionTarget(job.TargetAttemptId, value is DBNull
                ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// True only when no audio writer is active for the attempt and no record, audio row or counted
    /// deletion job refers to it. With allowExistingOrphanJob set, OrphanAudio jobs are ignored, so
    /// an attempt that already has its own orphan job can still count as unreferenced.
    /// </summary>
    internal async Task<bool> IsUnreferencedAudioAsync(
        Guid attemptId,
        bool allowExistingOrphanJob,
        CancellationToken cancellationToken)
    {
        // The in-memory writer check runs first, so a file still being written is never reported
        // as unreferenced and the query is skipped.
        if (IsAudioWriterActive(attemptId)) return false;
        await using SqliteConnection connection = await OpenReadConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        // Sums three counts so any single reference makes the total nonzero. For example, one
        // audio row and no record or job gives 1, and the method returns false.
        command.CommandText = """
            SELECT
                (SELECT count(*) FROM history_records WHERE HistoryRecordId = $recordId) +
                (SELECT count(*) FROM history_audio WHERE HistoryRecordId = $recordId) +
                (SELECT count(*) FROM history_deletion_jobs
                 WHERE TargetAttemptId = $recordId
                   AND ($allowOrphan = 0 OR DeletionScope <> 'OrphanAudio'));
            """;
        // The same canonical string is compared against both HistoryRecordId and TargetAttemptId,
        // so all three tables must store ids in this form for the counts to match.
        command.Parameters.AddWithValue("$recordId", CanonicalId(attemptId));
        command.Parameters.AddWithValue("$allowOrphan", allowExistingOrphanJob ? 1 : 0);
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture) == 0;
    }

    /// <summary>
    /// Records a newly seen orphan file as an OrphanAudio deletion job that may not run until the
    /// grace period has passed. Returns false, inserting nothing, when anything still refers to the
    /// attempt or a writer is active.
    /// </summary>
    internal Task<bool> RegisterOrphanAudioAsync(
        Guid attemptId,
        DateTimeOffset observedAtUtc,
        TimeSpan gracePeriod,
        CancellationToken cancellationToken) =>
        EnqueueWriteAsync(HistoryWriterPriority.P3BulkMaintenance,
            async (connection, token) =>
            {
                await using SqliteTransaction transaction = connection.BeginTransaction();
                await using SqliteCommand references = connection.CreateCommand();
                references.Transaction = transaction;
                references.CommandText = """
                    SELECT
                        (SELECT count(*) FROM history_records WHERE HistoryRecordId = $recordId) +
                        (SELECT count(*) FROM history_audio WHERE HistoryRecordId = $recordId) +
                        (SELECT count(*) FROM history_deletion_jobs WHERE TargetAttemptId = $recordId);
                    """;
                references.Parameters.AddWithValue("$recordId", CanonicalId(attemptId));
                // Unlike IsUnreferencedAudioAsync, every job type counts here, so a second orphan
                // job is never inserted for an attempt that already has one. The check and the
                // insert share one transaction, so a read-side result that has since gone stale
                // cannot cause the insert.
                long count = Convert.ToInt64(
                    await references.ExecuteScalarAsync(token).ConfigureAwait(false),
                    CultureInfo.InvariantCulture);
                // Returning before CommitAsync leaves the transaction uncommitted, and its await
                // using disposal rolls it back.
                if (count != 0 || IsAudioWriterActive(attemptId)) return false;

                await using SqliteCommand insert = connection.CreateCommand();
                insert.Transaction = transaction;
                // NextAttemptAtUtcMs takes the same value as NotBeforeUtcMs, so the first attempt
                // waits out the grace period. For example, observed at 10:00 with a 15-minute
                // grace gives 10:15 for both, AttemptCount 0 and RowVersion 1.
                insert.CommandText = """
                    INSERT INTO history_deletion_jobs(
                        JobKey, DeletionScope, HistoryRecordId, TargetAttemptId, UserId,
                        SweepPolicy, PolicyGeneration, EvaluatedAtUtcMs, RecordHighWatermark,
                        CursorCreatedAtUtcMs, CursorAdmissionSequence, RequestedAtUtcMs,
                        NotBeforeUtcMs, AttemptCount, NextAttemptAtUtcMs, FailureCode, RowVersion)
                    VALUES(
                        $jobKey, 'OrphanAudio', NULL, $recordId, NULL,
                        NULL, NULL, NULL, NULL, NULL, NULL, $requestedAtUtcMs,
                        $notBeforeUtcMs, 0, $notBeforeUtcMs, NULL, 1);
                    """;
                insert.Parameters.AddWithValue("$jobKey", AudioJobKey(attemptId));
                insert.Parameters.AddWithValue("$recordId", CanonicalId(attemptId));
                insert.Parameters.AddWithValue("$requestedAtUtcMs", ToUnixMilliseconds(observedAtUtc));
                insert.Parameters.AddWithValue("$notBeforeUtcMs", ToUnixMilliseconds(observedAtUtc + gracePeriod));
                await insert.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                await transaction.CommitAsync(token).ConfigureAwait(false);
                return true;
            }, cancellationToken);

    /// <summary>
    /// Restarts an orphan job's grace window when the file is seen again, clearing attempts and
    /// failure. Returns true only if exactly one row matched, which needs the caller's RowVersion
    /// to be current and the job to be OrphanAudio.
    /// </summary>
    internal Task<bool> RefreshOrphanObservationAsync(
        HistoryStorageDeletionJob job,
        DateTimeOffset observedAtUtc,
        TimeSpan gracePeriod,
        CancellationToken cancellationToken) =>
        EnqueueWriteAsync(HistoryWriterPriority.P3BulkMaintenance,
            async (connection, token) =>
            {
                await using SqliteCommand command = connection.CreateCommand();
                // Incrementing RowVersion makes any other holder of the old job snapshot miss in
                // GetDeletionTargetAsync and in this update.
                command.CommandText = """
                    UPDATE history_deletion_jobs
                    SET RequestedAtUtcMs = $requestedAtUtcMs,
                        NotBeforeUtcMs = $notBeforeUtcMs,
                        NextAttemptAtUtcMs = $notBeforeUtcMs,
                        AttemptCount = 0,
                        FailureCode = NULL,
                        RowVersion = RowVersion + 1
                    WHERE JobKey = $jobKey
                      AND RowVersion = $rowVersion
                      AND DeletionScope = 'OrphanAudio';
                    """;
                command.Parameters.AddWithValue("$requestedAtUtcMs", ToUnixMilliseconds(observedAtUtc));
                command.Parameters.AddWithValue("$notBeforeUtcMs", ToUnixMilliseconds(observedAtUtc + gracePeriod));
                command.Parameters.AddWithValue("$jobKey", job.JobKey);
                command.Parameters.AddWithValue("$rowVersion", job.RowVersion);
                return await command.ExecuteNonQueryAsync(token).ConfigureAwait(false) == 1;
            }, cancellationToken);

    /// <summary>
    /// Returns false without queuing any work unless storage is Enabled. Otherwise it reports
    /// whether the checkpoint ran without being blocked.
    /// </summary>
    internal async Task<bool> CheckpointWalAsync(CancellationToken cancellationToken)
    {
        if (Capability != HistoryStorageCapability.Enabled) return false;
        // Explicit checkpoint command, not SQLite's internal autocheckpoint.
        // TRUNCATE shortens the WAL.
        return await EnqueueWriteAsync(HistoryWriterPriority.P3BulkMaintenance,
            async (connection, token) =>
            {
                await using SqliteCommand command = connection.CreateCommand();
                command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                await using SqliteDataReader reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
                return await reader.ReadAsync(token).ConfigureAwait(false) && reader.GetInt32(0) == 0;
            }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Within the caller's transaction, first closes the pending delivery observation, then makes
    /// the record Visible. Each update must change exactly one row, or a
    /// HistoryStorageValidationException is thrown.
    /// </summary>
    private static async Task ResolveRecoveredAwaitingDeliveryAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HistoryRecoveryCandidate candidate,
        DateTimeOffset recoveredAtUtc,
        CancellationToken cancellationToken)
    {
        await using (SqliteCommand delivery = connection.CreateCommand())
        {
            delivery.Transaction = transaction;
            delivery.CommandText = """
                UPDATE history_delivery
                SET ObservationState = 'DeliveryObservationUnavailable',
                    ResolvedAtUtcMs = $resolvedAtUtcMs,
                    RowVersion = RowVersion + 1
                WHERE HistoryRecordId = $recordId AND ObservationState = 'Pending';
                """;
            delivery.Parameters.AddWithValue("$resolvedAtUtcMs", ToUnixMilliseconds(recoveredAtUtc));
            delivery.Parameters.AddWithValue("$recordId", CanonicalId(candidate.AttemptId));
            // Zero rows means no Pending delivery row exists for the record, for example because
            // it was already resolved.
            if (await delivery.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                throw new HistoryStorageValidationException("RecoveryDeliveryPostcondition");
        }
        await using SqliteCommand record = connection.CreateCommand();
        record.Transaction = transaction;
        record.CommandText = """
                UPDATE history_records
                SET RecordState = 'Visible',
                    ResolvedAtUtcMs = $resolvedAtUtcMs,
                    UpdatedAtUtcMs = $updatedAtUtcMs,
                    RowVersion = RowVersion + 1
                WHERE HistoryRecordId = $recordId
                  AND UserId = $userId
                  AND RecordState = 'AwaitingDelivery'
                  AND RowVersion = $recordRowVersion
                  AND Stage6Outcome = 'Success';
                """;
        // The record update also requires the candidate's user, the AwaitingDelivery state, the
        // candidate's RowVersion and a successful Stage6Outcome, so a stale or mismatched
        // candidate changes nothing and throws.
        AddRecoveryRecordParameters(record, candidate, recoveredAtUtc);
        if (await record.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            throw new HistoryStorageValidationException("RecoveryRecordPostcondition");
    }

    /// <summary>
    /// Binds the five parameters the record update uses; the names must match its SQL. Resolution
    /// and update times both come from the same recovery instant.
    /// </summary>
    private static void AddRecoveryRecordParameters(
        SqliteCommand command,
        HistoryRecoveryCandidate candidate,
        DateTimeOffset recoveredAtUtc)
    {
        command.Parameters.AddWithValue("$resolvedAtUtcMs", ToUnixMilliseconds(recoveredAtUtc));
        command.Parameters.AddWithValue("$updatedAtUtcMs", ToUnixMilliseconds(recoveredAtUtc));
        command.Parameters.AddWithValue("$recordId", CanonicalId(candidate.AttemptId));
        command.Parameters.AddWithValue("$userId", candidate.UserId);
        command.Parameters.AddWithValue("$recordRowVersion", candidate.RecordRowVersion);
    }

    /// <summary>
    /// Maps a retention policy to an expiry time, with null meaning no expiry. DoNotSave expires at
    /// creation, seven days is 168 hours, and an undefined enum value throws. For example, a record
    /// created at 10:00 under TwentyFourHours expires at 10:00 the next day.
    /// </summary>
    private static DateTimeOffset? GetRetentionExpiry(HistoryRetentionPolicy policy, DateTimeOffset createdAtUtc) =>
        policy switch
        {
            HistoryRetentionPolicy.DoNotSave => createdAtUtc,
            HistoryRetentionPolicy.TwentyFourHours => createdAtUtc.AddHours(24),
            HistoryRetentionPolicy.SevenDays => createdAtUtc.AddHours(168),
            HistoryRetentionPolicy.OneCalendarMonth => AddUtcCalendarMonth(createdAtUtc),
            HistoryRetentionPolicy.Forever => null,
            _ => throw new ArgumentOutOfRangeException(nameof(policy))
        };

    /// <summary>
    /// Runs synchronously and wraps each outcome in a completed ValueTask. A descriptor that fails
    /// validation gives IntegrityFailure, a missing file gives AudioUnavailable, and other I/O
    /// errors give Unavailable. On success the open stream goes to the returned AudioReader.
    /// </summary>
    public ValueTask<HistoryAudioOpenReadResult> OpenReadAsync(
        HistoryAudioReadDescriptor descriptor, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        if (Capability == HistoryStorageCapability.Unavailable)
            return ValueTask.FromResult(new HistoryAudioOpenReadResult(HistoryAudioOpenReadStatus.Unavailable, null));
        if (!IsCanonicalReadyDescriptor(descriptor))
        {
            return ValueTask.FromResult(new HistoryAudioOpenReadResult(HistoryAudioOpenReadStatus.IntegrityFailure, null));
        }
        try
        {
            string baseDirectory = Path.GetDirectoryName(_databasePath) ?? string.Empty;
            string audioDirectory = Path.Combine(baseDirectory, "Recordings");
            // GetFullPath collapses any ".." segments before the comparison. A relative path that
            // leaves Recordings or names another file cannot match the path built from the record
            // id. The comparison ignores case.
            string resolved = Path.GetFullPath(Path.Combine(baseDirectory, descriptor.RelativePath));
            string expected = Path.GetFullPath(Path.Combine(audioDirectory, CanonicalId(descriptor.RecordId.Value) + ".pcm"));
            if (!string.Equals(resolved, expected, StringComparison.OrdinalIgnoreCase))
                return ValueTask.FromResult(new HistoryAudioOpenReadResult(HistoryAudioOpenReadStatus.IntegrityFailure, null));
            // Promotion runs before the attribute check, so a legacy file moved into place is
            // checked like any other.
            PromoteLegacyReadyFile(resolved, descriptor.RecordId.Value);
            // Directories and reparse points are rejected. If no file exists here, GetAttributes
            // throws FileNotFoundException, which is caught below as AudioUnavailable.
            if ((File.GetAttributes(resolved) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                return ValueTask.FromResult(new HistoryAudioOpenReadResult(HistoryAudioOpenReadStatus.IntegrityFailure, null));
            // FileShare.Read lets other readers open the file but blocks writers while this stream
            // is open.
            FileStream stream = new(resolved, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read,
                Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
            });
            // A file whose length differs from the verified length is treated as altered. The
            // stream is disposed here because no reader will take ownership of it.
            if (stream.Length != descriptor.VerifiedByteLength)
            {
                stream.Dispose();
                return ValueTask.FromResult(new HistoryAudioOpenReadResult(HistoryAudioOpenReadStatus.IntegrityFailure, null));
            }
            return ValueTask.FromResult(new HistoryAudioOpenReadResult(
                HistoryAudioOpenReadStatus.Succeeded, new AudioReader(stream)));
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // This filter must stay above the broader IOException filter, since
            // FileNotFoundException and DirectoryNotFoundException both derive from IOException.
            return ValueTask.FromResult(new HistoryAudioOpenReadResult(HistoryAudioOpenReadStatus.AudioUnavailable, null));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Any other I/O, access or path failure means storage cannot be read right now, not
            // that the audio is known to be missing.
            return ValueTask.FromResult(new HistoryAudioOpenReadResult(HistoryAudioOpenReadStatus.Unavailable, null));
        }
    }

    /// <summary>
    /// When the ready file is missing, moves a file carrying a doubled ".pcm" extension into its
    /// place. This happens only if that name exactly matches the record id and the file is neither
    /// a directory nor a reparse point.
    /// </summary>
    private static void PromoteLegacyReadyFile(string readyPath, Guid recordId)
    {
        if (File.Exists(readyPath)) return;
        // readyPath already ends in ".pcm", so the legacy name ends in ".pcm.pcm".
        string legacyPath = readyPath + ".pcm";
        if (!File.Exists(legacyPath)) return;
        if ((File.GetAttributes(legacyPath) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0
            || !string.Equals(Path.GetFileName(legacyPath), CanonicalId(recordId) + ".pcm.pcm", StringComparison.Ordinal))
            return;
        try
        {
            // An IOException is swallowed only when the ready file exists afterwards, for example
            // when a concurrent open already moved it. Otherwise it reaches OpenReadAsync's
            // handlers.
            File.Move(legacyPath, readyPath);
        }
        catch (IOException) when (File.Exists(readyPath))
        {
        }
    }

    /// <summary>
    /// Commits a retry through a Playback lease. A repeat call with the same OperationId returns
    /// the stored record, and a different OperationId on an already committed lease returns
    /// StaleLease. On a new success the operation and record are saved, the attempt's leases are
    /// revoked and a change is published.
    /// </summary>
    public async Task<HistoryCommandResult> CommitRetryAsync(
        HistoryRetryCommit commit, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(commit);
        ThrowIfDisposed();
        if (Capability == HistoryStorageCapability.ReadOnly)
            return new HistoryCommandResult(HistoryCommandStatus.ReadOnly, null);
        if (Capability == HistoryStorageCapability.Unavailable)
            return new HistoryCommandResult(HistoryCommandStatus.Unavailable, null);
        if (!_audioReadLeases.TryGetValue(commit.LeaseId.Value, out AudioReadLeaseState? state)
            || state.Purpose != HistoryAudioReadPurpose.Playback)
            return new HistoryCommandResult(HistoryCommandStatus.StaleLease, null);
        // The fence is held through the commit, revocation and publish, and
        // MarkAudioUnavailableAsync takes the same fence, so these steps never interleave. The
        // finally block releases it on every path.
        await _audioReadCommitFence.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (state.Sync)
            {
                // The committed check comes before the revoked check. Because the lease is revoked
                // after a commit, this order is what lets a repeated call still get Succeeded
                // instead of StaleLease.
                if (state.CommittedOperationId is { } operationId)
                    return operationId == commit.OperationId
                        ? new HistoryCommandResult(HistoryCommandStatus.Succeeded, state.CommittedRecord)
                        : new HistoryCommandResult(HistoryCommandStatus.StaleLease, null);
                if (state.Disposed || state.Revoked || state.PermitActive)
                    return new HistoryCommandResult(HistoryCommandStatus.StaleLease, null);
            }
            // The core commit runs outside state.Sync because a lock cannot be held across an
            // await. The fence covers that gap.
            RetryCommitResult result = await CommitRetryCoreAsync(state, commit, cancellationToken).ConfigureAwait(false);
            if (result.Status != HistoryCommandStatus.Succeeded)
                return new HistoryCommandResult(result.Status, null);
            // The OperationId and record are saved before revocation, so the lease already carries
            // them when a repeat call reads it.
            lock (state.Sync)
            {
                state.CommittedOperationId = commit.OperationId;
                state.CommittedRecord = result.Record;
            }
            // Revoke only this attempt's descriptors; do not reset every
            // cross-account descriptor.
            RevokeAudioReadLeases(state.Audio.RecordId.Value);
            // The change carries the committed record's RowVersion, or null when there is no
            // record, along with the query revision from the commit.
            PublishHistoryChange(state.Account.UserId, new HistoryChange(
                state.Audio.RecordId, result.Record?.RowVersion, HistoryChangeKind.CommandCommitted,
                result.QueryRevision));
            return new HistoryCommandResult(HistoryCommandStatus.Succeeded, result.Record);
        }
        finally
        {
            _audioReadCommitFence.Release();
        }
    }

    /// <summary>
    /// Records that a lease's audio failed an integrity check, for Playback or RetryProtection
    /// leases. Unlike CommitRetryAsync it keeps no operation id, so a repeat after revocation
    /// returns StaleLease. On success it also signals that maintenance is requested.
    /// </summary>
    public async Task<HistoryCommandResult> MarkAudioUnavailableAsync(
        HistoryAudioReadLeaseId leaseId,
        HistoryAudioUnavailableReason reason,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // The reason is checked before capability, so a non-integrity reason yields
        // ValidationFailed even when storage is read-only or unavailable.
        if (!IsWavIntegrityFailure(reason))
            return new HistoryCommandResult(HistoryCommandStatus.ValidationFailed, null);
        if (Capability == HistoryStorageCapability.ReadOnly)
            return new HistoryCommandResult(HistoryCommandStatus.ReadOnly, null);
        if (Capability == HistoryStorageCapability.Unavailable)
            return new HistoryCommandResult(HistoryCommandStatus.Unavailable, null);
        if (!_audioReadLeases.TryGetValue(leaseId.Value, out AudioReadLeaseState? state)
            || state.Purpose is not (HistoryAudioReadPurpose.Playback or HistoryAudioReadPurpose.RetryProtection))
            return new HistoryCommandResult(HistoryCommandStatus.StaleLease, null);
        await _audioReadCommitFence.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (state.Sync)
            {
                if (state.Disposed || state.Revoked || state.PermitActive)
                    return new HistoryCommandResult(HistoryCommandStatus.StaleLease, null);
            }
            AudioInvalidationResult result = await MarkAudioUnavailableCoreAsync(
                state, reason, cancellationToken).ConfigureAwait(false);
            // A core result that did not commit is reported as StaleLease, and leases,
            // notifications and maintenance are left untouched.
            if (!result.Committed)
                return new HistoryCommandResult(HistoryCommandStatus.StaleLease, null);
            // Integrity invalidation applies to whichever source descriptors
            // for the attempt are outstanding.
            RevokeAudioReadLeases(state.Audio.RecordId.Value);
            PublishHistoryChange(state.Account.UserId, new HistoryChange(
                state.Audio.RecordId, result.RecordRowVersion, HistoryChangeKind.CommandCommitted,
                result.QueryRevision));
            SignalMaintenanceRequested();
            return new HistoryCommandResult(HistoryCommandStatus.Succeeded, null);
        }
        finally
        {
            _audioReadCommitFence.Release();
        }
    }

    /// <summary>
    /// Four reasons count as integrity failures; any other reason is rejected by
    /// MarkAudioUnavailableAsync.
    /// </summary>
    private static bool IsWavIntegrityFailure(HistoryAudioUnavailableReason reason) =>
        reason is HistoryAudioUnavailableReason.ContainerInvalid
            or HistoryAudioUnavailableReason.DescriptorChanged
            or HistoryAudioUnavailableReason.DecodeUnsupported
            or HistoryAudioUnavailableReason.TerminalReadFailure;
}
