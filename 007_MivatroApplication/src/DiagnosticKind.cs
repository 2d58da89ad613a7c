namespace Mivatro.Application;

/// <summary>
/// There is no neutral member, so default(DiagnosticKind) is Started. An unset field therefore
/// reads as a start event.
/// </summary>
public enum DiagnosticKind
{
    Started,
    Completed,
    Failed,
    Cancelled,
    TimedOut,
    Rejected,
    Skipped,
    Fallback,
    Observed,
    Linked
}
