/*
 * Runs one child worker process at a time and drives it through a state machine (absent, starting,
 * idle, reading, draining, terminating, quarantined, backoff) to serve the most recently offered
 * context observation request. Submit, CancelRequest and CancelOwner only change shared fields
 * under _sync and wake a single background loop, DriveAsync. That loop expires late work, applies
 * phase deadlines, picks one action and performs it outside the lock. Process messages arrive
 * through OnMessage and failures through Fault; both compare the generation captured when the
 * process was created with _generation, so callbacks from a replaced process are dropped. Events
 * are raised outside the lock after state is updated.
 */
using System.Diagnostics;
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

internal sealed class ContextWorkerSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Holds one offered request and its timing. ElapsedAtOffer is the caller's clock at offer and
    /// OfferedAt is this supervisor's Now at offer, so ElapsedAtOffer + Now - OfferedAt gives the
    /// caller's current time: offered at caller 500 ms and supervisor 2000 ms, then at supervisor
    /// 2300 the caller time is 800.
    /// </summary>
    private sealed class Work(ContextObservationRequest request, long elapsedAtOffer, long offeredAt)
    {
        internal ContextObservationRequest Request { get; } = request;
        internal long ElapsedAtOffer { get; } = elapsedAtOffer;
        internal long OfferedAt { get; } = offeredAt;
        /// <summary>
        /// Highest result sequence accepted so far; a new result must be strictly greater.
        /// </summary>
        internal int LastSequence { get; set; }
        /// <summary>
        /// Set once a Read message has been built for this work; from then on withdrawing it needs
        /// a cooperative drain instead of simply dropping it.
        /// </summary>
        internal bool Dispatched { get; set; }
        /// <summary>
        /// Set by a StageEnded message and used only by the NativeReadActive diagnostic.
        /// </summary>
        internal bool NativeCallCompleted { get; set; }
        internal long DispatchElapsed { get; set; }
        /// <summary>
        /// Caller-relative time at which the dispatched read runs out; Remaining never goes past
        /// it.
        /// </summary>
        internal long DispatchDeadline { get; set; }
    }

    private readonly object _sync = new();
    private readonly Guid _diagnosticId = Guid.NewGuid();
    /// <summary>
    /// Wake signal with a maximum count of 1, so repeated Signal calls collapse into one pending
    /// wake and the loop rechecks everything on each pass.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Completed by the driver loop as it exits after closing; asynchronous continuations keep
    /// DisposeAsync from resuming on the loop's thread while it holds _sync.
    /// </summary>
    private readonly TaskCompletionSource _stopped =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly IContextWorkerProcessFactory _factory;
    private readonly TimeProvider _time;
    private readonly long _started;
    private readonly ILocalDiagnostics _diagnostics;
    /// <summary>
    /// Previous state snapshot; an identical snapshot is not recorded again.
    /// </summary>
    private ContextDiagnosticDetails? _lastDiagnostic;
    private readonly ITimer _timer;
    private readonly Task _driver;
    private IContextWorkerProcess? _process;
    /// <summary>
    /// Waiting request not yet dispatched; a later Submit replaces it, so at most one request
    /// waits.
    /// </summary>
    private Work? _latest;
    /// <summary>
    /// Request currently being read or drained by the process.
    /// </summary>
    private Work? _active;
    /// <summary>
    /// Advanced when a process is reaped or a failure occurs with no process; requests and
    /// callbacks carrying an older value are rejected.
    /// </summary>
    private long _generation = 1;
    private bool _cancelWanted;
    private bool _readWanted;
    private bool _closing;
    private bool _faultReported;
    private bool _abnormalTermination;
    private ContextWorkerStopReason? _stopReason;
    private int? _exitCode;
    /// <summary>
    /// Consecutive abnormal failures feeding RestartBackoff; a ReadEnded message resets it to zero.
    /// </summary>
    private int _failures;
    /// <summary>
    /// Deadline of the current Starting, Draining or Backoff phase, on the Now scale.
    /// </summary>
    private long _phaseDeadline;
    private long _idleSince;
    /// <summary>
    /// Teardown task for the current process; set by RecoverAsync and cleared by Reap.
    /// </summary>
    private Task? _recovery;
    private ContextWorkerState _state;

    internal event Action<ContextObservationResult>? ResultReceived;
    internal event Action<ContextRequestIdentity, ContextReason>? RequestEnded;
    internal event Action<long>? WorkerUnavailable;

    internal ContextWorkerSupervisor(
        IContextWorkerProcessFactory? factory = null,
        TimeProvider? time = null,
        ILocalDiagnostics? diagnostics = null)
    {
        _factory = factory ?? new ContextWorkerProcessFactory();
        _time = time ?? TimeProvider.System;
        _started = _time.GetTimestamp();
        _diagnostics = diagnostics ?? NullLocalDiagnostics.Instance;
        _diagnostics.TryRecord(new LocalDiagnosticEvent(
            DiagnosticFeature.None,
            DiagnosticStage.WorkerLifecycle,
            DiagnosticKind.Lifecycle,
            new DiagnosticContext(_diagnosticId)));
        _diagnostics.TryRecord(new LocalDiagnosticEvent(
            DiagnosticFeature.None,
            DiagnosticStage.WorkerReady,
            DiagnosticKind.ComponentBoundary,
            new DiagnosticContext(_diagnosticId)));
        // The timer is one-shot (infinite period) and is re-armed by ScheduleTimerLocked on every
        // pass; its only job is to wake the loop.
        _timer = _time.CreateTimer(_ => Signal(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        // The loop blocks on _wake until the first Signal.
        _driver = Task.Run(DriveAsync);
    }

    internal long Generation { get { lock (_sync) return _generation; } }
    internal ContextWorkerState State { get { lock (_sync) return _state; } }
    /// <summary>
    /// Milliseconds since construction, never negative; every phase and idle deadline here uses
    /// this scale, while request deadlines use the caller's scale.
    /// </summary>
    private long Now => Math.Max(0L, (long)_time.GetElapsedTime(_started).TotalMilliseconds);

    /// <summary>
    /// Returns false when closing, when the request is for another generation, or when its deadline
    /// has already passed at attemptElapsedNow. A repeat of the waiting or active identity returns
    /// true without change. Otherwise the request replaces the waiting one, and a read in progress
    /// for other work starts draining so the new one can follow.
    /// </summary>
    internal bool Submit(ContextObservationRequest request, long attemptElapsedNow)
    {
        lock (_sync)
        {
            if (_closing || request.Identity.WorkerGeneration != _generation ||
                request.DeadlineElapsedMilliseconds <= attemptElapsedNow) return false;
            if (_latest?.Request.Identity == request.Identity ||
                _active?.Request.Identity == request.Identity) return true;
            // Pairs the caller time with the supervisor time for later Remaining calculations.
            _latest = new Work(request, attemptElapsedNow, Now);
            if (_active is not null && _state == ContextWorkerState.Reading) DrainLocked();
            Signal();
            return true;
        }
    }

    /// <summary>
    /// Drops the waiting request if it matches and drains the active one if it matches; draining
    /// applies only while Reading, so an active request that is already draining is left as it is.
    /// </summary>
    internal void CancelRequest(ContextRequestIdentity identity)
    {
        lock (_sync)
        {
            if (_latest?.Request.Identity == identity) _latest = null;
            if (_active?.Request.Identity == identity) DrainLocked();
            Signal();
        }
    }

    /// <summary>
    /// Same as CancelRequest but matches by owner, so both waiting and active work of one owner are
    /// withdrawn together.
    /// </summary>
    internal void CancelOwner(ContextOwner owner)
    {
        lock (_sync)
        {
            if (_latest?.Request.Identity.Owner == owner) _latest = null;
            if (_active?.Request.Identity.Owner == owner) DrainLocked();
            Signal();
        }
    }

    /// <summary>
    /// Caller must hold _sync. An active read never sent to the process is discarded at once and
    /// the worker returns to idle. A dispatched one moves to Draining with a cooperative-cleanup
    /// deadline and a pending Cancel message; if that deadline passes, DriveAsync terminates the
    /// process.
    /// </summary>
    private void DrainLocked()
    {
        if (_state != ContextWorkerState.Reading || _active is null) return;
        if (!_active.Dispatched)
        {
            _active = null;
            _readWanted = false;
            _state = ContextWorkerState.IdleClean;
            _idleSince = Now;
            return;
        }
        _state = ContextWorkerState.Draining;
        _phaseDeadline = Now + ContextBudgets.CooperativeCleanupMilliseconds;
        _cancelWanted = true;
        _readWanted = false;
    }

    /// <summary>
    /// Each wake runs passes until ChooseActionLocked returns None. Under the lock a pass expires
    /// late work, handles closing and phase deadlines, picks an action and captures the process and
    /// generation. Outside the lock it raises RequestEnded for expired work and runs the action.
    /// Timeouts and cancellations map to timeout stop reasons and other exceptions to failure
    /// reasons, both passed to Fault with the captured generation.
    /// </summary>
    private async Task DriveAsync()
    {
        for (;;)
        {
            await _wake.WaitAsync().ConfigureAwait(false);
            for (;;)
            {
                Work? expired = null;
                ContextReason expiryReason = ContextReason.Deadline;
                ActionKind action;
                IContextWorkerProcess? process;
                long generation;
                lock (_sync)
                {
                    var now = Now;
                    if (_latest is not null && Remaining(_latest) <= 0)
                    {
                        expired = _latest;
                        expiryReason = ExpiryReason(_latest);
                        _latest = null;
                    }
                    // Only Reading work expires here; Draining work is bounded by the phase
                    // deadline instead.
                    if (_active is not null && _state == ContextWorkerState.Reading &&
                        Remaining(_active) <= 0)
                    {
                        expired = _active;
                        expiryReason = ExpiryReason(_active);
                        DrainLocked();
                    }
                    // The loop exits only after the process has been reaped; the timer is disarmed
                    // so it stops signalling.
                    if (_closing && _process is null)
                    {
                        _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                        _diagnostics.TryRecord(new LocalDiagnosticEvent(
                            DiagnosticFeature.None,
                            DiagnosticStage.WorkerStopped,
                            DiagnosticKind.ComponentBoundary,
                            new DiagnosticContext(_diagnosticId)));
                        _diagnostics.TryRecord(new LocalDiagnosticEvent(
                            DiagnosticFeature.None,
                            DiagnosticStage.WorkerLifecycle,
                            DiagnosticKind.ComponentBoundary,
                            new DiagnosticContext(_diagnosticId)));
                        _stopped.TrySetResult();
                        return;
                    }
                    // Closing with a live process requests a normal termination, which the Recover
                    // action then carries out.
                    if (_closing && _state is not (ContextWorkerState.Terminating or ContextWorkerState.Quarantined))
                        TerminateLocked(false, ContextWorkerStopReason.Shutdown);
                    if (_state == ContextWorkerState.Draining && now >= _phaseDeadline)
                        TerminateLocked(true, ContextWorkerStopReason.DrainTimeout);
                    // Backoff ends by returning to Absent, where a waiting request triggers a new
                    // start.
                    if (_state == ContextWorkerState.Backoff && now >= _phaseDeadline)
                        _state = ContextWorkerState.Absent;
                    // An idle process with nothing waiting stops after IdleExitMilliseconds; the
                    // stop is not abnormal, so Reap goes straight to Absent with no backoff.
                    if (_state == ContextWorkerState.IdleClean && now - _idleSince >= ContextBudgets.IdleExitMilliseconds &&
                        _latest is null)
                        TerminateLocked(false, ContextWorkerStopReason.IdleShutdown);
                    action = ChooseActionLocked();
                    process = _process;
                    generation = _generation;
                    ScheduleTimerLocked();
                    RecordStateLocked();
                }
                // Raised outside the lock so handlers can call Submit or the cancel methods again.
                if (expired is not null) RequestEnded?.Invoke(expired.Request.Identity, expiryReason);
                // Nothing to do until the next Signal, so the inner loop ends and waits.
                if (action == ActionKind.None) break;
                try
                {
                    switch (action)
                    {
                        case ActionKind.Start:
                            await StartAsync(generation).ConfigureAwait(false);
                            break;
                        case ActionKind.Read:
                        case ActionKind.Cancel:
                            // Read and Cancel are chosen only in Reading or Draining, and Recover
                            // only in Terminating. This class enters those states only while it
                            // owns a process, so the captured process is non-null.
                            await SendActionAsync(process!, generation, action).ConfigureAwait(false);
                            break;
                        case ActionKind.Recover:
                            await RecoverAsync(process!, generation).ConfigureAwait(false);
                            break;
                        case ActionKind.Reap:
                            Reap(generation);
                            break;
                    }
                }
                catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
                {
                    Fault(generation, action switch
                    {
                        ActionKind.Start => ContextWorkerStopReason.StartupTimeout,
                        ActionKind.Read => ContextWorkerStopReason.PublishTimeout,
                        ActionKind.Cancel => ContextWorkerStopReason.CancelTimeout,
                        _ => ContextWorkerStopReason.Crash
                    });
                }
                catch
                {
                    Fault(generation, action switch
                    {
                        ActionKind.Start => ContextWorkerStopReason.StartupFailure,
                        ActionKind.Read => ContextWorkerStopReason.PublishFailure,
                        ActionKind.Cancel => ContextWorkerStopReason.CancelFailure,
                        _ => ContextWorkerStopReason.Crash
                    });
                }
            }
        }
    }

    /// <summary>
    /// Returns at most one action per pass, in priority order, and may change state while choosing.
    /// Starting resets the per-process stop details. Promoting the waiting request in IdleClean
    /// falls through, so the same pass returns Read.
    /// </summary>
    private ActionKind ChooseActionLocked()
    {
        if (_state == ContextWorkerState.Absent && _latest is not null)
        {
            _state = ContextWorkerState.Starting;
            _phaseDeadline = Now + ContextBudgets.WorkerStartupMilliseconds;
            _faultReported = false;
            _abnormalTermination = false;
            _stopReason = null;
            _exitCode = null;
            return ActionKind.Start;
        }
        // Chosen once per termination, because RecoverAsync stores _recovery and only Reap clears
        // it.
        if (_state == ContextWorkerState.Terminating && _recovery is null)
            return ActionKind.Recover;
        // Quarantined teardown has since finished; the continuation in RecoverAsync signals when
        // that happens.
        if (_state == ContextWorkerState.Quarantined && _recovery?.IsCompleted == true)
            return ActionKind.Reap;
        // Clearing _cancelWanted sends the Cancel message once per drain.
        if (_cancelWanted && _active is not null && _state == ContextWorkerState.Draining)
        {
            _cancelWanted = false;
            return ActionKind.Cancel;
        }
        if (_state == ContextWorkerState.IdleClean && _latest is not null)
        {
            _active = _latest;
            _latest = null;
            _state = ContextWorkerState.Reading;
            _readWanted = true;
        }
        if (_state == ContextWorkerState.Reading && _readWanted)
        {
            _readWanted = false;
            return ActionKind.Read;
        }
        return ActionKind.None;
    }

    /// <summary>
    /// Builds a snapshot of the generation, the phase deadline (only in phased states), the mapped
    /// worker state, process ownership, whether a dispatched read is still inside its native call,
    /// and the stop details. It is recorded only when it differs from the previous snapshot, and
    /// with the null sink nothing is built.
    /// </summary>
    private void RecordStateLocked()
    {
        if (ReferenceEquals(_diagnostics, NullLocalDiagnostics.Instance)) return;
        var diagnostic = new ContextDiagnosticDetails(
            default,
            default,
            default,
            default,
            default,
            _generation,
            default,
            _state is ContextWorkerState.Starting or ContextWorkerState.Draining or ContextWorkerState.Backoff
                ? _phaseDeadline : null,
            default,
            default,
            default,
            WorkerState: _state switch
            {
                ContextWorkerState.Absent => ContextDiagnosticWorkerState.Absent,
                ContextWorkerState.Starting => ContextDiagnosticWorkerState.Starting,
                ContextWorkerState.IdleClean => ContextDiagnosticWorkerState.Idle,
                ContextWorkerState.Reading => ContextDiagnosticWorkerState.Reading,
                ContextWorkerState.Draining => ContextDiagnosticWorkerState.Draining,
                ContextWorkerState.Terminating => ContextDiagnosticWorkerState.Terminating,
                ContextWorkerState.Quarantined => ContextDiagnosticWorkerState.Quarantined,
                ContextWorkerState.Backoff => ContextDiagnosticWorkerState.Backoff,
                _ => throw new InvalidOperationException("Unknown owned worker state.")
            },
            ProcessOwned: _process is not null,
            NativeReadActive: _active is { Dispatched: true, NativeCallCompleted: false },
            WorkerStopReason: _stopReason,
            WorkerExitCode: _exitCode);
        // Record equality keeps repeated passes with unchanged state silent.
        if (diagnostic == _lastDiagnostic) return;
        _lastDiagnostic = diagnostic;
        _diagnostics.TryRecord(new LocalDiagnosticEvent(
            DiagnosticFeature.None,
            DiagnosticStage.ContextWorkerState,
            DiagnosticKind.State,
            new DiagnosticContext(_diagnosticId, Generation: _generation),
            ElapsedMilliseconds: Now,
            ContextDetails: diagnostic));
    }

    /// <summary>
    /// Creates the process for the captured generation and wires its events with that generation,
    /// so its later messages and failures are dropped once the generation moves on. The start is
    /// bounded by what is left of the startup deadline, at least 1 ms. The state becomes IdleClean
    /// only if neither the generation nor the state changed meanwhile.
    /// </summary>
    private async Task StartAsync(long generation)
    {
        var process = _factory.Create(generation);
        // Stored before starting, so a failure during start terminates this process through
        // TerminateLocked instead of taking Fault's no-process backoff path.
        lock (_sync) _process = process;
        process.MessageReceived += message => OnMessage(generation, message);
        process.Faulted += reason => Fault(generation, reason);
        int timeout;
        // Phase deadline 5000 and Now 4200 give an 800 ms timeout; a deadline already past gives 1
        // ms.
        lock (_sync) timeout = Math.Max(1, (int)(_phaseDeadline - Now));
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeout), _time);
        var start = process.StartAsync(cancellation.Token);
        // On failure Observe keeps the start task's later exception from going unobserved, and the
        // exception reaches DriveAsync's mapping.
        try { await start.WaitAsync(cancellation.Token).ConfigureAwait(false); }
        catch { Observe(start); throw; }
        lock (_sync)
            if (generation == _generation && _state == ContextWorkerState.Starting)
            {
                _state = ContextWorkerState.IdleClean;
                _idleSince = Now;
            }
    }

    /// <summary>
    /// Rechecks generation and state under the lock, since things may have changed after DriveAsync
    /// released it. It then builds the Read or Cancel message and sends it outside the lock with a
    /// timeout.
    /// </summary>
    private async Task SendActionAsync(
        IContextWorkerProcess process,
        long generation,
        ActionKind action)
    {
        ContextIpcMessage? message;
        int timeout;
        lock (_sync)
        {
            if (generation != _generation || _state is ContextWorkerState.Terminating or ContextWorkerState.Quarantined) return;
            if (action == ActionKind.Read && _active is { } read && _state == ContextWorkerState.Reading)
            {
                // Continuing the Work example with a caller deadline of 3000: caller time 800
                // leaves 2200 ms, subject to the purpose cap in Remaining.
                timeout = Remaining(read);
                // Already out of time: nothing is sent, and the wake lets the next pass expire the
                // work.
                if (timeout <= 0) { Signal(); return; }
                var dispatchTimestamp = Stopwatch.GetTimestamp();
                // On the caller's scale; DispatchDeadline then caps Remaining so the read cannot
                // outlast the timeout sent with it. In the example DispatchElapsed is 800 and
                // DispatchDeadline 3000.
                read.DispatchElapsed = read.ElapsedAtOffer + Now - read.OfferedAt;
                read.DispatchDeadline = read.DispatchElapsed + timeout;
                // Carries both the caller-relative dispatch time and a Stopwatch deadline. 2200 ms
                // adds 2.2 times Stopwatch.Frequency ticks to the dispatch timestamp.
                var request = new ContextIpcRequest(
                    ContextIpcIdentity.From(read.Request.Identity),
                    read.DispatchElapsed,
                    dispatchTimestamp,
                    dispatchTimestamp + (long)(Stopwatch.Frequency * (timeout / 1000d)))
                { SelfProcessId = Environment.ProcessId };
                message = new ContextIpcMessage(
                    ContextIpcKind.Read,
                    generation,
                    4,
                    "context",
                    Guid.Empty,
                    0,
                    null,
                    request.Identity,
                    request);
                // Marked before the send finishes, so a cancel arriving meanwhile drains
                // cooperatively.
                read.Dispatched = true;
            }
            else if (action == ActionKind.Cancel && _active is { } canceled)
            {
                // What is left of the drain deadline, at least 1 ms.
                timeout = Math.Max(1, (int)(_phaseDeadline - Now));
                message = new ContextIpcMessage(
                    ContextIpcKind.CancelRead,
                    generation,
                    4,
                    "context",
                    Guid.Empty,
                    0,
                    null,
                    ContextIpcIdentity.From(canceled.Request.Identity),
                    null);
            }
            else return;
        }
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeout), _time);
        var send = process.SendAsync(message, cancellation.Token);
        // The token and WaitAsync share one timeout on the injected TimeProvider; either outcome
        // maps to a timeout stop reason in DriveAsync.
        try { await send.WaitAsync(TimeSpan.FromMilliseconds(timeout), _time).ConfigureAwait(false); }
        catch { Observe(send); throw; }
    }

    /// <summary>
    /// Ignores messages from an older generation and any message while terminating, quarantined or
    /// in backoff. A result needs a sequence above the last accepted and within
    /// MaxResultsPerRequest, materials whose stage matches the purpose (Base for Permission, Page
    /// otherwise), and a capture time that equals the materials' time and lies between the request
    /// start and the current caller time. Any violation terminates the process. Valid results are
    /// published only while Reading with time left; during a drain they advance the sequence but
    /// are not delivered.
    /// </summary>
    private void OnMessage(long generation, ContextIpcMessage message)
    {
        ContextObservationResult? result = null;
        ContextRequestIdentity? ended = null;
        ContextWorkerStopReason? fault = null;
        lock (_sync)
        {
            if (generation != _generation || message.WorkerGeneration != generation ||
                _state is ContextWorkerState.Terminating or ContextWorkerState.Quarantined or ContextWorkerState.Backoff) return;
            var active = _active;
            // Result, StageEnded and ReadEnded for another identity are ignored; only unknown
            // kinds are treated as protocol errors.
            var matches = active is not null && message.Identity == ContextIpcIdentity.From(active.Request.Identity);
            switch (message.Kind)
            {
                case ContextIpcKind.Result:
                    if (matches && message.Result is { } observed && observed.Identity == message.Identity)
                    {
                        if (observed.Sequence <= active!.LastSequence || observed.Sequence > ContextBudgets.MaxResultsPerRequest)
                            fault = ContextWorkerStopReason.InvalidSequence;
                        else if (observed.Materials is null || observed.Materials.Stage !=
                                 (active.Request.Identity.Purpose == ContextRequestPurpose.Permission
                                     ? ContextCaptureStage.Base : ContextCaptureStage.Page))
                            fault = ContextWorkerStopReason.MissingMaterials;
                        else if (observed.CapturedElapsedMilliseconds != observed.Materials.CapturedElapsedMilliseconds ||
                            observed.CapturedElapsedMilliseconds < active.Request.StartedElapsedMilliseconds ||
                            observed.CapturedElapsedMilliseconds > active.ElapsedAtOffer + Now - active.OfferedAt)
                            fault = ContextWorkerStopReason.InvalidTimestamp;
                        else
                        {
                            active.LastSequence = observed.Sequence;
                            if (_state == ContextWorkerState.Reading && Remaining(active) > 0)
                                result = new ContextObservationResult(active.Request.Identity,
                                    observed.Sequence, observed.CapturedElapsedMilliseconds,
                                    observed.Materials);
                        }
                    }
                    break;
                case ContextIpcKind.StageEnded:
                    if (matches) active!.NativeCallCompleted = true;
                    break;
                case ContextIpcKind.ReadEnded:
                    if (!matches) break;
                    ended = active!.Request.Identity;
                    _active = null;
                    // ReadEnded finishes the cycle from either Reading or Draining, returning to
                    // idle and clearing the failure count.
                    _readWanted = _cancelWanted = false;
                    _state = ContextWorkerState.IdleClean;
                    _idleSince = Now;
                    _failures = 0;
                    break;
                default:
                    fault = ContextWorkerStopReason.Protocol;
                    break;
            }
            // Wakes the loop so a waiting request can be promoted after ReadEnded.
            Signal();
        }
        // Called outside the lock because Fault takes _sync itself and raises WorkerUnavailable.
        if (fault is { } reason) Fault(generation, reason);
        else {
            if (result is not null) ResultReceived?.Invoke(result);
            // A missing reason is reported as Completed.
            if (ended is not null) RequestEnded?.Invoke(ended, message.Reason ?? ContextReason.Completed);
        }
    }

    /// <summary>
    /// Ignored for stale generations. _faultReported is reset only when a start is chosen, so
    /// WorkerUnavailable is raised at most once per start. With no process the generation advances
    /// at once and backoff begins; with one, the process is terminated abnormally and reaped
    /// through Recover. The first stop reason kept stands.
    /// </summary>
    private void Fault(long generation, ContextWorkerStopReason reason)
    {
        bool report;
        lock (_sync)
        {
            if (generation != _generation) return;
            report = !_faultReported; _faultReported = true;
            _stopReason ??= reason;
            if (_process is null)
            {
                _latest = null;
                _generation++;
                _state = ContextWorkerState.Backoff;
                // _failures is incremented before computing the delay, so each consecutive failure
                // moves further along RestartBackoff.
                _phaseDeadline = Now + (long)ContextBudgets.RestartBackoff(++_failures).TotalMilliseconds;
            }
            else
                TerminateLocked(true, reason);
            RecordStateLocked();
            Signal();
        }
        if (report) WorkerUnavailable?.Invoke(generation);
    }

    /// <summary>
    /// abnormal accumulates even when already terminating, so a later abnormal cause still forces
    /// backoff in Reap. The reason and state change apply only once, and clearing the flags stops
    /// any further Read or Cancel.
    /// </summary>
    private void TerminateLocked(bool abnormal, ContextWorkerStopReason reason)
    {
        _abnormalTermination |= abnormal;
        if (_state is ContextWorkerState.Terminating or ContextWorkerState.Quarantined) return;
        _stopReason ??= reason;
        _state = ContextWorkerState.Terminating;
        _latest = null;
        _readWanted = _cancelWanted = false;
    }

    /// <summary>
    /// Raises WorkerUnavailable if not yet reported, starts teardown and waits up to
    /// ExitConfirmationMilliseconds. Teardown finishing in time is reaped at once. On timeout the
    /// worker is quarantined, and a continuation signals the loop when teardown ends so
    /// ChooseActionLocked can pick Reap. Any other teardown failure also quarantines.
    /// </summary>
    private async Task RecoverAsync(IContextWorkerProcess process, long generation)
    {
        bool report;
        lock (_sync) { report = !_faultReported; _faultReported = true; }
        if (report) WorkerUnavailable?.Invoke(generation);
        var recovery = CompleteRecoveryAsync(process);
        // Stored so ChooseActionLocked does not pick Recover again and Reap can check completion.
        lock (_sync) _recovery = recovery;
        try
        {
            await recovery.WaitAsync(TimeSpan.FromMilliseconds(ContextBudgets.ExitConfirmationMilliseconds), _time)
                .ConfigureAwait(false);
            Reap(generation);
        }
        catch (TimeoutException)
        {
            lock (_sync)
                if (generation == _generation) _state = ContextWorkerState.Quarantined;
            // Signal takes no lock, so running it on the thread that completes the task is enough
            // to wake the loop.
            recovery.ContinueWith(_ => Signal(), CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            Observe(recovery);
        }
        catch
        {
            lock (_sync)
                if (generation == _generation) _state = ContextWorkerState.Quarantined;
        }
    }

    /// <summary>
    /// Disposal runs in finally, so the process is released even if termination or waiting throws.
    /// </summary>
    private async Task CompleteRecoveryAsync(IContextWorkerProcess process)
    {
        try
        {
            process.Terminate();
            await process.WaitForExitAsync().ConfigureAwait(false);
            lock (_sync) { _exitCode = process.ExitCode; RecordStateLocked(); }
        }
        finally
        {
            await process.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs only for the current generation once teardown has completed. It clears the process,
    /// recovery and work, and advances the generation so stale callbacks are dropped. The next
    /// state is Absent after closing or a normal stop, otherwise Backoff with a delay from the
    /// incremented failure count. A request still waiting is reported as Cancelled.
    /// </summary>
    private void Reap(long generation)
    {
        ContextRequestIdentity? latest;
        lock (_sync)
        {
            if (generation != _generation || _recovery?.IsCompleted != true) return;
            latest = _latest?.Request.Identity;
            _process = null;
            _recovery = null;
            _active = _latest = null;
            _generation++;
            // A normal stop uses RestartBackoff(0); the deadline is read only in Backoff, so going
            // to Absent ignores it.
            _phaseDeadline = Now + (long)ContextBudgets.RestartBackoff(
                _abnormalTermination ? ++_failures : 0).TotalMilliseconds;
            _state = _closing || !_abnormalTermination ? ContextWorkerState.Absent : ContextWorkerState.Backoff;
            Signal();
        }
        if (latest is not null) RequestEnded?.Invoke(latest, ContextReason.Cancelled);
    }

    /// <summary>
    /// Arms the one-shot timer for the earliest of: waiting-request expiry, active-read expiry
    /// while Reading, the phase deadline in phased states, and the idle-exit time. With none, it
    /// disarms the timer. The delay is at least 1 ms, so a deadline already passed fires promptly.
    /// </summary>
    private void ScheduleTimerLocked()
    {
        var now = Now;
        // Remaining is relative, so adding now puts it on the Now scale used by phase deadlines.
        long? deadline = _latest is null ? null : now + Math.Max(0, Remaining(_latest));
        if (_active is not null && _state == ContextWorkerState.Reading)
            deadline = Minimum(deadline, now + Math.Max(0, Remaining(_active)));
        if (_state is ContextWorkerState.Starting or ContextWorkerState.Draining or ContextWorkerState.Backoff)
            deadline = Minimum(deadline, _phaseDeadline);
        if (_state == ContextWorkerState.IdleClean)
            deadline = Minimum(deadline, _idleSince + ContextBudgets.IdleExitMilliseconds);
        _timer.Change(deadline is { } at ? TimeSpan.FromMilliseconds(Math.Max(1, at - now)) : Timeout.InfiniteTimeSpan,
            Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Converts supervisor time to the caller's clock and subtracts it from the request deadline
    /// and, after dispatch, from the dispatch deadline. The result is clamped to zero or more, with
    /// an upper bound that depends on the request purpose: a Permission request with 5000 ms left
    /// yields 2700.
    /// </summary>
    private int Remaining(Work work)
    {
        var identityElapsed = work.ElapsedAtOffer + Now - work.OfferedAt;
        var remaining = work.Request.DeadlineElapsedMilliseconds - identityElapsed;
        if (work.Dispatched) remaining = Math.Min(remaining, work.DispatchDeadline - identityElapsed);
        return (int)Math.Clamp(remaining, 0,
            work.Request.Identity.Purpose == ContextRequestPurpose.DiagnosticDetail ? 3700
            : work.Request.Identity.Purpose == ContextRequestPurpose.Permission ? 2700 : 0);
    }

    /// <summary>
    /// Every expiry is reported as Deadline.
    /// </summary>
    private static ContextReason ExpiryReason(Work work) => ContextReason.Deadline;
    private static long Minimum(long? value, long other) => value is null ? other : Math.Min(value.Value, other);
    /// <summary>
    /// A release beyond the maximum count of 1 throws SemaphoreFullException, which is ignored
    /// because a wake is already pending; ObjectDisposedException is ignored too.
    /// </summary>
    private void Signal() { try { _wake.Release(); } catch (SemaphoreFullException) { } catch (ObjectDisposedException) { } }
    /// <summary>
    /// Reads a faulted task's exception so it is not reported as unobserved; successful and
    /// canceled tasks are skipped.
    /// </summary>
    private static void Observe(Task task) => task.ContinueWith(completed => _ = completed.Exception,
        CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion |
        TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    /// <summary>
    /// Marks closing, drops the waiting request and wakes the loop, which terminates and reaps any
    /// process and then completes _stopped. The timer is disposed only after the driver exits, so
    /// the loop's final Change call cannot hit a disposed timer.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (_sync) { _closing = true; _latest = null; Signal(); }
        await _stopped.Task.ConfigureAwait(false);
        await _driver.ConfigureAwait(false);
        _timer.Dispose();
    }

    /// <summary>
    /// Actions run outside the lock; None ends the current wake.
    /// </summary>
    private enum ActionKind
    {
        None, Start, Read, Cancel, Recover, Reap
    }
}
