/*
 * Defines immutable records for diagnostic queries: a query of optional filters, and a versioned
 * result with integrity, issues, per-operation reports holding their records, health entries and
 * optional issues keyed by session id.
 */
using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed record DiagnosticOperationReport(
    Guid SessionId,
    Guid OperationId,
    DiagnosticFeature Feature,
    string State,
    DiagnosticIntegrity Integrity,
    string[] Issues,
    LocalDiagnosticRecord[] Records);

public sealed record DiagnosticQueryResult(
    int ContractVersion,
    DiagnosticIntegrity Integrity,
    string[] Issues,
    DiagnosticOperationReport[] Operations,
    LocalDiagnosticHealth[] Health,
    IReadOnlyDictionary<Guid, string[]>? SessionIssues = null);

/// <summary>
/// Every filter is optional and defaults to null, so a query can be built with any subset by name.
/// </summary>
public sealed record DiagnosticQuery(
    DateTimeOffset? From = null,
    DateTimeOffset? To = null,
    Guid? SessionId = null,
    Guid? OperationId = null,
    DiagnosticFeature? Feature = null,
    DiagnosticKind? Result = null);
