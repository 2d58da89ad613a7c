namespace Mivatro.Windows.KeyboardProtocol;

/// <summary>
/// Failure and NativeErrorCode are optional details, normally left null when Started is true.
/// </summary>
public sealed record KeyboardPlatformStartResult(
    bool Started,
    EngineFailureCode? Failure = null,
    int? NativeErrorCode = null);

public sealed record KeyboardPlatformStopResult(
    bool Stopped,
    EngineFailureCode? Failure = null,
    int? NativeErrorCode = null);

/// <summary>
/// Windows lifecycle operations are protocol invocations. The native listener
/// owns hook and message-thread handles; the host owns every publication decision.
/// </summary>
public interface IKeyboardPlatformListener
{
    Task RegisterLifecycleNotificationsAsync(
        IKeyboardPlatformLifecycleEventSink sink,
        CancellationToken cancellationToken);

    Task<KeyboardPlatformStartResult> StartAsync(
        KeyboardPlatformControlSnapshot initialControl,
        IKeyboardPlatformEventSink sink,
        CancellationToken cancellationToken);

    bool TryUpdateControl(in KeyboardPlatformControlSnapshot control);

    /// <summary>
    /// The expected epoch lets a ping aimed at an earlier engine instance be told apart from one
    /// for the current engine.
    /// </summary>
    Task<bool> PingAsync(long expectedEngineEpoch, CancellationToken cancellationToken);

    /// <summary>
    /// The cleanupTimeout bounds how long native cleanup may run; the epoch scopes the stop to one
    /// engine instance.
    /// </summary>
    Task<KeyboardPlatformStopResult> StopAsync(
        long expectedEngineEpoch,
        TimeSpan cleanupTimeout,
        CancellationToken cancellationToken);

    Task UnregisterLifecycleNotificationsAsync(CancellationToken cancellationToken);

    Task<bool> UpdateOverlayControlAsync(
        KeyboardPlatformControlSnapshot control,
        CancellationToken cancellationToken)
    {
        // By default the overlay update completes synchronously with the result of
        // TryUpdateControl.
        return Task.FromResult(TryUpdateControl(control));
    }
}

/// <summary>
/// The identity of a registration/presentation pair of a visible overlay
/// that may be dismissed.
/// </summary>
public sealed record OverlayDismissTarget(long RegistrationGeneration, long PresentationGeneration);
