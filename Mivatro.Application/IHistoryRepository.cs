namespace Mivatro.Application;

/// <summary>
/// Durable history storage. The write side takes the facts of one dictation (admission, audio,
/// attempt terminal, delivery, closure) in any order and makes the record visible once they agree;
/// the read side serves pages, details, leases on saved audio and user commands.
/// </summary>
public interface IHistoryRepository
{
    /// <summary>
    /// Snapshot of the storage capability; ReprobeStorageAsync is the command that asks for a fresh
    /// probe.
    /// </summary>
    HistoryStorageCapabilitySnapshot StorageCapability { get; }

    /// <summary>
    /// Admission is the first fact of a dictation, but the write methods below may arrive before or
    /// after it.
    /// </summary>
    ValueTask<HistoryAdmissionDecision> AdmitAsync(HistoryAdmission admission, CancellationToken cancellationToken);

    ValueTask<HistoryFactWriteResult> RecordAudioCheckpointAsync(HistoryAudioCheckpoint checkpoint, CancellationToken cancellationToken);

    ValueTask<HistoryFactWriteResult> RecordAudioFinalizationAsync(HistoryAudioFinalization finalization, CancellationToken cancellationToken);

    ValueTask<HistoryFactWriteResult> RecordAttemptTerminalAsync(HistoryAttemptTerminal terminal, CancellationToken cancellationToken);

    ValueTask<HistoryFactWriteResult> RecordAttemptClosureAsync(HistoryAttemptClosure closure, CancellationToken cancellationToken);

    ValueTask<HistoryFactWriteResult> RegisterDeliveryPendingAsync(HistoryDeliveryPending pending, CancellationToken cancellationToken);

    ValueTask<HistoryFactWriteResult> RecordDeliveryResultAsync(HistoryDeliveryResultEnvelope result, CancellationToken cancellationToken);

    ValueTask<HistoryFactWriteResult> CloseDeliveryObservationAsync(HistoryDeliveryClosure closure, CancellationToken cancellationToken);

    ValueTask<HistoryFactWriteResult> ExpireDeliveryObservationAsync(HistoryDeliveryMetadata metadata, CancellationToken cancellationToken);

    /// <summary>
    /// This overload takes an abandon reason; AbandonAsync below takes an audio-unavailable reason
    /// instead.
    /// </summary>
    ValueTask<HistoryFactWriteResult> AbandonOperationAsync(
        HistoryOperationIdentity identity,
        HistoryOperationAbandonReason reason,
        CancellationToken cancellationToken);

    /// <summary>
    /// Drops an operation whose audio could not be written; nothing of it is kept.
    /// </summary>
    ValueTask<HistoryFactWriteResult> AbandonAsync(
        HistoryOperationIdentity identity,
        HistoryAudioUnavailableReason reason,
        CancellationToken cancellationToken);

    Task<HistoryCommandResult> ReprobeStorageAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Every read and user command is scoped to one HistoryAccountScope.
    /// </summary>
    Task<HistoryPageResult> GetPageAsync(HistoryPageRequest request, CancellationToken cancellationToken);

    Task<HistoryDetailResult> GetDetailAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken);

    Task<HistoryDetailResult> GetDetailByIdAsync(
        HistoryAccountScope account,
        HistoryRecordId recordId,
        CancellationToken cancellationToken);

    Task<HistoryRetentionResult> GetRetentionPolicyAsync(
        HistoryAccountScope account,
        CancellationToken cancellationToken);

    Task<HistoryCommandResult> DeleteAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken);

    Task<HistoryCommandResult> SetRetentionPolicyAsync(
        HistoryRetentionChange change,
        CancellationToken cancellationToken);

    /// <summary>
    /// Yields changes for one account until the token is cancelled.
    /// </summary>
    IAsyncEnumerable<HistoryChange> WatchChangesAsync(
        HistoryAccountScope account,
        CancellationToken cancellationToken);

    /// <summary>
    /// The lease id returned here is what MarkAudioUnavailableAsync takes.
    /// </summary>
    Task<HistoryAudioReadLeaseResult> AcquireAudioReadLeaseAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        HistoryAudioReadPurpose purpose,
        CancellationToken cancellationToken);

    Task<HistoryCommandResult> MarkAudioUnavailableAsync(
        HistoryAudioReadLeaseId leaseId,
        HistoryAudioUnavailableReason reason,
        CancellationToken cancellationToken);

    Task<HistoryCommandResult> CommitRetryAsync(
        HistoryRetryCommit commit,
        CancellationToken cancellationToken);
}
