/*
 * Wraps the history user service so its calls emit analytics and local diagnostics, mostly through
 * AnalyticsFeatureOperation.RunAsync. Commands share Run, which maps each HistoryCommandStatus to
 * an outcome through Result. A Pending status defers the finish event, which ObservePending sends
 * from the command's deferred completion. RunAsync separately finishes the local diagnostic from
 * that same completion. Snapshots, detail-by-id, retry cancellation and change watching go
 * straight to the inner service.
 */
using Mivatro.Domain;

namespace Mivatro.Application;

/// <summary>
/// Decorates the history service; reads, commands and retention changes get analytics, detail and
/// retention loads get local diagnostics only.
/// </summary>
public sealed class AnalyticsHistoryUserService(IHistoryUserService inner, IAnalyticsClient analytics
        , ILocalDiagnostics? localDiagnostics = null) : IHistoryUserService
{
    /// <summary>
    /// Both snapshot properties are read from the inner service on every access and emit no
    /// telemetry.
    /// </summary>
    public HistoryStorageCapabilitySnapshot StorageCapability => inner.StorageCapability;
    public HistoryRetrySnapshot RetrySnapshot => inner.RetrySnapshot;
    /// <summary>
    /// No user id is passed, so storage retry events are sent without one.
    /// </summary>
    public Task<HistoryCommandResult> ReprobeStorageAsync(CancellationToken cancellationToken) =>
        Run(AnalyticsOperations.StorageRetry, null, () => inner.ReprobeStorageAsync(cancellationToken)
            , cancellationToken);
    /// <summary>
    /// The operation is chosen as for dictionary pages: cursor first, then blank versus non-blank
    /// query. An account switch during the read counts as cancelled with no failure code. Any other
    /// non-success kind is failed, with the kind name as its code, and a missing page reports 0
    /// results.
    /// </summary>
    public Task<HistoryPageResult> GetPageAsync(HistoryPageRequest request, CancellationToken cancellationToken) =>
        AnalyticsFeatureOperation.RunAsync(analytics, AnalyticsFeatures.History
            , request.Cursor is not null ? AnalyticsOperations.LoadMore
                : string.IsNullOrWhiteSpace(request.Query) ? AnalyticsOperations.Load : AnalyticsOperations.Search
            , () => inner.GetPageAsync(request, cancellationToken)
            , result => (result.Kind == HistoryReadResultKind.Success ? AnalyticsOutcomes.Success
                    : result.Kind == HistoryReadResultKind.AccountChanged ? AnalyticsOutcomes.Cancelled : AnalyticsOutcomes.Failed
                , AnalyticsProperties.Empty.Set(AnalyticsKeys.ResultCount, result.Page?.Records.Count ?? 0)
                    .Merge(result.Kind == HistoryReadResultKind.Success || result.Kind == HistoryReadResultKind.AccountChanged
                        ? AnalyticsProperties.Empty : AnalyticsTelemetry.Failure(result.Kind.ToString(), AnalyticsFeatures.History)))
            , request.Account.UserId, cancellationToken: cancellationToken
            , localDiagnostics: localDiagnostics);
    /// <summary>
    /// Only a local diagnostic is recorded here. Every non-success kind, AccountChanged included,
    /// is a failure with the HistoryDataAccess reason.
    /// </summary>
    public Task<HistoryDetailResult> GetDetailAsync(HistoryAccountScope account, HistoryOperationTarget target, CancellationToken cancellationToken) =>
        LocalDiagnosticRunner.RunAsync(localDiagnostics, DiagnosticFeature.History, DiagnosticStage.DetailLoad
            , () => inner.GetDetailAsync(account, target, cancellationToken), result => (result.Kind == HistoryReadResultKind.Success ? DiagnosticKind.Completed : DiagnosticKind.Failed, result.Kind == HistoryReadResultKind.Success ? DiagnosticReason.None : DiagnosticReason.HistoryDataAccess));
    /// <summary>
    /// Passed straight through with no analytics or diagnostics.
    /// </summary>
    public Task<HistoryDetailResult> GetDetailByIdAsync(HistoryAccountScope account, HistoryRecordId recordId, CancellationToken cancellationToken) => inner.GetDetailByIdAsync(account, recordId, cancellationToken);
    /// <summary>
    /// This uses the same mapping as GetDetailAsync, under the retention load stage.
    /// </summary>
    public Task<HistoryRetentionResult> GetRetentionPolicyAsync(HistoryAccountScope account, CancellationToken cancellationToken) =>
        LocalDiagnosticRunner.RunAsync(localDiagnostics, DiagnosticFeature.History, DiagnosticStage.RetentionLoad
            , () => inner.GetRetentionPolicyAsync(account, cancellationToken), result => (result.Kind == HistoryReadResultKind.Success ? DiagnosticKind.Completed : DiagnosticKind.Failed, result.Kind == HistoryReadResultKind.Success ? DiagnosticReason.None : DiagnosticReason.HistoryDataAccess));
    /// <summary>
    /// Copy, retry, export, delete and retention change all record the scope's user id on their
    /// events.
    /// </summary>
    public Task<HistoryCommandResult> CopyAsync(HistoryAccountScope account, HistoryOperationTarget target, CancellationToken cancellationToken) => Run(AnalyticsOperations.Copy, account.UserId, () => inner.CopyAsync(account, target, cancellationToken), cancellationToken);
    public Task<HistoryCommandResult> RetryAsync(HistoryAccountScope account, HistoryOperationTarget target, bool confirmTextReplacement, CancellationToken cancellationToken) => Run(AnalyticsOperations.Retry, account.UserId, () => inner.RetryAsync(account, target, confirmTextReplacement, cancellationToken), cancellationToken);
    public Task<HistoryCommandResult> CancelRetryAsync(HistoryAccountScope account, CancellationToken cancellationToken) => inner.CancelRetryAsync(account, cancellationToken);
    public Task<HistoryCommandResult> ExportWavAsync(HistoryAccountScope account, HistoryOperationTarget target, CancellationToken cancellationToken) => Run(AnalyticsOperations.ExportAudio, account.UserId, () => inner.ExportWavAsync(account, target, cancellationToken), cancellationToken);
    public Task<HistoryCommandResult> DeleteAsync(HistoryAccountScope account, HistoryOperationTarget target, CancellationToken cancellationToken) => Run(AnalyticsOperations.Delete, account.UserId, () => inner.DeleteAsync(account, target, cancellationToken), cancellationToken);
    /// <summary>
    /// The retention-days property goes on the operation_started event: DoNotSave sends 0,
    /// TwentyFourHours 1 and SevenDays 7, while any other policy sends none.
    /// </summary>
    public Task<HistoryCommandResult> SetRetentionPolicyAsync(HistoryRetentionChange change, CancellationToken cancellationToken) =>
        Run(AnalyticsOperations.RetentionChange, change.Account.UserId, () => inner.SetRetentionPolicyAsync(change, cancellationToken), cancellationToken, change.Policy switch
            {
                HistoryRetentionPolicy.DoNotSave => AnalyticsProperties.Empty.Set(AnalyticsKeys.RetentionDays, 0L),
                HistoryRetentionPolicy.TwentyFourHours => AnalyticsProperties.Empty.Set(AnalyticsKeys.RetentionDays, 1L),
                HistoryRetentionPolicy.SevenDays => AnalyticsProperties.Empty.Set(AnalyticsKeys.RetentionDays, 7L),
                _ => AnalyticsProperties.Empty
            });
    public IAsyncEnumerable<HistoryChange> WatchChangesAsync(HistoryAccountScope account, CancellationToken cancellationToken) => inner.WatchChangesAsync(account, cancellationToken);
    /// <summary>
    /// Retry is given no local diagnostics, so it produces analytics events only. Result's outcomes
    /// can differ from the local diagnostic kinds RunAsync derives: RecordChanged, for example, is
    /// rejected here but falls in the range RunAsync treats as cancelled.
    /// </summary>
    private Task<HistoryCommandResult> Run(string operation, string? userId, Func<Task<HistoryCommandResult>> action, CancellationToken cancellationToken, AnalyticsProperties? properties = null) =>
        AnalyticsFeatureOperation.RunAsync(analytics, AnalyticsFeatures.History, operation, action, result => Result(result.Status)
            , userId: userId, properties: properties, cancellationToken: cancellationToken, onPending: ObservePending
            , localDiagnostics: operation == AnalyticsOperations.Retry ? null : localDiagnostics);

    /// <summary>
    /// Sends the delayed finish event of a pending command once its completion arrives, stamped
    /// with the completion's own time.
    /// </summary>
    private void ObservePending(HistoryCommandResult result, AnalyticsOperationContext context)
    {
        if (result.DeferredCompletion is null)
        {
            // A pending result with no completion will never finish, so it is recorded as an
            // unobserved completion instead.
            ObserveLostCompletion();
            return;
        }

        // RunAsync registers its own observer on this same completion for the local diagnostic, so
        // the analytics finish and the diagnostic finish happen independently of each other.
        result.DeferredCompletion.Observe(completion =>
        {
            // A completion without a status is treated like a missing one: no finish event is
            // sent, only the unobserved marker.
            if (completion.Status is not { } status)
            {
                ObserveLostCompletion();
                return;
            }

            // The final status goes through the same Result mapping as an immediate one; for
            // example, a deferred Busy finishes as rejected with failure code Busy.
            var (outcome, properties) = Result(status);
            context.FinishAt("mivatro.history.operation_finished", outcome, completion.OccurredAt, properties);
        });
    }

    /// <summary>
    /// A lost completion is recorded only when the analytics client also implements
    /// IAnalyticsLocalDiagnostics. Otherwise nothing is recorded, and the started event is left
    /// without a finish.
    /// </summary>
    private void ObserveLostCompletion()
    {
        if (analytics is IAnalyticsLocalDiagnostics local)
            local.Observe("history_completion_unobserved");
    }

    /// <summary>
    /// Statuses caused by a competing action, account switch or shutdown count as cancelled; state
    /// conflicts count as rejected; anything unlisted is a failure. Every status but Completed
    /// carries its name as the failure code.
    /// </summary>
    private static (string Outcome, AnalyticsProperties Properties) Result(HistoryCommandStatus status) => (status switch
    {
        HistoryCommandStatus.Completed => AnalyticsOutcomes.Success,
        HistoryCommandStatus.Pending => AnalyticsOutcomes.Pending,
        HistoryCommandStatus.Cancelled or HistoryCommandStatus.PreemptedByLiveAttempt or HistoryCommandStatus.AccountChanged or HistoryCommandStatus.Shutdown or HistoryCommandStatus.Superseded => AnalyticsOutcomes.Cancelled,
        HistoryCommandStatus.Rejected or HistoryCommandStatus.Busy or HistoryCommandStatus.VoiceActive or HistoryCommandStatus.RecordChanged or HistoryCommandStatus.RefreshRequired or HistoryCommandStatus.ReadOnly => AnalyticsOutcomes.Rejected,
        _ => AnalyticsOutcomes.Failed
    }, status == HistoryCommandStatus.Completed ? AnalyticsProperties.Empty : AnalyticsTelemetry.Failure(status.ToString(), AnalyticsFeatures.History));
}
