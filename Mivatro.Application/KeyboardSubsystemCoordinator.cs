/*
 * Runs a global keyboard listener: it starts the listener when a trusted binding set and demand
 * exist, stops it when demand ends or the input context is lost, and restarts it with bounded
 * backoff after failures. Platform callbacks are checked against the current engine epoch, control
 * revision, keyboard revision and helper generation. Capture candidates, engine failures and
 * lifecycle events go into two bounded channels, each drained by one background worker. Those
 * workers, watchers of capability and runtime gate snapshots, and a heartbeat loop all lead back
 * into ReconcileDemandAsync or the recovery methods. Start, stop, reconcile, restart, suspend,
 * resume, failure recovery and listener admission each take the one non-reentrant
 * _lifecycleMutation semaphore. The private start and stop helpers assume their caller already
 * holds it.
 */
using System.Threading.Channels;

using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

/// <summary>
/// Owns global keyboard activation, recovery and shutdown above the platform-neutral protocol.
/// </summary>
public sealed class KeyboardSubsystemCoordinator :
    IKeyboardSubsystemLifecycle,
    IKeyboardRecoveryActions,
    IKeyboardPlatformEventSink,
    IKeyboardRuntimeCommandResultSink,
    IKeyboardPlatformLifecycleEventSink,
    IAsyncDisposable
{
    /// <summary>
    /// Bit flags, so several platform reasons can be latched at once. Demand returns only when
    /// every bit has been cleared by its matching "available" event.
    /// </summary>
    [Flags]
    private enum LifecycleUnavailableReasons
    {
        None = 0,
        Locked = 1 << 0,
        Suspended = 1 << 1,
        SessionDisconnected = 1 << 2,
        DefaultInputDesktopUnavailable = 1 << 3
    }

    /// <summary>
    /// Passed to the platform's StopAsync as the limit for tearing down hooks. A stop that does not
    /// report success is treated as needing an application restart.
    /// </summary>
    public static readonly TimeSpan HookCleanupTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Wait between heartbeat rounds. A round runs only while the listener is started.
    /// </summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Limit for each ping. A round fails only after two consecutive pings miss it, so a dead
    /// listener is reported about 5 + 1 + 1 = 7 seconds after the last good round at the earliest.
    /// </summary>
    public static readonly TimeSpan HeartbeatResponseTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Once a listener has stayed available at least this long, the next failure starts a fresh
    /// retry batch at attempt 0. Otherwise the next failure continues the batch from where it
    /// stopped.
    /// </summary>
    public static readonly TimeSpan StableRecoveryResetInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Delay before each start attempt in a recovery batch, indexed by attempt number. There are
    /// six entries, so a batch makes at most six starts. Their waits add up to 0 + 0.25 + 0.5 + 1 +
    /// 2 + 5 = 8.75 seconds before RetryExhausted is reported.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.Zero,
        TimeSpan.FromMilliseconds(250),
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5)
    ];

    private readonly KeyboardCapabilityCoordinator _capabilities;
    private readonly KeyboardInteractionSessionCoordinator _sessions;
    private readonly RuntimeKeyboardDeliveryCoordinator _runtime;
    private readonly IKeyboardConfigurationStore _configurationStore;
    private readonly IKeyboardPlatformListener _platform;
    private readonly IKeyboardHelperGenerationSource? _helperGenerationSource;
    private readonly IKeyboardDiagnostics? _diagnostics;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Single-reader queue from platform callbacks to ProcessCaptureEventsAsync. When it is full, a
    /// TryWrite fails the owning session instead of blocking the callback.
    /// </summary>
    private readonly Channel<KeyboardCaptureCandidateEvent> _captureEvents;
    /// <summary>
    /// Carries engine failures and lifecycle events to ProcessSignalsAsync. When it is full,
    /// _signalOverflowed is raised instead.
    /// </summary>
    private readonly Channel<SubsystemSignal> _signals;
    /// <summary>
    /// Serialises every lifecycle transition. SemaphoreSlim is not reentrant, so a method holding
    /// it must call the lock-free helpers, never the public entry points.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleMutation = new(1, 1);
    /// <summary>
    /// Cancelled by StopAsync. Every worker loop reads with this token and treats the resulting
    /// cancellation as a normal exit.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    private readonly IAnalyticsClient? _analytics;
    /// <summary>
    /// Last reported "monitor:platform:failure" combination. Telemetry is captured only when this
    /// string changes.
    /// </summary>
    private string? _healthKey;
    /// <summary>
    /// Open analytics incident that groups health changes. It is started lazily on the first change
    /// and closed once the monitor reports available.
    /// </summary>
    private AnalyticsOperationContext? _healthIncident;

    /// <summary>
    /// Turns a capability snapshot plus the latched lifecycle reasons into one telemetry event,
    /// deduplicated by key. It runs on the capability watcher without taking the lifecycle lock.
    /// </summary>
    private void RecordMonitorHealth(KeyboardCapabilitySnapshot snapshot)
    {
        var monitor = snapshot.Engine switch
        {
            KeyboardEngineAvailable => "available",
            KeyboardEngineRecovering => "recovering",
            KeyboardEngineUnavailable => "unavailable",
            _ => "stopped"
        };
        // Reasons are reported in a fixed order of priority. Because Locked also latches the
        // desktop bit, "desktop_unavailable" appears only when neither Locked, Suspended nor
        // SessionDisconnected is set.
        var platform = (_lifecycleUnavailableReasons & LifecycleUnavailableReasons.Locked) != 0 ? "locked"
            : (_lifecycleUnavailableReasons & LifecycleUnavailableReasons.Suspended) != 0 ? "suspended"
            : (_lifecycleUnavailableReasons & LifecycleUnavailableReasons.SessionDisconnected) != 0 ? "disconnected"
            : _lifecycleUnavailableReasons != LifecycleUnavailableReasons.None ? "desktop_unavailable"
            : "none";
        var failure = snapshot.Engine is KeyboardEngineRecovering recovering ? recovering.Failure
            : snapshot.Engine is KeyboardEngineUnavailable unavailable ? unavailable.Failure
            : (EngineFailureCode?)null;
        // A null failure interpolates as an empty string. A healthy listener with no lifecycle
        // reason therefore produces "available:none:", and a heartbeat recovery produces
        // "recovering:none:HeartbeatTimedOut".
        var key = $"{monitor}:{platform}:{failure}";
        // The key is updated only when analytics is configured. Without a client, every snapshot
        // returns here.
        if (_healthKey == key || _analytics is null) return;
        _healthKey = key;
        _healthIncident ??= AnalyticsTelemetry.Begin(_analytics, startedEvent: null);
        // Expected unavailability is true when a platform reason is latched or the engine is
        // stopped. Recovering or unavailable engines with no lifecycle reason count as unexpected.
        var properties = AnalyticsProperties.Strings(
            ("incident_id", _healthIncident.OperationId),
            ("monitor_state", monitor),
            ("platform_reason", platform))
            .Set("expected_unavailability", AnalyticsValue.Boolean(platform is not "none" || snapshot.Engine is KeyboardEngineStopped));
        if (failure is not null) properties = properties.Set("engine_failure", AnalyticsValue.Text(failure.ToString()!));
        _healthIncident.Capture("mivatro.shortcut.monitor_state_changed", properties);
        // Ending the incident on "available" means the next degradation opens a new incident id.
        if (monitor == "available") _healthIncident = null;
    }
    /// <summary>
    /// Each signal is either an engine failure, with EngineEpoch and EngineFailure set, or a
    /// lifecycle event, with only LifecycleEvent set. ProcessSignalsAsync checks the lifecycle
    /// field first.
    /// </summary>
    private readonly record struct SubsystemSignal(
        long? EngineEpoch,
        EngineFailureCode? EngineFailure,
        KeyboardPlatformLifecycleEvent? LifecycleEvent);
    /// <summary>
    /// Incremented once per start attempt through NextEngineEpoch. Callback threads read it with
    /// Volatile.Read to drop events that belong to an older attempt.
    /// </summary>
    private long _engineEpoch;
    /// <summary>
    /// Raised only when CreateControlSnapshot sees a voice control change. It is 0 until the first
    /// snapshot, which is why commands that carry a control revision of 0 or less are rejected.
    /// </summary>
    private long _controlRevision;
    /// <summary>
    /// Last snapshot sent to or built for the platform. ReconcileDemandAsync compares against it to
    /// decide between an overlay-only update and a full control update.
    /// </summary>
    private KeyboardPlatformControlSnapshot? _lastControlSnapshot;
    private long _helperInstanceGeneration;
    private long _lifecycleGeneration;
    /// <summary>
    /// The value -1 lets the first lifecycle event, with generation 0, through. Later events must
    /// carry a strictly higher generation.
    /// </summary>
    private long _lastAcceptedLifecycleGeneration = -1;
    /// <summary>
    /// Time at which the listener last came up, as a TimeProvider timestamp.
    /// ResetRecoveryBatchIfStable measures stability from it, and it is cleared on every stop.
    /// </summary>
    private long? _listenerAvailableSinceTimestamp;
    /// <summary>
    /// Index into RetryDelays for the next attempt of an active batch. Reaching RetryDelays.Length
    /// means the batch is exhausted.
    /// </summary>
    private int _nextRecoveryAttempt;
    /// <summary>
    /// An int so that Interlocked.Exchange can set and consume it atomically from any callback
    /// thread.
    /// </summary>
    private int _signalOverflowed;
    private LifecycleUnavailableReasons _lifecycleUnavailableReasons;
    private bool _notificationsRegistered;
    /// <summary>
    /// False means no batch is running: the next start is a single attempt 0 that opens a batch
    /// only if it fails.
    /// </summary>
    private bool _recoveryBatchActive;
    private Task? _captureWorker;
    private Task? _capabilityWorker;
    private Task? _signalWorker;
    private Task? _heartbeatWorker;
    private Task? _runtimeGateWorker;
    private bool _listenerStarted;
    private bool _started;
    private bool _stopping;
    private bool _disposed;

    /// <summary>
    /// Validates the required collaborators and creates both channels. It then hands the session
    /// coordinator two callbacks, so that sessions can ask for a listener and trigger
    /// reconciliation.
    /// </summary>
    public KeyboardSubsystemCoordinator(
        KeyboardCapabilityCoordinator capabilities,
        KeyboardInteractionSessionCoordinator sessions,
        RuntimeKeyboardDeliveryCoordinator runtime,
        IKeyboardConfigurationStore configurationStore,
        IKeyboardPlatformListener platform,
        TimeProvider? timeProvider = null,
        IKeyboardDiagnostics? diagnostics = null,
        IAnalyticsClient? analytics = null)
    {
        _capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _configurationStore = configurationStore ?? throw new ArgumentNullException(nameof(configurationStore));
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
        // Only platforms that also implement the helper generation interface take part in
        // helper-instance checks. For all others the check is skipped.
        _helperGenerationSource = platform as IKeyboardHelperGenerationSource;
        _diagnostics = diagnostics;
        _analytics = analytics;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _helperInstanceGeneration = 0;
        // Wait mode means TryWrite returns false on a full queue rather than dropping an item.
        // Disabling synchronous continuations keeps the reader's work off the platform thread that
        // wrote the item.
        _captureEvents = Channel.CreateBounded<KeyboardCaptureCandidateEvent>(
            new BoundedChannelOptions(256)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait,
                AllowSynchronousContinuations = false
            });
        _signals = Channel.CreateBounded<SubsystemSignal>(
            new BoundedChannelOptions(256)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait,
                AllowSynchronousContinuations = false
            });
        // These callbacks take _lifecycleMutation themselves. The session coordinator must
        // therefore not invoke them while this class holds it.
        _sessions.ConnectListenerDemand(
            EnsureListenerAvailableAsync,
            ReconcileDemandAsync);
    }

    /// <summary>
    /// Loads configuration, registers for lifecycle notifications, starts the workers and either
    /// starts the listener or records why it stays stopped. Any exception rolls everything back to
    /// an unavailable state and is rethrown. A second call after a successful start returns without
    /// doing anything.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _lifecycleMutation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            if (_started) return;

            // Publishes a Starting state under a fresh epoch before configuration loads, so that
            // observers see progress even if loading is slow.
            _stopping = false;
            var epoch = NextEngineEpoch();
            _capabilities.SetEngineState(new KeyboardEngineStarting(epoch));
            KeyboardConfigurationState configuration;
            try
            {
                configuration = await _configurationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // A failed load does not abort startup. The default bindings are installed in a
                // repair-pending state with revision 0 and a storage failure code.
                configuration = new KeyboardConfigurationRepairPending(
                    ShortcutBindingSet.Default,
                    0,
                    SettingsWriteFailureCode.UnexpectedStorageFailure);
            }
            _capabilities.SetConfigurationState(configuration);
            ObserveKeyboardRevision();
            // Registration completes before the workers start, and the flag is set right after it.
            // That way RollBackStartAsync and StopAsync know whether to unregister.
            await _platform.RegisterLifecycleNotificationsAsync(this, cancellationToken).ConfigureAwait(false);
            _notificationsRegistered = true;
            _captureWorker = Task.Run(ProcessCaptureEventsAsync);
            _signalWorker = Task.Run(ProcessSignalsAsync);
            // Set before the capability and gate watchers start. Their reconciles queue on the
            // semaphore held here and then run against _started == true instead of returning
            // early.
            _started = true;
            _capabilityWorker = Task.Run(WatchCapabilityDemandAsync);
            _runtimeGateWorker = Task.Run(WatchRuntimeGateAsync);

            // With no demand, the stop reason separates a missing trusted binding set from simply
            // having nothing that needs the keyboard.
            if (HasDemand())
            {
                await StartListenerWithRecoveryAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                _capabilities.SetEngineState(new KeyboardEngineStopped(
                    configuration.TrustedBindingSet is null
                        ? KeyboardEngineStopReason.NoBindingSet
                        : KeyboardEngineStopReason.NoDemand));
            }

            // The heartbeat starts last, after the listener has had its chance to start. It only
            // pings while _listenerStarted is true.
            _heartbeatWorker = Task.Run(HeartbeatAsync);
        }
        catch
        {
            // This runs with the semaphore still held, which is why RollBackStartAsync calls the
            // platform directly and not the locking entry points.
            await RollBackStartAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            _lifecycleMutation.Release();
        }
    }

    /// <summary>
    /// Brings the listener in line with the current demand. It starts the listener when needed,
    /// pushes control changes to a running one, or stops it when demand is gone. Any control update
    /// failure leads to a full stop and restart. It returns early before start, during stop, and
    /// while the engine is latched as needing an application restart.
    /// </summary>
    public async Task ReconcileDemandAsync(CancellationToken cancellationToken)
    {
        await _lifecycleMutation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            if (!_started || _stopping) return;
            ObserveKeyboardRevision();
            // While the engine is latched as needing an application restart, no automatic start or
            // control update is attempted.
            if (EngineRequiresApplicationRestart()) return;
            if (HasDemand())
            {
                if (!_listenerStarted)
                {
                    await StartListenerWithRecoveryAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // Captured before CreateControlSnapshot runs, because that call overwrites
                    // _lastControlSnapshot.
                    var previous = _lastControlSnapshot;
                    var control = CreateControlSnapshot();
                    // With the same control revision, only the runtime gate can differ. A gate
                    // change goes through the lighter overlay update, and an identical gate sends
                    // nothing. A new revision goes through TryUpdateControl, which may adjust the
                    // snapshot by ref. If the platform can acknowledge updates, the code also
                    // waits until the change is applied.
                    if (previous is { } old && old.ControlRevision == control.ControlRevision)
                    {
                        if (old.RuntimeGate != control.RuntimeGate &&
                            !await _platform.UpdateOverlayControlAsync(control, cancellationToken).ConfigureAwait(false))
                        {
                            await RecoverAfterControlUpdateFailureAsync(cancellationToken).ConfigureAwait(false);
                        }
                    }
                    else if (!_platform.TryUpdateControl(ref control) ||
                        (_platform is IKeyboardPlatformControlUpdateAcknowledger acknowledger &&
                        !await acknowledger.WaitForControlAppliedAsync(control, cancellationToken).ConfigureAwait(false)))
                    {
                        await RecoverAfterControlUpdateFailureAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            else if (_listenerStarted)
            {
                // This checks stability before stopping, because StopListenerAsync clears the
                // "available since" timestamp the check relies on.
                ResetRecoveryBatchIfStable();
                // A failed stop has already latched RestartApplication, so the Stopped state is
                // not published over it.
                if (!await StopListenerAsync(cancellationToken).ConfigureAwait(false)) return;
                _capabilities.SetEngineState(new KeyboardEngineStopped(
                    _capabilities.Current.Configuration.TrustedBindingSet is null
                        ? KeyboardEngineStopReason.NoBindingSet
                        : KeyboardEngineStopReason.NoDemand));
            }
            else
            {
                _capabilities.SetEngineState(new KeyboardEngineStopped(
                    _capabilities.Current.Configuration.TrustedBindingSet is null
                        ? KeyboardEngineStopReason.NoBindingSet
                        : KeyboardEngineStopReason.NoDemand));
            }
        }
        finally
        {
            _lifecycleMutation.Release();
        }
    }

    /// <summary>
    /// Shuts the subsystem down in a fixed order. Each step exists to avoid a hang or a lost write.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _lifecycleMutation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!_started || _stopping) return;
            // Set first so that every TryWrite callback, which reads _stopping without the lock,
            // starts rejecting input at once.
            _stopping = true;
            _lifecycleGeneration = checked(_lifecycleGeneration + 1);
            _sessions.InvalidateActive(KeyboardSessionInvalidationReason.Shutdown);
            await _runtime.DisposeAsync().ConfigureAwait(false);
            // Workers block on this semaphore inside ReconcileDemandAsync and similar methods.
            // Cancelling here makes their WaitAsync throw, and they exit instead of waiting for a
            // lock that StopAsync holds until the workers finish.
            _shutdown.Cancel();
            var listenerStopped = true;
            if (_listenerStarted) listenerStopped = await StopListenerAsync(cancellationToken).ConfigureAwait(false);
            // Completing both writers lets the channel readers finish even when the token alone
            // would not wake them.
            _captureEvents.Writer.TryComplete();
            _signals.Writer.TryComplete();
            await AwaitWorkerAsync(_captureWorker).ConfigureAwait(false);
            await AwaitWorkerAsync(_capabilityWorker).ConfigureAwait(false);
            await AwaitWorkerAsync(_runtimeGateWorker).ConfigureAwait(false);
            await AwaitWorkerAsync(_signalWorker).ConfigureAwait(false);
            await AwaitWorkerAsync(_heartbeatWorker).ConfigureAwait(false);
            if (_notificationsRegistered)
            {
                await _platform.UnregisterLifecycleNotificationsAsync(cancellationToken).ConfigureAwait(false);
                _notificationsRegistered = false;
            }
            // Pending configuration writes are flushed after all workers have stopped, so no
            // capture commit can add a write afterwards.
            await _configurationStore.CompletePendingWritesAsync(cancellationToken).ConfigureAwait(false);
            // If the listener failed to stop, the RestartApplication state set by
            // StopListenerAsync is kept instead of being replaced with a clean shutdown.
            if (listenerStopped)
            {
                _capabilities.SetEngineState(new KeyboardEngineStopped(KeyboardEngineStopReason.Shutdown));
            }
            _started = false;
        }
        finally
        {
            _lifecycleMutation.Release();
        }
    }

    /// <summary>
    /// User-driven retry. It succeeds only when the caller names the epoch that the engine is
    /// currently recovering or unavailable under. A stale or repeated request therefore returns
    /// false and starts nothing. A granted retry gets a fresh batch of up to six attempts.
    /// </summary>
    public async Task<bool> RestartKeyboardListenerAsync(long expectedEngineEpoch, CancellationToken cancellationToken)
    {
        await _lifecycleMutation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = _capabilities.Current.Engine;
            var currentEpoch = current switch
            {
                KeyboardEngineUnavailable unavailable => (long?)unavailable.EngineEpoch,
                KeyboardEngineRecovering recovering => recovering.EngineEpoch,
                _ => null
            };
            // Available, Starting and Stopped states produce a null epoch, so a restart request
            // never matches them.
            if (currentEpoch != expectedEngineEpoch ||
                !_started ||
                _stopping ||
                !HasDemand())
            {
                return false;
            }

            if (EngineRequiresApplicationRestart()) return false;

            if (_listenerStarted)
            {
                if (!await StopListenerAsync(cancellationToken).ConfigureAwait(false)) return false;
            }

            // The batch is reset even if the previous one was exhausted, which restores the full
            // six attempts.
            BeginNewRecoveryBatch();
            return await StartListenerWithRecoveryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycleMutation.Release();
        }
    }

    /// <summary>
    /// Routes a semantic key event to the active interaction session. It returns false when the
    /// epoch, keyboard revision, session generation or starting revision do not all match the
    /// active handle.
    /// </summary>
    public bool TryWriteSemanticEvent(in KeyboardSemanticEvent keyboardEvent)
    {
        if (_stopping || keyboardEvent.EngineEpoch != Volatile.Read(ref _engineEpoch)) return false;

        var bindingSet = _capabilities.Current.Configuration.TrustedBindingSet;
        if (bindingSet is null ||
            keyboardEvent.KeyboardRevision != bindingSet.KeyboardRevision) return false;

        var handle = _sessions.ActiveHandle;
        // An event without a session generation cannot belong to any session.
        if (keyboardEvent.SessionGeneration is not { } sessionGeneration) return false;

        if (handle is not { } activeHandle ||
            activeHandle.SessionGeneration != sessionGeneration ||
            activeHandle.EngineEpoch != keyboardEvent.EngineEpoch ||
            activeHandle.StartingKeyboardRevision != keyboardEvent.KeyboardRevision)
        {
            return false;
        }

        // In shortcut test mode, an activation completes the test only if it matches the
        // configured trigger mode. For example, a PressToggleActivated intent under HoldToTalk
        // returns false and publishes no progress.
        if (activeHandle.Mode == KeyboardInteractionMode.ShortcutTest &&
            keyboardEvent.Intent is KeyboardGestureIntent.HoldStarted or KeyboardGestureIntent.PressToggleActivated)
        {
            return IsActivationForTriggerMode(keyboardEvent.Intent, bindingSet.TriggerMode) &&
                _sessions.CompleteTest(activeHandle, keyboardEvent.GestureId);
        }

        // A cancel intent ends the session as an Escape press in every mode.
        if (keyboardEvent.Intent == KeyboardGestureIntent.CancelRequested)
        {
            return _sessions.CancelSession(activeHandle, KeyboardSessionCancellationReason.EscapePressed);
        }

        // Every other accepted event is reported only as a generic key press, with no payload.
        return _sessions.TryPublishProgress(activeHandle, new KeyboardSessionProgress(KeyboardSessionProgressKind.KeyPressed));
    }

    /// <summary>
    /// Synchronous fast path for runtime commands. It applies the same structural and freshness
    /// checks as TryValidateRuntimeCommand but does not report a rejection reason.
    /// </summary>
    public bool TryWriteRuntimeCommand(in KeyboardRuntimeCommandEvent command)
    {
        if (_stopping ||
            !_listenerStarted ||
            command.EngineEpoch != Volatile.Read(ref _engineEpoch) ||
            command.GestureId == Guid.Empty ||
            command.CommandId == Guid.Empty ||
            command.CommandSequence <= 0 ||
            command.ControlRevision <= 0 ||
            command.ConsumerId == Guid.Empty ||
            command.ConsumerGeneration <= 0 ||
            command.DeadlineMonotonic <= command.EmittedAtMonotonic)
        {
            return false;
        }

        // The helper generation is compared only when the source reports a positive value. An
        // unset generation on the platform side does not block commands.
        var helperGeneration = _helperGenerationSource;
        if (helperGeneration is not null &&
            helperGeneration.HelperInstanceGeneration > 0 &&
            command.HelperInstanceGeneration != helperGeneration.HelperInstanceGeneration) return false;

        // The command must carry the control revision the listener was last given. Any voice
        // control change since then rejects it.
        if (command.ControlRevision != Volatile.Read(ref _controlRevision)) return false;

        var bindingSet = _capabilities.Current.Configuration.TrustedBindingSet;
        if (bindingSet is null ||
            command.KeyboardRevision != bindingSet.KeyboardRevision ||
            !CommandMatchesTriggerMode(in command, bindingSet.TriggerMode)) return false;

        // Commands are accepted only while the engine is available, the base mode is KeyIn and a
        // normal session is in effect. Shortcut tests go through HandleRuntimeCommandAsync
        // instead.
        var current = _capabilities.Current;
        if (current.Engine is not KeyboardEngineAvailable ||
            current.BaseMode != KeyboardRuntimeBaseMode.KeyIn ||
            current.EffectiveMode != KeyboardInteractionMode.NormalSession)
        {
            return false;
        }

        var submission = _runtime.TryEnqueue(
            command.Action,
            command.GestureKind,
            command.GestureId,
            command.EngineEpoch,
            command.KeyboardRevision,
            command.ControlRevision,
            command.HelperInstanceGeneration,
            command.LastAppliedCommandSequence,
            command.RuntimeRevision,
            command.ConsumerId,
            command.ConsumerGeneration,
            command.EmittedAtMonotonic,
            command.DeadlineMonotonic,
            command.CommandId,
            command.CommandSequence,
            command.ProvisionalCommandId,
            command.ProvisionalCommandSequence);
        // True means the runtime coordinator took responsibility for the command, including when
        // it rejected it. Any other submission kind, such as Busy, returns false.
        return submission.Kind is RuntimeKeyboardSubmissionKind.Accepted
            or RuntimeKeyboardSubmissionKind.Rejected
            or RuntimeKeyboardSubmissionKind.GateRejected;
    }

    public bool TryWriteOverlayDismiss(OverlayDismissRequest request)
    {
        // Do not bind a request to this process before the listener route exists.
        if (_stopping || !_listenerStarted)
        {
            _runtime.RejectOverlay(request, KeyboardRejectionReason.ListenerUnavailable);
        }
        else
        {
            _runtime.TryDismissOverlay(request);
        }
        // The request is always consumed, either as a rejection or as a dismiss attempt, so the
        // caller never needs to retry it.
        return true;
    }

    public void ReportOverlayDismissRejection(OverlayDismissRejection rejection) =>
        _runtime.RecordOverlayRejection(rejection);

    /// <summary>
    /// Forwards a runtime candidate to the runtime coordinator. Unlike commands, candidates also
    /// require a positive helper generation, need no particular base mode, and are allowed in
    /// shortcut test mode.
    /// </summary>
    public bool TryWriteRuntimeCandidate(in KeyboardRuntimeCandidateEvent candidate)
    {
        if (_stopping ||
            !_listenerStarted ||
            candidate.EngineEpoch != Volatile.Read(ref _engineEpoch) ||
            candidate.GestureId == Guid.Empty ||
            candidate.ConsumerId == Guid.Empty ||
            candidate.ConsumerGeneration <= 0 ||
            candidate.ControlRevision <= 0 ||
            candidate.HelperInstanceGeneration <= 0)
        {
            return false;
        }

        var helperGeneration = _helperGenerationSource;
        if (helperGeneration is not null &&
            helperGeneration.HelperInstanceGeneration > 0 &&
            candidate.HelperInstanceGeneration != helperGeneration.HelperInstanceGeneration) return false;

        var bindingSet = _capabilities.Current.Configuration.TrustedBindingSet;
        if (bindingSet is null || candidate.KeyboardRevision != bindingSet.KeyboardRevision) return false;

        var current = _capabilities.Current;
        if (current.Engine is not KeyboardEngineAvailable ||
            current.EffectiveMode is not (KeyboardInteractionMode.NormalSession or KeyboardInteractionMode.ShortcutTest))
        {
            return false;
        }

        return _runtime.TryPublishCandidate(in candidate);
    }

    /// <summary>
    /// Asynchronous command path that returns an acknowledgement. Shortcut test commands are
    /// recognised here and can complete the test once the runtime has applied them.
    /// </summary>
    public async ValueTask<RuntimeKeyboardAcknowledgement> HandleRuntimeCommandAsync(
        KeyboardRuntimeCommandEvent command,
        CancellationToken cancellationToken)
    {
        // Detection comes before validation because it decides which effective mode the validator
        // requires: ShortcutTest or NormalSession.
        var isOnboardingTutorialCommand = TryGetOnboardingTestHandle(in command, out var onboardingHandle);
        if (!TryValidateRuntimeCommand(in command, isOnboardingTutorialCommand, out var validationReason))
        {
            _runtime.RecordCommandRejection(command, validationReason);
            return null!;
        }

        // Onboarding commands take a separate enqueue entry point, and all others pass every
        // command field positionally.
        var submission = isOnboardingTutorialCommand
            ? _runtime.TryEnqueueVerifiedOnboardingTest(in command)
            : _runtime.TryEnqueue(
                command.Action,
                command.GestureKind,
                command.GestureId,
                command.EngineEpoch,
                command.KeyboardRevision,
                command.ControlRevision,
                command.HelperInstanceGeneration,
                command.LastAppliedCommandSequence,
                command.RuntimeRevision,
                command.ConsumerId,
                command.ConsumerGeneration,
                command.EmittedAtMonotonic,
                command.DeadlineMonotonic,
                command.CommandId,
                command.CommandSequence,
                command.ProvisionalCommandId,
                command.ProvisionalCommandSequence);
        if (submission.Kind == RuntimeKeyboardSubmissionKind.Accepted)
        {
            var pending = submission.Completion;
            if (pending is not null)
            {
                var result = await pending.WaitAsync(cancellationToken).ConfigureAwait(false);
                // When the runtime reports no explicit outcome, a result without a failure counts
                // as Busy and a result with a failure counts as Failed.
                var outcome = result.Outcome ?? (result.Failure is null
                    ? RuntimeKeyboardAcknowledgementOutcome.Busy
                    : RuntimeKeyboardAcknowledgementOutcome.Failed);
                // When the runtime has no gate yet, the command's own consumer generation and
                // runtime revision are echoed, with every flag false and every identifier empty.
                var gate = _runtime.CurrentGate ?? new RuntimeKeyboardGateSnapshot(
                    command.ConsumerGeneration,
                    command.RuntimeRevision,
                    false,
                    false,
                    false,
                    false,
                    null,
                    Guid.Empty,
                    false,
                    false,
                    null,
                    null);
                var acknowledgement = new RuntimeKeyboardAcknowledgement(
                    command.CommandId,
                    command.CommandSequence,
                    command.GestureId,
                    command.EngineEpoch,
                    command.KeyboardRevision,
                    command.ConsumerId,
                    command.ConsumerGeneration,
                    gate,
                    outcome,
                    false,
                    command.ControlRevision,
                    command.RuntimeRevision,
                    command.HelperInstanceGeneration,
                    command.CommandSequence)
                {
                    DeferredSideEffects = result.Acknowledgement?.DeferredSideEffects,
                    RejectionReason = result.Acknowledgement?.RejectionReason ?? KeyboardRejectionReason.None
                };
                // The test completes only for a successful Start on chord key-down or Stop on
                // modifier release. Other successful onboarding commands leave the session open.
                if (isOnboardingTutorialCommand &&
                    outcome == RuntimeKeyboardAcknowledgementOutcome.Succeeded &&
                    ShouldCompleteOnboardingTest(in command))
                {
                    var runtimeSideEffects = acknowledgement.DeferredSideEffects;
                    // The runtime's own deferred effects run first, then the test completes. Both
                    // therefore happen when the caller invokes the acknowledgement's side effects,
                    // not at this point.
                    acknowledgement = acknowledgement with
                    {
                        DeferredSideEffects = () =>
                        {
                            runtimeSideEffects?.Invoke();
                            _sessions.CompleteTest(onboardingHandle, command.GestureId);
                        }
                    };
                }
                return acknowledgement;
            }
        }
        // Reached for every submission that is not Accepted, and for an Accepted one without a
        // completion task. Only Busy maps to Busy, and everything else is reported as Failed along
        // with the runtime's rejection reason.
        var runtimeGate = _runtime.CurrentGate ?? new RuntimeKeyboardGateSnapshot(
            command.ConsumerGeneration,
            command.RuntimeRevision,
            false,
            false,
            false,
            false,
            null,
            Guid.Empty,
            false,
            false,
            null,
            null);
        return new RuntimeKeyboardAcknowledgement(
            command.CommandId,
            command.CommandSequence,
            command.GestureId,
            command.EngineEpoch,
            command.KeyboardRevision,
            command.ConsumerId,
            command.ConsumerGeneration,
            runtimeGate,
            submission.Kind == RuntimeKeyboardSubmissionKind.Busy
                ? RuntimeKeyboardAcknowledgementOutcome.Busy
                : RuntimeKeyboardAcknowledgementOutcome.Failed,
            false,
            command.ControlRevision,
            command.RuntimeRevision,
            command.HelperInstanceGeneration,
            command.LastAppliedCommandSequence)
        {
            RejectionReason = submission.RejectionReason
        };
    }

    /// <summary>
    /// Applies the same checks as TryWriteRuntimeCommand but also picks the most specific rejection
    /// reason. The reason is written even on success, but callers read it only when the method
    /// returns false.
    /// </summary>
    private bool TryValidateRuntimeCommand(
        in KeyboardRuntimeCommandEvent command,
        bool isOnboardingTutorialCommand,
        out KeyboardRejectionReason reason)
    {
        // Default reason for the structural checks when neither the listener state nor the epoch
        // explains the failure, such as an empty id or a deadline not after the emit time.
        reason = KeyboardRejectionReason.StaleGeneration;
        if (_stopping ||
            !_listenerStarted ||
            command.EngineEpoch != Volatile.Read(ref _engineEpoch) ||
            command.GestureId == Guid.Empty ||
            command.CommandId == Guid.Empty ||
            command.CommandSequence <= 0 ||
            command.ControlRevision <= 0 ||
            command.ConsumerId == Guid.Empty ||
            command.ConsumerGeneration <= 0 ||
            command.DeadlineMonotonic <= command.EmittedAtMonotonic)
        {
            // Precedence: a stopping or absent listener comes first, then an old epoch, and then
            // any other structural problem.
            reason = _stopping || !_listenerStarted
                ? KeyboardRejectionReason.ListenerUnavailable
                : command.EngineEpoch != Volatile.Read(ref _engineEpoch)
                    ? KeyboardRejectionReason.OldEngineEpoch
                    : KeyboardRejectionReason.StaleGeneration;
            return false;
        }

        if (_helperGenerationSource is { HelperInstanceGeneration: > 0 } helperGeneration &&
            command.HelperInstanceGeneration != helperGeneration.HelperInstanceGeneration)
        {
            reason = KeyboardRejectionReason.StaleHelperInstance;
            return false;
        }

        if (command.ControlRevision != Volatile.Read(ref _controlRevision))
        {
            reason = KeyboardRejectionReason.StaleControl;
            return false;
        }

        var bindingSet = _capabilities.Current.Configuration.TrustedBindingSet;
        var expectedMode = isOnboardingTutorialCommand
            ? KeyboardInteractionMode.ShortcutTest
            : KeyboardInteractionMode.NormalSession;
        // StaleKeyboardRevision is reported only when a trusted set exists and its revision
        // differs. A missing set, wrong trigger gesture, unavailable engine, wrong base mode or
        // wrong effective mode all report RecordingRejected.
        reason = bindingSet is not null && command.KeyboardRevision != bindingSet.KeyboardRevision
            ? KeyboardRejectionReason.StaleKeyboardRevision
            : KeyboardRejectionReason.RecordingRejected;
        return bindingSet is not null &&
            command.KeyboardRevision == bindingSet.KeyboardRevision &&
            CommandMatchesTriggerMode(in command, bindingSet.TriggerMode) &&
            _capabilities.Current.Engine is KeyboardEngineAvailable &&
            _capabilities.Current.BaseMode == KeyboardRuntimeBaseMode.KeyIn &&
            _capabilities.Current.EffectiveMode == expectedMode;
    }

    /// <summary>
    /// Maps a gesture intent to the trigger mode it activates. Any trigger mode outside the two
    /// listed accepts no intent.
    /// </summary>
    private static bool IsActivationForTriggerMode(KeyboardGestureIntent intent, VoiceShortcutTriggerMode triggerMode) =>
        triggerMode switch
        {
            VoiceShortcutTriggerMode.HoldToTalk => intent == KeyboardGestureIntent.HoldStarted,
            VoiceShortcutTriggerMode.PressToggle => intent == KeyboardGestureIntent.PressToggleActivated,
            _ => false
        };

    /// <summary>
    /// A Toggle on chord key-down is valid under both trigger modes. Otherwise HoldToTalk needs a
    /// chord key-down with any action, and PressToggle needs a modifier release. For example, under
    /// PressToggle a Start on chord key-down is rejected, while a Toggle on chord key-down passes.
    /// </summary>
    private static bool CommandMatchesTriggerMode(
        in KeyboardRuntimeCommandEvent command,
        VoiceShortcutTriggerMode triggerMode) =>
        (command.Action == RuntimeKeyboardAction.Toggle &&
         command.GestureKind == RuntimeKeyboardGestureKind.ChordTriggerKeyDown &&
         triggerMode is VoiceShortcutTriggerMode.HoldToTalk or VoiceShortcutTriggerMode.PressToggle) ||
        triggerMode switch
        {
            VoiceShortcutTriggerMode.HoldToTalk =>
                command.GestureKind == RuntimeKeyboardGestureKind.ChordTriggerKeyDown,
            VoiceShortcutTriggerMode.PressToggle =>
                command.GestureKind == RuntimeKeyboardGestureKind.ModifierRelease,
            _ => false
        };

    /// <summary>
    /// Treats a command as part of the onboarding test only when the active handle is in
    /// ShortcutTest mode and matches the command's session generation, engine epoch and starting
    /// keyboard revision.
    /// </summary>
    private bool TryGetOnboardingTestHandle(
        in KeyboardRuntimeCommandEvent command,
        out KeyboardSessionHandle handle)
    {
        var active = _sessions.ActiveHandle;
        if (command.SessionGeneration is { } generation &&
            active is { Mode: KeyboardInteractionMode.ShortcutTest } currentHandle &&
            currentHandle.SessionGeneration == generation &&
            currentHandle.EngineEpoch == command.EngineEpoch &&
            currentHandle.StartingKeyboardRevision == command.KeyboardRevision)
        {
            handle = currentHandle;
            return true;
        }
        handle = default;
        return false;
    }

    /// <summary>
    /// Gestures that count as finishing the tutorial: starting on the chord key-down, or stopping
    /// on the modifier release.
    /// </summary>
    private static bool ShouldCompleteOnboardingTest(in KeyboardRuntimeCommandEvent command) =>
        command.Action switch
        {
            RuntimeKeyboardAction.Start when command.GestureKind == RuntimeKeyboardGestureKind.ChordTriggerKeyDown => true,
            RuntimeKeyboardAction.Stop when command.GestureKind == RuntimeKeyboardGestureKind.ModifierRelease => true,
            _ => false
        };

    /// <summary>
    /// Queues a capture candidate for the capture worker, but only for the current epoch.
    /// </summary>
    public bool TryWriteCaptureCandidate(in KeyboardCaptureCandidateEvent candidateEvent)
    {
        if (_stopping || candidateEvent.SessionHandle.EngineEpoch != Volatile.Read(ref _engineEpoch))
            return false;

        if (_captureEvents.Writer.TryWrite(candidateEvent)) return true;

        // A full queue fails only the session that owns the candidate. Other sessions and the
        // listener are unaffected.
        _sessions.FailSession(candidateEvent.SessionHandle, UiSessionFailureCode.QueueOverflow);
        return false;
    }

    /// <summary>
    /// Reports an engine failure for asynchronous recovery. Failures for an older epoch are
    /// ignored, because that listener has already been replaced.
    /// </summary>
    public void ReportEngineFailure(long engineEpoch, EngineFailureCode failure)
    {
        if (_stopping || engineEpoch != Volatile.Read(ref _engineEpoch)) return;
        if (!_signals.Writer.TryWrite(new SubsystemSignal(engineEpoch, failure, null)))
        {
            // This flag is consumed by the signal worker on the next signal, which then runs a
            // full recovery. A failure lost to a full queue is therefore still acted on.
            Interlocked.Exchange(ref _signalOverflowed, 1);
        }
    }

    public bool TryWriteLifecycleEvent(in KeyboardPlatformLifecycleEvent lifecycleEvent)
    {
        // High-water mark plus bounded channel. A full queue schedules full context recovery on the
        // next signal, so a transient reason cannot be dropped indefinitely.
        if (_stopping || lifecycleEvent.LifecycleGeneration <= Volatile.Read(ref _lastAcceptedLifecycleGeneration))
            return false;
        // The generation check above reads the high-water mark without a lock. Two events with the
        // same generation can both be queued, so ProcessSignalsAsync checks again.
        if (_signals.Writer.TryWrite(new SubsystemSignal(null, null, lifecycleEvent)))
            return true;
        Interlocked.Exchange(ref _signalOverflowed, 1);
        return false;
    }

    /// <summary>
    /// Stops the subsystem first, while the semaphore is still usable, and only then disposes the
    /// semaphore and cancellation source. A second call returns at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        await _runtime.DisposeAsync().ConfigureAwait(false);
        _disposed = true;
        _shutdown.Dispose();
        _lifecycleMutation.Dispose();
    }

    /// <summary>
    /// Single reader of the capture queue. Each candidate ends in one of four ways: rejected,
    /// pending physical cleanup, ready for preview, or committed.
    /// </summary>
    private async Task ProcessCaptureEventsAsync()
    {
        try
        {
            await foreach (var candidateEvent in _captureEvents.Reader.ReadAllAsync(_shutdown.Token).ConfigureAwait(false))
            {
                // A candidate counts as usable only if it is valid and carries a binding.
                // Otherwise the validation code is passed to the session as the rejection.
                if (!candidateEvent.Candidate.IsValid || candidateEvent.Candidate.Binding is null)
                {
                    _sessions.TryPublishProgress(
                        candidateEvent.SessionHandle,
                        new KeyboardSessionProgress(
                            KeyboardSessionProgressKind.CandidateRejected,
                            Rejection: candidateEvent.Candidate.Validation.RejectionCode));
                    continue;
                }

                // A binding is never committed or previewed while keys from the capture may still
                // be physically held.
                if (!candidateEvent.PhysicalCleanupComplete)
                {
                    _sessions.TryPublishProgress(
                        candidateEvent.SessionHandle,
                        new KeyboardSessionProgress(KeyboardSessionProgressKind.PhysicalCleanupPending, candidateEvent.Candidate.Binding));
                    continue;
                }

                // Preview sessions only show the candidate, and nothing is persisted.
                if (candidateEvent.SessionHandle.Mode == KeyboardInteractionMode.ShortcutCapturePreview)
                {
                    _sessions.TryPublishProgress(
                        candidateEvent.SessionHandle,
                        new KeyboardSessionProgress(KeyboardSessionProgressKind.CandidateReady, candidateEvent.Candidate.Binding));
                    continue;
                }

                // The commit changes the binding set, so a reconcile follows immediately to push
                // the new bindings or demand to the listener. The reconcile takes the lifecycle
                // lock itself, and this worker holds no lock.
                await _sessions.CommitCaptureCandidateAsync(
                    candidateEvent.SessionHandle,
                    candidateEvent.Candidate.Binding,
                    _shutdown.Token).ConfigureAwait(false);
                await ReconcileDemandAsync(_shutdown.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Every capability change, including those this class publishes itself, is recorded for health
    /// telemetry and triggers a reconcile.
    /// </summary>
    private async Task WatchCapabilityDemandAsync()
    {
        try
        {
            await foreach (var snapshot in _capabilities.WatchAsync(_shutdown.Token).ConfigureAwait(false))
            {
                RecordMonitorHealth(snapshot);
                await ReconcileDemandAsync(_shutdown.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
    }

    private async Task WatchRuntimeGateAsync()
    {
        try
        {
            await foreach (var gate in _runtime.WatchGateSnapshotsAsync(_shutdown.Token).ConfigureAwait(false))
            {
                // The snapshot's contents are not used. Each gate change only prompts a reconcile,
                // which reads the current gate through CreateControlSnapshot.
                _ = gate;
                await ReconcileDemandAsync(_shutdown.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Single reader of the signal queue. Overflow recovery, lifecycle handling and engine failures
    /// are processed here one at a time, in order.
    /// </summary>
    private async Task ProcessSignalsAsync()
    {
        try
        {
            await foreach (var signal in _signals.Reader.ReadAllAsync(_shutdown.Token).ConfigureAwait(false))
            {
                // A lost signal cannot be identified, so the active session is invalidated and a
                // heartbeat-style recovery is run before the current signal is handled.
                if (Interlocked.Exchange(ref _signalOverflowed, 0) != 0)
                {
                    _diagnostics?.Warning(
                        "Keyboard subsystem invalidating active session after signal overflow. EngineEpoch: {EngineEpoch}; LifecycleGeneration: {LifecycleGeneration}",
                        _engineEpoch,
                        _lifecycleGeneration);
                    _sessions.InvalidateActive(KeyboardSessionInvalidationReason.ContextLost);
                    await RecoverFromFailureAsync(EngineFailureCode.HeartbeatTimedOut, _shutdown.Token)
                        .ConfigureAwait(false);
                }

                if (signal.LifecycleEvent is { } lifecycleEvent)
                {
                    // This is the authoritative check of the high-water mark, because only this
                    // worker updates it. A duplicate or older generation that got past the
                    // write-side check is dropped here.
                    if (lifecycleEvent.LifecycleGeneration <= _lastAcceptedLifecycleGeneration)
                        continue;
                    _lastAcceptedLifecycleGeneration = lifecycleEvent.LifecycleGeneration;
                    _diagnostics?.Information(
                        "Keyboard subsystem received lifecycle event. Kind: {Kind}; LifecycleGeneration: {LifecycleGeneration}; EngineEpoch: {EngineEpoch}",
                        lifecycleEvent.Kind,
                        lifecycleEvent.LifecycleGeneration,
                        _engineEpoch);
                    // Each "context lost" kind invalidates the session and suspends. Each "context
                    // restored" kind resumes, and any other kind just reconciles.
                    if (lifecycleEvent.Kind is
                        KeyboardPlatformLifecycleEventKind.Locked or
                        KeyboardPlatformLifecycleEventKind.Suspended or
                        KeyboardPlatformLifecycleEventKind.SessionDisconnected or
                        KeyboardPlatformLifecycleEventKind.DefaultInputDesktopUnavailable)
                    {
                        _diagnostics?.Warning(
                            "Keyboard subsystem invalidating active session because input context is unavailable. Kind: {Kind}; LifecycleGeneration: {LifecycleGeneration}",
                            lifecycleEvent.Kind,
                            lifecycleEvent.LifecycleGeneration);
                        _sessions.InvalidateActive(KeyboardSessionInvalidationReason.ContextLost);
                        await SuspendForLifecycleAsync(lifecycleEvent.Kind, _shutdown.Token).ConfigureAwait(false);
                    }
                    else if (lifecycleEvent.Kind is
                        KeyboardPlatformLifecycleEventKind.DefaultInputDesktopAvailable or
                        KeyboardPlatformLifecycleEventKind.SessionConnected or
                        KeyboardPlatformLifecycleEventKind.Resumed)
                    {
                        await ResumeForLifecycleAsync(lifecycleEvent.Kind, _shutdown.Token).ConfigureAwait(false);
                    }
                    else
                    {
                        await ReconcileDemandAsync(_shutdown.Token).ConfigureAwait(false);
                    }
                }
                else if (signal.EngineEpoch == _engineEpoch && signal.EngineFailure is { } failure)
                {
                    // This is reached only when the failure's epoch is still current. A failure
                    // queued before a restart no longer matches, because each start attempt
                    // advances the epoch.
                    _diagnostics?.Warning(
                        "Keyboard subsystem received engine failure. Failure: {Failure}; EngineEpoch: {EngineEpoch}",
                        failure,
                        signal.EngineEpoch);
                    await RecoverFromFailureAsync(failure, _shutdown.Token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Background liveness check. Each round waits the full interval and then needs one of two
    /// pings to succeed.
    /// </summary>
    private async Task HeartbeatAsync()
    {
        try
        {
            while (!_shutdown.IsCancellationRequested)
            {
                await Task.Delay(HeartbeatInterval, _timeProvider, _shutdown.Token).ConfigureAwait(false);
                if (!_listenerStarted) continue;
                // The epoch is captured before pinging. If the listener restarts during the ping,
                // ReportEngineFailure drops the report for the old epoch.
                var epoch = Volatile.Read(ref _engineEpoch);
                if (!await PingWithTimeoutAsync(epoch, _shutdown.Token).ConfigureAwait(false))
                {
                    if (!await PingWithTimeoutAsync(epoch, _shutdown.Token).ConfigureAwait(false))
                    {
                        ReportEngineFailure(epoch, EngineFailureCode.HeartbeatTimedOut);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Races the ping against a one-second delay. It returns true only when the ping finishes first
    /// and reports success, so a late success counts as a failure.
    /// </summary>
    private async Task<bool> PingWithTimeoutAsync(long epoch, CancellationToken cancellationToken)
    {
        var pingTask = _platform.PingAsync(epoch, cancellationToken);
        var delay = Task.Delay(HeartbeatResponseTimeout, _timeProvider, cancellationToken);
        var completed = await Task.WhenAny(pingTask, delay).ConfigureAwait(false);
        return ReferenceEquals(completed, pingTask) && await pingTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Marks the input context unavailable and tears down the listener and runtime state under the
    /// lock. Because the reason is latched first, HasDemand stays false until the matching resume
    /// event.
    /// </summary>
    private async Task SuspendForLifecycleAsync(KeyboardPlatformLifecycleEventKind lifecycleEvent, CancellationToken cancellationToken)
    {
        await _lifecycleMutation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            LatchLifecycleUnavailable(lifecycleEvent);
            await _runtime.InvalidateForEngineAsync(cancellationToken).ConfigureAwait(false);
            if (_listenerStarted)
            {
                // While the engine is latched as needing an application restart, that state is
                // left in place and not replaced with Stopped.
                if (EngineRequiresApplicationRestart()) return;
                ResetRecoveryBatchIfStable();
                if (!await StopListenerAsync(cancellationToken).ConfigureAwait(false)) return;
            }
            // Stopped with NoDemand is also published when no listener was running, so observers
            // see the suspension.
            _capabilities.SetEngineState(new KeyboardEngineStopped(KeyboardEngineStopReason.NoDemand));
        }
        finally
        {
            _lifecycleMutation.Release();
        }
    }

    /// <summary>
    /// Clears only the reasons this event restores and gives the next start a fresh retry batch.
    /// Resumed clears Suspended alone, and SessionConnected clears Locked and SessionDisconnected
    /// but not the desktop bit.
    /// </summary>
    private async Task ResumeForLifecycleAsync(KeyboardPlatformLifecycleEventKind lifecycleEvent, CancellationToken cancellationToken)
    {
        await _lifecycleMutation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ClearLifecycleUnavailable(lifecycleEvent);
            BeginNewRecoveryBatch();
        }
        finally
        {
            _lifecycleMutation.Release();
        }

        // Called after the lock is released, because ReconcileDemandAsync takes the same
        // non-reentrant semaphore and would otherwise wait forever.
        await ReconcileDemandAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Automatic recovery after an engine failure. It invalidates sessions and runtime state, stops
    /// the listener, and restarts it within the current retry batch when demand remains.
    /// </summary>
    private async Task RecoverFromFailureAsync(EngineFailureCode failure, CancellationToken cancellationToken)
    {
        await _lifecycleMutation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (EngineRequiresApplicationRestart()) return;
            // If the listener stayed up long enough, the batch restarts from attempt 0. Otherwise
            // it continues: for example, a listener that came up on attempt 2 and fails ten
            // seconds later resumes at attempt 3, after a one-second delay.
            PrepareAutomaticRecoveryBatch();
            _diagnostics?.Warning(
                "Keyboard subsystem invalidating active session for engine recovery. Failure: {Failure}; EngineEpoch: {EngineEpoch}",
                failure,
                _engineEpoch);
            _sessions.InvalidateActive(KeyboardSessionInvalidationReason.EngineEpochChanged);
            await _runtime.InvalidateForEngineAsync(cancellationToken).ConfigureAwait(false);
            // A failed stop is reported as a teardown timeout that needs an application restart,
            // replacing the failure StopListenerAsync recorded.
            if (_listenerStarted && !await StopListenerAsync(cancellationToken).ConfigureAwait(false))
            {
                _capabilities.SetEngineState(new KeyboardEngineUnavailable(
                    _engineEpoch,
                    EngineFailureCode.TeardownTimedOut,
                    KeyboardRecoveryAction.RestartApplication));
            }
            else if (!HasDemand())
            {
                _capabilities.SetEngineState(new KeyboardEngineStopped(KeyboardEngineStopReason.NoDemand));
            }
            else
            {
                // The original failure is passed on so that Recovering states show why the
                // recovery began.
                await StartListenerWithRecoveryAsync(cancellationToken, failure).ConfigureAwait(false);
            }
        }
        finally
        {
            _lifecycleMutation.Release();
        }
    }

    /// <summary>
    /// Admission callback for the session coordinator. It returns true when a listener is, or has
    /// just become, available for a session. The diagnostic lists every input to the decision when
    /// admission is refused.
    /// </summary>
    private async Task<bool> EnsureListenerAvailableAsync(CancellationToken cancellationToken)
    {
        await _lifecycleMutation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = _capabilities.Current;
            var hasDemand = HasDemand();
            if (!_started || _stopping || !hasDemand || EngineRequiresApplicationRestart())
            {
                _diagnostics?.Warning(
                    "Keyboard listener admission rejected. Started: {Started}; Stopping: {Stopping}; HasDemand: {HasDemand}; Engine: {Engine}; BaseMode: {BaseMode}; EffectiveMode: {EffectiveMode}; ActiveSession: {ActiveSession}; ConfigurationTrusted: {ConfigurationTrusted}; LifecycleUnavailable: {LifecycleUnavailable}",
                    _started,
                    _stopping,
                    hasDemand,
                    current.Engine,
                    current.BaseMode,
                    current.EffectiveMode,
                    _sessions.ActiveHandle,
                    current.Configuration.TrustedBindingSet is not null,
                    _lifecycleUnavailableReasons);
                return false;
            }

            // A running listener that is available is reused, and no new epoch is started.
            if (_listenerStarted && _capabilities.Current.Engine is KeyboardEngineAvailable)
            {
                _diagnostics?.Information(
                    "Keyboard listener admission accepted existing listener. EngineEpoch: {EngineEpoch}; ActiveSession: {ActiveSession}",
                    _engineEpoch,
                    _sessions.ActiveHandle);
                return true;
            }
            _diagnostics?.Information(
                "Keyboard listener admission starting listener. Engine: {Engine}; BaseMode: {BaseMode}; EffectiveMode: {EffectiveMode}; ActiveSession: {ActiveSession}",
                current.Engine,
                current.BaseMode,
                current.EffectiveMode,
                _sessions.ActiveHandle);
            return await StartListenerWithRecoveryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycleMutation.Release();
        }
    }

    /// <summary>
    /// Runs inside ReconcileDemandAsync while the lock is held. It restarts the listener with a
    /// heartbeat failure code after the platform rejected or did not acknowledge a control update.
    /// </summary>
    private async Task RecoverAfterControlUpdateFailureAsync(CancellationToken cancellationToken)
    {
        PrepareAutomaticRecoveryBatch();
        _diagnostics?.Warning(
            "Keyboard subsystem invalidating active session after control update failure. EngineEpoch: {EngineEpoch}",
            _engineEpoch);
        _sessions.InvalidateActive(KeyboardSessionInvalidationReason.EngineEpochChanged);
        // On a failed stop, StopListenerAsync has already latched RestartApplication, so no
        // restart is tried.
        if (_listenerStarted && !await StopListenerAsync(cancellationToken).ConfigureAwait(false)) return;
        if (HasDemand())
        {
            await StartListenerWithRecoveryAsync(cancellationToken, EngineFailureCode.HeartbeatTimedOut).ConfigureAwait(false);
        }
        else
        {
            _capabilities.SetEngineState(new KeyboardEngineStopped(KeyboardEngineStopReason.NoDemand));
        }
    }

    /// <summary>
    /// Retry loop. Without an active batch it makes a single attempt 0. If that attempt fails, a
    /// batch opens at attempt 1 and continues until a start succeeds, the failure policy demands an
    /// application restart, or all six delays are used. A batch that is already exhausted skips the
    /// loop and reports RetryExhausted at once.
    /// </summary>
    private async Task<bool> StartListenerWithRecoveryAsync(
        CancellationToken cancellationToken,
        EngineFailureCode initialFailure = EngineFailureCode.HelperNotConfirmed)
    {
        if (EngineRequiresApplicationRestart()) return false;
        var failure = initialFailure;
        while (!_recoveryBatchActive || _nextRecoveryAttempt < RetryDelays.Length)
        {
            // Outside a batch, attempt 0 does not move the counter. Inside a batch, each pass uses
            // and advances it, so attempts 1 to 5 wait 250 ms, 500 ms, 1 s, 2 s and 5 s.
            var attempt = _recoveryBatchActive ? _nextRecoveryAttempt++ : 0;
            if (RetryDelays[attempt] > TimeSpan.Zero)
            {
                await Task.Delay(RetryDelays[attempt], _timeProvider, cancellationToken).ConfigureAwait(false);
            }

            // Every attempt gets a new epoch, so callbacks from an earlier, failed attempt fail
            // the epoch checks.
            var epoch = NextEngineEpoch();
            _capabilities.SetEngineState(attempt == 0
                ? new KeyboardEngineStarting(epoch)
                : new KeyboardEngineRecovering(epoch, failure, attempt));
            var initialControl = CreateControlSnapshot();
            _diagnostics?.Information(
                "Keyboard listener starting. EngineEpoch: {EngineEpoch}; Count: {Count}",
                epoch,
                attempt + 1);
            var result = await _platform.StartAsync(initialControl, this, cancellationToken).ConfigureAwait(false);
            if (result.Started)
            {
                // The runtime learns the listener's identity only after a successful start, with
                // the helper generation from the platform taking precedence over the one in the
                // snapshot.
                _runtime.UpdatePlatformIdentity(
                    initialControl.EngineEpoch,
                    initialControl.BindingSet.KeyboardRevision,
                    initialControl.ControlRevision,
                    _helperGenerationSource?.HelperInstanceGeneration ?? initialControl.HelperInstanceGeneration);
                _listenerStarted = true;
                // Start of the stability window measured by ResetRecoveryBatchIfStable.
                _listenerAvailableSinceTimestamp = _timeProvider.GetTimestamp();
                _capabilities.SetEngineState(new KeyboardEngineAvailable(epoch));
                _diagnostics?.Information("Keyboard listener started. EngineEpoch: {EngineEpoch}", epoch);
                return true;
            }

            // A failed result without a code is treated as a worker exit.
            failure = result.Failure ?? EngineFailureCode.WorkerExited;
            _diagnostics?.Warning(
                "Keyboard listener start failed. EngineEpoch: {EngineEpoch}; Failure: {Failure}; Count: {Count}",
                epoch,
                failure,
                attempt + 1);
            // Failures that only an application restart can fix end the loop at once, whatever
            // attempts remain.
            if (KeyboardRecoveryPolicy.For(failure) == KeyboardRecoveryAction.RestartApplication)
            {
                _capabilities.SetEngineState(new KeyboardEngineUnavailable(
                    epoch,
                    failure,
                    KeyboardRecoveryAction.RestartApplication));
                return false;
            }

            // The first failure outside a batch opens one at attempt 1, because attempt 0 has just
            // been used.
            if (!_recoveryBatchActive)
            {
                _recoveryBatchActive = true;
                _nextRecoveryAttempt = 1;
            }
        }

        // The last attempt's epoch is reported, which is the value RestartKeyboardListenerAsync
        // expects from a user retry.
        _capabilities.SetEngineState(new KeyboardEngineUnavailable(
            _engineEpoch,
            EngineFailureCode.RetryExhausted,
            KeyboardRecoveryAction.UserRetry));
        return false;
    }

    /// <summary>
    /// Asks the platform to stop the current epoch within HookCleanupTimeout. Any failure latches
    /// RestartApplication and leaves _listenerStarted true, so later starts are refused.
    /// </summary>
    private async Task<bool> StopListenerAsync(CancellationToken cancellationToken)
    {
        var result = await _platform.StopAsync(_engineEpoch, HookCleanupTimeout, cancellationToken).ConfigureAwait(false);
        if (result.Stopped)
        {
            _listenerStarted = false;
            _listenerAvailableSinceTimestamp = null;
            return true;
        }

        var failure = result.Failure ?? EngineFailureCode.TeardownTimedOut;
        _capabilities.SetEngineState(new KeyboardEngineUnavailable(_engineEpoch, failure, KeyboardRecoveryAction.RestartApplication));
        return false;
    }

    /// <summary>
    /// Builds the control snapshot for the platform. The control revision advances only when the
    /// voice control differs from the previous snapshot.
    /// </summary>
    private KeyboardPlatformControlSnapshot CreateControlSnapshot()
    {
        var current = _capabilities.Current;
        // The defaults keep the snapshot complete when no trusted set exists.
        var bindingSet = current.Configuration.TrustedBindingSet ?? ShortcutBindingSet.Default;
        var snapshot = new KeyboardPlatformControlSnapshot(
            _engineEpoch,
            bindingSet,
            current.EffectiveMode,
            _sessions.ActiveHandle,
            _runtime.CurrentGate,
            _controlRevision,
            _helperInstanceGeneration,
            current.RuntimePolicyGeneration);

        // An unchanged voice control keeps the current revision, so a change limited to the
        // runtime gate keeps revision N and ReconcileDemandAsync sends only an overlay update.
        if (_lastControlSnapshot is { } previous && previous.HasSameVoiceControl(ref snapshot))
        {
            _lastControlSnapshot = snapshot;
            return snapshot;
        }
        // A real change moves the revision from N to N + 1, and the runtime is told at once, so
        // commands still carrying N are rejected as StaleControl. The first snapshot ever takes
        // the revision from 0 to 1. The checked addition throws on overflow and never wraps.
        var controlRevision = checked(_controlRevision + 1);
        _controlRevision = controlRevision;
        _runtime.UpdatePlatformIdentity(
            _engineEpoch,
            bindingSet.KeyboardRevision,
            controlRevision,
            _helperGenerationSource?.HelperInstanceGeneration ?? 0);
        snapshot = snapshot with { ControlRevision = controlRevision };

        _lastControlSnapshot = snapshot;
        return snapshot;
    }

    /// <summary>
    /// Demand requires no latched lifecycle reason and a trusted binding set. It also requires
    /// either the KeyIn base mode or a session that is asking for the listener.
    /// </summary>
    private bool HasDemand()
    {
        var snapshot = _capabilities.Current;
        return _lifecycleUnavailableReasons == LifecycleUnavailableReasons.None &&
            snapshot.Configuration.TrustedBindingSet is not null &&
            (snapshot.BaseMode == KeyboardRuntimeBaseMode.KeyIn || _sessions.HasListenerDemand);
    }

    /// <summary>
    /// Terminal latch for automatic behaviour: while it holds, reconcile, restart, admission,
    /// suspension and failure recovery all leave the listener alone.
    /// </summary>
    private bool EngineRequiresApplicationRestart() =>
        _capabilities.Current.Engine is KeyboardEngineUnavailable unavailable &&
        unavailable.Recovery == KeyboardRecoveryAction.RestartApplication;

    /// <summary>
    /// Gives the session coordinator a chance to drop a session that began under an older keyboard
    /// revision. The outcome is only logged here.
    /// </summary>
    private void ObserveKeyboardRevision()
    {
        if (_sessions.InvalidateActiveIfKeyboardRevisionChanged())
        {
            _diagnostics?.Warning(
                "Keyboard subsystem invalidated active session because keyboard revision changed. EngineEpoch: {EngineEpoch}; KeyboardRevision: {KeyboardRevision}",
                _engineEpoch,
                _capabilities.Current.Configuration.TrustedBindingSet?.KeyboardRevision);
        }
    }

    /// <summary>
    /// Adds the reasons for a "lost" event to the latched set, and never removes any. Kinds that
    /// are not listed add nothing.
    /// </summary>
    private void LatchLifecycleUnavailable(KeyboardPlatformLifecycleEventKind lifecycleEvent)
    {
        var previous = _lifecycleUnavailableReasons;
        // Locked, Suspended and SessionDisconnected also latch the input-desktop reason. Clearing
        // their own reason alone then still leaves the desktop reason set until a
        // DefaultInputDesktopAvailable event clears it.
        var current = lifecycleEvent switch
        {
            KeyboardPlatformLifecycleEventKind.Locked =>
                LifecycleUnavailableReasons.Locked | LifecycleUnavailableReasons.DefaultInputDesktopUnavailable,
            KeyboardPlatformLifecycleEventKind.Suspended =>
                LifecycleUnavailableReasons.Suspended | LifecycleUnavailableReasons.DefaultInputDesktopUnavailable,
            KeyboardPlatformLifecycleEventKind.SessionDisconnected =>
                LifecycleUnavailableReasons.SessionDisconnected | LifecycleUnavailableReasons.DefaultInputDesktopUnavailable,
            KeyboardPlatformLifecycleEventKind.DefaultInputDesktopUnavailable =>
                LifecycleUnavailableReasons.DefaultInputDesktopUnavailable,
            _ => LifecycleUnavailableReasons.None
        };
        // OR-ing keeps earlier reasons. For example, Locked followed by Suspended leaves Locked,
        // Suspended and the desktop bit all set.
        _lifecycleUnavailableReasons = previous | current;
    }

    /// <summary>
    /// Removes only the reasons the restoring event accounts for, and leaves all others latched.
    /// </summary>
    private void ClearLifecycleUnavailable(KeyboardPlatformLifecycleEventKind lifecycleEvent)
    {
        var cleared = lifecycleEvent switch
        {
            KeyboardPlatformLifecycleEventKind.Resumed => LifecycleUnavailableReasons.Suspended,
            KeyboardPlatformLifecycleEventKind.SessionConnected =>
                LifecycleUnavailableReasons.Locked | LifecycleUnavailableReasons.SessionDisconnected,
            KeyboardPlatformLifecycleEventKind.DefaultInputDesktopAvailable =>
                LifecycleUnavailableReasons.DefaultInputDesktopUnavailable,
            _ => LifecycleUnavailableReasons.None
        };
        // For example, after Locked the set is Locked plus desktop. SessionConnected leaves only
        // the desktop bit, and DefaultInputDesktopAvailable then clears the set to None.
        _lifecycleUnavailableReasons &= ~cleared;
    }

    /// <summary>
    /// Runtime epochs are a cross-process fencing domain. Lifecycle suspension closes the current
    /// domain immediately; automatic retry may reopen it later, but never replays an older epoch.
    /// </summary>
    private long NextEngineEpoch() => Interlocked.Increment(ref _engineEpoch);

    /// <summary>
    /// Keeps an unfinished batch going unless the listener has been stable. A stable listener, or
    /// no batch at all, gives a fresh batch starting at attempt 0.
    /// </summary>
    private void PrepareAutomaticRecoveryBatch()
    {
        ResetRecoveryBatchIfStable();
        if (!_recoveryBatchActive) BeginNewRecoveryBatch();
    }

    /// <summary>
    /// Opens a batch at attempt 0 and clears the stability timestamp, so the next attempt takes the
    /// zero-delay slot.
    /// </summary>
    private void BeginNewRecoveryBatch()
    {
        _recoveryBatchActive = true;
        _nextRecoveryAttempt = 0;
        _listenerAvailableSinceTimestamp = null;
    }

    /// <summary>
    /// Ends the batch only when one is active and the listener has been available for at least
    /// StableRecoveryResetInterval. For example, a failure 45 seconds after the listener came up
    /// resets the batch, while one after 10 seconds keeps it.
    /// </summary>
    private void ResetRecoveryBatchIfStable()
    {
        if (!_recoveryBatchActive ||
            _listenerAvailableSinceTimestamp is not { } since ||
            _timeProvider.GetElapsedTime(since, _timeProvider.GetTimestamp()) < StableRecoveryResetInterval)
        {
            return;
        }

        _recoveryBatchActive = false;
        _nextRecoveryAttempt = 0;
        _listenerAvailableSinceTimestamp = null;
    }

    /// <summary>
    /// Undoes a partial start while StartAsync still holds the lock, ending in a state that needs
    /// an application restart.
    /// </summary>
    private async Task RollBackStartAsync()
    {
        if (_listenerStarted)
        {
            // The stop result is not checked, and CancellationToken.None lets cleanup run even
            // when the caller's token is what failed the start.
            await _platform.StopAsync(_engineEpoch, HookCleanupTimeout, CancellationToken.None).ConfigureAwait(false);
            _listenerStarted = false;
            _listenerAvailableSinceTimestamp = null;
        }
        if (_notificationsRegistered)
        {
            await _platform.UnregisterLifecycleNotificationsAsync(CancellationToken.None).ConfigureAwait(false);
            _notificationsRegistered = false;
        }
        _started = false;
        _capabilities.SetEngineState(new KeyboardEngineUnavailable(
            _engineEpoch,
            EngineFailureCode.WorkerExited,
            KeyboardRecoveryAction.RestartApplication));
    }

    /// <summary>
    /// Waits for a worker that may never have started. A cancellation exit counts as normal, but
    /// any other exception propagates to StopAsync.
    /// </summary>
    private static async Task AwaitWorkerAsync(Task? worker)
    {
        if (worker is null) return;
        try
        {
            await worker.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Called by entry points that need the semaphore or other resources that DisposeAsync
    /// releases.
    /// </summary>
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
