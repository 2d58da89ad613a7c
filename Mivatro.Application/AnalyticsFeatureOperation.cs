/*
 * Runs an async action while reporting it both to analytics telemetry and to a local diagnostics
 * operation. Telemetry starts with an operation_started event. After the action returns, the
 * result callback maps its value to a status and properties. Non-pending outcomes finish both the
 * local operation and the telemetry context. Pending outcomes pass the open context to onPending,
 * and the local operation ends only when a history command's deferred completion reports in.
 * Exceptions finish both sides by kind and are rethrown.
 */
using Mivatro.Domain;

namespace Mivatro.Application;

public static class AnalyticsFeatureOperation
{
    public static async Task<T> RunAsync<T>(IAnalyticsClient analytics, string family, string operation
        , Func<Task<T>> action, Func<T, (string Status, AnalyticsProperties Properties)> result, string? userId = null
        , AnalyticsProperties? properties = null, CancellationToken cancellationToken = default
        , Action<T, AnalyticsOperationContext>? onPending = null, ILocalDiagnostics? localDiagnostics = null)
    {
        // Any family other than Dictionary is recorded under the History diagnostic feature.
        var feature = family == AnalyticsFeatures.Dictionary ? DiagnosticFeature.Dictionary : DiagnosticFeature.History;
        // Underscores are stripped and case is ignored, so an operation such as "load_page" is
        // matched as "loadpage". A name that matches no member falls back to Unspecified.
        var diagnosticAction = Enum.TryParse<DiagnosticAction>(operation.Replace("_", "", StringComparison.Ordinal), true, out var parsed) ? parsed : DiagnosticAction.Unspecified;
        var localOperation = new LocalDiagnosticOperation(
            localDiagnostics, feature, LocalDiagnosticRunner.Stage(operation), null, null, diagnosticAction);
        // Caller-supplied properties are merged onto the operation name; when properties is null,
        // only the operation name is sent.
        var context = AnalyticsTelemetry.Begin(analytics, $"mivatro.{family}.operation_started", AnalyticsProperties.Strings(("operation", operation)).Merge(properties ?? AnalyticsProperties.Empty), userId);
        try
        {
            var value = await action().ConfigureAwait(false);
            var outcome = result(value);
            if (outcome.Status == AnalyticsOutcomes.Pending)
            {
                // The telemetry context is not finished on this path, so onPending receives it
                // still open.
                onPending?.Invoke(value, context);
                if (value is HistoryCommandResult { DeferredCompletion: { } completion })
                {
                    completion.Observe(item =>
                    {
                        // A null status ends the local operation with Dispose rather than Finish,
                        // so no outcome kind is recorded.
                        if (item.Status is null)
                        {
                            localOperation.Dispose();
                            return;
                        }

                        // Completed maps to Completed. Cancelled, or any status from RecordChanged
                        // through Shutdown inclusive, maps to Cancelled. Every other status maps
                        // to Failed.
                        var kind = item.Status == HistoryCommandStatus.Completed
                            ? DiagnosticKind.Completed
                            : item.Status is HistoryCommandStatus.Cancelled
                            or >= HistoryCommandStatus.RecordChanged and <= HistoryCommandStatus.Shutdown
                            ? DiagnosticKind.Cancelled : DiagnosticKind.Failed;
                        localOperation.Finish(kind, item.Status == HistoryCommandStatus.Completed ? DiagnosticReason.None : DiagnosticReasons.FromCode(item.Status.ToString()!));
                    });
                }
                else localOperation.Dispose();
            }
            else
            {
                // For any status other than Success, Cancelled or Skipped, the reason comes from
                // the error_code property.
                localOperation.Finish(LocalDiagnosticRunner.Kind(outcome.Status)
                    , outcome.Status == AnalyticsOutcomes.Success ? DiagnosticReason.None
                    : outcome.Status == AnalyticsOutcomes.Cancelled ? DiagnosticReason.Cancelled
                    : outcome.Status == AnalyticsOutcomes.Skipped ? DiagnosticReason.Skipped
                    : DiagnosticReasons.FromCode(outcome.Properties.Values.GetValueOrDefault("error_code").ToString()!));
                context.Finish($"mivatro.{family}.operation_finished", outcome.Status, outcome.Properties);
            }
            return value;
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested && exception.InnerException is TimeoutException)
        {
            // This catch is reached only when the caller's token was not cancelled and the inner
            // exception is a TimeoutException, so the run is recorded as a timeout.
            localOperation.Finish(DiagnosticKind.TimedOut, DiagnosticReason.Timeout);
            context.Finish($"mivatro.{family}.operation_finished", AnalyticsOutcomes.Failed, AnalyticsTelemetry.Failure("timeout", family));
            throw;
        }
        catch (OperationCanceledException)
        {
            // Every other cancellation, including one requested through the caller's token, is
            // recorded as cancelled.
            localOperation.Finish(DiagnosticKind.Cancelled, DiagnosticReason.Cancelled);
            context.Finish($"mivatro.{family}.operation_finished", AnalyticsOutcomes.Cancelled);
            throw;
        }
        catch (Exception exception)
        {
            // Any remaining exception fails the local operation and sends failure telemetry
            // without an error code.
            localOperation.Fail(exception);
            context.Finish($"mivatro.{family}.operation_finished", AnalyticsOutcomes.Failed, AnalyticsTelemetry.Failure(null, family));
            throw;
        }
    }
}
