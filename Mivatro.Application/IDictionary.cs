/*
 * Declares the dictionary contracts: keyboard activity, manual entry paging and editing, and the
 * automatic learning pipeline of observers, disclosure decisions, submission, presentation of
 * auto-added entries, undo deletion and lifecycle shutdown. The learning calls carry an
 * AuthenticationAccountBinding alongside their other inputs.
 */
namespace Mivatro.Application;

public interface IDictionaryKeyboardActivitySource
{
    /// <summary>
    /// The returned IDisposable is the subscription handle; onFault defaults to null, so a
    /// subscriber may pass only onActivity.
    /// </summary>
    IDisposable Subscribe(Action<DictionaryKeyboardActivity> onActivity, Action? onFault = null);
}

public interface IDictionaryService
{
    /// <summary>
    /// Paging is cursor based; query and cursor may both be null.
    /// </summary>
    Task<DictionaryPage> GetPageAsync(
        DictionaryEntrySource source,
        string? query,
        int pageSize,
        string? cursor,
        CancellationToken cancellationToken);

    Task<DictionaryOperationResult> AddAsync(string term, CancellationToken cancellationToken);

    Task<DictionaryOperationResult> UpdateAsync(Guid entryId, string term, CancellationToken cancellationToken);

    Task<DictionaryOperationResult> DeleteAsync(Guid entryId, CancellationToken cancellationToken);
}

/// <summary>
/// Observers are async disposable, so whoever holds one must dispose it with await using or
/// DisposeAsync.
/// </summary>
public interface IDictionaryLearningObserver : IAsyncDisposable
{
    event Action<DictionaryCompositionEvent>? CompositionChanged;

    event Action? Faulted;

    Task<DictionaryLearningSnapshot> ReadAsync(
        DictionaryLearningReadRequest request,
        CancellationToken cancellationToken);
}

public interface IDictionaryLearningObserverFactory
{
    Task<IDictionaryLearningObserver> OpenAsync(
        DictionaryObservationIdentity identity,
        DictionaryLearningTarget target,
        CancellationToken cancellationToken);
}

public interface IDictionaryLearningDisclosureStore
{
    Task<DictionaryLearningDisclosureStatus> GetAsync(
        AuthenticationAccountBinding account,
        string revision,
        CancellationToken cancellationToken);

    /// <summary>
    /// The decision is keyed by account and revision, the same pair GetAsync reads.
    /// </summary>
    Task<bool> SaveDecisionAsync(
        AuthenticationAccountBinding account,
        string revision,
        DictionaryLearningDisclosureDecision decision,
        CancellationToken cancellationToken);
}

public interface IDictionaryLearningSubmissionService
{
    /// <summary>
    /// Takes the same inputs as IAutomaticDictionaryService.SubmitAsync plus a
    /// DictionarySubmissionTicket, with the token named requestLifetime.
    /// </summary>
    Task<DictionaryAutomaticResult> SubmitAsync(
        AuthenticationAccountBinding account,
        string originalText,
        string correctedText,
        DictionarySubmissionTicket dispatch,
        CancellationToken requestLifetime);
}

public interface IDictionaryLearningPresentationSink
{
    /// <summary>
    /// The undo callback takes its own token and returns a DictionaryUndoResult.
    /// </summary>
    bool TryPublishAutoAdded(
        AuthenticationAccountBinding account,
        IReadOnlyList<DictionaryAutomaticEntry> entries,
        Func<CancellationToken, Task<DictionaryUndoResult>> undo);
}

public interface IDictionarySubmissionFailure
{
    bool OutcomeUnknown { get; }
}

public interface IDictionaryLearningLifecycle
{
    /// <summary>
    /// Both tokens have defaults, so callers may omit them.
    /// </summary>
    Task QuiesceAsync(CancellationToken cancellationToken = default);

    Task CleanupAsync(CancellationToken cancellationToken = default);
}

public interface IDictionaryReceiptDeletionService
{
    Task<DictionaryUndoStatus> DeleteCreatedEntryAsync(
        AuthenticationAccountBinding account,
        Guid id,
        CancellationToken cancellationToken);
}
