/*
 * Wraps a dictionary service so each page read, add, update and delete runs through
 * AnalyticsFeatureOperation.RunAsync, which emits started and finished analytics events and a
 * local diagnostic around the inner call. Each wrapper only picks an operation name and maps the
 * inner result to an outcome and count properties. Receipt deletion takes the user id from its
 * explicit account binding; every other call takes it from the current authentication session.
 */
using Mivatro.Domain;

namespace Mivatro.Application;

/// <summary>
/// Decorates the dictionary service with analytics; every call is passed to the inner service
/// unchanged.
/// </summary>
public sealed class AnalyticsDictionaryService(IDictionaryService inner, IAnalyticsClient analytics
        , IAuthenticationSessionService authentication, ILocalDiagnostics? localDiagnostics = null)
    : IDictionaryService, IDictionaryReceiptDeletionService
{
    /// <summary>
    /// Both Deleted and AlreadyAbsent count as success. When the inner service cannot delete by
    /// receipt, no inner call is made and NotAttempted is returned, which is then reported as
    /// failed.
    /// </summary>
    public Task<DictionaryUndoStatus> DeleteCreatedEntryAsync(AuthenticationAccountBinding account, Guid id
        , CancellationToken cancellationToken) =>
        AnalyticsFeatureOperation.RunAsync(analytics, AnalyticsFeatures.Dictionary, AnalyticsOperations.Delete
            , () => inner is IDictionaryReceiptDeletionService deleter ? deleter.DeleteCreatedEntryAsync(account, id, cancellationToken) : Task.FromResult(DictionaryUndoStatus.NotAttempted)
            , status => ((status is DictionaryUndoStatus.Deleted or DictionaryUndoStatus.AlreadyAbsent)
                ? AnalyticsOutcomes.Success : AnalyticsOutcomes.Failed, AnalyticsProperties.Empty)
            , account.UserId, cancellationToken: cancellationToken, localDiagnostics: localDiagnostics);
    /// <summary>
    /// Read on each call, so events follow the account signed in at that moment; null when nobody
    /// is signed in.
    /// </summary>
    private string? UserId => authentication.CurrentAccount.AuthenticatedAccount?.UserId;
    /// <summary>
    /// A cursor takes precedence over the query, so a later page of a search still reports
    /// LoadMore. Only a first page splits into Load for a blank or whitespace query and Search
    /// otherwise. The result count is the size of this page alone.
    /// </summary>
    public Task<DictionaryPage> GetPageAsync(DictionaryEntrySource source, string? query, int pageSize, string? cursor, CancellationToken cancellationToken) =>
        AnalyticsFeatureOperation.RunAsync(analytics, AnalyticsFeatures.Dictionary, cursor is not null ? AnalyticsOperations.LoadMore : string.IsNullOrWhiteSpace(query) ? AnalyticsOperations.Load : AnalyticsOperations.Search,
            () => inner.GetPageAsync(source, query, pageSize, cursor, cancellationToken),
            page => (AnalyticsOutcomes.Success, AnalyticsProperties.Empty.Set(AnalyticsKeys.ResultCount, page.Entries.Count)), UserId, cancellationToken: cancellationToken, localDiagnostics: localDiagnostics);
    /// <summary>
    /// Add, update and delete all go through Run, so their events differ only in operation name.
    /// </summary>
    public Task<DictionaryOperationResult> AddAsync(string term, CancellationToken cancellationToken) =>
        Run(AnalyticsOperations.Create, () => inner.AddAsync(term, cancellationToken), cancellationToken);
    public Task<DictionaryOperationResult> UpdateAsync(Guid entryId, string term, CancellationToken cancellationToken) =>
        Run(AnalyticsOperations.Update, () => inner.UpdateAsync(entryId, term, cancellationToken), cancellationToken);
    /// <summary>
    /// Run passes the requested count as start properties, so it lands on the operation_started
    /// event, while the succeeded and failed counts go on the finish. A failed result also carries
    /// its ErrorCode as the failure code.
    /// </summary>
    public Task<DictionaryOperationResult> DeleteAsync(Guid entryId, CancellationToken cancellationToken) =>
        Run(AnalyticsOperations.Delete, () => inner.DeleteAsync(entryId, cancellationToken), cancellationToken);
    /// <summary>
    /// Single-entry mutations report requested=1 and exactly one of succeeded/failed as 1, so
    /// counts add up across calls.
    /// </summary>
    private Task<DictionaryOperationResult> Run(string operation, Func<Task<DictionaryOperationResult>> action, CancellationToken cancellationToken) =>
        AnalyticsFeatureOperation.RunAsync(analytics, AnalyticsFeatures.Dictionary, operation, action,
            result => (result.Succeeded ? AnalyticsOutcomes.Success : AnalyticsOutcomes.Failed, (result.Succeeded ? AnalyticsProperties.Empty : AnalyticsTelemetry.Failure(result.ErrorCode, AnalyticsFeatures.Dictionary)).Set(AnalyticsKeys.SucceededCount, result.Succeeded ? 1L : 0L).Set(AnalyticsKeys.FailedCount, result.Succeeded ? 0L : 1L)),
            UserId, AnalyticsProperties.Empty.Set(AnalyticsKeys.RequestedCount, 1L), cancellationToken, localDiagnostics: localDiagnostics);
}
