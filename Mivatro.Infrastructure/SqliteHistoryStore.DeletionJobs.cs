/*
 * Keeps a durable queue of history deletion jobs in SQLite, and holds the retention expiry rule,
 * async disposal and connection setup. Callers read due jobs with GetDueDeletionJobsAsync and get
 * each job's RowVersion. They pass that RowVersion back as expectedRowVersion when recording a
 * failure or completing the job. Both of those writes run through the prioritized write queue
 * inside a transaction. Each write re-checks the row version, so a job changed in between is
 * rejected instead of overwritten.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Mivatro.Application;
using Mivatro.Domain;

namespace Mivatro.Infrastructure;

/// <summary>Durable SQLite implementation of the local history repository.</summary>
public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
{
    /// <summary>
    /// Returns up to limit jobs whose NotBefore and NextAttempt times have both passed, skipping
    /// RetentionSweep jobs. The earliest scheduled attempt comes first, and JobKey breaks ties so
    /// the order is stable.
    /// </summary>
    public async Task<IReadOnlyList<HistoryStorageDeletionJob>> GetDueDeletionJobsAsync(
        DateTimeOffset nowUtc,
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        // Only 1 through 1000 are accepted; 0 or 1001 throws before the disposal check runs.
        if (limit is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(limit));
        ThrowIfDisposed();
        // When storage is unavailable, an empty list is returned and no connection is opened.
        if (Capability == HistoryStorageCapability.Unavailable) return Array.Empty<HistoryStorageDeletionJob>();
        await using SqliteConnection connection = await OpenReadConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
SELECT JobKey, DeletionScope, TargetAttemptId, UserId, NotBeforeUtcMs,
       AttemptCount, NextAttemptAtUtcMs, FailureCode, RowVersion
FROM history_deletion_jobs
WHERE DeletionScope <> 'RetentionSweep'
  AND NotBeforeUtcMs <= $nowUtcMs
  AND NextAttemptAtUtcMs <= $nowUtcMs
ORDER BY NextAttemptAtUtcMs, JobKey
LIMIT $limit;
""";
        // Times are compared as Unix milliseconds to match the *Ms columns.
        command.Parameters.AddWithValue("$nowUtcMs", ToUnixMilliseconds(nowUtc));
        command.Parameters.AddWithValue("$limit", limit);
        var jobs = new List<HistoryStorageDeletionJob>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Ordinals follow the SELECT column order. A NULL target id, user id or failure code
            // becomes null, and RowVersion is kept so the caller can send it back as
            // expectedRowVersion.
            jobs.Add(new HistoryStorageDeletionJob(
                reader.GetString(0),
                ParseEnum<HistoryStorageDeletionScope>(reader.GetString(1)),
                reader.IsDBNull(2) ? null : Guid.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                FromUnixMilliseconds(reader.GetInt64(4)),
                reader.GetInt32(5),
                FromUnixMilliseconds(reader.GetInt64(6)),
                reader.IsDBNull(7) ? null : ParseEnum<HistoryStorageDeletionFailureCode>(reader.GetString(7)),
                reader.GetInt64(8)));
        }
        return jobs;
    }

    /// <summary>
    /// Bumps the attempt count, stores the failure code, pushes the next attempt out by a backoff
    /// and advances the row version.
    /// </summary>
    public Task<HistoryStorageWriteResult> RecordDeletionFailureAsync(
        string jobKey,
        long expectedRowVersion,
        HistoryStorageDeletionFailureCode failureCode,
        DateTimeOffset failedAtUtc,
        CancellationToken cancellationToken = default)
    {
        // A blank key or a version of zero or less throws at once, before anything is queued.
        if (string.IsNullOrWhiteSpace(jobKey) || expectedRowVersion <= 0)
            throw new ArgumentException("A job key and row version are required.");
        return EnqueueWriteAsync(
            HistoryWriterPriority.P1IrreversibleIntent,
            async (connection, token) =>
            {
                await using SqliteTransaction transaction = connection.BeginTransaction();
                // A null count is treated as the job having changed or gone, and the method
                // returns Rejected "JobChanged" without writing.
                int? attemptCount = await ReadDeletionAttemptCountAsync(connection, transaction, jobKey, expectedRowVersion, token).ConfigureAwait(false);
                if (attemptCount is null)
                    return new HistoryStorageWriteResult(HistoryStorageWriteResultKind.Rejected, null, null, null, "JobChanged");
                // The backoff is keyed to the attempt number this failure creates and measured
                // from failedAtUtc. For example, a stored count of 2 uses GetDeletionBackoff(3).
                DateTimeOffset nextAttemptAtUtc = failedAtUtc + GetDeletionBackoff(attemptCount.Value + 1);
                await using SqliteCommand update = connection.CreateCommand();
                update.Transaction = transaction;
                // The RowVersion condition repeats the concurrency check inside the UPDATE itself.
                // A row changed since the read then matches zero rows.
                update.CommandText = """
UPDATE history_deletion_jobs
SET AttemptCount = AttemptCount + 1,
    NextAttemptAtUtcMs = $nextAttemptAtUtcMs,
    FailureCode = $failureCode,
    RowVersion = RowVersion + 1
WHERE JobKey = $jobKey AND RowVersion = $expectedRowVersion;
""";
                update.Parameters.AddWithValue("$nextAttemptAtUtcMs", ToUnixMilliseconds(nextAttemptAtUtc));
                update.Parameters.AddWithValue("$failureCode", failureCode.ToString());
                update.Parameters.AddWithValue("$jobKey", jobKey);
                update.Parameters.AddWithValue("$expectedRowVersion", expectedRowVersion);
                // Returning here skips the commit, so disposing the transaction discards the work.
                if (await update.ExecuteNonQueryAsync(token).ConfigureAwait(false) != 1)
                    return new HistoryStorageWriteResult(HistoryStorageWriteResultKind.Rejected, null, null, null, "JobChanged");
                await transaction.CommitAsync(token).ConfigureAwait(false);
                // The returned version equals the RowVersion + 1 just written; for example, 5
                // becomes 6. The caller needs this value for its next call on the same job.
                return new HistoryStorageWriteResult(HistoryStorageWriteResultKind.Pending, expectedRowVersion + 1, null, null, null);
            },
            cancellationToken);
    }

    /// <summary>
    /// Removes a job row once the caller reports that the target file is gone.
    /// </summary>
    public Task<HistoryStorageWriteResult> CompleteDeletionAsync(
        string jobKey,
        long expectedRowVersion,
        bool fileAbsent,
        DateTimeOffset? completedAtUtc = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(jobKey) || expectedRowVersion <= 0)
            throw new ArgumentException("A job key and row version are required.");
        // A file that is still present is rejected without touching the database, so the job stays
        // at its current schedule.
        if (!fileAbsent)
        {
            return Task.FromResult(new HistoryStorageWriteResult(
                HistoryStorageWriteResultKind.Rejected, null, null, null, "FileStillPresent"));
        }
        DateTimeOffset completedAt = completedAtUtc ?? _timeProvider.GetUtcNow();
        return EnqueueWriteAsync(
            HistoryWriterPriority.P1IrreversibleIntent,
            async (connection, token) =>
            {
                // The same read-then-conditional-write pattern as in RecordDeletionFailureAsync
                // guards the delete against concurrent changes.
                await using SqliteTransaction transaction = connection.BeginTransaction();
                int? attemptCount = await ReadDeletionAttemptCountAsync(connection, transaction, jobKey, expectedRowVersion, token).ConfigureAwait(false);
                if (attemptCount is null)
                    return new HistoryStorageWriteResult(HistoryStorageWriteResultKind.Rejected, null, null, null, "JobChanged");
                await using SqliteCommand delete = connection.CreateCommand();
                delete.Transaction = transaction;
                delete.CommandText = "DELETE FROM history_deletion_jobs WHERE JobKey = $jobKey AND RowVersion = $expectedRowVersion;";
                delete.Parameters.AddWithValue("$jobKey", jobKey);
                delete.Parameters.AddWithValue("$expectedRowVersion", expectedRowVersion);
                // Zero affected rows means another writer got there first; the transaction is left
                // uncommitted.
                if (await delete.ExecuteNonQueryAsync(token).ConfigureAwait(false) != 1)
                    return new HistoryStorageWriteResult(HistoryStorageWriteResultKind.Rejected, null, null, null, "JobChanged");
                await transaction.CommitAsync(token).ConfigureAwait(false);
                // No row version is returned because the row no longer exists.
                return new HistoryStorageWriteResult(HistoryStorageWriteResultKind.Applied, null, null, null, null);
            },
            cancellationToken);
    }
    /// <summary>Returns true when a history entry's effective policy has expired.</summary>
    public static bool IsRetentionExpired(
        HistoryRetentionPolicy policy,
        DateTimeOffset createdAtUtc,
        DateTimeOffset evaluatedAtUtc)
    {
        // Both instants are moved to UTC so the calendar-month rule counts months on the UTC
        // calendar, not in the caller's offset.
        DateTimeOffset normalizedCreatedAt = createdAtUtc.ToUniversalTime();
        DateTimeOffset normalizedEvaluatedAt = evaluatedAtUtc.ToUniversalTime();
        // Expiry is inclusive. Under TwentyFourHours, an entry created at 10:00 UTC is expired at
        // exactly 10:00 the next day. SevenDays is a fixed 168 hours, DoNotSave is always expired,
        // Forever never is, and an unknown value throws.
        return policy switch
        {
            HistoryRetentionPolicy.DoNotSave => true,
            HistoryRetentionPolicy.TwentyFourHours =>
                normalizedEvaluatedAt >= normalizedCreatedAt.AddHours(24),
            HistoryRetentionPolicy.SevenDays =>
                normalizedEvaluatedAt >= normalizedCreatedAt.AddHours(168),
            HistoryRetentionPolicy.OneCalendarMonth =>
                normalizedEvaluatedAt >= AddUtcCalendarMonth(normalizedCreatedAt),
            HistoryRetentionPolicy.Forever => false,
            _ => throw new ArgumentOutOfRangeException(nameof(policy))
        };
    }
    public async ValueTask DisposeAsync()
    {
        // The atomic swap lets only the first call do the teardown; any later call returns at
        // once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        CompleteHistoryChangeSubscriptions();
        RevokeAudioReadLeases(null, null);
        // The capability gate is held while the writer runtime stops.
        await _capabilityGate.WaitAsync().ConfigureAwait(false);
        try { await StopWriterRuntimeAsync().ConfigureAwait(false); }
        finally
        {
            // Pending deletion observers are abandoned and the gate is released even if stopping
            // the writer throws.
            AbandonPendingDeletionObservers();
            _capabilityGate.Release();
        }
    }

    private static async Task<SqliteConnection> OpenConnectionAsync(
        string databasePath,
        SqliteOpenMode mode,
        bool writable,
        CancellationToken cancellationToken)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = mode,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
            ForeignKeys = true,
            DefaultTimeout = DefaultBusyTimeoutMilliseconds / 1000
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            RegisterFunctions(connection);
            await ConfigureConnectionAsync(connection, writable, cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private static async Task ConfigureConnectionAsync(SqliteConnection connection, bool writable, CancellationToken cancellationToken)
    {
        // busy_timeout is a per-connection setting in milliseconds, so it is set again on every
        // open.
        await ExecuteNonQueryAsync(connection, transaction: null, $"PRAGMA busy_timeout={DefaultBusyTimeoutMilliseconds};", cancellationToken).ConfigureAwait(false);
        // Enforcement of foreign keys is also per connection. Turning trusted_schema off limits
        // which functions the schema itself may invoke.
        await ExecuteNonQueryAsync(connection, transaction: null, "PRAGMA foreign_keys=ON; PRAGMA trusted_schema=OFF;", cancellationToken).ConfigureAwait(false);
        if (writable)
        {
            // Only writable connections pay for FULL sync on commit and for secure_delete, which
            // overwrites deleted content in the file.
            await ExecuteNonQueryAsync(connection, transaction: null, "PRAGMA synchronous=FULL; PRAGMA secure_delete=ON;", cancellationToken).ConfigureAwait(false);
        }
    }
}
