namespace Mivatro.Infrastructure;

/// <summary>Current owner-scoped history record.</summary>
public sealed record HistoryStorageRecord(
    Guid AttemptId,
    string UserId,
    long OwnerGeneration,
    long AdmissionSequence,
    HistoryStorageRecordState State,
    HistoryStorageAttemptOutcome? Stage6Outcome,
    HistoryStorageFailureCode? Stage6FailureCode,
    HistoryStorageRecoveryCode? RecoveryCode,
    string? EffectiveText,
    HistoryStorageTextOrigin? TextOrigin,
    HistoryStorageTextSource? TextSource,
    string? RequestedLocale,
    string? DetectedLanguage,
    string? TranscriptionLanguage,
    string? RewriteAcceptLanguage,
    string? RewriteSourceLanguage,
    string? RewriteTargetLanguage,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? Stage6TerminalAtUtc,
    DateTimeOffset? ResolvedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    int RetryCommittedCount,
    DateTimeOffset? LastRetryCompletedAtUtc,
    HistoryStorageRetryOutcome? LastRetryOutcome,
    long RowVersion = 1);
