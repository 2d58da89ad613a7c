/*
 * Coordinates voice attempts that are started and steered by runtime keyboard commands and gesture
 * candidates. Shared attempt, lease, gate, overlay and candidate state sits behind `_sync`, and
 * the per-attempt local diagnostics sit behind `_localGate`. `StartAsync` first attaches a runtime
 * consumer lease. Only after that succeeds does it switch on acceptance and start the
 * account-monitor and recovery background tasks. Commands go through the event engine and resolve
 * through a completion source. A candidate becomes a pending restart when an attempt is active, or
 * a speculative capture when none is. Each `WatchAsync` caller gets its own snapshot channel.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public sealed partial class VoiceAttemptCoordinator :
    IRuntimeKeyboardIntentSink,
    IRuntimeKeyboardCommandIdentitySink,
    IVoiceAttemptStateSource,
    IVoiceAttemptCommands,
    IVoiceAttemptLifecycle,
    IVoiceRootLifecycle,
    IVoiceDeliveryResultSink,
    IVoiceOverlayKeyboardBridge,
    IRuntimeKeyboardCandidateSink,
    IAsyncDisposable,
    IOverlayDismissRequestSink
{
    private const int SnapshotSubscriberCapacity = 128;

    private readonly IAuthenticationSessionService _authentication;
    private readonly IVoiceReadinessGate _readiness;
    private readonly IVoiceLanguagePreferenceProvider _languagePreferenceProvider;
    private readonly IRuntimeKeyboardConsumerRegistration _runtimeConsumers;
    private readonly IVoiceCaptureFactory _captureFactory;
    private readonly ITranscriptionConnectionFactory _connectionFactory;
    private readonly IVoiceAttemptDeadlineFactory _deadlineFactory;
    private readonly IVoiceAttemptSnapshotPublisher _snapshotPublisher;
    private readonly IVoiceFinalTextPublisher _finalTextPublisher;
    private readonly IVoiceCanonicalPcmPublisher _pcmPublisher;
    private readonly IVoiceAttemptHistoryPublisher _historyPublisher;
    private readonly IVoiceAttemptAnalytics _analytics;
    private readonly IVoiceAttemptTutorialObserver _tutorialObserver;
    private readonly IMembershipQuotaStateSource _membershipQuotaState;
    private readonly IHistoryLiveVoicePriorityGate _historyRetryPriorityGate;
    private readonly IVoiceContextService _contextService;
    private readonly VoiceAttemptOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly VoiceAttemptEngine _eventEngine;
    /// <summary>
    /// Guards almost all mutable coordinator state. It is also passed into the context service in
    /// `BeginContextLocked`, so context work can join the same lock.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Its token is handed to the account monitor and runtime recovery tasks that `StartAsync`
    /// launches.
    /// </summary>
    private readonly CancellationTokenSource _lifecycleCancellation = new();

    private readonly Dictionary<long, Channel<VoiceAttemptSnapshot>> _snapshotSubscribers = new();
    private readonly Dictionary<Guid, SpeculativeCaptureRuntime> _speculativeCandidates = new();
    private readonly HashSet<Task> _speculativeCleanupTasks = [];
    /// <summary>
    /// Analytics timelines per attempt. `_analyticsFlowOrder` records insertion order so
    /// `NewOperationIdentityLocked` can drop the oldest entries once more than 64 are held.
    /// </summary>
    private readonly Dictionary<VoiceAttemptId, VoiceAnalyticsTimeline> _analyticsFlows = [];
    private readonly Queue<VoiceAttemptId> _analyticsFlowOrder = [];
    private readonly HashSet<Guid> _rejectedStartGestures = [];
    private readonly Queue<Guid> _rejectedStartOrder = [];
    /// <summary>
    /// Guards the `_local*` diagnostic tables. `NewOperationIdentityLocked` takes it while already
    /// holding `_sync`, so the established order is `_sync` first, then `_localGate`.
    /// </summary>
    private readonly object _localGate = new();
    private readonly Dictionary<Guid, HashSet<string>> _localSeen = new();
    private readonly Dictionary<Guid, DiagnosticReason> _localFailures = new();
    private readonly Dictionary<Guid, long> _localStarted = new();
    private readonly Queue<Guid> _localOrder = new();
    private readonly Dictionary<Guid, DiagnosticContext> _localContexts = new();
    private readonly Dictionary<Guid, Dictionary<DiagnosticCode, long>> _localNoteCounts = new();
    private readonly Dictionary<Guid, (long CapturedBytes, long SentBytes)> _localAudioBytes = new();
    private readonly ILocalDiagnostics _localDiagnostics;
    private AnalyticsClock? _analyticsClock;
    private AttemptRuntime? _activeAttempt;
    private VoiceAttemptSnapshot? _lastAttempt;
    private RuntimeKeyboardGateSnapshot _currentGate;
    private RuntimeKeyboardConsumerLease? _runtimeLease;
    private PendingStart? _pendingRestart;
    private VoiceDeliveryPendingBarrier? _deliveryBarrier;
    private PendingAttemptFinishedAnalytics? _pendingAttemptFinishedAnalytics;
    private OverlayDismissRegistration? _overlayDismissRegistration;
    private RuntimeCommandIdentity? _runtimeCommandIdentity;
    private Task? _accountMonitorTask;
    private Task? _runtimeRecoveryTask;
    private bool _quiescing;
    private bool _accepting;
    private bool _mainActive;
    private bool _disposed;
    /// <summary>
    /// Incremented with `checked` for every new operation identity. Overflow throws instead of
    /// reusing an owner generation.
    /// </summary>
    private long _nextOwnerGeneration;
    private long _nextOverlayRegistrationGeneration;
    private long _nextDeliveryGeneration;
    /// <summary>
    /// Incremented `unchecked`, so on overflow it wraps rather than throwing. Ids only need to be
    /// unique among live subscribers.
    /// </summary>
    private long _nextSnapshotSubscriberId;

    public VoiceAttemptCoordinator(
        IRuntimeKeyboardConsumerRegistration runtimeConsumers,
        IAuthenticationSessionService authentication,
        IVoiceReadinessGate readiness,
        IVoiceLanguagePreferenceProvider languagePreferenceProvider,
        IVoiceCaptureFactory captureFactory,
        ITranscriptionConnectionFactory connectionFactory,
        IVoiceAttemptDeadlineFactory deadlineFactory,
        IVoiceAttemptSnapshotPublisher snapshotPublisher,
        IVoiceFinalTextPublisher finalTextPublisher,
        IVoiceCanonicalPcmPublisher pcmPublisher,
        IVoiceAttemptHistoryPublisher historyPublisher,
        VoiceAttemptOptions options,
        TimeProvider timeProvider,
        IHistoryLiveVoicePriorityGate historyRetryPriorityGate,
        IVoiceAttemptTutorialObserver? tutorialObserver = null,
        IVoiceAttemptAnalytics? analytics = null,
        IMembershipQuotaStateSource? membershipQuotaState = null,
        AnalyticsClock? analyticsClock = null,
        ILocalDiagnostics? localDiagnostics = null,
        IVoiceContextService? contextService = null)
    {
        // Required dependencies throw on null. The tutorial observer, quota state and context
        // service may stay null, while analytics and local diagnostics fall back to null-object
        // implementations.
        _runtimeConsumers = runtimeConsumers ?? throw new ArgumentNullException(nameof(runtimeConsumers));
        _authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
        _readiness = readiness ?? throw new ArgumentNullException(nameof(readiness));
        _languagePreferenceProvider = languagePreferenceProvider ?? throw new ArgumentNullException(nameof(languagePreferenceProvider));
        _captureFactory = captureFactory ?? throw new ArgumentNullException(nameof(captureFactory));
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _deadlineFactory = deadlineFactory ?? throw new ArgumentNullException(nameof(deadlineFactory));
        _snapshotPublisher = snapshotPublisher ?? throw new ArgumentNullException(nameof(snapshotPublisher));
        _finalTextPublisher = finalTextPublisher ?? throw new ArgumentNullException(nameof(finalTextPublisher));
        _pcmPublisher = pcmPublisher ?? throw new ArgumentNullException(nameof(pcmPublisher));
        _historyPublisher = historyPublisher ?? throw new ArgumentNullException(nameof(historyPublisher));
        _historyRetryPriorityGate = historyRetryPriorityGate ?? throw new ArgumentNullException(nameof(historyRetryPriorityGate));
        _tutorialObserver = tutorialObserver;
        _analytics = analytics ?? new NullVoiceAttemptAnalytics();
        _membershipQuotaState = membershipQuotaState;
        _contextService = contextService;
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        // An injected clock takes precedence; otherwise one is built over the same `TimeProvider`
        // used for timestamps.
        _analyticsClock = analyticsClock ?? new AnalyticsClock(_timeProvider);
        _localDiagnostics = localDiagnostics ?? NullLocalDiagnostics.Instance;
        // The engine is given three callbacks: a filter deciding whether an event is still
        // current, the applier for accepted events, and a handler for events it drops.
        // `HandleAsync` feeds it command events.
        _eventEngine = new VoiceAttemptEngine(
            IsCurrentEngineEvent,
            ApplyEngineEventAsync,
            HandleDroppedEngineEvent);
    }

    /// <summary>
    /// Convenience constructor that needs only the keyboard, authentication and readiness services.
    /// Every other dependency gets a shared default or a null-object implementation and the system
    /// clock, and no analytics, tutorial, context or local diagnostics are supplied.
    /// </summary>
    public VoiceAttemptCoordinator(
        IRuntimeKeyboardConsumerRegistration runtimeConsumers,
        IAuthenticationSessionService authentication,
        IVoiceReadinessGate readiness)
        : this(
            runtimeConsumers,
            authentication,
            readiness,
            AutoDetectVoiceLanguagePreferenceProvider.Instance,
            MissingVoiceCaptureFactory.Instance,
            MissingTranscriptionConnectionFactory.Instance,
            new VoiceAttemptDeadlineFactory(TimeProvider.System, VoiceAttemptDeadlineOptions.Default),
            new NullVoiceAttemptPublisher(),
            new NullVoiceAttemptPublisher(),
            new NullVoiceAttemptPublisher(),
            new NullVoiceAttemptPublisher(),
            VoiceAttemptOptions.Default,
            TimeProvider.System,
            new HistoryRetryPriorityGate())
    {
    }

    public VoiceAttemptSnapshot? CurrentAttempt
    {
        get
        {
            lock (_sync)
            {
                // Null when no attempt is running; `LastAttempt` keeps the most recent finished
                // snapshot.
                return _activeAttempt?.Snapshot;
            }
        }
    }

    public RuntimeKeyboardGateSnapshot CurrentRuntimeGate
    {
        get
        {
            lock (_sync)
            {
                return _currentGate;
            }
        }
    }

    public VoiceAttemptSnapshot? LastAttempt
    {
        get
        {
            lock (_sync)
            {
                return _lastAttempt;
            }
        }
    }

    /// <summary>
    /// Caller must hold `_sync`. With no context service, `Context` is set to null. If `Begin`
    /// throws, the attempt continues without context and the failure is only noted in its
    /// diagnostics.
    /// </summary>
    private void BeginContextLocked(AttemptRuntime attempt)
    {
        try
        {
            attempt.Context = _contextService?.Begin(
                attempt.Identity,
                attempt.Snapshot.RuntimeConsumerGeneration,
                _sync);
        }
        catch (Exception)
        {
            attempt.Diagnostics.Add("context_admission_unavailable");
        }
    }

    /// <summary>
    /// Each call registers a separate channel under a fresh id. A subscriber therefore only sees
    /// snapshots written after it joined, plus the one seeded initial value.
    /// </summary>
    public async IAsyncEnumerable<VoiceAttemptSnapshot> WatchAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        Channel<VoiceAttemptSnapshot> subscriber;
        VoiceAttemptSnapshot? initial;
        long id;

        lock (_sync)
        {
            // The check and registration share one lock, so no subscriber can be added after
            // disposal is observed under `_sync`.
            ObjectDisposedException.ThrowIf(_disposed, this);

            id = unchecked(++_nextSnapshotSubscriberId);
            subscriber = CreateWatchChannel();
            _snapshotSubscribers.Add(id, subscriber);
            // A running attempt's snapshot wins over the last finished one, so a new watcher
            // starts from the most current state; with neither, nothing is seeded.
            initial = _activeAttempt?.Snapshot ?? _lastAttempt;
            if (initial is not null)
            {
                subscriber.Writer.TryWrite(initial);
            }
        }

        try
        {
            // The outer wait blocks until data arrives; the inner loop drains everything buffered.
            // Enumeration ends when the writer completes (`WaitToReadAsync` returns false) or when
            // cancellation throws out of the wait.
            while (await subscriber.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                while (subscriber.Reader.TryRead(out VoiceAttemptSnapshot snapshot))
                {
                    yield return snapshot;
                }
            }
        }
        finally
        {
            // The `finally` also runs when the consumer stops enumerating early. The subscription
            // is removed under the lock and the channel is completed, so no further writes reach a
            // dead reader.
            lock (_sync)
            {
                _ = _snapshotSubscribers.Remove(id);
            }

            _ = subscriber.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Only an `Attached` result turns on acceptance. Any other result comes back unchanged and
    /// leaves the coordinator idle.
    /// </summary>
    public async Task<RuntimeKeyboardConsumerRegistrationResult> StartAsync(CancellationToken cancellationToken = default)
    {
        RuntimeKeyboardConsumerRegistrationResult attached = await AttachRuntimeAsync(cancellationToken).ConfigureAwait(false);
        if (attached.Kind is RuntimeKeyboardConsumerRegistrationKind.Attached)
        {
            lock (_sync)
            {
                _accepting = true;
                // `??=` ensures repeated successful starts launch each background task only once
                // for the coordinator's lifetime.
                _accountMonitorTask ??= RunAccountMonitorAsync(_lifecycleCancellation.Token);
                // `CancellationToken.None` makes sure the recovery loop is always scheduled; it
                // observes shutdown through the lifecycle token instead.
                _runtimeRecoveryTask ??= Task.Run(
                    () => RecoverRuntimeConsumerAsync(_lifecycleCancellation.Token),
                    CancellationToken.None);
                RefreshRuntimeGateLocked();
            }
        }

        return attached;
    }

    /// <summary>
    /// Runs in two phases: it validates under the lock, awaits the external attach without holding
    /// the lock, then re-validates before publishing the new lease.
    /// </summary>
    public async ValueTask<RuntimeKeyboardConsumerRegistrationResult> AttachRuntimeAsync(CancellationToken cancellationToken = default)
    {
        RuntimeKeyboardConsumerLease? previousLease;

        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_quiescing)
            {
                return new RuntimeKeyboardConsumerRegistrationResult(
                    RuntimeKeyboardConsumerRegistrationKind.InvalidToken);
            }

            previousLease = _runtimeLease;
            // An existing lease blocks reattachment unless it has both been cancelled and been
            // marked invalidated for the engine. A cancelled lease that was not invalidated still
            // counts as attached.
            if (previousLease is not null
                && (!previousLease.LifetimeCancellation.IsCancellationRequested
                    || !previousLease.InvalidatedForEngine))
            {
                return new RuntimeKeyboardConsumerRegistrationResult(
                    RuntimeKeyboardConsumerRegistrationKind.ConsumerAlreadyAttached);
            }
        }

        RuntimeKeyboardConsumerRegistrationResult created = await _runtimeConsumers
            .AttachAsync(this, cancellationToken)
            .ConfigureAwait(false);
        // A null result, or any result other than `Attached` with a lease, is returned as is, and
        // coordinator state is left untouched.
        if (created is null
            || created.Kind is not RuntimeKeyboardConsumerRegistrationKind.Attached
            || created.Lease is not { } lease)
        {
            return created;
        }

        lock (_sync)
        {
            // While the attach was in flight, another caller may have replaced `_runtimeLease`, or
            // shutdown may have begun. The freshly created lease is then closed without awaiting,
            // and the caller is told a consumer is already attached.
            if (!ReferenceEquals(_runtimeLease, previousLease) || _quiescing || _disposed)
            {
                _ = lease.CloseAsync(CancellationToken.None);
                return new RuntimeKeyboardConsumerRegistrationResult(
                    RuntimeKeyboardConsumerRegistrationKind.ConsumerAlreadyAttached);
            }

            _runtimeLease = lease;
            _accepting = true;
            RefreshRuntimeGateLocked();
            return created;
        }
    }

    /// <summary>
    /// Only one overlay dismiss registration may exist at a time. Its generation, incremented with
    /// `checked`, ties later publish and close calls to this exact registration.
    /// </summary>
    public VoiceOverlayKeyboardRegistrationResult AttachOverlayDismissSink(IIslandDismissRequestSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_sync)
        {
            if (_disposed)
            {
                return new VoiceOverlayKeyboardRegistrationResult(VoiceOverlayKeyboardRegistrationKind.RejectedInvalid);
            }

            if (_overlayDismissRegistration is not null)
            {
                return new VoiceOverlayKeyboardRegistrationResult(
                    VoiceOverlayKeyboardRegistrationKind.ConsumerAlreadyAttached);
            }

            var lifetime = new CancellationTokenSource();
            long generation = checked(++_nextOverlayRegistrationGeneration);
            _overlayDismissRegistration = new OverlayDismissRegistration(generation, sink, lifetime);
            RefreshRuntimeGateLocked();
            return new VoiceOverlayKeyboardRegistrationResult(
                VoiceOverlayKeyboardRegistrationKind.Attached,
                new VoiceOverlayKeyboardLease(this, generation, lifetime.Token));
        }
    }

    /// <summary>
    /// Accepts a capability only for the live, uncancelled registration with a matching generation,
    /// and only when presentation generations never go backwards. For example, with a stored
    /// generation of 5, a publish at 4 is refused. A publish at 5 with `CanDismiss` is refused if
    /// generation 5 was already consumed, while a publish at 5 without `CanDismiss` is accepted.
    /// </summary>
    internal bool PublishOverlayDismissCapability(
        long registrationGeneration,
        VoiceOverlayDismissCapability capability)
    {
        ArgumentNullException.ThrowIfNull(capability);

        lock (_sync)
        {
            OverlayDismissRegistration? registration = _overlayDismissRegistration;
            if (_disposed
                || capability.PresentationGeneration <= 0
                || registration is null
                || registration.Generation != registrationGeneration
                || registration.Lifetime.IsCancellationRequested
                || capability.PresentationGeneration <
                    (registration.Capability?.PresentationGeneration ?? 0)
                || (capability.CanDismiss
                    && capability.PresentationGeneration <= registration.ConsumedPresentationGeneration))
            {
                return false;
            }

            registration.Capability = capability;
            RefreshRuntimeGateLocked();
            return true;
        }
    }

    /// <summary>
    /// A stale generation is ignored, so an old lease cannot close a newer registration. The
    /// lifetime is cancelled and disposed outside the lock so that token callbacks do not run under
    /// `_sync`.
    /// </summary>
    internal void CloseOverlayDismissRegistration(long registrationGeneration)
    {
        OverlayDismissRegistration? registration = null;
        lock (_sync)
        {
            if (_overlayDismissRegistration is { } current
                && current.Generation == registrationGeneration)
            {
                registration = current;
                _overlayDismissRegistration = null;
                RefreshRuntimeGateLocked();
            }
        }

        if (registration is not null)
        {
            registration.Lifetime.Cancel();
            registration.Lifetime.Dispose();
        }
    }

    /// <summary>
    /// Records the command locally first, then hands it to the event engine.
    /// `RunContinuationsAsynchronously` stops the engine's completion of the source from running
    /// this awaiter's continuation inline on the engine's thread.
    /// </summary>
    public async ValueTask<RuntimeKeyboardAcknowledgement> HandleAsync(
        RuntimeKeyboardCommandEnvelope envelope,
        CancellationToken generationLifetimeCancellation)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        RecordLocalCommand(envelope, DiagnosticKind.Started);
        var completion = new TaskCompletionSource<RuntimeKeyboardAcknowledgement>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        bool posted;
        try
        {
            posted = await _eventEngine.PostAsync(
                new VoiceEngineCommandEvent(envelope, generationLifetimeCancellation, completion),
                generationLifetimeCancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            posted = false;
        }

        if (!posted)
        {
            lock (_sync)
            {
                // The rejection is built under `_sync` so that the gate reported with it matches
                // current state.
                return Acknowledge(
                    envelope,
                    GateForRejectedEnvelopeLocked(envelope),
                    RuntimeKeyboardAcknowledgementOutcome.Rejected);
            }
        }

        // If the generation lifetime is cancelled before the engine completes the command,
        // `WaitAsync` throws `OperationCanceledException` to the caller.
        return await completion.Task.WaitAsync(generationLifetimeCancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Handles a gesture candidate synchronously. A physical cancellation tears down the matching
    /// speculative capture or pending restart. A new candidate becomes a deferred restart behind an
    /// active attempt, or a live speculative capture when idle.
    /// </summary>
    public bool TryHandleCandidate(
        RuntimeKeyboardCandidateEnvelope candidate,
        CancellationToken generationLifetimeCancellation)
    {
        // Malformed and already-shut-down candidates are turned away before the lock is taken.
        if (candidate.GestureId == Guid.Empty)
        {
            return RejectLocalCandidate(candidate, DiagnosticReason.Invalid, DiagnosticCode.CandidateMalformed);
        }
        if (generationLifetimeCancellation.IsCancellationRequested)
        {
            return RejectLocalCandidate(candidate, DiagnosticReason.Stale, DiagnosticCode.CandidateShutdown);
        }
        SpeculativeCaptureRuntime? speculativeCleanup = null;
        Guid? detachHoldLease = null;
        lock (_sync)
        {
            // When several conditions fail together, the reported reason follows a fixed order:
            // detached or not accepting first, then an active delivery barrier, then a runtime
            // mismatch.
            if (_disposed || !_accepting || _deliveryBarrier is not null || !MatchesRuntimeCandidateLocked(candidate))
            {
                return RejectLocalCandidate(
                    candidate,
                    _disposed || !_accepting
                        ? DiagnosticReason.Attachment
                        : _deliveryBarrier is not null ? DiagnosticReason.Busy : DiagnosticReason.Stale,
                    _disposed || !_accepting
                        ? DiagnosticCode.CandidateDetached
                        : _deliveryBarrier is not null ? DiagnosticCode.CandidateDeliveryActive : DiagnosticCode.CandidateMismatch);
            }

            // Cancellations bypass the authentication check. A registered speculative capture has
            // its cancellation scheduled and the method returns at once. Otherwise a matching
            // pending restart is cleared. With neither present, the cancellation is simply
            // acknowledged with true.
            if (candidate.Cancelled)
            {
                if (!_speculativeCandidates.TryGetValue(candidate.GestureId, out speculativeCleanup))
                {
                    if (_pendingRestart is { } cancelledPending
                        && cancelledPending.Candidate.GestureId == candidate.GestureId)
                    {
                        // The hold lease is only remembered here; it is confirmed closed after the
                        // lock is released.
                        detachHoldLease = cancelledPending.ActiveHoldGestureId;
                        ClearPendingRestartLocked(DiagnosticCode.CandidatePhysicalCancellation);
                        RefreshRuntimeGateLocked();
                    }
                }
                else
                {
                    ScheduleSpeculativeCancellationLocked(
                        speculativeCleanup,
                        DiagnosticCode.CandidatePhysicalCancellation);
                    return true;
                }
            }
            else
            {
                // A new candidate requires a signed-in account, which is captured into the
                // operation identity and the pending or speculative record.
                AuthenticationAccountBinding? account = _authentication.CurrentAccount.AuthenticatedAccount;
                if (account is null)
                {
                    return RejectLocalCandidate(
                        candidate,
                        DiagnosticReason.Authentication,
                        DiagnosticCode.CandidateUnauthenticated);
                }

                AttemptRuntime? managedAttempt = _activeAttempt;
                if (managedAttempt is not null)
                {
                    // A restart can only queue behind an attempt that allows it, and never while a
                    // speculative capture is outstanding.
                    if (!CanQueueRestartLocked(managedAttempt) || _speculativeCandidates.Count > 0)
                    {
                        return RejectLocalCandidate(
                            candidate,
                            DiagnosticReason.Busy,
                            DiagnosticCode.CandidateBusy);
                    }

                    // Only one pending restart is kept. A repeat of the same candidate returns
                    // true without creating anything; a different candidate is rejected as a
                    // mismatch.
                    if (_pendingRestart is { } pending)
                    {
                        return MatchesPendingCandidate(pending, candidate)
                            || RejectLocalCandidate(candidate, DiagnosticReason.Stale, DiagnosticCode.CandidateMismatch);
                    }
                    PendingStart accepted = new(
                        candidate,
                        NewOperationIdentityLocked(account, candidate.GestureId, true),
                        generationLifetimeCancellation,
                        account,
                        _timeProvider.GetTimestamp());
                    _pendingRestart = accepted;
                    // Arming registers invalidation through `InvalidatePendingRestart`, and the
                    // watchdog task monitors the gesture off the lock.
                    accepted.Arm(cause => InvalidatePendingRestart(accepted, cause));
                    accepted.GestureWatchdogTask = Task.Run(() => WatchPendingRestartGestureAsync(accepted));
                    // If arming has already invalidated this start during the call,
                    // `_pendingRestart` no longer refers to it, and the candidate is reported as
                    // superseded.
                    if (!ReferenceEquals(_pendingRestart, accepted))
                    {
                        return RejectLocalCandidate(candidate, DiagnosticReason.Stale, DiagnosticCode.CandidateSuperseded);
                    }
                }
                else
                {
                    // When idle, a second candidate is refused while a pending restart or
                    // speculative capture still exists, so at most one is ever in flight.
                    if (_pendingRestart is not null || _speculativeCandidates.Count > 0)
                    {
                        return RejectLocalCandidate(candidate, DiagnosticReason.Busy, DiagnosticCode.CandidateBusy);
                    }

                    // The `false` arguments mark this as a live, non-deferred capture, unlike the
                    // deferred restart path above.
                    RegisterSpeculativeCandidateLocked(
                        candidate,
                        NewOperationIdentityLocked(account, candidate.GestureId, false),
                        generationLifetimeCancellation,
                        account,
                        false,
                        _timeProvider.GetTimestamp());
                }
            }
        }

        // The runtime lease is called after `_sync` has been released, using whatever lease is
        // current at that moment.
        if (detachHoldLease is { } canceledHold)
        {
            _runtimeLease?.ConfirmHoldLeaseClosed(canceledHold);
        }
        return true;
    }

    /// <summary>
    /// Caller must hold `_sync`. Each call mints a new random attempt id and the next owner
    /// generation. It also seeds the attempt's local diagnostic context, records the admission, and
    /// opens its analytics timeline.
    /// </summary>
    private VoiceOperationIdentity NewOperationIdentityLocked(
        AuthenticationAccountBinding account,
        Guid gestureId,
        bool deferred,
        VoiceAttemptStartSource startSource = VoiceAttemptStartSource.Shortcut,
        VoiceAttemptId? sourceAttemptId = null)
    {
        VoiceAttemptId attemptId = new(Guid.NewGuid());
        VoiceOperationIdentity identity = new(attemptId, checked(++_nextOwnerGeneration), account);
        lock (_localGate)
        {
            _localContexts[identity.AttemptId.Value] = new DiagnosticContext(
                identity.AttemptId.Value,
                sourceAttemptId?.Value,
                gestureId,
                null,
                identity.OwnerGeneration,
                null,
                null,
                null,
                DiagnosticAction.Unspecified,
                null,
                null);
        }
        RecordLocal(
            identity.AttemptId,
            DiagnosticStage.Admission,
            DiagnosticKind.Accepted,
            DiagnosticReason.None,
            null,
            startSource == VoiceAttemptStartSource.Manual
                ? DiagnosticCode.ManualStartAccepted
                : deferred ? DiagnosticCode.CandidateAcceptedDeferred : DiagnosticCode.CandidateAcceptedLive);
        // `_analyticsClock` is recreated here if it has been cleared, so every timeline always
        // gets a clock.
        _analyticsFlows[identity.AttemptId] = new VoiceAnalyticsTimeline(
            _analytics,
            _analyticsClock ?? (_analyticsClock = new AnalyticsClock(_timeProvider)),
            identity.AttemptId,
            account.UserId,
            _tutorialObserver?.IsOnboardingActive == true);
        _analyticsFlowOrder.Enqueue(identity.AttemptId);
        // The oldest timelines are evicted first. For example, when a 65th id is enqueued the
        // count becomes 65, so the oldest id is dequeued and its timeline removed, leaving 64.
        while(_analyticsFlowOrder.Count > 64)
        {
            _analyticsFlows.Remove(_analyticsFlowOrder.Dequeue());
        }
        return identity;
    }
}
