/*
 * Runs the maintenance side of the SQLite history store and holds helpers that its other parts
 * share. Reads open their own connection through OpenReadConnectionAsync. Retention-sweep
 * scheduling runs as a bulk-maintenance job through EnqueueWriteAsync inside one transaction. Only
 * after that commit does it revoke audio read leases and publish one change per affected user.
 * Paging cursors are "v1.payload.signature" strings whose HMAC is checked before the JSON is
 * parsed, and pending-deletion receipts live in one lock-guarded dictionary with a counter that
 * caps how many observers may wait.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Mivatro.Application;
using Mivatro.Domain;

namespace Mivatro.Infrastructure;

public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
{
    /// <summary>
    /// Raised synchronously on the thread that calls SignalMaintenanceRequested, so each handler
    /// runs before that call returns.
    /// </summary>
    internal event Action? MaintenanceRequested;

    /// <summary>
    /// Only the caller that flips the flag from 0 to 1 gets true. Every later caller gets false
    /// until ReleaseMaintenanceOwner sets it back to 0.
    /// </summary>
    internal bool TryClaimMaintenanceOwner()
    {
        return Interlocked.CompareExchange(ref _maintenanceOwnerClaimed, 1, 0) == 0;
    }

    internal void ReleaseMaintenanceOwner()
    {
        // The volatile write makes the reset visible to the next CompareExchange on any thread. It
        // does not check that the caller is the one that made the claim.
        Volatile.Write(ref _maintenanceOwnerClaimed, 0);
    }

    /// <summary>
    /// True while an audio writer for this attempt is registered in _audioWriters, and false once
    /// its entry is gone.
    /// </summary>
    internal bool IsAudioWriterActive(Guid attemptId)
    {
        return _audioWriters.ContainsKey(attemptId);
    }

    internal void SignalMaintenanceRequested()
    {
        // With no subscribers the null-conditional call does nothing. The delegate is read once,
        // so an unsubscribe on another thread cannot cause a null call.
        MaintenanceRequested?.Invoke();
    }

    /// <summary>
    /// Returns up to limit sweep job keys whose NotBefore and NextAttemptAt times are both at or
    /// before nowUtc. Jobs due soonest come first, and JobKey breaks ties so the order is stable.
    /// </summary>
    internal async Task<IReadOnlyList<string>> GetDueRetentionSweepKeysAsync(
        DateTimeOffset nowUtc,
        int limit,
        CancellationToken cancellationToken)
    {
        await using var connection = await OpenReadConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT JobKey
            FROM history_deletion_jobs
            WHERE DeletionScope = 'RetentionSweep'
              AND NotBeforeUtcMs <= $nowUtcMs
              AND NextAttemptAtUtcMs <= $nowUtcMs
            ORDER BY NextAttemptAtUtcMs, JobKey
            LIMIT $limit;
            """;
        // Times are stored as Unix milliseconds, so the due check is a plain integer comparison
        // against one value used for both columns.
        command.Parameters.AddWithValue("$nowUtcMs", ToUnixMilliseconds(nowUtc));
        command.Parameters.AddWithValue("$limit", limit);
        // limit also sets the list capacity, so a negative limit throws here before the query
        // runs.
        var keys = new List<string>(limit);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            keys.Add(reader.GetString(0));
        }
        return keys;
    }

    /// <summary>
    /// Creates at most one retention-sweep job per user whose visible records have expired under
    /// their current policy. Returns how many users were scheduled.
    /// </summary>
    internal async Task<int> ScheduleDueRetentionSweepsAsync(
        DateTimeOffset evaluatedAtUtc,
        int limit,
        CancellationToken cancellationToken)
    {
        // Runs on the write queue at bulk-maintenance priority. The lambda returns each scheduled
        // user with the query revision as it stood after the bump.
        var affected = await EnqueueWriteAsync(
            HistoryWriterPriority.P3BulkMaintenance,
            async (connection, token) =>
            {
                await using var transaction = (SqliteTransaction)await connection
                    .BeginTransactionAsync(token)
                    .ConfigureAwait(false);
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // Finds accounts whose policy is not Forever that have a visible record
                // history_sweep_covers reports as expired at the evaluation time. A user is
                // skipped if any RetentionSweep job exists for them, or if a job's watermark and
                // policy already cover the expired record. The all_records join multiplies rows,
                // and GROUP BY folds them back to one row per user. Its max becomes the job
                // watermark, taken over every record of that user in any state.
                command.CommandText = """
                    SELECT p.UserId, p.RetentionPolicy, p.PolicyGeneration,
                           max(all_records.AdmissionSequence)
                    FROM history_account_policies AS p
                    JOIN history_records AS expired
                      ON expired.UserId = p.UserId
                     AND expired.RecordState = 'Visible'
                    JOIN history_records AS all_records ON all_records.UserId = p.UserId
                    WHERE p.RetentionPolicy <> 'Forever'
                      AND history_sweep_covers(
                            p.RetentionPolicy,
                            expired.CreatedAtUtcMs,
                            $evaluatedAtUtcMs) = 1
                      AND NOT EXISTS (
                          SELECT 1 FROM history_deletion_jobs AS active
                          WHERE active.DeletionScope = 'RetentionSweep'
                            AND active.UserId = p.UserId)
                      AND NOT EXISTS (
                          SELECT 1 FROM history_deletion_jobs AS covering
                          WHERE covering.DeletionScope = 'RetentionSweep'
                            AND covering.UserId = p.UserId
                            AND expired.AdmissionSequence <= covering.RecordHighWatermark
                            AND history_sweep_covers(
                                  covering.SweepPolicy,
                                  expired.CreatedAtUtcMs,
                                  covering.EvaluatedAtUtcMs) = 1)
                    GROUP BY p.UserId, p.RetentionPolicy, p.PolicyGeneration
                    ORDER BY p.UserId
                    LIMIT $limit;
                    """;
                command.Parameters.AddWithValue("$evaluatedAtUtcMs", ToUnixMilliseconds(evaluatedAtUtc));
                command.Parameters.AddWithValue("$limit", limit);
                // All due rows are read into memory and the reader is disposed before any per-user
                // write runs on the same connection and transaction.
                var due = new List<(string UserId, HistoryRetentionPolicy Policy, long PolicyGeneration, long Watermark)>();
                await using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(token).ConfigureAwait(false))
                    {
                        due.Add((
                            reader.GetString(0),
                            ParseEnum<HistoryRetentionPolicy>(reader.GetString(1)),
                            reader.GetInt64(2),
                            reader.GetInt64(3)));
                    }
                }
                var changes = new List<(string UserId, long QueryRevision)>();
                foreach (var item in due)
                {
                    // For each user, in order: insert the sweep job, bump the user's query
                    // revision, then reread the policy to learn the new revision.
                    await InsertRetentionSweepAsync(
                        connection,
                        transaction,
                        item.UserId,
                        item.Policy,
                        item.PolicyGeneration,
                        evaluatedAtUtc,
                        item.Watermark,
                        token).ConfigureAwait(false);
                    await IncrementQueryRevisionAsync(
                        connection,
                        transaction,
                        item.UserId,
                        evaluatedAtUtc,
                        token).ConfigureAwait(false);
                    // A missing account row throws. The transaction is then disposed without
                    // commit, which rolls back every job and revision written so far in this
                    // batch.
                    var policy = await ReadPolicyAsync(connection, transaction, item.UserId, token).ConfigureAwait(false)
                        ?? throw new HistoryStorageValidationException("AccountMissing");
                    changes.Add((item.UserId, policy.QueryRevision));
                }
                await transaction.CommitAsync(token).ConfigureAwait(false);
                return changes;
            },
            cancellationToken).ConfigureAwait(false);
        // This runs after the commit, outside the write queue. A null record id revokes read
        // leases across the user's audio, and the published change carries the bumped revision.
        foreach (var change in affected)
        {
            RevokeAudioReadLeases(null, change.UserId);
            PublishHistoryChange(change.UserId, new HistoryChange(
                null,
                null,
                HistoryChangeKind.RetentionSweepScheduled,
                change.QueryRevision));
        }
        // Equals the number of users given a job, which is never more than limit.
        return affected.Count;
    }

    /// <summary>
    /// Lists records still provisional or awaiting delivery, or whose audio is still being written,
    /// in admission order. The inner join means a record with no audio row is never returned.
    /// </summary>
    internal async Task<IReadOnlyList<HistoryRecoveryCandidate>> GetRecoveryCandidatesAsync(
        int limit,
        CancellationToken cancellationToken)
    {
        await using var connection = await OpenReadConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT r.HistoryRecordId, r.UserId, r.RecordState, r.RowVersion,
                   r.Stage6Outcome, a.AudioState, a.RelativePath,
                   a.VerifiedByteLength, a.VerifiedLastChunkSequence, a.RowVersion
            FROM history_records AS r
            JOIN history_audio AS a ON a.HistoryRecordId = r.HistoryRecordId
            WHERE r.RecordState IN ('Provisional', 'AwaitingDelivery')
               OR a.AudioState = 'Writing'
            ORDER BY r.AdmissionSequence
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$limit", limit);
        var candidates = new List<HistoryRecoveryCandidate>(limit);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column order matches the SELECT. The stage-6 outcome, relative path, verified length
            // and last chunk sequence become null when their column is NULL.
            candidates.Add(new HistoryRecoveryCandidate(
                Guid.Parse(reader.GetString(0), CultureInfo.InvariantCulture),
                reader.GetString(1),
                ParseEnum<HistoryStorageRecordState>(reader.GetString(2)),
                reader.GetInt64(3),
                reader.IsDBNull(4) ? null : ParseEnum<HistoryStorageAttemptOutcome>(reader.GetString(4)),
                ParseEnum<HistoryStorageAudioState>(reader.GetString(5)),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetInt64(7),
                reader.IsDBNull(8) ? null : reader.GetInt64(8),
                reader.GetInt64(9)));
        }
        return candidates;
    }

    // The bodies of CommitRecoveredReadyAsync and CommitRecoveryInvalidAsync stood here as second copies of
    // the recovery writes; the built copies are TryCompleteRecoveredAudioAsync and
    // TryMarkRecoveredAudioUnavailableAsync, called from SqliteHistoryStore.Core.cs.

    private bool TryDecodeCursor(string value, out CursorPayload? payload)
    {
        // A cursor must split on '.' into exactly three parts with the literal "v1" first. The
        // base64url alphabet has no '.', so any extra dot makes the cursor invalid.
        payload = null;
        var parts = value.Split('.');
        if (parts.Length != 3 || !string.Equals(parts[0], "v1", StringComparison.Ordinal))
        {
            return false;
        }
        try
        {
            var payloadBytes = Base64UrlDecode(parts[1]);
            // The HMAC-SHA256 over the decoded payload is recomputed with _cursorKey.
            // FixedTimeEquals does not stop at the first differing byte, and a signature of the
            // wrong length simply fails the check.
            var expected = HMACSHA256.HashData(_cursorKey, payloadBytes);
            var actual = Base64UrlDecode(parts[2]);
            if (!CryptographicOperations.FixedTimeEquals(actual, expected))
            {
                return false;
            }
            // JSON is parsed only after the signature matches. A payload with a negative snapshot
            // sequence or count, or a last admission sequence below 1, is refused.
            var decoded = JsonSerializer.Deserialize<CursorPayload>(payloadBytes);
            if (decoded is null
                || decoded.SnapshotMaxAdmissionSequence < 0
                || decoded.TotalCount < 0
                || decoded.LastAdmissionSequence <= 0)
            {
                return false;
            }
            payload = decoded;
            return true;
        }
        catch (Exception exception) when (exception is FormatException or JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Trims the ends and collapses every run of whitespace into one space. For example, "  a \t\n
    /// b  " gives "a b": leading blanks find the builder empty so no space is pending, the inner
    /// run adds one space before 'b', and the trailing run is never flushed. Null or all-whitespace
    /// input gives "".
    /// </summary>
    internal static string NormalizeSearch(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        var builder = new StringBuilder(value.Length);
        var pendingSpace = false;
        // Walking runes keeps surrogate pairs together and applies Unicode whitespace rules to
        // characters outside the basic plane.
        foreach (var rune in value.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune))
            {
                pendingSpace = builder.Length > 0;
            }
            else
            {
                if (pendingSpace)
                {
                    builder.Append(' ');
                    pendingSpace = false;
                }
                builder.Append(rune.ToString());
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Adds one calendar month in UTC and clamps the day to the target month's length. Day 31
    /// moving into a 30-day month becomes day 30, and month 12 rolls over to month 1 of the next
    /// year. The result always has a zero offset.
    /// </summary>
    private static DateTimeOffset AddUtcCalendarMonth(DateTimeOffset value)
    {
        var utc = value.UtcDateTime;
        var year = utc.Month == 12 ? utc.Year + 1 : utc.Year;
        var month = utc.Month == 12 ? 1 : utc.Month + 1;
        var day = Math.Min(utc.Day, DateTime.DaysInMonth(year, month));
        // The constructor takes only whole milliseconds, so the leftover sub-millisecond ticks are
        // added back to keep full precision.
        return new DateTimeOffset(year, month, day, utc.Hour, utc.Minute, utc.Second, utc.Millisecond, TimeSpan.Zero)
            .AddTicks(utc.Ticks % TimeSpan.TicksPerMillisecond);
    }

    /// <summary>
    /// A change shortens retention when the new rank is lower. SevenDays (2) to TwentyFourHours (1)
    /// shortens, Forever to any other policy shortens, and an unchanged policy never does.
    /// </summary>
    private static bool IsPolicyShortening(HistoryRetentionPolicy current, HistoryRetentionPolicy next) =>
        PolicyRank(next) < PolicyRank(current);

    /// <summary>
    /// Policies are ranked from DoNotSave (0) up to Forever (4). A value outside the five named
    /// members throws.
    /// </summary>
    private static int PolicyRank(HistoryRetentionPolicy policy) => policy switch
    {
        HistoryRetentionPolicy.DoNotSave => 0,
        HistoryRetentionPolicy.TwentyFourHours => 1,
        HistoryRetentionPolicy.SevenDays => 2,
        HistoryRetentionPolicy.OneCalendarMonth => 3,
        HistoryRetentionPolicy.Forever => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(policy)),
    };

    /// <summary>
    /// Delay before a deletion job's next attempt. Attempt 1 or lower retries at once, the delay
    /// grows through 1 s, 5 s, 30 s, 5 min and 30 min, and attempt 7 and beyond waits 6 hours.
    /// </summary>
    private static TimeSpan GetDeletionBackoff(int attemptCount) => attemptCount switch
    {
        <= 1 => TimeSpan.Zero,
        2 => TimeSpan.FromSeconds(1),
        3 => TimeSpan.FromSeconds(5),
        4 => TimeSpan.FromSeconds(30),
        5 => TimeSpan.FromMinutes(5),
        6 => TimeSpan.FromMinutes(30),
        7 => TimeSpan.FromHours(6),
        _ => TimeSpan.FromHours(6),
    };

    /// <summary>
    /// Keeps the first 24 hex characters (96 bits) of the SHA-256 of the UTF-8 user id, then
    /// appends the generation. Generation 3 gives "sweep:" plus 24 hex characters plus ":3", and
    /// the same user and generation always give the same key.
    /// </summary>
    private static string SweepJobKey(string userId, long generation)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userId)))
            .ToLowerInvariant();
        return string.Concat("sweep:", hash.AsSpan(0, 24), ":", generation.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The lowercase "D" format is 36 characters with hyphens, so a given attempt always maps to
    /// one key.
    /// </summary>
    private static string AudioJobKey(Guid attemptId) => "audio:" + CanonicalId(attemptId);

    /// <summary>
    /// Shares the ready file's name plus a ".part" suffix. The path is relative and uses '/' on
    /// every platform.
    /// </summary>
    internal static string PartRelativePath(Guid attemptId) => "Recordings/" + CanonicalId(attemptId) + ".pcm.part";

    internal static string ReadyRelativePath(Guid attemptId) => "Recordings/" + CanonicalId(attemptId) + ".pcm";

    private static string CanonicalId(Guid attemptId) => attemptId.ToString("D").ToLowerInvariant();

    /// <summary>
    /// Always 64 lowercase hex characters, whatever the input length.
    /// </summary>
    private static string ComputeFingerprint(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    /// <summary>
    /// Swaps in the URL-safe characters and drops '=' padding, so the output can sit inside a
    /// dotted cursor.
    /// </summary>
    private static string Base64UrlEncode(byte[] value) => Convert.ToBase64String(value)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Padding is restored from the length mod 4. A remainder of 1 cannot come from any byte count,
    /// so it throws FormatException, which TryDecodeCursor turns into false.
    /// </summary>
    private static byte[] Base64UrlDecode(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        normalized = (normalized.Length % 4) switch
        {
            0 => normalized,
            2 => normalized + "==",
            3 => normalized + "=",
            _ => throw new FormatException("Invalid base64url value."),
        };
        return Convert.FromBase64String(normalized);
    }

    /// <summary>
    /// Case-sensitive parsing: a stored name that differs only in case throws ArgumentException
    /// instead of matching.
    /// </summary>
    private static T ParseEnum<T>(string value) where T : struct, Enum =>
        Enum.Parse<T>(value, ignoreCase: false);

    /// <summary>
    /// A null value stays null, and any other value becomes its enum name, the form ParseEnum reads
    /// back.
    /// </summary>
    private static string? EnumString<T>(T? value) where T : struct, Enum => value?.ToString();

    /// <summary>
    /// Milliseconds since the Unix epoch; anything finer than a millisecond is truncated.
    /// </summary>
    private static long ToUnixMilliseconds(DateTimeOffset value) => value.ToUniversalTime().ToUnixTimeMilliseconds();

    private static object? NullableUnixMilliseconds(DateTimeOffset? value) =>
        value is null ? null : ToUnixMilliseconds(value.Value);

    /// <summary>
    /// The result always has a zero offset, whatever offset the value was first written with.
    /// </summary>
    private static DateTimeOffset FromUnixMilliseconds(long value) =>
        DateTimeOffset.FromUnixTimeMilliseconds(value);

    /// <summary>
    /// A null value is stored as DBNull so the column receives SQL NULL.
    /// </summary>
    private static void AddParameter(SqliteCommand command, string name, object? value)
    {
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }

    /// <summary>
    /// The command is bound to the passed transaction because Microsoft.Data.Sqlite refuses to run
    /// a command without it while the connection has a pending transaction.
    /// </summary>
    private static async Task ExecuteNonQueryAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<long> ExecuteScalarInt64Async(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Converts the first column of the first row using invariant culture. A query that returns
        // no row yields null, which converts to 0.
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    private static async Task<string?> ExecuteScalarStringAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// SQLite's primary result code 19 marks a constraint failure, which covers unique,
    /// foreign-key, not-null and check violations alike.
    /// </summary>
    private static bool IsConstraint(SqliteException exception) => exception.SqliteErrorCode == 19;

    /// <summary>
    /// These three exception types are the ones callers treat as the storage being unavailable, not
    /// as a bad request.
    /// </summary>
    private static bool IsStorageException(Exception exception) =>
        exception is SqliteException or IOException or UnauthorizedAccessException;

    private static void ValidateUserId(string userId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
    }

    /// <summary>
    /// A new record must use one non-empty attempt id across record, audio and, when present,
    /// delivery. It also needs a positive owner generation and admission sequence, and every row
    /// must start at row version 1. The user id is checked only after these identity rules pass.
    /// </summary>
    private static void ValidateCreateRecordRequest(HistoryStorageCreateRecordRequest request)
    {
        if (request.Record.AttemptId == Guid.Empty
            || request.Record.AttemptId != request.Audio.AttemptId
            || (request.Delivery is not null && request.Record.AttemptId != request.Delivery.AttemptId)
            || request.Record.OwnerGeneration <= 0
            || request.Record.AdmissionSequence <= 0
            || request.Record.RowVersion != 1
            || request.Audio.RowVersion != 1
            || request.Delivery is not null && request.Delivery.RowVersion != 1)
        {
            throw new ArgumentException("The History record identity is invalid.", nameof(request));
        }
        ValidateUserId(request.Record.UserId);
    }

    private static void ValidateActiveTargets(HistoryStoragePolicyChangeRequest request)
    {
        // A null target list counts as empty. Each target must have a non-empty id and positive
        // counters, and must belong to the user making the request.
        foreach (var target in request.ActiveTargets ?? [])
        {
            if (target.AttemptId == Guid.Empty
                || target.OwnerGeneration <= 0
                || target.AdmissionSequence <= 0
                || target.UserId != request.UserId)
            {
                throw new ArgumentException("An active deletion target is invalid.", nameof(request));
            }
        }
    }

    /// <summary>
    /// The three failure pages share an empty item list, zero counts and null cursors, and differ
    /// only in kind and failure code.
    /// </summary>
    private static HistoryStoragePageResult UnavailablePage() => new(
        HistoryStoragePageResultKind.Unavailable,
        [],
        0,
        null,
        null,
        0,
        "StorageUnavailable");

    private static HistoryStoragePageResult RejectedPage(string failureCode) => new(
        HistoryStoragePageResultKind.Rejected,
        [],
        0,
        null,
        null,
        0,
        failureCode);

    private static HistoryStoragePageResult RefreshRequiredPage() => new(
        HistoryStoragePageResultKind.RefreshRequired,
        [],
        0,
        null,
        null,
        0,
        "RefreshRequired");

    private void ThrowIfDisposed()
    {
        // A volatile read, so a dispose on another thread is seen without taking a lock.
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
    }

    /// <summary>
    /// Returns null when the store is disposed or the observer cap is reached, so the caller gets
    /// no receipt. Otherwise the receipt, stamped with the clock, joins that record's list, and
    /// several receipts may wait on one record.
    /// </summary>
    private HistoryDeferredCommand? RegisterPendingDeletion(Guid recordId)
    {
        lock (_pendingCommandGate)
        {
            if (Volatile.Read(in _disposed) != 0
                || _pendingDeletionObserverCount >= MaximumPendingDeletionObservers)
            {
                return null;
            }
            var receipt = new HistoryDeferredCommand(_pendingCommandClock.Now);
            if (!_pendingDeletions.TryGetValue(recordId, out var receipts))
            {
                receipts = [];
                _pendingDeletions.Add(recordId, receipts);
            }
            receipts.Add(receipt);
            _pendingDeletionObserverCount++;
            return receipt;
        }
    }

    private void CompletePendingDeletion(Guid recordId)
    {
        HistoryDeferredCommand[] receipts;
        // Every receipt for the record is removed under the gate, but Complete runs only after the
        // lock is released. A second call for the same record finds nothing and returns.
        lock (_pendingCommandGate)
        {
            if (!_pendingDeletions.Remove(recordId, out var removed))
            {
                return;
            }
            receipts = removed.ToArray();
            _pendingDeletionObserverCount -= receipts.Length;
        }
        foreach (var receipt in receipts)
        {
            receipt.Complete(HistoryCommandStatus.LocalDeletionSucceeded);
        }
    }

    private void ForgetPendingDeletion(Guid recordId, HistoryDeferredCommand? expected)
    {
        // Removes only the expected receipt, and drops the record's list once it empties so no
        // empty entry stays in the dictionary.
        lock (_pendingCommandGate)
        {
            if (expected is not null
                && _pendingDeletions.TryGetValue(recordId, out var receipts)
                && receipts.Remove(expected))
            {
                _pendingDeletionObserverCount--;
                if (receipts.Count == 0)
                {
                    _pendingDeletions.Remove(recordId);
                }
            }
        }
        // Abandon is called even when the receipt was no longer registered, for example after
        // CompletePendingDeletion had already taken it.
        expected?.Abandon();
    }

    /// <summary>
    /// Empties the whole dictionary and resets the counter under the gate, then abandons every
    /// receipt outside the lock.
    /// </summary>
    private void AbandonPendingDeletionObservers()
    {
        HistoryDeferredCommand[] receipts;
        lock (_pendingCommandGate)
        {
            receipts = _pendingDeletions.Values.SelectMany(receipts => receipts).ToArray();
            _pendingDeletions.Clear();
            _pendingDeletionObserverCount = 0;
        }
        foreach (var receipt in receipts)
        {
            receipt.Abandon();
        }
    }
}
