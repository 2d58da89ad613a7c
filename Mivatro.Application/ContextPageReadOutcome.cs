namespace Mivatro.Application;

/// <summary>How the page read ended while walking up from the focused element.</summary>
public enum ContextPageReadOutcome
{
    NotRead,
    ProviderEvidenceUsable,
    DocumentBoundary,
    WindowBoundary,
    BoundaryUnavailable,
    BoundaryBudgetExhausted,
    StageBoundaryUnavailable,
    ProviderReadFailed
}
