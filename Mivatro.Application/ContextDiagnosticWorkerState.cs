namespace Mivatro.Application;

/// <summary>Context worker state as written to diagnostics.</summary>
public enum ContextDiagnosticWorkerState
{
    Absent,
    Starting,
    Idle,
    Reading,
    Draining,
    Terminating,
    Quarantined,
    Backoff
}
