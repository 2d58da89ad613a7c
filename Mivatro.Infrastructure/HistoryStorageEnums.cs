namespace Mivatro.Infrastructure;

/// <summary>Stored record states; names match the history_records.RecordState text.</summary>
public enum HistoryStorageRecordState
{
    /// <summary>
    /// Names are stored as text, so renaming a member breaks rows already written.
    /// </summary>
    Provisional,
    AwaitingDelivery,
    Visible,
    DeletePending
}

/// <summary>Names match the history_records.Stage6Outcome text.</summary>
public enum HistoryStorageAttemptOutcome
{
    Success,
    Cancelled,
    Failed
}

/// <summary>
/// These names equal the last five HistoryStorageRetryOutcome members.
/// </summary>
public enum HistoryStorageFailureCode
{
    AuthenticationRequired,
    MembershipQuotaExceeded,
    StreamFailed,
    TranscriptionFinishTimeout,
    TranscriptionRewriteFailed
}

public enum HistoryStorageRecoveryCode
{
    InterruptedBeforeTerminal
}

public enum HistoryStorageTextOrigin
{
    InitialAttempt,
    HistoryRetry
}

public enum HistoryStorageTextSource
{
    Rewritten,
    RawFallback,
    EmptyTranscript
}

/// <summary>
/// Joins the HistoryStorageTextSource names and the HistoryStorageFailureCode names in one set.
/// </summary>
public enum HistoryStorageRetryOutcome
{
    Rewritten,
    RawFallback,
    EmptyTranscript,
    AuthenticationRequired,
    MembershipQuotaExceeded,
    StreamFailed,
    TranscriptionFinishTimeout,
    TranscriptionRewriteFailed
}

/// <summary>Names match the history_audio.AudioState text.</summary>
public enum HistoryStorageAudioState
{
    Writing,
    Ready,
    Unavailable,
    DeletePending
}

public enum HistoryStorageAudioUnavailableReason
{
    SequenceGap,
    ObserverOverflow,
    BelowMinimumLength,
    WriteFailed,
    CheckpointFailed,
    FinalizeFailed,
    MissingEnd,
    InterruptedInvalid,
    MissingFile,
    LengthMismatch,
    HashMismatch,
    InvalidFormat
}

public enum HistoryStorageObservationState
{
    Pending,
    Observed,
    DeliveryObservationUnavailable
}

public enum HistoryStorageCanonicalOutcome
{
    InsertedConfirmed,
    DispatchedUnverified,
    CopiedToClipboard,
    CopyFailed,
    EmptyTranscript
}

/// <summary>Names match history_deletion_jobs.DeletionScope.</summary>
public enum HistoryStorageDeletionScope
{
    RecordAndAudio,
    AudioOnly,
    OrphanAudio,
    RetentionSweep
}

public enum HistoryStorageDeletionFailureCode
{
    SharingViolation,
    AccessDenied,
    IoFailure,
    UnexpectedFileType
}

public enum HistoryStoragePageResultKind
{
    Success,
    Rejected,
    RefreshRequired,
    Unavailable
}

public enum HistoryStorageWriteResultKind
{
    Committed,
    Pending,
    Applied,
    Rejected,
    Stale,
    Conflict
}

/// <summary>Writer queue priorities; a lower value is written first.</summary>
internal enum HistoryWriterPriority
{
    /// <summary>
    /// Order is by declared value, so inserting a member shifts the priority of every member after
    /// it.
    /// </summary>
    P0Lifecycle,
    P1IrreversibleIntent,
    P2ReplaceableWork,
    P3BulkMaintenance
}

internal enum HistoryVisibility
{
    Visible
}

/// <summary>Reason written to history_audio.UnavailableReason when a ready file is found damaged.</summary>
internal enum HistoryAudioInvalidationReason
{
    /// <summary>
    /// Each name also appears in HistoryStorageAudioUnavailableReason, so the stored text reads
    /// back as that type.
    /// </summary>
    InvalidFormat,
    LengthMismatch,
    HashMismatch,
    MissingFile
}
