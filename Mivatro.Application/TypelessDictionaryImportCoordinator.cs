/*
 * Reads terms from the source, trims them and drops blanks and repeats under a case- and
 * diacritic-insensitive key, then sends what is left to the dictionary service with at most four
 * adds running at once. Each term ends up counted as added, skipped or failed, and a "duplicate"
 * reply from the service counts as skipped. Progress is reported as 0/total, then as the local
 * skip count, then once for each finished add. ImportAsync runs the work inside a local
 * diagnostics operation, and also inside an analytics operation when an analytics client is
 * present; both mark the run as failed when any term fails.
 */
using System.Text;
using System.Globalization;

namespace Mivatro.Application;

/// <summary>
/// Imports source terms into the dictionary, dropping blanks and near-duplicates first, then adding
/// at most four terms at once.
/// </summary>
public sealed class TypelessDictionaryImportCoordinator
{
    /// <summary>
    /// Passed to Parallel.ForEachAsync as MaxDegreeOfParallelism, so it caps how many AddAsync
    /// calls are in flight at once.
    /// </summary>
    private const int MaximumConcurrentCreates = 4;

    private readonly ITypelessDictionarySource _source;
    private readonly IDictionaryService _dictionaryService;
    /// <summary>
    /// Optional; when null, ImportObservedAsync skips the analytics wrapper entirely.
    /// </summary>
    private readonly IAnalyticsClient? _analytics;
    private readonly ILocalDiagnostics? _localDiagnostics;

    public TypelessDictionaryImportCoordinator(
        ITypelessDictionarySource source,
        IDictionaryService dictionaryService,
        IAnalyticsClient? analytics = null,
        ILocalDiagnostics? localDiagnostics = null)
    {
        _analytics = analytics;
        _localDiagnostics = localDiagnostics;
        // Only the source and the dictionary service are required; both optional collaborators are
        // stored as given, including null.
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _dictionaryService = dictionaryService
            ?? throw new ArgumentNullException(nameof(dictionaryService));
    }

    /// <summary>
    /// Any failed term makes the diagnostic result Failed/Unavailable, even when other terms were
    /// added.
    /// </summary>
    public Task<TypelessDictionaryImportSummary> ImportAsync(
        IProgress<TypelessDictionaryImportProgress>? progress,
        CancellationToken cancellationToken)
        => LocalDiagnosticRunner.ObserveAsync(
            _localDiagnostics,
            DiagnosticFeature.DictionaryImport,
            DiagnosticStage.Import,
            DiagnosticAction.Import,
            local => ImportObservedAsync(local, progress, cancellationToken),
            result => result.Failed == 0
                ? (DiagnosticKind.Completed, DiagnosticReason.None)
                : (DiagnosticKind.Failed, DiagnosticReason.Unavailable));

    private async Task<TypelessDictionaryImportSummary> ImportObservedAsync(
        LocalDiagnosticOperation local,
        IProgress<TypelessDictionaryImportProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (_analytics is null)
        {
            return await ImportCoreAsync(local, progress, cancellationToken)
                .ConfigureAwait(false);
        }

        // The outcome is "failed" whenever any term failed, and "partial_failure" is added when
        // some terms also succeeded or were skipped; for example, Total 5, Added 3, Failed 2
        // yields failed, service_rejected and partial_failure.
        return await AnalyticsFeatureOperation.RunAsync(
            _analytics,
            "dictionary",
            "import",
            () => ImportCoreAsync(local, progress, cancellationToken),
            summary => (
                summary.Failed == 0 ? "success" : "failed",
                AnalyticsProperties.Empty
                    .Set(AnalyticsKeys.RequestedCount, summary.Total)
                    .Set(AnalyticsKeys.SucceededCount, summary.Added)
                    .Set(AnalyticsKeys.SkippedCount, summary.Skipped)
                    .Set(AnalyticsKeys.FailedCount, summary.Failed)
                    .Merge(summary.Failed == 0
                        ? AnalyticsProperties.Empty
                        : AnalyticsTelemetry.Failure("service_rejected", "dictionary"))
                    .Merge(summary.Failed > 0 && summary.Added + summary.Skipped > 0
                        ? AnalyticsProperties.Strings(
                            ("reason_code", "partial_failure"))
                        : AnalyticsProperties.Empty))).ConfigureAwait(false);
    }

    private async Task<TypelessDictionaryImportSummary> ImportCoreAsync(
        LocalDiagnosticOperation local,
        IProgress<TypelessDictionaryImportProgress>? progress,
        CancellationToken cancellationToken)
    {
        var terms = await local.StepAsync(
            DiagnosticStage.Read,
            () => _source.GetTermsAsync(cancellationToken)).ConfigureAwait(false);
        // Cancellation is checked before any progress is reported, so a cancelled read reports
        // nothing.
        cancellationToken.ThrowIfCancellationRequested();
        // Total counts raw terms, blanks and repeats included, so a finished run satisfies total =
        // added + skipped + failed.
        var total = terms.Count;
        progress?.Report(new(0, total));

        // Ordinal comparison is enough here because ComparisonKey has already folded case and
        // diacritics.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var candidates = new List<string>(total);
        var skipped = 0;
        foreach (var rawTerm in terms)
        {
            // Trimming makes "  tea " and "tea" share a key and turns whitespace-only terms into
            // blanks.
            var term = rawTerm.Trim();
            // Blank terms and repeats by comparison key are skipped locally; the first spelling
            // seen is the one kept.
            if (term.Length == 0 ||
                !seen.Add(ComparisonKey(term)))
            {
                skipped++;
                continue;
            }

            candidates.Add(term);
        }

        // Skipped terms count as already processed, so progress starts at the skip count; for
        // example, 10 terms with 3 skipped report 3/10 before any writes.
        var processed = skipped;
        // The validation record counts the candidates that will be written, not the raw total.
        local.Record(
            DiagnosticStage.Validation,
            DiagnosticKind.Completed,
            DiagnosticReason.None,
            count: candidates.Count);
        // When nothing was skipped this report is left out, because it would only repeat the
        // earlier 0/total.
        if (processed > 0)
        {
            progress?.Report(new(processed, total));
        }

        var added = 0;
        var failed = 0;
        // Workers share added, skipped, failed and processed, so every update goes through
        // Interlocked; the final progress value reaches skipped-locally plus candidates, which
        // equals total.
        await local.StepAsync(DiagnosticStage.Write, () => Parallel.ForEachAsync(
            candidates,
            new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = MaximumConcurrentCreates
            },
            async (term, operationCancellation) =>
            {
                try
                {
                    var result = await _dictionaryService
                        .AddAsync(term, operationCancellation)
                        .ConfigureAwait(false);
                    if (result.Succeeded)
                    {
                        Interlocked.Increment(ref added);
                    }
                    else if (string.Equals(result.ErrorCode, "duplicate", StringComparison.Ordinal))
                    {
                        // Skips found by the service add to the same counter as local skips;
                        // processed was seeded earlier, so these terms advance progress only
                        // through finally.
                        Interlocked.Increment(ref skipped);
                    }
                    else
                    {
                        Interlocked.Increment(ref failed);
                    }
                }
                catch (OperationCanceledException)
                    when (operationCancellation.IsCancellationRequested)
                {
                    throw;
                }
                catch
                {
                    // Any other exception fails only this term, and the loop carries on with the
                    // rest.
                    Interlocked.Increment(ref failed);
                }
                finally
                {
                    // Progress is reported in finally so every term advances the count, and the
                    // atomic increment keeps reports distinct across concurrent workers.
                    var reported = Interlocked.Increment(ref processed);
                    progress?.Report(new(reported, total));
                }
            })).ConfigureAwait(false);

        // Reached only when the write step finishes without throwing.
        local.Record(
            DiagnosticStage.Write,
            DiagnosticKind.Observed,
            DiagnosticReason.None,
            count: added);
        return new(total, added, skipped, failed);
    }

    /// <summary>
    /// Key that ignores case and diacritics: decomposing and dropping combining marks makes "Café"
    /// and "CAFE" match.
    /// </summary>
    private static string ComparisonKey(string term)
    {
        // FormD splits "é" into "e" plus a combining acute, and the loop below then drops the
        // accent.
        var normalized = term.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            // Only NonSpacingMark characters are dropped; spacing and enclosing marks stay in the
            // key.
            if (CharUnicodeInfo.GetUnicodeCategory(character) !=
                UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }

        // Invariant upper-casing keeps the key independent of the current culture.
        return builder.ToString().ToUpperInvariant();
    }
}
