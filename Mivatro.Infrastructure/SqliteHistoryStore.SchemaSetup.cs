using Microsoft.Data.Sqlite;
using Mivatro.Application;
using Mivatro.Domain;

namespace Mivatro.Infrastructure;

public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
{
    /// <summary>
    /// Entry point for schema setup, whether the database is new or already populated. The order
    /// matters: the create or legacy-rebuild branch must finish before migrations run, and
    /// validation comes last so it checks the final schema rather than an intermediate one.
    /// </summary>
    private static async Task InitializeOrValidateAsync(
        SqliteConnection connection,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // Names starting with sqlite_ belong to SQLite itself, such as sqlite_sequence or
        // automatic indexes, so they are excluded. A count of zero also covers a database whose
        // earlier first-time setup failed, because that setup's transaction rolled back and left
        // no tables behind.
        var sqliteSchemaObjectCount = await ExecuteScalarInt64Async(
            connection,
            null,
            "SELECT count(*) FROM sqlite_schema WHERE name NOT LIKE 'sqlite_%';",
            cancellationToken).ConfigureAwait(false);
        // Zero user objects means a brand-new file, so the full schema is built. Any other count
        // means an existing database, which is upgraded and validated but never rebuilt from
        // scratch.
        if (sqliteSchemaObjectCount == 0)
        {
            await ExecuteNonQueryAsync(
                connection,
                null,
                $"""
                PRAGMA auto_vacuum=INCREMENTAL;
                PRAGMA application_id={1381323848};
                PRAGMA journal_mode=WAL;
                """,
                cancellationToken).ConfigureAwait(false);

            // Every CREATE statement and the version-1 ledger row share this transaction. If
            // CommitAsync is never reached, the await using disposal rolls everything back, so a
            // half-built schema is never left behind.
            await using var transaction = connection.BeginTransaction();
            // Every table is STRICT and uses CHECKs to tie columns to their state. A
            // HistoryRecordId must be a 36-character lowercase hex id with hyphens at positions 9,
            // 14, 19 and 24. Text columns are either all null, or '' with EmptyTranscript, or
            // non-empty with Rewritten or RawFallback. VerifiedByteLength must be at least 6400
            // and even, so 6401 and 6398 both fail. The triggers require each UPDATE to set
            // RowVersion to exactly OLD+1 (4 becomes 5). They also allow state changes only
            // forward, for example Provisional to Visible but never back. A record can be deleted
            // only once it is in DeletePending.
            await ExecuteNonQueryAsync(
                connection,
                transaction,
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

            // Records version 1 under the name initial_history_v1 with
            // SqliteHistorySchema.MigrationChecksum. This is the same checksum
            // MigrateLegacyAudioLimitAsync writes back for version 1, so both branches leave an
            // identical version-1 entry.
            await using var ledger = connection.CreateCommand();
            // Microsoft.Data.Sqlite refuses to run a command without its Transaction set while the
            // connection has an active transaction. Enlisting it here also puts the ledger row in
            // the same commit as the DDL.
            ledger.Transaction = transaction;
            // Version is fixed at 1 here. Later versions are inserted by
            // ApplyPendingMigrationsAsync using the same column list.
            ledger.CommandText =
                """
                INSERT INTO history_schema_migrations(
                    Version, Name, ScriptSha256, AppliedAtUtcMs)
                VALUES(1, $name, $checksum, $appliedAtUtcMs);
                """;
            ledger.Parameters.AddWithValue(
                "$name",
                "initial_history_v1");
            // The type is set to Blob explicitly so the checksum bytes are stored as a BLOB. This
            // satisfies the STRICT ScriptSha256 BLOB column and its length(...) = 32 CHECK.
            ledger.Parameters.Add(
                    "$checksum",
                    SqliteType.Blob)
                .Value = SqliteHistorySchema.MigrationChecksum;
            // The applied time is stored as Unix epoch milliseconds, matching the other *UtcMs
            // INTEGER columns.
            ledger.Parameters.AddWithValue("$appliedAtUtcMs", ToUnixMilliseconds(nowUtc));
            // If this insert fails, the exception skips the commit, and the transaction's disposal
            // discards the whole schema.
            await ledger.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            // Once this commits, the object count is non-zero, so every later open takes the else
            // branch.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Re-asserted on existing databases outside any transaction, because journal_mode
            // cannot change inside one. This runs before the rebuild and the migrations so they
            // execute under WAL.
            await ExecuteNonQueryAsync(
                    connection,
                    null,
                    "PRAGMA journal_mode=WAL;",
                    cancellationToken)
                .ConfigureAwait(false);
            // Runs before ApplyPendingMigrationsAsync so the schema-object validation there sees
            // the rebuilt history_audio table and the rewritten version-1 checksum, not the older
            // form.
            await MigrateLegacyAudioLimitAsync(connection, cancellationToken).ConfigureAwait(false);
        }

        // Both branches reach this point. For a fresh database the ledger holds only version 1, so
        // the version-2 migration is applied right away. An already current database applies
        // nothing.
        await ApplyPendingMigrationsAsync(connection, nowUtc, cancellationToken)
            .ConfigureAwait(false);
        // The final check, run after all migrations so the fully upgraded schema is what gets
        // validated.
        await ValidateExistingAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the ledger's highest version, checks the ledger and schema objects match that version,
    /// then applies each missing version up to 2 in order, recording each one in the ledger.
    /// </summary>
    private static async Task ApplyPendingMigrationsAsync(
        SqliteConnection connection,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        int currentVersion;
        try
        {
            // coalesce turns the NULL that max returns on an empty ledger into 0. A missing
            // history_schema_migrations table raises a SqliteException instead, which is caught
            // below.
            var rawVersion = await ExecuteScalarInt64Async(
                    connection,
                    null,
                    "SELECT coalesce(max(Version), 0) FROM history_schema_migrations;",
                    cancellationToken)
                .ConfigureAwait(false);
            // The checked cast throws OverflowException for a value beyond int range. That
            // exception is not a SqliteException, so the catch below does not translate it.
            currentVersion = checked((int)rawVersion);
        }
        catch (SqliteException exception)
        {
            // A ledger table that cannot be read is reported under the validation code
            // MigrationLedgerMissing, with the SQLite error kept as the inner exception.
            throw new HistoryStorageValidationException("MigrationLedgerMissing", exception);
        }

        // Only versions 1 and 2 are known. An empty ledger (0), or a version above 2 written by a
        // newer schema, stops here before any schema change is attempted.
        if (currentVersion is < 1 or > 2)
        {
            throw new HistoryStorageValidationException("MigrationLedgerMismatch");
        }

        // The ledger is checked against currentVersion before anything is applied, so a migration
        // only ever runs on top of a recognised history.
        await ValidateMigrationLedgerAsync(connection, currentVersion, cancellationToken)
            .ConfigureAwait(false);
        // The existing tables, indexes and triggers are checked against the shape expected at
        // currentVersion. Migration scripts can therefore assume that exact starting schema.
        await ValidateSchemaObjectsAsync(connection, currentVersion, cancellationToken)
            .ConfigureAwait(false);

        // Trace: currentVersion 1 runs once with version 2; currentVersion 2 runs zero times.
        // Versions are applied in ascending order because each script builds on the one before.
        for (var version = currentVersion + 1; version <= 2; version++)
        {
            // One transaction per version means a failure rolls back only that version's script
            // and ledger row. Earlier versions stay committed, and the next open resumes from the
            // last committed version.
            await using var transaction = connection.BeginTransaction();
            // The script text comes from SqliteHistorySchema for this exact version number. The
            // name and checksum recorded below come from the same source, so they describe the
            // script that actually ran.
            await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    SqliteHistorySchema.GetMigrationSql(version),
                    cancellationToken)
                .ConfigureAwait(false);

            // The ledger row goes in the same transaction as the script, so the ledger never
            // claims a version whose changes were rolled back.
            await using var ledger = connection.CreateCommand();
            // This command has to be enlisted in the open transaction, as the version-1 ledger
            // command is.
            ledger.Transaction = transaction;
            ledger.CommandText =
                """
                INSERT INTO history_schema_migrations(
                    Version, Name, ScriptSha256, AppliedAtUtcMs)
                VALUES($version, $name, $checksum, $appliedAtUtcMs);
                """;
            // Version is the ledger's INTEGER PRIMARY KEY, so inserting a version twice fails and
            // rolls back that step.
            ledger.Parameters.AddWithValue("$version", version);
            // Name is UNIQUE in the ledger, so each migration must have a distinct name.
            ledger.Parameters.AddWithValue(
                "$name",
                SqliteHistorySchema.GetMigrationName(version));
            // Stored as a BLOB to satisfy the STRICT column and its 32-byte length CHECK.
            ledger.Parameters.Add(
                    "$checksum",
                    SqliteType.Blob)
                .Value = SqliteHistorySchema.GetMigrationChecksum(version);
            // Every version applied in this call shares this timestamp.
            ledger.Parameters.AddWithValue("$appliedAtUtcMs", ToUnixMilliseconds(nowUtc));
            await ledger.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            // Committing makes this version permanent before the loop moves to the next one.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Finds a history_audio table whose stored CREATE statement still uses a BETWEEN 6400 AND
    /// range check. It rebuilds that table under the current definition, keeping every row, then
    /// updates the version-1 ledger checksum to match.
    /// </summary>
    private static async Task MigrateLegacyAudioLimitAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // sqlite_schema.sql holds the CREATE statement text as it was originally executed. That
        // lets the table's constraint form be read directly, without inspecting any rows.
        await using var probe = connection.CreateCommand();
        probe.CommandText =
            "SELECT sql FROM sqlite_schema WHERE type = 'table' AND name = 'history_audio';";
        // ExecuteScalarAsync returns null when no row matches, so a missing table ends up as a
        // null string.
        var existingSql = await probe.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)
            as string;
        // Ordinal, case-sensitive matching on the stored SQL text. A missing table, or a table
        // whose text lacks this fragment, is left untouched.
        if (existingSql is null || !existingSql.Contains(
                "BETWEEN 6400 AND",
                StringComparison.Ordinal))
        {
            // Nothing to rebuild. The ledger checksum is also left as it is.
            return;
        }

        // The whole rebuild, including the ledger checksum update, is one transaction, so the
        // table is either fully replaced or left exactly as it was.
        await using var transaction = connection.BeginTransaction();
        // Index names are schema-wide, and after the rename below this index and trigger would
        // stay attached to the legacy table. Recreating them under the same names would then
        // collide, so they are dropped first.
        await ExecuteNonQueryAsync(
                connection,
                transaction,
                "DROP TRIGGER tr_history_audio_update_guard; DROP INDEX ix_history_audio_not_ready;",
                cancellationToken)
            .ConfigureAwait(false);
        // SQLite cannot change a CHECK constraint in place. The table is therefore renamed,
        // recreated under the original name, filled from the old copy, and the old copy dropped.
        await ExecuteNonQueryAsync(
                connection,
                transaction,
                "ALTER TABLE history_audio RENAME TO history_audio_legacy;",
                cancellationToken)
            .ConfigureAwait(false);
        // Recreates history_audio from the current table definition, under its original name.
        await ExecuteNonQueryAsync(
                connection,
                transaction,
                SqliteHistorySchema.HistoryAudioTableSql,
                cancellationToken)
            .ConfigureAwait(false);
        // Columns are copied by name, keeping each row's RowVersion and timestamps unchanged. A
        // row that violates the new table's CHECKs aborts the insert, which rolls back the entire
        // rebuild. The legacy copy is dropped only after every row has been copied.
        await ExecuteNonQueryAsync(
                connection,
                transaction,
                """
                INSERT INTO history_audio(
                    HistoryRecordId, AudioState, RelativePath, FormatCode, VerifiedByteLength,
                    VerifiedLastChunkSequence, ContentSha256, UnavailableReason, UpdatedAtUtcMs,
                    RowVersion)
                SELECT HistoryRecordId, AudioState, RelativePath, FormatCode, VerifiedByteLength,
                    VerifiedLastChunkSequence, ContentSha256, UnavailableReason, UpdatedAtUtcMs,
                    RowVersion
                FROM history_audio_legacy;

                DROP TABLE history_audio_legacy;
                """,
                cancellationToken)
            .ConfigureAwait(false);
        // The index is restored on the new table after the copy, under its original name.
        await ExecuteNonQueryAsync(
                connection,
                transaction,
                SqliteHistorySchema.HistoryAudioIndexSql,
                cancellationToken)
            .ConfigureAwait(false);
        // The update-guard trigger is restored last. It only checks UPDATE statements, so the
        // inserts above were never subject to it.
        await ExecuteNonQueryAsync(
                connection,
                transaction,
                SqliteHistorySchema.HistoryAudioTriggerSql,
                cancellationToken)
            .ConfigureAwait(false);

        // The version-1 ledger checksum is rewritten to SqliteHistorySchema.MigrationChecksum, the
        // value a fresh database records. The ledger validation that follows then matches the
        // rebuilt schema.
        await using var ledger = connection.CreateCommand();
        // This command must be enlisted in the rebuild transaction so the checksum change commits
        // or rolls back together with the table swap.
        ledger.Transaction = transaction;
        // Only the version-1 row is touched. If that row does not exist, nothing is updated, and
        // the missing version is caught later by ledger validation.
        ledger.CommandText =
            "UPDATE history_schema_migrations SET ScriptSha256 = $checksum WHERE Version = 1;";
        // Stored as a BLOB to satisfy the STRICT ScriptSha256 column and its 32-byte length CHECK.
        ledger.Parameters.Add("$checksum", SqliteType.Blob).Value =
            SqliteHistorySchema.MigrationChecksum;
        // The update runs inside the rebuild transaction, so it lands only if the commit below
        // succeeds.
        await ledger.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Commits the new table, its index and trigger, and the ledger checksum together. A
        // failure before this point rolls all of them back.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
