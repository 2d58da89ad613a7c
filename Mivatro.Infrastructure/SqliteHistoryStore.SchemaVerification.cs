/*
 * Checks that an open SQLite history database has exactly the schema expected for a given version,
 * throwing HistoryStorageValidationException with the code SchemaFingerprintMismatch at the first
 * difference it finds. It first probes the caller's connection: each table in
 * SqliteHistorySchema.RequiredTables must exist and be declared STRICT, and each required index
 * and trigger must be present. It then reads a schema fingerprint from that connection. Next it
 * builds a throwaway in-memory reference database from the inline base script plus migrations 2
 * through expectedVersion, and reads the same fingerprint from it. The two fingerprints must match
 * entry for entry. All DDL in the method runs against the reference database, never against the
 * caller's connection.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
{
    /// <summary>Rejects a database whose schema differs from the one built in memory for the expected version.</summary>
    public static async Task CreateFreshDatabaseAsync(
        SqliteConnection connection,
        int expectedVersion,
        CancellationToken cancellationToken)
    {
        // Table checks run first so that a missing table fails fast. They also catch a table that
        // has the right name but was created without STRICT, which would loosen type checking on
        // its columns.
        foreach (var table in SqliteHistorySchema.RequiredTables)
        {
            // A new command is created for each table and disposed at the end of its iteration, so
            // a $name binding from one table never carries into the next query.
            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT strict FROM pragma_table_list WHERE name = $name AND type = 'table';
                """;
            // The table name is bound as a parameter rather than spliced into the SQL text, so
            // quotes or other special characters in a name cannot change the query.
            command.Parameters.AddWithValue("$name", table);
            // Two cases lead to the same throw. If no row matches, ExecuteScalarAsync yields null
            // and the pattern fails, meaning the table is missing. If a row exists with any strict
            // value other than 1, the table exists but is not STRICT. Example: a table created
            // without STRICT returns 0, Convert gives 0, 0 != 1, and the method throws.
            if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not { } strict ||
                Convert.ToInt32(strict, CultureInfo.InvariantCulture) != 1)
            {
                // Every check in this method throws this same code. Callers therefore see a
                // missing table, a non-STRICT table, a missing index or trigger, and a fingerprint
                // difference as one identical failure.
                throw new HistoryStorageValidationException("SchemaFingerprintMismatch");
            }
        }

        // Indexes are probed by name through SchemaObjectExistsAsync with the object kind "index".
        // A missing one throws before any reference database is built.
        foreach (var index in SqliteHistorySchema.RequiredIndexes)
        {
            // Any index in RequiredIndexes that the probe does not find is treated as a schema
            // mismatch.
            if (!await SchemaObjectExistsAsync(connection, "index", index, cancellationToken).ConfigureAwait(false))
            {
                throw new HistoryStorageValidationException("SchemaFingerprintMismatch");
            }
        }

        // Triggers are probed the same way as indexes, using the object kind "trigger". The
        // reference script below defines the triggers that guard row versions and state
        // transitions.
        foreach (var trigger in SqliteHistorySchema.RequiredTriggers)
        {
            // A missing required trigger throws here, before the fingerprint comparison runs.
            if (!await SchemaObjectExistsAsync(connection, "trigger", trigger, cancellationToken).ConfigureAwait(false))
            {
                throw new HistoryStorageValidationException("SchemaFingerprintMismatch");
            }
        }

        // The live fingerprint is read before the reference database is opened. It is a keyed
        // collection with string values, compared below against the reference fingerprint.
        var actual = await ReadSchemaFingerprintAsync(connection, cancellationToken).ConfigureAwait(false);
        // The reference is a private, unpooled in-memory database. It starts empty on every call
        // and is discarded when this connection is disposed at the end of the method, so nothing
        // built for the comparison is shared with other connections or written to the caller's
        // file.
        await using var reference = new SqliteConnection(
            "Data Source=:memory:;Mode=Memory;Cache=Private;Pooling=False");
        // The reference connection must be open before any DDL runs, because the in-memory
        // database exists only while this connection is open.
        await reference.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The base script defines six STRICT tables, their indexes (two of them partial) and the
        // guard triggers that the numbered migrations build on. Rules it encodes: each update must
        // raise RowVersion by exactly one, so 4 may become 5 but never 4 or 6. Record, audio,
        // delivery and deletion-scope values may change only along the listed transitions. A
        // history record can be deleted only in DeletePending. HistoryRecordId in history_records
        // and TargetAttemptId must be 36-character lowercase hex with dashes at positions 9, 14,
        // 19 and 24.
        await ExecuteNonQueryAsync(
            reference,
            transaction: null,
            """
CREATE TABLE history_schema_migrations (
    Version INTEGER PRIMARY KEY,
    Name TEXT NOT NULL UNIQUE,
    ScriptSha256 BLOB NOT NULL CHECK(length(ScriptSha256) = 32),
    AppliedAtUtcMs INTEGER NOT NULL
) STRICT;

CREATE TABLE history_account_policies (
    UserId TEXT PRIMARY KEY CHECK(length(UserId) > 0),
    RetentionPolicy TEXT NOT NULL CHECK(RetentionPolicy IN (
        'DoNotSave', 'TwentyFourHours', 'SevenDays', 'OneCalendarMonth', 'Forever')),
    PolicyGeneration INTEGER NOT NULL CHECK(PolicyGeneration > 0),
    QueryRevision INTEGER NOT NULL DEFAULT 1 CHECK(QueryRevision > 0),
    UpdatedAtUtcMs INTEGER NOT NULL,
    RowVersion INTEGER NOT NULL DEFAULT 1 CHECK(RowVersion > 0)
) STRICT;

CREATE TABLE history_records (
    HistoryRecordId TEXT PRIMARY KEY
        CHECK(length(HistoryRecordId) = 36
            AND HistoryRecordId = lower(HistoryRecordId)
            AND substr(HistoryRecordId, 9, 1) = '-'
            AND substr(HistoryRecordId, 14, 1) = '-'
            AND substr(HistoryRecordId, 19, 1) = '-'
            AND substr(HistoryRecordId, 24, 1) = '-'
            AND substr(HistoryRecordId, 1, 8) NOT GLOB '*[^0-9a-f]*'
            AND substr(HistoryRecordId, 10, 4) NOT GLOB '*[^0-9a-f]*'
            AND substr(HistoryRecordId, 15, 4) NOT GLOB '*[^0-9a-f]*'
            AND substr(HistoryRecordId, 20, 4) NOT GLOB '*[^0-9a-f]*'
            AND substr(HistoryRecordId, 25, 12) NOT GLOB '*[^0-9a-f]*'),
    UserId TEXT NOT NULL,
    OwnerGeneration INTEGER NOT NULL CHECK(OwnerGeneration > 0),
    AdmissionSequence INTEGER NOT NULL UNIQUE CHECK(AdmissionSequence > 0),
    RecordState TEXT NOT NULL CHECK(RecordState IN (
        'Provisional', 'AwaitingDelivery', 'Visible', 'DeletePending')),
    Stage6Outcome TEXT NULL CHECK(Stage6Outcome IS NULL OR Stage6Outcome IN (
        'Success', 'Cancelled', 'Failed')),
    Stage6FailureCode TEXT NULL CHECK(Stage6FailureCode IS NULL OR Stage6FailureCode IN (
        'AuthenticationRequired', 'MembershipQuotaExceeded', 'StreamFailed',
        'TranscriptionFinishTimeout', 'TranscriptionRewriteFailed')),
    HistoryRecoveryCode TEXT NULL CHECK(
        HistoryRecoveryCode IS NULL OR HistoryRecoveryCode = 'InterruptedBeforeTerminal'),
    EffectiveText TEXT NULL,
    TextOrigin TEXT NULL CHECK(TextOrigin IS NULL OR TextOrigin IN (
        'InitialAttempt', 'HistoryRetry')),
    TextSource TEXT NULL CHECK(TextSource IS NULL OR TextSource IN (
        'Rewritten', 'RawFallback', 'EmptyTranscript')),
    SearchTextNormalized TEXT NULL,
    RequestedLocale TEXT NULL,
    DetectedLanguage TEXT NULL,
    TranscriptionLanguage TEXT NULL,
    RewriteAcceptLanguage TEXT NULL,
    RewriteSourceLanguage TEXT NULL,
    RewriteTargetLanguage TEXT NULL,
    CreatedAtUtcMs INTEGER NOT NULL,
    Stage6TerminalAtUtcMs INTEGER NULL,
    ResolvedAtUtcMs INTEGER NULL,
    UpdatedAtUtcMs INTEGER NOT NULL,
    RetryCommittedCount INTEGER NOT NULL DEFAULT 0 CHECK(RetryCommittedCount >= 0),
    LastRetryCompletedAtUtcMs INTEGER NULL,
    LastRetryOutcome TEXT NULL CHECK(LastRetryOutcome IS NULL OR LastRetryOutcome IN (
        'Rewritten', 'RawFallback', 'EmptyTranscript', 'AuthenticationRequired',
        'MembershipQuotaExceeded', 'StreamFailed', 'TranscriptionFinishTimeout',
        'TranscriptionRewriteFailed')),
    RowVersion INTEGER NOT NULL DEFAULT 1 CHECK(RowVersion > 0),
    FOREIGN KEY(UserId) REFERENCES history_account_policies(UserId)
        ON UPDATE RESTRICT ON DELETE RESTRICT,
    CHECK((Stage6Outcome = 'Failed' AND Stage6FailureCode IS NOT NULL)
        OR (Stage6Outcome IS NULL OR Stage6Outcome <> 'Failed') AND Stage6FailureCode IS NULL),
    CHECK(HistoryRecoveryCode IS NULL
        OR (Stage6Outcome IS NULL AND RecordState = 'Visible')),
    CHECK(RecordState <> 'AwaitingDelivery' OR Stage6Outcome = 'Success'),
    CHECK(RecordState <> 'Visible'
        OR Stage6Outcome IS NOT NULL OR HistoryRecoveryCode = 'InterruptedBeforeTerminal'),
    CHECK((EffectiveText IS NULL AND TextOrigin IS NULL AND TextSource IS NULL
            AND SearchTextNormalized IS NULL)
        OR (TextOrigin IS NOT NULL AND TextSource = 'EmptyTranscript'
            AND EffectiveText = '' AND SearchTextNormalized = '')
        OR (TextOrigin IS NOT NULL AND TextSource IN ('Rewritten', 'RawFallback')
            AND length(EffectiveText) > 0 AND SearchTextNormalized IS NOT NULL)),
    CHECK((RetryCommittedCount = 0 AND LastRetryCompletedAtUtcMs IS NULL
            AND LastRetryOutcome IS NULL)
        OR (RetryCommittedCount > 0 AND LastRetryCompletedAtUtcMs IS NOT NULL
            AND LastRetryOutcome IS NOT NULL)),
    CHECK(RecordState <> 'DeletePending' OR (
        Stage6Outcome IS NULL AND Stage6FailureCode IS NULL
        AND HistoryRecoveryCode IS NULL AND EffectiveText IS NULL
        AND TextOrigin IS NULL AND TextSource IS NULL AND SearchTextNormalized IS NULL
        AND RequestedLocale IS NULL AND DetectedLanguage IS NULL
        AND TranscriptionLanguage IS NULL AND RewriteAcceptLanguage IS NULL
        AND RewriteSourceLanguage IS NULL AND RewriteTargetLanguage IS NULL
        AND Stage6TerminalAtUtcMs IS NULL AND ResolvedAtUtcMs IS NULL
        AND RetryCommittedCount = 0 AND LastRetryCompletedAtUtcMs IS NULL
        AND LastRetryOutcome IS NULL))
) STRICT;

CREATE TABLE history_audio (
    HistoryRecordId TEXT PRIMARY KEY,
    AudioState TEXT NOT NULL CHECK(AudioState IN (
        'Writing', 'Ready', 'Unavailable', 'DeletePending')),
    RelativePath TEXT NULL CHECK(RelativePath IS NULL
        OR RelativePath = 'Recordings/' || HistoryRecordId || '.pcm'
        OR RelativePath = 'Recordings/' || HistoryRecordId || '.pcm.part'),
    FormatCode TEXT NULL CHECK(FormatCode IS NULL OR FormatCode = 'PcmS16Le16000MonoV1'),
    VerifiedByteLength INTEGER NULL CHECK(VerifiedByteLength IS NULL OR (
        VerifiedByteLength >= 6400 AND VerifiedByteLength % 2 = 0)),
    VerifiedLastChunkSequence INTEGER NULL CHECK(
        VerifiedLastChunkSequence IS NULL OR VerifiedLastChunkSequence > 0),
    ContentSha256 BLOB NULL CHECK(ContentSha256 IS NULL OR length(ContentSha256) = 32),
    UnavailableReason TEXT NULL CHECK(UnavailableReason IS NULL OR UnavailableReason IN (
        'SequenceGap', 'ObserverOverflow', 'BelowMinimumLength', 'WriteFailed',
        'CheckpointFailed', 'FinalizeFailed', 'MissingEnd', 'InterruptedInvalid',
        'MissingFile', 'LengthMismatch', 'HashMismatch', 'InvalidFormat')),
    UpdatedAtUtcMs INTEGER NOT NULL,
    RowVersion INTEGER NOT NULL DEFAULT 1 CHECK(RowVersion > 0),
    FOREIGN KEY(HistoryRecordId) REFERENCES history_records(HistoryRecordId)
        ON UPDATE RESTRICT ON DELETE CASCADE,
    CHECK((AudioState = 'Writing'
            AND RelativePath = 'Recordings/' || HistoryRecordId || '.pcm.part'
            AND FormatCode = 'PcmS16Le16000MonoV1'
            AND VerifiedByteLength IS NOT NULL AND VerifiedLastChunkSequence IS NOT NULL
            AND ContentSha256 IS NULL AND UnavailableReason IS NULL)
        OR (AudioState = 'Ready'
            AND RelativePath = 'Recordings/' || HistoryRecordId || '.pcm'
            AND FormatCode = 'PcmS16Le16000MonoV1'
            AND VerifiedByteLength IS NOT NULL AND VerifiedLastChunkSequence IS NOT NULL
            AND ContentSha256 IS NOT NULL AND UnavailableReason IS NULL)
        OR (AudioState = 'Unavailable' AND FormatCode IS NULL
            AND VerifiedByteLength IS NULL AND VerifiedLastChunkSequence IS NULL
            AND ContentSha256 IS NULL AND UnavailableReason IS NOT NULL)
        OR (AudioState = 'DeletePending' AND FormatCode IS NULL
            AND VerifiedByteLength IS NULL AND VerifiedLastChunkSequence IS NULL
            AND ContentSha256 IS NULL AND UnavailableReason IS NULL))
) STRICT;

CREATE TABLE history_delivery (
    HistoryRecordId TEXT PRIMARY KEY,
    DeliveryGeneration INTEGER NOT NULL CHECK(DeliveryGeneration > 0),
    ObservationState TEXT NOT NULL CHECK(ObservationState IN (
        'Pending', 'Observed', 'DeliveryObservationUnavailable')),
    CanonicalOutcome TEXT NULL CHECK(CanonicalOutcome IS NULL OR CanonicalOutcome IN (
        'InsertedConfirmed', 'CopiedToClipboard', 'CopyFailed', 'EmptyTranscript')),
    RegisteredAtUtcMs INTEGER NOT NULL,
    ResolvedAtUtcMs INTEGER NULL,
    ObservedAtUtcMs INTEGER NULL,
    RowVersion INTEGER NOT NULL DEFAULT 1 CHECK(RowVersion > 0),
    FOREIGN KEY(HistoryRecordId) REFERENCES history_records(HistoryRecordId)
        ON UPDATE RESTRICT ON DELETE CASCADE,
    CHECK((ObservationState = 'Pending' AND CanonicalOutcome IS NULL
            AND ResolvedAtUtcMs IS NULL AND ObservedAtUtcMs IS NULL)
        OR (ObservationState = 'Observed' AND CanonicalOutcome IS NOT NULL
            AND ResolvedAtUtcMs IS NOT NULL AND ObservedAtUtcMs IS NOT NULL)
        OR (ObservationState = 'DeliveryObservationUnavailable'
            AND CanonicalOutcome IS NULL AND ResolvedAtUtcMs IS NOT NULL
            AND ObservedAtUtcMs IS NULL))
) STRICT;

CREATE TABLE history_deletion_jobs (
    JobKey TEXT PRIMARY KEY CHECK(length(JobKey) > 0),
    DeletionScope TEXT NOT NULL CHECK(DeletionScope IN (
        'RecordAndAudio', 'AudioOnly', 'OrphanAudio', 'RetentionSweep')),
    HistoryRecordId TEXT NULL,
    TargetAttemptId TEXT NULL CHECK(TargetAttemptId IS NULL OR (
        length(TargetAttemptId) = 36 AND TargetAttemptId = lower(TargetAttemptId)
        AND substr(TargetAttemptId, 9, 1) = '-'
        AND substr(TargetAttemptId, 14, 1) = '-'
        AND substr(TargetAttemptId, 19, 1) = '-'
        AND substr(TargetAttemptId, 24, 1) = '-'
        AND substr(TargetAttemptId, 1, 8) NOT GLOB '*[^0-9a-f]*'
        AND substr(TargetAttemptId, 10, 4) NOT GLOB '*[^0-9a-f]*'
        AND substr(TargetAttemptId, 15, 4) NOT GLOB '*[^0-9a-f]*'
        AND substr(TargetAttemptId, 20, 4) NOT GLOB '*[^0-9a-f]*'
        AND substr(TargetAttemptId, 25, 12) NOT GLOB '*[^0-9a-f]*')),
    UserId TEXT NULL,
    SweepPolicy TEXT NULL CHECK(SweepPolicy IS NULL OR SweepPolicy IN (
        'DoNotSave', 'TwentyFourHours', 'SevenDays', 'OneCalendarMonth', 'Forever')),
    PolicyGeneration INTEGER NULL CHECK(PolicyGeneration IS NULL OR PolicyGeneration > 0),
    EvaluatedAtUtcMs INTEGER NULL,
    RecordHighWatermark INTEGER NULL CHECK(
        RecordHighWatermark IS NULL OR RecordHighWatermark >= 0),
    CursorCreatedAtUtcMs INTEGER NULL,
    CursorAdmissionSequence INTEGER NULL CHECK(
        CursorAdmissionSequence IS NULL OR CursorAdmissionSequence > 0),
    RequestedAtUtcMs INTEGER NOT NULL,
    NotBeforeUtcMs INTEGER NOT NULL,
    AttemptCount INTEGER NOT NULL DEFAULT 0 CHECK(AttemptCount >= 0),
    NextAttemptAtUtcMs INTEGER NOT NULL,
    FailureCode TEXT NULL CHECK(FailureCode IS NULL OR FailureCode IN (
        'SharingViolation', 'AccessDenied', 'IoFailure', 'UnexpectedFileType')),
    RowVersion INTEGER NOT NULL DEFAULT 1 CHECK(RowVersion > 0),
    FOREIGN KEY(HistoryRecordId) REFERENCES history_records(HistoryRecordId)
        ON UPDATE RESTRICT ON DELETE CASCADE,
    FOREIGN KEY(UserId) REFERENCES history_account_policies(UserId)
        ON UPDATE RESTRICT ON DELETE RESTRICT,
    CHECK((DeletionScope IN ('RecordAndAudio', 'AudioOnly')
            AND HistoryRecordId IS NOT NULL AND TargetAttemptId = HistoryRecordId
            AND UserId IS NOT NULL AND SweepPolicy IS NULL
            AND PolicyGeneration IS NULL AND EvaluatedAtUtcMs IS NULL
            AND RecordHighWatermark IS NULL AND CursorCreatedAtUtcMs IS NULL
            AND CursorAdmissionSequence IS NULL)
        OR (DeletionScope = 'OrphanAudio' AND HistoryRecordId IS NULL
            AND TargetAttemptId IS NOT NULL AND SweepPolicy IS NULL
            AND PolicyGeneration IS NULL AND EvaluatedAtUtcMs IS NULL
            AND RecordHighWatermark IS NULL AND CursorCreatedAtUtcMs IS NULL
            AND CursorAdmissionSequence IS NULL)
        OR (DeletionScope = 'RetentionSweep' AND HistoryRecordId IS NULL
            AND TargetAttemptId IS NULL AND UserId IS NOT NULL
            AND SweepPolicy IS NOT NULL AND PolicyGeneration IS NOT NULL
            AND EvaluatedAtUtcMs IS NOT NULL AND RecordHighWatermark IS NOT NULL
            AND ((CursorCreatedAtUtcMs IS NULL AND CursorAdmissionSequence IS NULL)
                OR (CursorCreatedAtUtcMs IS NOT NULL
                    AND CursorAdmissionSequence IS NOT NULL))))
) STRICT;

CREATE INDEX ix_history_records_visible
    ON history_records(UserId, CreatedAtUtcMs DESC, AdmissionSequence DESC);
CREATE INDEX ix_history_records_retention
    ON history_records(UserId, CreatedAtUtcMs, AdmissionSequence);
CREATE INDEX ix_history_records_recovery
    ON history_records(RecordState, HistoryRecordId);
CREATE INDEX ix_history_delivery_pending
    ON history_delivery(RegisteredAtUtcMs, HistoryRecordId)
    WHERE ObservationState = 'Pending';
CREATE INDEX ix_history_audio_not_ready
    ON history_audio(AudioState, HistoryRecordId)
    WHERE AudioState <> 'Ready';
CREATE INDEX ix_history_deletion_due
    ON history_deletion_jobs(NextAttemptAtUtcMs, JobKey);

CREATE TRIGGER tr_history_policy_update_guard
BEFORE UPDATE ON history_account_policies
BEGIN
    SELECT CASE WHEN NEW.UserId <> OLD.UserId
        OR NEW.PolicyGeneration < OLD.PolicyGeneration
        OR NEW.QueryRevision < OLD.QueryRevision
        OR NEW.RowVersion <> OLD.RowVersion + 1
        THEN RAISE(ABORT, 'history policy invariant') END;
END;

CREATE TRIGGER tr_history_record_update_guard
BEFORE UPDATE ON history_records
BEGIN
    SELECT CASE WHEN NEW.HistoryRecordId <> OLD.HistoryRecordId
        OR NEW.UserId <> OLD.UserId
        OR NEW.OwnerGeneration <> OLD.OwnerGeneration
        OR NEW.AdmissionSequence <> OLD.AdmissionSequence
        OR NEW.CreatedAtUtcMs <> OLD.CreatedAtUtcMs
        OR NEW.RowVersion <> OLD.RowVersion + 1
        THEN RAISE(ABORT, 'history record immutable or row version invariant') END;
    SELECT CASE WHEN NOT (
        NEW.RecordState = OLD.RecordState
        OR (OLD.RecordState = 'Provisional'
            AND NEW.RecordState IN ('AwaitingDelivery', 'Visible', 'DeletePending'))
        OR (OLD.RecordState = 'AwaitingDelivery'
            AND NEW.RecordState IN ('Visible', 'DeletePending'))
        OR (OLD.RecordState = 'Visible' AND NEW.RecordState = 'DeletePending'))
        THEN RAISE(ABORT, 'history record state transition') END;
    SELECT CASE WHEN OLD.Stage6Outcome IS NOT NULL
        AND NEW.RecordState <> 'DeletePending'
        AND NEW.Stage6Outcome IS NOT OLD.Stage6Outcome
        THEN RAISE(ABORT, 'history stage6 outcome immutable') END;
END;

CREATE TRIGGER tr_history_record_delete_guard
BEFORE DELETE ON history_records
WHEN OLD.RecordState <> 'DeletePending'
BEGIN
    SELECT RAISE(ABORT, 'history record must be delete pending');
END;

CREATE TRIGGER tr_history_audio_update_guard
BEFORE UPDATE ON history_audio
BEGIN
    SELECT CASE WHEN NEW.HistoryRecordId <> OLD.HistoryRecordId
        OR NEW.RowVersion <> OLD.RowVersion + 1
        THEN RAISE(ABORT, 'history audio identity or row version invariant') END;
    SELECT CASE WHEN NOT (
        NEW.AudioState = OLD.AudioState
        OR (OLD.AudioState = 'Writing'
            AND NEW.AudioState IN ('Ready', 'Unavailable', 'DeletePending'))
        OR (OLD.AudioState = 'Ready'
            AND NEW.AudioState IN ('Unavailable', 'DeletePending'))
        OR (OLD.AudioState = 'Unavailable' AND NEW.AudioState = 'DeletePending'))
        THEN RAISE(ABORT, 'history audio state transition') END;
END;

CREATE TRIGGER tr_history_delivery_update_guard
BEFORE UPDATE ON history_delivery
BEGIN
    SELECT CASE WHEN NEW.HistoryRecordId <> OLD.HistoryRecordId
        OR NEW.DeliveryGeneration <> OLD.DeliveryGeneration
        OR NEW.RegisteredAtUtcMs <> OLD.RegisteredAtUtcMs
        OR NEW.RowVersion <> OLD.RowVersion + 1
        THEN RAISE(ABORT, 'history delivery identity or row version invariant') END;
    SELECT CASE WHEN NOT (
        NEW.ObservationState = OLD.ObservationState
        OR (OLD.ObservationState = 'Pending'
            AND NEW.ObservationState IN ('Observed', 'DeliveryObservationUnavailable'))
        OR (OLD.ObservationState = 'DeliveryObservationUnavailable'
            AND NEW.ObservationState = 'Observed'))
        THEN RAISE(ABORT, 'history delivery state transition') END;
END;

CREATE TRIGGER tr_history_deletion_update_guard
BEFORE UPDATE ON history_deletion_jobs
BEGIN
    SELECT CASE WHEN NEW.JobKey <> OLD.JobKey
        OR NEW.RowVersion <> OLD.RowVersion + 1
        THEN RAISE(ABORT, 'history deletion identity or row version invariant') END;
    SELECT CASE WHEN NOT (
        NEW.DeletionScope = OLD.DeletionScope
        OR (OLD.DeletionScope = 'OrphanAudio'
            AND NEW.DeletionScope IN ('AudioOnly', 'RecordAndAudio'))
        OR (OLD.DeletionScope = 'AudioOnly'
            AND NEW.DeletionScope = 'RecordAndAudio'))
        THEN RAISE(ABORT, 'history deletion scope transition') END;
END;
""",
            cancellationToken).ConfigureAwait(false);
        // Starting at 2 treats the inline script as the schema before any numbered migration, and
        // each later migration is replayed in ascending order. Example: expectedVersion 3 applies
        // migration 2 and then migration 3. An expectedVersion of 1 or lower runs no migrations
        // and compares against the base script alone.
        for (var version = 2; version <= expectedVersion; version++)
        {
            // Each migration's SQL comes from SqliteHistorySchema.GetMigrationSql for that version
            // number. It is applied directly to the reference connection with no transaction.
            await ExecuteNonQueryAsync(
                reference,
                transaction: null,
                SqliteHistorySchema.GetMigrationSql(version),
                cancellationToken).ConfigureAwait(false);
        }

        // The reference fingerprint is read with the same helper as the live one, so any
        // difference comes from the two schemas rather than from how they were read.
        var expected = await ReadSchemaFingerprintAsync(reference, cancellationToken).ConfigureAwait(false);
        // Equal counts catch an object that exists only in the reference. The per-entry lookup
        // catches a live key the reference lacks, or a value that differs. Ordinal comparison
        // makes any change in case or whitespace a mismatch. Example: if a live index's text
        // differs from the reference only in spacing, the counts match but string.Equals returns
        // false, and the method throws.
        if (actual.Count != expected.Count || actual.Any(pair =>
            !expected.TryGetValue(pair.Key, out var expectedSql) ||
            !string.Equals(pair.Value, expectedSql, StringComparison.Ordinal)))
        {
            // Reaching the end of the method without throwing means every check above passed for
            // the expected version.
            throw new HistoryStorageValidationException("SchemaFingerprintMismatch");
        }
    }
}
