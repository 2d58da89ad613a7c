using Mivatro.Domain;

namespace Mivatro.Application;

/// <summary>
/// Defines a known-schema summary over one existing history record of a voice attempt. Every would-be column or dimension that the persisted record
/// does not prove stays outside this wire shape rather than becoming a fabricated renderer default.
/// </summary>
/// <param name="Actions">An optional explicit action projection; absent means <see cref="ResolvedActions"/> derives the live affordance.</param>
public sealed record HistoryRecordSummary(
    HistoryRecordId RecordId,
    long RowVersion,
    string EffectiveText,
    DateTimeOffset CreatedAt,
    HistoryPresentationStatus Status,
    TimeSpan? AudioDuration,
    bool CanCopy,
    bool CanRetry,
    bool CanExportWav,
    bool CanDelete,
    HistoryEntryContentState ContentState = HistoryEntryContentState.Transcript,
    IslandTerminalState? TerminalState = null,
    HistoryEntryTone Tone = HistoryEntryTone.Normal,
    IReadOnlyList<HistoryEntryAction>? Actions = null)
{
    /// <summary>Returns the explicit action projection when one was supplied, otherwise the affordance row derived live by
    /// <see cref="HistoryStateMachine.ProjectActions"/>. An explicit empty collection remains empty even when e.g. a transcript is
    /// deletable, so a caller can suppress a button without losing the underlying truth.</summary>
    public IReadOnlyList<HistoryEntryAction> ResolvedActions => Actions ?? HistoryStateMachine.ProjectActions(Status, ContentState);
}

/// <summary>
/// Extends the summary with exactly the first-class facts of the original attempt a replay needs. Raw original failure prose is deliberately NOT here; only
/// the bounded enum and the explicit recovery branch are carried forward.
/// </summary>
public sealed record HistoryRecordDetail(
    HistoryRecordSummary Summary,
    HistoryAttemptOutcome? OriginalOutcome,
    HistoryAttemptFailureCode? OriginalFailure,
    HistoryRecoveryCode? RecoveryCode,
    HistoryTextOrigin? TextOrigin,
    HistoryTextSource? TextSource,
    HistoryDeliveryOutcome DeliveryOutcome,
    int RetryCommittedCount,
    DateTimeOffset? LastRetryCompletedAt,
    HistoryRetryOutcome? LastRetryOutcome,
    HistoryAudioState AudioState);

/// <summary>
/// One opaque, process-local page position. It is bound to the caller's account scope, the physical page shape, AND the store's current
/// generation, so a cursor minted against a local account or against any pre-clear/pre-import generation can never select or page a different
/// account or generation (stale-on-mismatch is enforced at the query boundary; see <see cref="IRecordQueryService"/>).
/// </summary>
public sealed record HistoryCursor
{
    /// <summary>Rejects a null, empty or whitespace-only position.</summary>
    public HistoryCursor(string value)
    {
        // The check runs before assignment, so every constructed cursor holds a non-blank string.
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        Value = value;
    }

    /// <summary>
    /// Record equality compares this value, so two cursors holding the same string are equal.
    /// </summary>
    public string Value { get; }
}

/// <summary>Requests exactly one account's page. Active and tombstoned rows are distinct pages, enforced by the service at query time.
/// A page size is a hard bound in [1, 100], never an unbounded fetch.</summary>
public sealed record HistoryPageRequest
{
    public HistoryPageRequest(
        HistoryAccountScope account,
        string? query = null,
        int pageSize = HistoryStateMachine.DefaultPageSize,
        HistoryCursor? cursor = null)
    {
        // Both bounds are inclusive, so 1 and 100 are accepted while 0, negatives and 101 throw
        // before any field is assigned; no request object ever carries an out-of-range size.
        if (pageSize is < 1 or > HistoryStateMachine.MaximumPageSize) throw new ArgumentOutOfRangeException(nameof(pageSize));
        Account = account;
        // The query is stored as given, so null, empty and whitespace strings all reach the
        // service unchanged.
        Query = query;
        PageSize = pageSize;
        // A null cursor is accepted and means no position was supplied; only a cursor that exists
        // is guaranteed non-blank by its own constructor.
        Cursor = cursor;
    }

    public HistoryAccountScope Account { get; }

    public string? Query { get; }

    public int PageSize { get; }

    public HistoryCursor? Cursor { get; }
}
