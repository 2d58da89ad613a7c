/*
 * Declares immutable records for history storage: deletion targets, a policy change request, a
 * paged query request and a projection of one stored record. They hold no logic and compare by
 * value.
 */
using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed record HistoryStorageActiveDeletionTarget(
    Guid AttemptId,
    long OwnerGeneration,
    string UserId,
    DateTimeOffset CreatedAtUtc,
    long AdmissionSequence);

public sealed partial record HistoryStoragePolicyChangeRequest(
    string UserId,
    HistoryRetentionPolicy NewPolicy,
    bool ShorteningConfirmed,
    DateTimeOffset EvaluatedAtUtc,
    IReadOnlyList<HistoryStorageActiveDeletionTarget>? ActiveTargets = null,
    long? ExpectedPolicyGeneration = null);

/// <summary>
/// Query and Cursor default to null and PageSize to the state machine default, so a caller may pass
/// only the user and account generation.
/// </summary>
public sealed record HistoryStoragePageRequest(
    string UserId,
    long AccountGeneration,
    string? Query = null,
    int PageSize = HistoryStateMachine.DefaultPageSize,
    string? Cursor = null);

/// <summary>
/// The three Stage6 and recovery fields and LastRetryOutcome are nullable, so a projection can omit
/// them.
/// </summary>
public sealed record HistoryStorageRecordProjection(
    Guid AttemptId,
    string EffectiveText,
    HistoryStorageAttemptOutcome? Stage6Outcome,
    HistoryStorageFailureCode? Stage6FailureCode,
    HistoryStorageRecoveryCode? RecoveryCode,
    HistoryStorageAudioState AudioState,
    HistoryStorageRetryOutcome? LastRetryOutcome,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    long AdmissionSequence,
    long RowVersion,
    long AudioRowVersion);
