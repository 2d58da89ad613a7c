/*
 * Immutable metadata for a diagnostic archive: capture time, query, record digest and count,
 * issues, health, and per-session issues.
 */
using Mivatro.Application;
using Mivatro.Domain;

namespace Mivatro.Infrastructure;

/// <summary>
/// Record equality compares the arrays and dictionary by reference, not by their contents.
/// </summary>
public sealed record DiagnosticArchiveManifest(
    int ContractVersion,
    DateTimeOffset CapturedAt,
    DiagnosticQuery Query,
    string RecordsSha256,
    int RecordCount,
    string[] Issues,
    LocalDiagnosticHealth[] Health,
    IReadOnlyDictionary<Guid, string[]> SessionIssues);
