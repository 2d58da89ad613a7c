namespace Mivatro.Application;

/// <summary>
/// Owns one capture session for its attempt: the stop is started once and bounded by a timeout,
/// a stop that overruns quarantines the session, and PCM is accepted only for the owning identity
/// until the capture has stopped.
/// </summary>
internal sealed class VoiceCaptureLifecycleSupervisor : IVoiceCaptureSession
{
    private readonly IVoiceCaptureSession _session;
    private readonly TimeSpan _stopTimeout;
    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();
    private VoiceCaptureLifecycleState _state;
    private Task? _stop;
    private Task? _dispose;

    internal VoiceCaptureLifecycleSupervisor(
        IVoiceCaptureSession session,
        VoiceCaptureIdentity identity,
        TimeSpan stopTimeout,
        TimeProvider timeProvider)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        if (stopTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(stopTimeout));
        }
        // The supervisor may only wrap the session of the identity it is given. A mismatch throws
        // before any state is set.
        if (identity != session.Identity)
        {
            throw new VoiceCaptureOwnershipException(
                "The capture session belongs to another attempt.",
                new ArgumentException("Capture identity mismatch.", nameof(identity)));
        }
        Identity = identity;
        _stopTimeout = stopTimeout;
    }

    public VoiceCaptureIdentity Identity { get; }

    internal bool StopTimedOut { get; private set; }

    internal bool Accepts(VoiceCaptureIdentity identity)
    {
        lock (_gate)
        {
            // Stopping does not cut off PCM. Frames are still accepted while the stop is requested
            // and draining, and are rejected once the capture is stopped, quarantined or disposed.
            return identity == Identity
                && _state is VoiceCaptureLifecycleState.Opened
                    or VoiceCaptureLifecycleState.StopRequested
                    or VoiceCaptureLifecycleState.Draining;
        }
    }

    public void ActivateInteractionFeedback() => _session.ActivateInteractionFeedback();

    public Task StopAsync(CancellationToken cancellationToken) => StopWithinBoundaryAsync(cancellationToken);

    /// <summary>
    /// Every caller shares the one stop; a stop still running after the timeout returns normally
    /// with StopTimedOut set.
    /// </summary>
    internal Task StopWithinBoundaryAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Only an open capture moves to StopRequested. Later calls reuse the existing stop and
            // leave the state alone.
            if (_state is VoiceCaptureLifecycleState.Opened)
            {
                _state = VoiceCaptureLifecycleState.StopRequested;
            }
            _stop ??= StopCoreAsync();
            // A caller's token cancels only that caller's wait, never the shared stop.
            return _stop.WaitAsync(cancellationToken);
        }
    }

    private async Task StopCoreAsync()
    {
        // This runs while the caller still holds _gate, and Monitor is reentrant. So the session
        // stop starts and Draining is set before the first caller gets its task.
        var stop = _session.StopAsync(CancellationToken.None);
        lock (_gate)
        {
            if (_state is VoiceCaptureLifecycleState.StopRequested)
            {
                _state = VoiceCaptureLifecycleState.Draining;
            }
        }
        try
        {
            // A timeout abandons only the wait, and the session stop keeps running. Any other
            // exception from the stop reaches every waiter and leaves the state at Draining.
            await stop.WaitAsync(_stopTimeout, _timeProvider).ConfigureAwait(false);
            lock (_gate)
            {
                if (_state is VoiceCaptureLifecycleState.Draining)
                {
                    _state = VoiceCaptureLifecycleState.Stopped;
                }
            }
        }
        catch (TimeoutException)
        {
            lock (_gate)
            {
                StopTimedOut = true;
                // Disposed is final; a late timeout does not overwrite it.
                if (_state is not VoiceCaptureLifecycleState.Disposed)
                {
                    _state = VoiceCaptureLifecycleState.Quarantined;
                }
            }
            // Observes the abandoned stop's eventual exception so it is not reported as
            // unobserved.
            _ = stop.ContinueWith(static task => _ = task.Exception, TaskScheduler.Default);
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            // Disposal marks the state Disposed at once, even during a stop. Repeated calls share
            // one session disposal.
            _state = VoiceCaptureLifecycleState.Disposed;
            _dispose ??= _session.DisposeAsync().AsTask();
            return new ValueTask(_dispose);
        }
    }
}
