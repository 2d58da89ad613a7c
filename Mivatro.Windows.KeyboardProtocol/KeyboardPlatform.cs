namespace Mivatro.Windows.KeyboardProtocol;
/// <summary>Bounded worker-thread failure class owned by the helper platform layer.</summary>
public enum EngineFailureCode { HookThreadStartFailed, HookThreadStartTimedOut, HookInstallFailed, MessageLoopUnresponsive, MessageLoopExited, HookUninstallFailed, HookUninstallTimedOut, HookRebuildExhausted, UnexpectedPlatformFailure, RuntimeDispatchFailed, CommandRejected, AttachFailed, TrustFailed, BindingFailed, StartTimedOut, HookInstallationConflicted, HeartbeatTimedOut, TeardownTimedOut, HelperNotConfirmed, WorkerExited, RetryExhausted, MessageLoopExitedWhileRunning = MessageLoopExited }
/// <summary>Current helper generation acquired with an engine driver utilization; no process global is necessary.</summary>
public interface IKeyboardHelperGenerationSource
{
    /// <summary>
    /// Callers compare this against request generations to detect dismissals from an earlier helper
    /// instance.
    /// </summary>
    long HelperInstanceGeneration { get; }
}

public interface IKeyboardPlatformControlUpdateAcknowledger
{
    /// <summary>
    /// False or cancellation means the snapshot was not confirmed applied; callers should not
    /// assume the worker uses it.
    /// </summary>
    Task<bool> WaitForControlAppliedAsync(KeyboardPlatformControlSnapshot control, CancellationToken cancellationToken);
}

/// <summary>Bounded non-blocking sink for worker-written engine/listener lifecycle transitions.</summary>
public interface IKeyboardPlatformLifecycleEventSink
{
    /// <summary>
    /// Must not block the worker thread; false means the event was dropped, not queued.
    /// </summary>
    bool TryWriteLifecycleEvent(in KeyboardPlatformLifecycleEvent lifecycleEvent);
}
