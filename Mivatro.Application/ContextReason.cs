namespace Mivatro.Application;

/// <summary>Why a context request or slot ended.</summary>
public enum ContextReason
{
    Completed,
    Cancelled,
    Deadline,
    TimedOut,
    ConfirmationRequired,
    DiagnosticBoundaryViolation
}
