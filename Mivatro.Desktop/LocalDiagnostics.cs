/*
 * Exports local diagnostic logs to a ZIP file the user chooses, finds the log directory, and turns
 * Serilog events into local diagnostic events. On export, the save dialog runs first. A pool
 * thread then flushes the log files, reads a 24-hour or 7-day window, marks the result partial if
 * the flush was not confirmed, writes the archive and maps the result's integrity to a status. The
 * sink sends HTTP client log events to one branch, which tags each with a service, and all other
 * events to another, which derives a reason, exception kind, component, keyboard fault and numeric
 * legacy fields.
 */
using Serilog.Events;
using Mivatro.Application;
using Mivatro.Infrastructure;
using Serilog.Core;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
namespace Mivatro.Desktop;

internal sealed class LocalDiagnosticExportService : ILocalDiagnosticExportService
{
    private readonly FileLocalDiagnostics logs;
    private readonly Func<string?> chooseDestination;
    /// <summary>
    /// Tests can pass a chooser in place of the save dialog; returning null from it means the user
    /// cancelled.
    /// </summary>
    public LocalDiagnosticExportService(FileLocalDiagnostics logs, Func<string?>? chooseDestination = null) { this.logs = logs; this.chooseDestination = chooseDestination ?? ChooseDestination; }
    private static string? ChooseDestination()
    {
        SaveFileDialog dialog = new()
        {
            Filter = "ZIP (*.zip)|*.zip", DefaultExt = ".zip", AddExtension = true,
            FileName = $"Mivatro-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip", OverwritePrompt = true
        };
        // ShowDialog returns a nullable bool, so only an explicit true yields a path; closing or
        // cancelling gives null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
    public async Task<LocalDiagnosticExportResult> ExportAsync(string windowId, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return new(LocalDiagnosticExportStatus.Cancelled);
        // The destination is chosen on the calling thread before Task.Run, so the dialog never
        // runs on the thread pool.
        string? destination = chooseDestination(); if (destination is null) return new(LocalDiagnosticExportStatus.Cancelled);
        // CancellationToken.None lets the delegate always start; cancellation is checked inside
        // and comes back as a Cancelled result rather than as a cancelled task.
        return await Task.Run(async () =>
        {
            LocalDiagnosticOperation? operation = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                bool flushed = await logs.FlushAsync(cancellationToken).ConfigureAwait(false); cancellationToken.ThrowIfCancellationRequested();
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // Only the exact id "last7Days" selects seven days; any other id uses 24 hours.
                // For example, at 12:00 UTC the default window starts at 12:00 UTC on the previous
                // day.
                DiagnosticQuery query = new(now - (windowId == "last7Days" ? TimeSpan.FromDays(7) : TimeSpan.FromHours(24)), now);
                var result = LocalDiagnosticQuery.Read(logs.DirectoryPath, query, logs.Health);
                // An unconfirmed flush turns Complete or Partial into Partial, keeps Unavailable,
                // and appends an issue code so the archive records why.
                if (!flushed) result = result with { Integrity = result.Integrity == DiagnosticIntegrity.Unavailable ? DiagnosticIntegrity.Unavailable : DiagnosticIntegrity.Partial,
                    Issues = [.. result.Issues, "export_flush_unconfirmed"] };
                // The operation is created only after the flush and read, so failures before this
                // point return Failed or Cancelled without any Fail call.
                operation = new LocalDiagnosticOperation(logs, DiagnosticFeature.Diagnostics, DiagnosticStage.DiagnosticExport, null, null, DiagnosticAction.Export, null, null);
                LocalDiagnosticArchive.Write(destination, result, query);
                operation.Finish(DiagnosticKind.Success);
                // Complete maps to SavedComplete, Unavailable to SavedUnknown, and every other
                // integrity value to SavedPartial.
                return new LocalDiagnosticExportResult(result.Integrity switch { DiagnosticIntegrity.Complete => LocalDiagnosticExportStatus.SavedComplete,
                    DiagnosticIntegrity.Unavailable => LocalDiagnosticExportStatus.SavedUnknown, _ => LocalDiagnosticExportStatus.SavedPartial });
            }
            catch (Exception exception) { operation?.Fail(exception); return new LocalDiagnosticExportResult(exception is OperationCanceledException ? LocalDiagnosticExportStatus.Cancelled : LocalDiagnosticExportStatus.Failed); }
            finally { operation?.Dispose(); }
        }, CancellationToken.None);
    }
    public bool OpenDirectory()
    {
        // The directory is created first so the shell has a folder to open; any exception from
        // either step returns false.
        try { Directory.CreateDirectory(logs.DirectoryPath); Process.Start(new ProcessStartInfo(logs.DirectoryPath) { UseShellExecute = true }); return true; }
        catch (Exception) { return false; }
    }
}

/// <summary>
/// Every export fails at once and the directory is never opened, so callers get the same result
/// types without any file access.
/// </summary>
internal sealed class UnavailableLocalDiagnosticExportService : ILocalDiagnosticExportService
{
    public Task<LocalDiagnosticExportResult> ExportAsync(string windowId, CancellationToken cancellationToken) => Task.FromResult(new LocalDiagnosticExportResult(LocalDiagnosticExportStatus.Failed));
    public bool OpenDirectory() => false;
}

internal static class LocalDiagnosticPaths
{
    /// <summary>
    /// An explicit path takes precedence; a relative one is made absolute against the current
    /// directory by GetFullPath.
    /// </summary>
    internal static string Resolve(string? explicitPath = null) => Path.GetFullPath(explicitPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mivatro", "Logs"));
}
/// <summary>
/// Every recorded event carries sessionOperation as the operation id in its context.
/// </summary>
internal sealed class LocalDiagnosticSerilogSink(ILocalDiagnostics diagnostics, Guid sessionOperation) : ILogEventSink
{
    public void Emit(LogEvent logEvent)
    {
        // Only string SourceContext values starting with System.Net.Http take this branch, and the
        // branch always returns.
        if (logEvent.Properties.TryGetValue("SourceContext", out LogEventPropertyValue? property) && property is ScalarValue value && value.Value is string sourceContext && sourceContext.StartsWith("System.Net.Http", StringComparison.Ordinal)) {
            // The first matching substring decides the service, so a context containing several
            // markers is tagged by the earliest check.
            DiagnosticFeature? service = sourceContext.Contains(".Mivatro.Authentication.", StringComparison.Ordinal) ? DiagnosticFeature.Authentication
                : sourceContext.Contains(".Mivatro.Dictionary.", StringComparison.Ordinal) || sourceContext.Contains(".Typeless.Dictionary.", StringComparison.Ordinal) ? DiagnosticFeature.CloudSync
                : sourceContext.Contains(".Mivatro.Membership.", StringComparison.Ordinal) ? DiagnosticFeature.Membership
                : sourceContext.Contains(".Mivatro.Home.", StringComparison.Ordinal) ? DiagnosticFeature.Api : null;
            // HTTP events from unrecognised clients are dropped and nothing is recorded.
            if (service is null) return;
            // The status is kept only when it is an int from 100 to 599; anything else becomes
            // null.
            int? status = logEvent.Properties.TryGetValue("StatusCode", out LogEventPropertyValue? statusProperty) && statusProperty is ScalarValue statusScalar && statusScalar.Value is int statusCode and >= 100 and <= 599 ? statusCode : null;
            // The latency must be a finite, non-negative double and is truncated, so 12.9 ms
            // becomes 12.
            long? latency = logEvent.Properties.TryGetValue("ElapsedMilliseconds", out LogEventPropertyValue? elapsed) && elapsed is ScalarValue elapsedScalar && elapsedScalar.Value is double milliseconds && double.IsFinite(milliseconds) && milliseconds is >= 0 and <= long.MaxValue ? (long)milliseconds : null;
            // A null status gives HttpRequestFailed and reason None, because a lifted comparison
            // with null is false. A status of 503 gives ServiceDependency with
            // HttpResponseCompleted, and 200 gives None.
            diagnostics.TryRecord(new LocalDiagnosticEvent(DiagnosticFeature.System, DiagnosticStage.LogEvent, DiagnosticKind.Logged, new DiagnosticContext(sessionOperation, null, null, null, null, null, null, null, DiagnosticAction.Unspecified, null, null), status >= 400 ? DiagnosticReason.ServiceDependency : DiagnosticReason.None, latency, null, status, status is null ? DiagnosticCode.HttpRequestFailed : DiagnosticCode.HttpResponseCompleted, null, null, null, null, null, null, service, null, LocalDiagnosticLevel.Information, DiagnosticExceptionKind.None, DiagnosticComponent.None));
            return;
        }
        string template = logEvent.MessageTemplate.Text;
        // The type of the attached exception wins; the string properties are used only when no
        // exception object is attached.
        string? exceptionType = logEvent.Exception?.GetType().FullName ?? TextProperty(logEvent, "ExceptionType") ?? TextProperty(logEvent, "Exception");
        DiagnosticExceptionKind kind = DiagnosticReasons.ExceptionKind(exceptionType);
        // A missing Participant gives None, and an unknown participant string gives Other.
        DiagnosticComponent component = TextProperty(logEvent, "Participant") switch
        {
            null => DiagnosticComponent.None,
            "stage-06-voice-attempt" => DiagnosticComponent.Voice,
            "stage-08-text-delivery" => DiagnosticComponent.TextDelivery,
            "stage-04-keyboard" => DiagnosticComponent.Keyboard,
            "stage-09-history" => DiagnosticComponent.History,
            "stage-10-dictionary" => DiagnosticComponent.Dictionary,
            _ => DiagnosticComponent.Other
        };
        // Enum.TryParse also accepts numeric strings, so IsDefined rejects numbers with no named
        // member; a missing Code makes TryParse fail, leaving null.
        Mivatro.Windows.KeyboardProtocol.EngineFailureCode? fault = template.StartsWith("Keyboard helper reported a fault.", StringComparison.Ordinal) && Enum.TryParse(TextProperty(logEvent, "Code"), out Mivatro.Windows.KeyboardProtocol.EngineFailureCode parsed) && Enum.IsDefined(parsed) ? parsed : null;
        // The Code text gets the prefix "Keyboard" to find the matching DiagnosticCode member; no
        // match leaves None.
        DiagnosticCode code = template.StartsWith("Keyboard helper reported a fault.", StringComparison.Ordinal)
            && Enum.TryParse("Keyboard" + TextProperty(logEvent, "Code"), out DiagnosticCode faultCode) && Enum.IsDefined(faultCode) ? faultCode : DiagnosticCode.None;
        // Properties whose names are defined legacy fields are stored as longs: bools as 1 or 0,
        // integral types as they are, and defined enum values as their numeric values. Other
        // values are skipped.
        Dictionary<DiagnosticLegacyField, long> legacyFields = new();
        foreach (KeyValuePair<string, LogEventPropertyValue> entry in logEvent.Properties)
        {
            if (Enum.TryParse(entry.Key, out DiagnosticLegacyField field) && Enum.IsDefined(field)
                && entry.Value is ScalarValue scalar)
            {
                if (scalar.Value is bool flag) legacyFields[field] = flag ? 1 : 0;
                else if (scalar.Value is byte or short or ushort or int or uint or long) legacyFields[field] = Convert.ToInt64(scalar.Value);
                else if (scalar.Value is Enum enumValue && Enum.IsDefined(enumValue.GetType(), enumValue)) legacyFields[field] = Convert.ToInt64(enumValue);
            }
        }
        // A case-insensitive "Keyboard" anywhere in the template is checked before the Velopack
        // prefix.
        DiagnosticFeature feature = template.Contains("Keyboard", StringComparison.OrdinalIgnoreCase) ? DiagnosticFeature.Keyboard
            : template.StartsWith("Velopack", StringComparison.Ordinal) ? DiagnosticFeature.Update : DiagnosticFeature.System;
        // A reason is set only at Warning or above: InternalInvalid without an exception,
        // otherwise one derived from it. The template is kept only if the legacy catalog contains
        // it, and the level is cast straight from Serilog's numeric value.
        diagnostics.TryRecord(new LocalDiagnosticEvent(DiagnosticFeature.System, DiagnosticStage.LogEvent, DiagnosticKind.Logged,
            new DiagnosticContext(sessionOperation, null, null, null, null, null, null, null, DiagnosticAction.Unspecified, null, null),
            logEvent.Level >= LogEventLevel.Warning ? logEvent.Exception is null ? DiagnosticReason.InternalInvalid : DiagnosticReasons.FromException(logEvent.Exception)
            : DiagnosticReason.None,
            null, null, null, code, null, null, null, null,
            LocalDiagnosticLegacyCatalog.Templates.Contains(template) ? template : null, legacyFields, feature, null,
            (LocalDiagnosticLevel)logEvent.Level, kind, component, fault));
    }
    /// <summary>
    /// Only string scalar values are returned; a missing property or any other value type gives
    /// null.
    /// </summary>
    private static string? TextProperty(LogEvent logEvent, string name) => logEvent.Properties.TryGetValue(name, out LogEventPropertyValue? value) && value is ScalarValue scalar && scalar.Value is string text ? text : null;
}
