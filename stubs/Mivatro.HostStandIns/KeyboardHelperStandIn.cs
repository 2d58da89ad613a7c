// Stand-in for the keyboard helper process behind Mivatro.Windows.Platform's KeyboardHelperProcessSupervisor (the low-level
// keyboard hook of Mivatro.Windows.KeyboardHelper), which can't run here. It keeps the control the app sends it, and a test's tap
// of the voice shortcut becomes the runtime candidate and command the helper sends for a press-toggle
// binding, stamped with that control's identities.
using Mivatro.Application;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.HostStandIns;

public sealed class KeyboardHelperStandIn : IKeyboardPlatformListener, IKeyboardHelperGenerationSource, IDictionaryKeyboardActivitySource
{
    private readonly object _sync = new();
    private KeyboardPlatformControlSnapshot _control;
    private IKeyboardPlatformEventSink? _sink;
    private long _commandSequence;
    private long _lastAppliedCommandSequence;
    private TaskCompletionSource? _controlChanged;

    public long HelperInstanceGeneration => 1;

    /// <summary>The runtime gate of the app's last control while the listener runs: what a tap may do.</summary>
    public RuntimeKeyboardGateSnapshot? Gate
    {
        get { lock (_sync) return _sink is null ? null : _control.RuntimeGate; }
    }

    /// <summary>The helper reports the keys typed while learning watches a field; nobody types here.</summary>
    public IDisposable Subscribe(Action<DictionaryKeyboardActivity> onActivity, Action? onFault = null) => new CancellationTokenSource();

    public Task RegisterLifecycleNotificationsAsync(IKeyboardPlatformLifecycleEventSink sink, CancellationToken cancellationToken) =>
        Task.CompletedTask;

    public Task UnregisterLifecycleNotificationsAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task<KeyboardPlatformStartResult> StartAsync(
        KeyboardPlatformControlSnapshot initialControl,
        IKeyboardPlatformEventSink sink,
        CancellationToken cancellationToken)
    {
        lock (_sync) (_control, _sink) = (initialControl, sink);
        return Task.FromResult(new KeyboardPlatformStartResult(true));
    }

    public bool TryUpdateControl(in KeyboardPlatformControlSnapshot control)
    {
        lock (_sync)
        {
            if (_sink is null) return false;
            _control = control;
            _controlChanged?.TrySetResult();
            return true;
        }
    }

    public Task<bool> PingAsync(long expectedEngineEpoch, CancellationToken cancellationToken)
    {
        lock (_sync) return Task.FromResult(_sink is not null && _control.EngineEpoch == expectedEngineEpoch);
    }

    public Task<KeyboardPlatformStopResult> StopAsync(long expectedEngineEpoch, TimeSpan cleanupTimeout, CancellationToken cancellationToken)
    {
        lock (_sync) _sink = null;
        return Task.FromResult(new KeyboardPlatformStopResult(true));
    }

    /// <summary>
    /// The shortcut (the default press-toggle binding) is tapped. A tap that may start sends the candidate
    /// when the chord is ready and, once the key is up, the start; one that may finish sends the finish.
    /// Returns the acknowledgement outcome, or null when the gate allowed neither or the app refused it.
    /// </summary>
    public async Task<RuntimeKeyboardAcknowledgementOutcome?> TapAsync()
    {
        var gestureId = Guid.NewGuid();
        bool start;
        Task controlChanged = Task.CompletedTask;
        lock (_sync)
        {
            if (_sink is null || _control.RuntimeGate is not { } gate) return null;
            start = !gate.CanFinishPressToggle;
            if (start && !gate.CanStartPressToggle) return null;
            if (start)
            {
                _controlChanged = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                controlChanged = _controlChanged.Task;
                var candidate = new KeyboardRuntimeCandidateEvent(_control.EngineEpoch, _control.BindingSet.KeyboardRevision,
                    _control.ControlRevision, gate.ConsumerId, gate.ConsumerGeneration, gate.RuntimeRevision,
                    HelperInstanceGeneration, gestureId, RuntimeKeyboardGestureKind.PressToggle, Now());
                _sink.TryWriteRuntimeCandidate(in candidate);
            }
        }
        // A person's key comes up within about 100 ms, by which time the app may have answered the candidate
        // with a new control.
        await controlChanged.WaitAsync(TimeSpan.FromMilliseconds(100)).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        KeyboardRuntimeCommandEvent command;
        IKeyboardPlatformEventSink sink;
        lock (_sync)
        {
            if (_sink is null || _control.RuntimeGate is not { } gate) return null;
            sink = _sink;
            var now = Now();
            var sequence = ++_commandSequence;
            var commandId = Guid.NewGuid();
            command = new KeyboardRuntimeCommandEvent(_control.EngineEpoch, _control.BindingSet.KeyboardRevision,
                _control.ControlRevision, _control.SessionHandle?.SessionGeneration, gestureId, commandId, sequence,
                RuntimeKeyboardGestureKind.PressToggle, start ? RuntimeKeyboardAction.Start : RuntimeKeyboardAction.Finish,
                now, now + TimeSpan.FromMilliseconds(250), gate.ConsumerId, gate.ConsumerGeneration, gate.RuntimeRevision,
                HelperInstanceGeneration, _lastAppliedCommandSequence, commandId, sequence);
        }
        var acknowledgement = await ((IKeyboardRuntimeCommandResultSink)sink).HandleRuntimeCommandAsync(command, CancellationToken.None)
            .ConfigureAwait(false);
        if (acknowledgement is null) return null;
        lock (_sync) _lastAppliedCommandSequence = Math.Max(_lastAppliedCommandSequence, acknowledgement.LastAppliedCommandSequence);
        acknowledgement.DeferredSideEffects?.Invoke();
        return acknowledgement.Outcome;
    }

    private static TimeSpan Now() => TimeSpan.FromSeconds(TimeProvider.System.GetTimestamp() / (double)TimeProvider.System.TimestampFrequency);
}
