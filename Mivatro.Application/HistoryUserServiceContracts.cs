namespace Mivatro.Application;

public sealed record HistoryEntry(
    Guid Id,
    string Text,
    DateTimeOffset CreatedAt,
    HistoryEntryStatus Status,
    bool RetryAvailable,
    bool DownloadAudioAvailable) {
    /// <summary>
    /// Builds a display summary from an entry; the content state is projected first because the
    /// terminal state, tone and actions all derive from it.
    /// </summary>
    public static HistoryRecordSummary ToSummary(HistoryEntry entry) {
        var presentationStatus = entry.Status switch {
            HistoryEntryStatus.Success => HistoryPresentationStatus.Success,
            HistoryEntryStatus.Failed => HistoryPresentationStatus.Failed,
            HistoryEntryStatus.Cancelled => HistoryPresentationStatus.Cancelled,
            _ => throw new ArgumentOutOfRangeException(nameof(entry)),
        };
        var contentState = HistoryStateMachine.ProjectContentState(presentationStatus, entry.Text);
        return new(
            new HistoryRecordId(entry.Id),
            1,
            entry.Text,
            entry.CreatedAt,
            presentationStatus,
            null,
            !string.IsNullOrWhiteSpace(entry.Text),
            entry.RetryAvailable,
            entry.DownloadAudioAvailable,
            true,
            contentState,
            HistoryStateMachine.ProjectTerminalState(presentationStatus, null, null, null, contentState),
            HistoryStateMachine.ProjectTone(presentationStatus, contentState),
            HistoryStateMachine.ProjectActions(presentationStatus, contentState));
    }

    public static HistoryEntry FromSummary(HistoryRecordSummary summary) {
        var id = summary.RecordId.Value;
        // A missing effective text becomes an empty string so the entry's Text is never null.
        var text = summary.EffectiveText ?? string.Empty;
        var createdAt = summary.CreatedAt;
        // RetryNeedsReview has no entry status of its own and folds into Failed, so a
        // summary-to-entry round trip loses that distinction.
        var status = summary.Status switch {
            HistoryPresentationStatus.Cancelled => HistoryEntryStatus.Cancelled,
            HistoryPresentationStatus.Failed or HistoryPresentationStatus.RetryNeedsReview => HistoryEntryStatus.Failed,
            _ => HistoryEntryStatus.Success,
        };
        return new(id, text, createdAt, status, summary.CanRetry, summary.CanExportWav);
    }
}
public sealed record HistoryOperationResult(bool Succeeded, string? ErrorCode) {
    public static HistoryOperationResult Success() => new(true, null);
    /// <summary>
    /// A failure must always carry an error code; null is rejected rather than stored.
    /// </summary>
    public static HistoryOperationResult Failure(string errorCode) => new(false, errorCode ?? throw new ArgumentNullException(nameof(errorCode)));
}

public sealed record HistoryRetryPriorityAdmission(
    HistoryRetryPriorityAdmissionStatus Status,
    IHistoryRetryPriorityLease? Lease = null);

public interface IHistoryUserService {
    HistoryStorageCapabilitySnapshot StorageCapability { get; }
    HistoryRetrySnapshot RetrySnapshot { get; }

    Task<HistoryPageResult> GetPageAsync(HistoryPageRequest request, CancellationToken cancellationToken);

    Task<HistoryDetailResult> GetDetailAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken);

    Task<HistoryRetentionResult> GetRetentionPolicyAsync(
        HistoryAccountScope account,
        CancellationToken cancellationToken);

    Task<HistoryCommandResult> CopyAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken);

    Task<HistoryCommandResult> RetryAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        bool confirmTextReplacement,
        CancellationToken cancellationToken);

    Task<HistoryCommandResult> CancelRetryAsync(
        HistoryAccountScope account,
        CancellationToken cancellationToken);

    Task<HistoryCommandResult> ExportWavAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken);

    Task<HistoryCommandResult> DeleteAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken);

    Task<HistoryCommandResult> SetRetentionPolicyAsync(
        HistoryRetentionChange change,
        CancellationToken cancellationToken);

    IAsyncEnumerable<HistoryChange> WatchChangesAsync(
        HistoryAccountScope account,
        CancellationToken cancellationToken);

    /// <summary>
    /// Default for implementations without storage reprobing: the command is rejected.
    /// </summary>
    Task<HistoryCommandResult> ReprobeStorageAsync(CancellationToken cancellationToken)
        => Task.FromResult(new HistoryCommandResult(HistoryCommandStatus.Rejected, null));

    /// <summary>
    /// Default for implementations without lookup by record id: the detail reads as unavailable.
    /// </summary>
    Task<HistoryDetailResult> GetDetailByIdAsync(
        HistoryAccountScope account,
        HistoryRecordId recordId,
        CancellationToken cancellationToken)
        => Task.FromResult(new HistoryDetailResult(HistoryReadResultKind.Unavailable, null));
}
