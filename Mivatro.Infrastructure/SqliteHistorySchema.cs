/*
 * Defines the local SQLite history store as two ordered migration scripts, plus the data needed to
 * apply and check them. Version 1 creates six STRICT tables: account retention policies, history
 * records, their audio files, delivery observations and deletion jobs. Its CHECK constraints tie
 * each state to the columns that state may fill, and its triggers enforce the allowed state moves
 * and a per-update RowVersion step. Version 2 rebuilds only the delivery table so it accepts one
 * more outcome. Lookup methods map a version number to its name, script and the SHA-256 of the
 * script text, and helpers slice the audio statements back out of the v1 script.
 */
using System.Security.Cryptography;
using System.Text;

namespace Mivatro.Infrastructure;

internal static class SqliteHistorySchema
{
    internal const int ApplicationId = 0x52555448; // RUTH
    /// <summary>
    /// CurrentVersion is the highest number the three version switches accept. Raising it without
    /// adding a case to each switch makes GetMigrationName, GetMigrationSql and
    /// GetMigrationChecksum throw ArgumentOutOfRangeException for the new version.
    /// </summary>
    internal const int CurrentVersion = 2;
    /// <summary>
    /// Name for version 1, as returned by GetMigrationName(1). history_schema_migrations declares
    /// Name UNIQUE, so all version names must differ.
    /// </summary>
    internal const string MigrationName = "initial_history_v1";
    /// <summary>
    /// Name for version 2, which only widens the delivery outcome set. Changing it changes what
    /// GetMigrationName(2) reports.
    /// </summary>
    internal const string MigrationV2Name = "delivery_unverified_outcome_v2";

    /// <summary>
    /// Every table is STRICT, so SQLite rejects values that cannot be stored as the declared column
    /// type. Identifier checks accept only a 36-character lowercase hex string with dashes at
    /// characters 9, 14, 19 and 24, the 8-4-4-4-12 layout, so an uppercase or brace-wrapped value
    /// fails. In history_records, a Failed outcome requires a failure code and any other outcome
    /// forbids one. The text columns are all NULL, empty for EmptyTranscript, or non-empty with a
    /// search text for Rewritten and RawFallback. DeletePending forces every outcome, text,
    /// language, timing and retry column to NULL, and RetryCommittedCount to zero.
    /// </summary>
    internal const string MigrationV1Sql = """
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
        """;

    /// <summary>
    /// SQLite cannot change a CHECK constraint with ALTER TABLE, so the delivery table is rebuilt.
    /// A copy is created whose CanonicalOutcome also admits DispatchedUnverified, every row is
    /// copied with its RowVersion unchanged, the old table is dropped and the copy is renamed to
    /// the old name. The pending index and the update guard are dropped first and recreated
    /// afterwards with the same names and bodies. The recreated guard keeps the v1 rules: Pending
    /// may become Observed or DeliveryObservationUnavailable, DeliveryObservationUnavailable may
    /// still become Observed, and Observed never changes.
    /// </summary>
    internal const string MigrationV2Sql = """
        DROP TRIGGER tr_history_delivery_update_guard;
        DROP INDEX ix_history_delivery_pending;

        CREATE TABLE history_delivery_v2 (
            HistoryRecordId TEXT PRIMARY KEY,
            DeliveryGeneration INTEGER NOT NULL CHECK(DeliveryGeneration > 0),
            ObservationState TEXT NOT NULL CHECK(ObservationState IN (
                'Pending', 'Observed', 'DeliveryObservationUnavailable')),
            CanonicalOutcome TEXT NULL CHECK(CanonicalOutcome IS NULL OR CanonicalOutcome IN (
                'InsertedConfirmed', 'DispatchedUnverified', 'CopiedToClipboard',
                'CopyFailed', 'EmptyTranscript')),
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

        INSERT INTO history_delivery_v2(
            HistoryRecordId, DeliveryGeneration, ObservationState, CanonicalOutcome,
            RegisteredAtUtcMs, ResolvedAtUtcMs, ObservedAtUtcMs, RowVersion)
        SELECT HistoryRecordId, DeliveryGeneration, ObservationState, CanonicalOutcome,
            RegisteredAtUtcMs, ResolvedAtUtcMs, ObservedAtUtcMs, RowVersion
        FROM history_delivery;

        DROP TABLE history_delivery;
        ALTER TABLE history_delivery_v2 RENAME TO history_delivery;

        CREATE INDEX ix_history_delivery_pending
            ON history_delivery(RegisteredAtUtcMs, HistoryRecordId)
            WHERE ObservationState = 'Pending';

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
        """;

    /// <summary>
    /// The property recomputes the hash on every access and returns a new array, so callers may
    /// keep or alter the result without affecting later reads. The hash covers the exact UTF-8 text
    /// of MigrationV1Sql, so any edit to that script, even to whitespace, gives a different value.
    /// Its 32-byte length matches the ScriptSha256 CHECK in history_schema_migrations.
    /// </summary>
    internal static byte[] MigrationChecksum =>
        SHA256.HashData(Encoding.UTF8.GetBytes(MigrationV1Sql));

    /// <summary>
    /// Uses the same scheme for the version 2 script, so editing MigrationV2Sql changes this value
    /// in the same way.
    /// </summary>
    internal static byte[] MigrationV2Checksum =>
        SHA256.HashData(Encoding.UTF8.GetBytes(MigrationV2Sql));

    /// <summary>
    /// Maps 1 and 2 to their names. Zero, negative numbers and anything above CurrentVersion throw
    /// ArgumentOutOfRangeException, so a caller walking the versions must stay within 1 to
    /// CurrentVersion.
    /// </summary>
    internal static string GetMigrationName(int version) => version switch
    {
        1 => MigrationName,
        2 => MigrationV2Name,
        _ => throw new ArgumentOutOfRangeException(nameof(version))
    };

    /// <summary>
    /// Each call goes through the checksum properties and so returns a fresh array. For version 2
    /// this is the SHA-256 of MigrationV2Sql, the same 32 bytes every time while that text is
    /// unchanged.
    /// </summary>
    internal static byte[] GetMigrationChecksum(int version) => version switch
    {
        1 => MigrationChecksum,
        2 => MigrationV2Checksum,
        _ => throw new ArgumentOutOfRangeException(nameof(version))
    };

    /// <summary>
    /// Version 1 creates the whole schema, and version 2 expects it to exist because its first
    /// statement drops a v1 trigger. Running version 2 alone against an empty database therefore
    /// fails at that DROP TRIGGER.
    /// </summary>
    internal static string GetMigrationSql(int version) => version switch
    {
        1 => MigrationV1Sql,
        2 => MigrationV2Sql,
        _ => throw new ArgumentOutOfRangeException(nameof(version))
    };

    /// <summary>
    /// Slices the history_audio CREATE TABLE statement out of the v1 script, up to the next CREATE
    /// TABLE; version 2 leaves this table alone, so the v1 text is still its current definition.
    /// Writing rows point at Recordings/&lt;id&gt;.pcm.part and have a length and chunk sequence
    /// but no hash. Ready rows point at Recordings/&lt;id&gt;.pcm and carry a hash. Unavailable and
    /// DeletePending rows clear format, length, sequence and hash, and only Unavailable has a
    /// reason. VerifiedByteLength must be even and at least 6400, so 6401 or 6398 is rejected.
    /// </summary>
    internal static string HistoryAudioTableSql =>
        ExtractMigrationSql("CREATE TABLE history_audio", "CREATE TABLE history_delivery");

    /// <summary>
    /// Returns only the partial index on history_audio, which holds the rows whose AudioState is
    /// not Ready. The end marker is the next index in the script, so reordering the CREATE INDEX
    /// statements in MigrationV1Sql changes what this returns.
    /// </summary>
    internal static string HistoryAudioIndexSql =>
        ExtractMigrationSql("CREATE INDEX ix_history_audio_not_ready", "CREATE INDEX ix_history_deletion_due");

    /// <summary>
    /// Returns the audio update guard, ending where the delivery guard begins. The guard rejects a
    /// change of HistoryRecordId or any RowVersion other than the old value plus one. It allows
    /// only these state moves: Writing to Ready, Unavailable or DeletePending; Ready to Unavailable
    /// or DeletePending; Unavailable to DeletePending. For example, moving Ready back to Writing
    /// aborts, and so does an update that leaves RowVersion at 3 when it was 3.
    /// </summary>
    internal static string HistoryAudioTriggerSql =>
        ExtractMigrationSql("CREATE TRIGGER tr_history_audio_update_guard", "CREATE TRIGGER tr_history_delivery_update_guard");

    /// <summary>
    /// Both markers are searched for in MigrationV1Sql only, with ordinal comparison. The result is
    /// the text from the start marker up to, but not including, the end marker.
    /// </summary>
    private static string ExtractMigrationSql(string startMarker, string endMarker)
    {
        var start = MigrationV1Sql.IndexOf(startMarker, StringComparison.Ordinal);
        // Searching from start means an end marker text that also appears earlier in the script
        // cannot yield a slice that runs backwards.
        var end = MigrationV1Sql.IndexOf(endMarker, start, StringComparison.Ordinal);
        // An end marker that is not found after the start leaves end at -1 and lands here.
        // Renaming an object in the script without updating the marker strings in the properties
        // above surfaces on first access.
        if (start < 0 || end < 0)
        {
            throw new InvalidOperationException("The history schema migration markers are invalid.");
        }

        // Trim drops the blank line and indentation before the next statement. So
        // HistoryAudioTableSql ends with ") STRICT;" and the trigger slice ends with "END;".
        return MigrationV1Sql[start..end].Trim();
    }

    /// <summary>
    /// Names of the six tables the v1 script creates; history_delivery keeps its name after version
    /// 2 because the rebuilt copy is renamed back. Deleting a history_records row cascades to its
    /// audio, delivery and deletion-job rows. In history_deletion_jobs, RecordAndAudio and
    /// AudioOnly jobs need a user and a record id equal to TargetAttemptId, and OrphanAudio jobs
    /// need only a target id. RetentionSweep jobs need a user, policy, generation, evaluation time
    /// and watermark, with the two cursor columns both set or both NULL.
    /// </summary>
    internal static readonly string[] RequiredTables =
    [
        "history_account_policies",
        "history_records",
        "history_audio",
        "history_delivery",
        "history_deletion_jobs",
        "history_schema_migrations"
    ];

    /// <summary>
    /// Names of the six indexes. Two are partial: one holds only Pending delivery rows and one only
    /// audio rows that are not Ready. Version 2 drops ix_history_delivery_pending and recreates it
    /// under the same name. The records table has two indexes on UserId, CreatedAtUtcMs and
    /// AdmissionSequence, one descending and one ascending.
    /// </summary>
    internal static readonly string[] RequiredIndexes =
    [
        "ix_history_records_visible",
        "ix_history_records_retention",
        "ix_history_records_recovery",
        "ix_history_delivery_pending",
        "ix_history_audio_not_ready",
        "ix_history_deletion_due"
    ];

    /// <summary>
    /// Names of the six BEFORE triggers. Each update guard aborts unless RowVersion rises by
    /// exactly one, so every UPDATE must set RowVersion = RowVersion + 1. The record guard freezes
    /// id, user, owner generation, admission sequence and creation time. It allows Provisional to
    /// AwaitingDelivery, Visible or DeletePending, AwaitingDelivery to Visible or DeletePending,
    /// and Visible to DeletePending, and keeps a set Stage6Outcome fixed unless the row moves to
    /// DeletePending. The delete guard blocks deleting any record not yet DeletePending. Policy
    /// updates may not lower PolicyGeneration or QueryRevision, and job scope may only widen toward
    /// RecordAndAudio.
    /// </summary>
    internal static readonly string[] RequiredTriggers =
    [
        "tr_history_policy_update_guard",
        "tr_history_record_update_guard",
        "tr_history_record_delete_guard",
        "tr_history_audio_update_guard",
        "tr_history_delivery_update_guard",
        "tr_history_deletion_update_guard"
    ];
}
