/*
 * Wraps an automatic dictionary service so each learning submission emits two layers of analytics:
 * the generic dictionary auto_capture operation events from AnalyticsFeatureOperation.RunAsync,
 * and an outer auto_capture_submission finish event with text lengths and match counts. Both
 * public SubmitAsync overloads only build a delegate to the inner service and hand it to
 * SubmitCoreAsync. SubmitCoreAsync runs that delegate inside RunAsync and then records the outer
 * event. Exceptions pass through to the caller after both layers have recorded them.
 */
using Mivatro.Domain;

namespace Mivatro.Application;

/// <summary>
/// Adds a submission event around automatic dictionary learning, on top of the generic auto_capture
/// operation events.
/// </summary>
public sealed class AnalyticsAutomaticDictionaryService(IAutomaticDictionaryService inner, IAnalyticsClient analytics
        , ILocalDiagnostics? localDiagnostics = null) : IAutomaticDictionaryService, IDictionaryLearningSubmissionService
{
    /// <summary>
    /// The dispatch-ticket overload needs the inner service to implement
    /// IDictionaryLearningSubmissionService too. If it does not, the NotSupportedException is
    /// thrown when RunAsync invokes the delegate, so both layers record a failure before it reaches
    /// the caller.
    /// </summary>
    public Task<DictionaryAutomaticResult> SubmitAsync(AuthenticationAccountBinding account
        , string originalText, string correctedText, DictionarySubmissionTicket dispatch
        , CancellationToken requestLifetime) =>
        SubmitCoreAsync(account, originalText, correctedText
            , () => inner is IDictionaryLearningSubmissionService ordered
                ? ordered.SubmitAsync(account, originalText, correctedText, dispatch, requestLifetime)
                : throw new NotSupportedException("Automatic dictionary transport must support ordered dispatch.")
            , requestLifetime);

    /// <summary>
    /// The plain overload calls the base interface method and gets the same telemetry as the
    /// ticketed overload.
    /// </summary>
    public Task<DictionaryAutomaticResult> SubmitAsync(AuthenticationAccountBinding account
        , string originalText, string correctedText, CancellationToken cancellationToken)
        => SubmitCoreAsync(account, originalText, correctedText
            , () => inner.SubmitAsync(account, originalText, correctedText, cancellationToken)
            , cancellationToken);

    private async Task<DictionaryAutomaticResult> SubmitCoreAsync(AuthenticationAccountBinding account, string original, string corrected
        , Func<Task<DictionaryAutomaticResult>> submit, CancellationToken cancellation)
    {
        // Begun without a start event name, so only the submission finish event is sent; it
        // records text lengths but never the text itself.
        var telemetry = AnalyticsTelemetry.Begin(analytics, null, AnalyticsProperties.Empty
            .Set("original_text_length", AnalyticsValue.Integer(original.Length))
            .Set("edited_text_length", AnalyticsValue.Integer(corrected.Length))
            , account.UserId);
        try
        {
            // RunAsync classes every returned result as success, with created entries as the
            // succeeded count and duplicate terms as the skipped count; for example, 2 created and
            // 1 duplicate report 2 and 1. Any throw skips the finish below and lands in one of the
            // catches.
            var result = await AnalyticsFeatureOperation.RunAsync(analytics, AnalyticsFeatures.Dictionary
                , AnalyticsOperations.AutoCapture
                , submit
                , output => (AnalyticsOutcomes.Success, AnalyticsProperties.Empty.Set(AnalyticsKeys.SucceededCount, output.CreatedEntries.Count)
                    .Set(AnalyticsKeys.SkippedCount, output.DuplicateTerms.Count))
                , account.UserId, cancellationToken: cancellation, localDiagnostics: localDiagnostics).ConfigureAwait(false);
            // This is sent only after RunAsync has returned, so that method's operation_finished
            // event comes before this one.
            telemetry.Finish("mivatro.dictionary.auto_capture_submission", AnalyticsOutcomes.Success
                , AnalyticsProperties.Empty.Set("matched", AnalyticsValue.Boolean(result.Matched))
                .Set("created_count", AnalyticsValue.Integer(result.CreatedEntries.Count))
                .Set("duplicate_count", AnalyticsValue.Integer(result.DuplicateTerms.Count)));
            return result;
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException lands here, including one that RunAsync reported as a
            // timeout failure, so the outer event then says Cancelled.
            telemetry.Finish("mivatro.dictionary.auto_capture_submission", AnalyticsOutcomes.Cancelled);
            throw;
        }
        catch
        {
            telemetry.Finish("mivatro.dictionary.auto_capture_submission", AnalyticsOutcomes.Failed, AnalyticsTelemetry.Failure(null, AnalyticsFeatures.Dictionary));
            throw;
        }
    }
}
