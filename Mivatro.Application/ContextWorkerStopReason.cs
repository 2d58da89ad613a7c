/*
 * Names why the context worker process was stopped, from orderly shutdown through startup, publish
 * and cancel timeouts or failures to crashes.
 */
namespace Mivatro.Application;

/// <summary>Why the context worker process was stopped.</summary>
public enum ContextWorkerStopReason
{
    Shutdown,
    IdleShutdown,
    DrainTimeout,
    StartupTimeout,
    StartupFailure,
    PublishTimeout,
    PublishFailure,
    CancelTimeout,
    CancelFailure,
    Crash,
    Protocol,
    InvalidSequence,
    MissingMaterials,
    InvalidTimestamp
}
