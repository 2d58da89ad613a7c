namespace Mivatro.Infrastructure;

/// <summary>How complete the local diagnostics behind a query or export are.</summary>
public enum DiagnosticIntegrity
{
    Complete,
    Partial,
    Incomplete,
    Unknown,
    Unavailable
}
