using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading.Channels;
using Mivatro.Domain;
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public sealed partial class OnboardingCoordinator : IOnboardingCoordinator, IAsyncDisposable
{
    /// <summary>
    /// Required collaborators are checked for null in the constructor; the nullable ones below may
    /// stay null, and every call to them goes through ?. so that feature is simply skipped.
    /// </summary>
    private readonly IAuthenticationService _authentication;
    private readonly IDeviceOnboardingCompletionStore _completionStore;
    private readonly IEnvironmentReadinessStateSource _readinessSource;
    private readonly IMicrophoneReadinessActions _readinessActions;
    private readonly IKeyboardCapabilityStateSource _keyboardCapabilities;
    private readonly IKeyboardInteractionSessionService _keyboardSessions;
    private readonly IKeyboardRecoveryActions _keyboardRecovery;
    private readonly IKeyboardConfigurationActions _keyboardConfiguration;
    private readonly KeyboardRuntimeEligibilityCoordinator? _runtimeEligibility;
    private readonly IVoiceRootLifecycle? _voiceRootLifecycle;
    private readonly IOnboardingVoiceRuntimeLifecycle? _onboardingVoiceRuntime;
    private readonly IOnboardingVoiceTutorialSession? _voiceTutorial;
    private readonly IVoiceAttemptCommands? _voiceAttemptCommands;
    private readonly IVoiceAttemptStateSource? _voiceAttemptState;
    private readonly IOnboardingAnalytics? _analytics;
    private readonly IKeyboardDiagnostics? _diagnostics;
    private readonly ILocalDiagnostics _localDiagnostics;
    private LocalDiagnosticOperation? _localStep;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Queue of work items drained by the single worker task; public commands and results of
    /// background operations are posted here so coordinator state is changed from one logical
    /// thread at a time.
    /// </summary>
    private readonly Channel<Func<ValueTask>> _events;
    private readonly Task _worker;
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Guards _current and _subscribers together, so a new subscriber cannot miss a state published
    /// between reading Current and registering its channel.
    /// </summary>
    private readonly object _publishedLock = new();
    /// <summary>
    /// One bounded channel per active WatchAsync caller, keyed by an id taken from
    /// _nextSubscriberId.
    /// </summary>
    private readonly Dictionary<long, Channel<AppRootState>> _subscribers = [];
    private readonly object _operationsLock = new();
    /// <summary>
    /// Background tasks started for this coordinator; DisposeAsync copies this set under
    /// _operationsLock and awaits the copy.
    /// </summary>
    private readonly HashSet<Task> _operations = [];
    private readonly Task[] _watchers;
    /// <summary>
    /// Placeholder state until the first root resolution; BeginRootResolution pre-increments
    /// _rootGeneration, so the first real state carries generation 1 and never matches this 0.
    /// </summary>
    private AppRootState _current = new ResolvingRoot(0, null);
    private OnboardingVoiceTutorialSnapshot _voiceTutorialSnapshot =
        OnboardingVoiceTutorialSnapshot.Inactive;
    private Guid _contextId = Guid.NewGuid();
    private bool _windowActive = true;
    /// <summary>
    /// Set compared ordinally, so keys differing only in case count as distinct entries.
    /// </summary>
    private readonly HashSet<string> _shownKeys = new(StringComparer.Ordinal);

    private AuthenticationSession? _session;
    private DeviceOnboardingCompletionState _completionState;
    private DeviceOnboardingCompletionSnapshot? _completionSnapshot;
    private EnvironmentReadinessState _readiness;
    private KeyboardCapabilitySnapshot _keyboardCapability;
    private CancellationTokenSource? _rootCancellation;
    private CancellationTokenSource? _activationCancellation;
    private CancellationTokenSource? _completionCancellation;
    private CancellationTokenSource? _keyboardBeginCancellation;
    private CancellationTokenSource? _captureBeginCancellation;
    private KeyboardInteractionSession? _keyboardSession;
    private KeyboardSessionHandle? _focusSuspendedKeyboardSession;
    private PassedEvidence? _passed;
    private CompletionAttempt? _completionAttempt;
    private CompletionAnalyticsAttempt? _completionAnalyticsAttempt;
    private PendingExternalStep _pendingExternalStep;
    /// <summary>
    /// Read with Volatile.Read by HasPendingExternalSettingsReturn, which can run on any caller
    /// thread rather than on the worker.
    /// </summary>
    private long _pendingExternalStepRootGeneration;
    private AppMainRoute? _pendingRoute;
    private OnboardingStep _step;
    private OnboardingBlocker? _blocker;
    private KeyboardSessionProgressKind? _keyboardProgress;
    private ShortcutBinding? _captureCandidate;
    private bool _suppressReadinessRefreshForVoiceTutorial;
    /// <summary>
    /// Stale-result guard: background work captures this value at launch and its result is applied
    /// only if the value is unchanged. For example, a session lookup started at generation 3 is
    /// dropped if a logout has moved the counter to 4 before it returns.
    /// </summary>
    private long _rootGeneration;
    private long _activationGeneration;
    private long _completionOperationGeneration;
    /// <summary>
    /// Bumped for each sign-in attempt so only the latest browser authentication can change the
    /// login screen.
    /// </summary>
    private long _authenticationAttemptGeneration;
    private long _nextSubscriberId;
    /// <summary>
    /// True while a full check or similar operation is running; Continue, Retry and ProbeCandidate
    /// reject commands while it is set.
    /// </summary>
    private bool _busy;
    private bool _restoreCaptureAfterFocusLoss;
    private bool _exiting;
    private bool _disposed;
    private bool _setupCompletedSent;
    private string? _lastBlockedKey;

    public OnboardingCoordinator(
        IAuthenticationService authentication,
        IDeviceOnboardingCompletionStore completionStore,
        IEnvironmentReadinessStateSource readinessSource,
        IMicrophoneReadinessActions readinessActions,
        IKeyboardCapabilityStateSource keyboardCapabilities,
        IKeyboardInteractionSessionService keyboardSessions,
        IKeyboardRecoveryActions keyboardRecovery,
        IKeyboardConfigurationActions keyboardConfiguration,
        KeyboardRuntimeEligibilityCoordinator? runtimeEligibility = null,
        IVoiceRootLifecycle? voiceRootLifecycle = null,
        IOnboardingAnalytics? analytics = null,
        TimeProvider? timeProvider = null,
        IOnboardingVoiceTutorialSession? voiceTutorial = null,
        IOnboardingVoiceRuntimeLifecycle? onboardingVoiceRuntime = null,
        IVoiceAttemptCommands? voiceAttemptCommands = null,
        IVoiceAttemptStateSource? voiceAttemptState = null,
        IKeyboardDiagnostics? diagnostics = null,
        ILocalDiagnostics? localDiagnostics = null)
    {
        _authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
        _completionStore = completionStore ?? throw new ArgumentNullException(nameof(completionStore));
        _readinessSource = readinessSource ?? throw new ArgumentNullException(nameof(readinessSource));
        _readinessActions = readinessActions ?? throw new ArgumentNullException(nameof(readinessActions));
        _keyboardCapabilities = keyboardCapabilities ?? throw new ArgumentNullException(nameof(keyboardCapabilities));
        _keyboardSessions = keyboardSessions ?? throw new ArgumentNullException(nameof(keyboardSessions));
        _keyboardRecovery = keyboardRecovery ?? throw new ArgumentNullException(nameof(keyboardRecovery));
        _keyboardConfiguration = keyboardConfiguration ?? throw new ArgumentNullException(nameof(keyboardConfiguration));
        _runtimeEligibility = runtimeEligibility;
        _voiceRootLifecycle = voiceRootLifecycle;
        _voiceTutorial = voiceTutorial;
        _onboardingVoiceRuntime = onboardingVoiceRuntime;
        _voiceAttemptCommands = voiceAttemptCommands;
        _voiceAttemptState = voiceAttemptState;
        _analytics = analytics;
        _diagnostics = diagnostics;
        _localDiagnostics = localDiagnostics ?? NullLocalDiagnostics.Instance;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Stores are sampled synchronously here so the fields hold real values before any watcher
        // or background load has reported a change.
        _completionState = completionStore.Current;
        _completionSnapshot = GetCompletionSnapshot(_completionState);
        _readiness = readinessSource.Current;
        _keyboardCapability = keyboardCapabilities.Current;
        // Any thread may post work, but only the worker reads; synchronous continuations are off
        // so a posting thread does not end up running worker code inline.
        _events = Channel.CreateUnbounded<Func<ValueTask>>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
        // The loop starts during construction, so the coordinator accepts work as soon as the
        // constructor returns.
        _worker = RunEventLoopAsync();
        // The voice tutorial watcher is started only when a tutorial session was supplied; the
        // other three watchers always run and all stop through _shutdown.
        _watchers = _voiceTutorial is null
            ?
            [
                WatchCompletionAsync(_shutdown.Token),
                WatchReadinessAsync(_shutdown.Token),
                WatchKeyboardAsync(_shutdown.Token)
            ]
            :
            [
                WatchCompletionAsync(_shutdown.Token),
                WatchReadinessAsync(_shutdown.Token),
                WatchKeyboardAsync(_shutdown.Token),
                WatchVoiceTutorialAsync(_shutdown.Token)
            ];
    }

    public AppRootState Current
    {
        get
        {
            lock (_publishedLock)
            {
                return _current;
            }
        }
    }

    /// <summary>
    /// True only while onboarding is shown and the pending settings step was recorded for that same
    /// root generation, so a record left from an earlier login or root does not count.
    /// </summary>
    public bool HasPendingExternalSettingsReturn =>
        Current is Onboarding onboarding &&
        Volatile.Read(ref _pendingExternalStepRootGeneration) == onboarding.RootGeneration;

    /// <summary>
    /// Streams the published root states to one caller: the current state first, then every later
    /// publish until the caller cancels or the coordinator is disposed.
    /// </summary>
    public async IAsyncEnumerable<AppRootState> WatchAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var id = _nextSubscriberId++;
        // A slow reader can fall at most 64 states behind; with DropWrite, further publishes to
        // that reader are discarded while its buffer is full instead of blocking the publisher.
        var channel = Channel.CreateBounded<AppRootState>(
            new BoundedChannelOptions(64)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropWrite,
                AllowSynchronousContinuations = false
            });
        lock (_publishedLock)
        {
            _subscribers.Add(id, channel);
        }

        try
        {
            // The first item is read after registration, so a state published in between is both
            // yielded here and queued in the channel rather than lost.
            yield return Current;
            await foreach (var state in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                yield return state;
            }
        }
        finally
        {
            // Runs on normal end, cancellation or an abandoned enumeration, so the publisher stops
            // writing to a channel nobody reads.
            lock (_publishedLock)
            {
                _subscribers.Remove(id);
            }
            channel.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Commands without a result go through EnqueueAction and commands that report acceptance go
    /// through EnqueueCommand; in both cases the real work runs on the worker, not on the caller's
    /// thread.
    /// </summary>
    public Task StartAsync(
        OnboardingEntrypoint entrypoint,
        CancellationToken cancellationToken = default) =>
        EnqueueAction(() => BeginRootResolution(entrypoint), cancellationToken);

    public Task NotifyAuthenticationCompletedAsync(
        AuthenticationSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        return EnqueueAction(() => ResolveAuthenticatedSession(
            session,
            OnboardingEntrypoint.Authentication), cancellationToken);
    }

    public Task<OnboardingCommandResult> AuthenticateAsync(
        AuthenticationProvider provider,
        CancellationToken cancellationToken = default) =>
        EnqueueCommand(() => BeginAuthentication(provider), cancellationToken);

    public Task<OnboardingCommandResult> ContinueAsync(
        CancellationToken cancellationToken = default) =>
        EnqueueCommand(Continue, cancellationToken);

    public Task<OnboardingCommandResult> RetryAsync(
        CancellationToken cancellationToken = default) =>
        EnqueueCommand(Retry, cancellationToken);

    public Task<OnboardingCommandResult> ProbeMicrophoneCandidateAsync(
        MicrophoneProbeTarget target,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        return EnqueueCommand(() => ProbeCandidate(target), cancellationToken);
    }

    public Task<OnboardingCommandResult> OpenSystemSettingsAsync(
        SettingsDestination destination,
        CancellationToken cancellationToken = default) =>
        EnqueueCommand(() => OpenSettings(destination), cancellationToken);

    public Task<OnboardingCommandResult> StartCaptureAsync(
        CancellationToken cancellationToken = default) =>
        EnqueueCommand(BeginCapture, cancellationToken);

    public Task<OnboardingCommandResult> ConfirmCaptureAsync(
        CancellationToken cancellationToken = default) =>
        EnqueueCommand(ConfirmCapture, cancellationToken);

    public Task<OnboardingCommandResult> CancelKeyboardSessionAsync(
        CancellationToken cancellationToken = default) =>
        EnqueueCommand(CancelKeyboardSession, cancellationToken);

    public Task<OnboardingCommandResult> RestartKeyboardListenerAsync(
        CancellationToken cancellationToken = default) =>
        EnqueueCommand(RestartKeyboardListener, cancellationToken);

    public Task<OnboardingCommandResult> ResetKeyboardSettingsAsync(
        CancellationToken cancellationToken = default) =>
        EnqueueCommand(ResetKeyboardSettings, cancellationToken);

    public Task<OnboardingCommandResult> SelectShortcutTriggerModeAsync(
        VoiceShortcutTriggerMode triggerMode,
        CancellationToken cancellationToken = default) =>
        EnqueueCommand(() => SelectShortcutTriggerMode(triggerMode), cancellationToken);

    public Task<OnboardingCommandResult> RecoverOnboardingAsync(
        OnboardingRecoveryAction action,
        CancellationToken cancellationToken = default) =>
        EnqueueCommand(() => RecoverOnboarding(action), cancellationToken);

    public Task RequestRouteAsync(
        AppMainRoute route,
        CancellationToken cancellationToken = default) =>
        EnqueueAction(() => ApplyRoute(route), cancellationToken);

    public Task NotifyLifecycleAsync(
        OnboardingLifecycleEvent lifecycleEvent,
        CancellationToken cancellationToken = default) =>
        EnqueueAction(() => ApplyLifecycle(lifecycleEvent), cancellationToken);

    public Task LogoutAsync(CancellationToken cancellationToken = default) =>
        EnqueueAction(BeginLogout, cancellationToken);

    public Task<OnboardingCommandResult> RecoverRootAsync(
        RootRecoveryAction action,
        CancellationToken cancellationToken = default) =>
        EnqueueCommand(() => RecoverRoot(action), cancellationToken);

    /// <summary>
    /// Shuts down in a fixed order: stop issuing UI and runtime state, cancel every scope, close
    /// the event queue so the worker can drain and end, then await watchers, the worker and
    /// background operations before disposing token sources and completing subscriber streams.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // A shutdown can be requested while an onboarding stage is still open.
        // Close that local operation before joining the coordinator worker.
        _localStep?.Finish(DiagnosticKind.Cancelled, DiagnosticReason.Shutdown);
        _localStep = null;

        if (_disposed) return;
        _disposed = true;
        // Set before cancellation so worker items and results arriving during shutdown see
        // _exiting and return without publishing.
        _exiting = true;
        _voiceRootLifecycle?.SetMainActive(false);
        _rootCancellation?.Cancel();
        _activationCancellation?.Cancel();
        _completionCancellation?.Cancel();
        CancelAnyUiSession(KeyboardSessionCancellationReason.CallerCancelled);
        _runtimeEligibility?.SetApplicationRunning(false);
        _shutdown.Cancel();
        // Completing the writer lets the worker's read loop end once queued items are processed,
        // which the await on _worker below relies on.
        _events.Writer.TryComplete();
        // Watchers are cancelled through _shutdown, so their cancellation is expected and ignored
        // here; other failures still propagate.
        await IgnoreCancellationAsync(Task.WhenAll(_watchers)).ConfigureAwait(false);
        await _worker.ConfigureAwait(false);
        Task[] operations;
        lock (_operationsLock)
        {
            // Copied under the lock so operations that add or remove themselves during the wait
            // cannot modify the set being awaited.
            operations = [.. _operations];
        }

        await IgnoreCancellationAsync(Task.WhenAll(operations)).ConfigureAwait(false);
        _rootCancellation?.Dispose();
        _activationCancellation?.Dispose();
        _completionCancellation?.Dispose();
        _shutdown.Dispose();
        // Completing every subscriber channel ends each WatchAsync loop, whose finally then
        // removes nothing further because the dictionary is already cleared.
        lock (_publishedLock)
        {
            foreach (var subscriber in _subscribers.Values)
            {
                subscriber.Writer.TryComplete();
            }
            _subscribers.Clear();
        }
    }

    /// <summary>
    /// Starts a fresh root: previous root work is invalidated, the generation advances, and a new
    /// cancellation scope linked to shutdown is created so disposal also cancels this lookup.
    /// </summary>
    private void BeginRootResolution(OnboardingEntrypoint entrypoint)
    {
        if (_exiting) return;
        InvalidateRoot();
        var generation = ++_rootGeneration;
        _rootCancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        _session = null;
        // Runtime eligibility is told the user is signed out until the lookup proves otherwise.
        _runtimeEligibility?.SetAuthenticated(false);
        Publish(new ResolvingRoot(generation, null));
        var token = _rootCancellation.Token;
        Launch(async () =>
        {
            AuthenticationSession? session;
            try
            {
                // Runs off the worker; its outcome is sent back through EnqueueInternal so state
                // changes stay on the worker.
                session = await _authentication.GetCurrentSessionAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Cancellation of this root scope means a newer root or shutdown replaced it, so
                // no result is posted at all.
                return;
            }
            catch (Exception)
            {
                // A lookup failure is treated like having no session, which leads to the login
                // screen rather than a failure screen.
                session = null;
            }

            await EnqueueInternal(() => ApplyResolvedSession(generation, entrypoint, session))
                .ConfigureAwait(false);
        });
    }

    private void ApplyResolvedSession(
        long generation,
        OnboardingEntrypoint entrypoint,
        AuthenticationSession? session)
    {
        // Drops results from a superseded root or arriving during shutdown.
        if (generation != _rootGeneration || _exiting) return;
        if (session is null)
        {
            EnterLogin();
            return;
        }

        // reuseGeneration keeps the generation and cancellation scope created by
        // BeginRootResolution, since this session belongs to that same root.
        ResolveAuthenticatedSession(session, entrypoint, reuseGeneration: true);
    }

    /// <summary>
    /// Resolves a known session into the main app, onboarding or a failure state by loading the
    /// device completion record first. Callers with a new session (sign-in completed or notified
    /// from outside) start a new root generation; the resolution path reuses its own.
    /// </summary>
    private void ResolveAuthenticatedSession(
        AuthenticationSession session,
        OnboardingEntrypoint entrypoint,
        bool reuseGeneration = false)
    {
        if (_exiting) return;
        if (!reuseGeneration)
        {
            InvalidateRoot();
            _rootGeneration++;
            _rootCancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        }

        _session = session;
        _runtimeEligibility?.SetAuthenticated(true);
        // Marked not completed until the completion record is loaded, so the runtime never treats
        // a new session as onboarded before that load finishes.
        _runtimeEligibility?.SetDeviceOnboardingCompleted(false);
        Publish(new ResolvingRoot(_rootGeneration, session.User));
        var generation = _rootGeneration;
        // Falls back to the shutdown token if no root scope exists, so the load can still be
        // cancelled on disposal.
        var token = _rootCancellation?.Token ?? _shutdown.Token;
        Launch(async () =>
        {
            DeviceOnboardingCompletionState state;
            try
            {
                await _completionStore.LoadAsync(token).ConfigureAwait(false);
                state = _completionStore.Current;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // Any load error becomes a load-failed state, which the default branch in
                // ApplyCompletionAfterLoad turns into a failure screen offering retry.
                state = DeviceOnboardingCompletionState.LoadFailed(SettingsWriteFailureCode.UnexpectedStorageFailure);
            }

            await EnqueueInternal(() => ApplyCompletionAfterLoad(generation, entrypoint, state))
                .ConfigureAwait(false);
        });
    }

    private void ApplyCompletionAfterLoad(
        long generation,
        OnboardingEntrypoint entrypoint,
        DeviceOnboardingCompletionState state)
    {
        // Also requires a session, so a logout processed while the load ran prevents entering main
        // or onboarding.
        if (generation != _rootGeneration || _session is null || _exiting) return;
        _completionState = state;
        _completionSnapshot = GetCompletionSnapshot(state);

        switch (state)
        {
            // Case order matters: this completed pattern must precede the general AvailableState
            // case, which would otherwise match completed snapshots too and send finished users
            // back into onboarding.
            case DeviceOnboardingCompletionState.AvailableState { Snapshot.IsCompleted: true }:
                _runtimeEligibility?.SetDeviceOnboardingCompleted(true);
                EnterMain();
                break;
            case DeviceOnboardingCompletionState.AvailableState available:
                _completionSnapshot = available.Snapshot;
                _runtimeEligibility?.SetDeviceOnboardingCompleted(false);
                EnterOnboarding(entrypoint);
                break;
            case DeviceOnboardingCompletionState.UnsupportedDocumentSchemaState:
                // An unsupported schema is not offered a retry, only logout or closing the
                // application; a plain load failure below also offers RetryRootResolution.
                EnterRootFailure(
                    RootResolutionFailureCode.UnsupportedDocumentSchema,
                    [RootRecoveryAction.Logout, RootRecoveryAction.CloseApplication]);
                break;
            default:
                EnterRootFailure(
                    RootResolutionFailureCode.CompletionLoadFailed,
                    [
                        RootRecoveryAction.RetryRootResolution,
                        RootRecoveryAction.Logout,
                        RootRecoveryAction.CloseApplication
                    ]);
                break;
        }
    }

    /// <summary>
    /// Only accepted on the login screen; the attempt counter lets ApplyAuthenticationResult ignore
    /// results from earlier clicks, e.g. attempt 1 returning after attempt 2 started.
    /// </summary>
    private OnboardingCommandResult BeginAuthentication(AuthenticationProvider provider)
    {
        if (Current is not Login || _exiting) return OnboardingCommandResult.RejectedUnavailable;
        var rootGeneration = _rootGeneration;
        var attempt = ++_authenticationAttemptGeneration;
        Publish(new Login(
            rootGeneration,
            new LoginFlowSnapshot(LoginOperationState.Authenticating, provider)));
        Launch(async () =>
        {
            AuthenticationResult result;
            try
            {
                // Uses only the shutdown token, so an outdated browser sign-in is not cancelled
                // here; its result is discarded by the generation checks instead.
                result = await _authentication
                    .AuthenticateInBrowserAsync(provider, _shutdown.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // Thrown errors get this error code, which does not match the exact ordinal check
                // below, so they show as SignInDidNotComplete.
                result = AuthenticationResult.Failure("authentication_failed");
            }

            await EnqueueInternal(() => ApplyAuthenticationResult(rootGeneration, attempt, result))
                .ConfigureAwait(false);
        });
        return OnboardingCommandResult.Accepted;
    }

    private void ApplyAuthenticationResult(
        long rootGeneration,
        long attempt,
        AuthenticationResult result)
    {
        // All four checks must pass: still on login, same root, latest attempt, not exiting.
        if (Current is not Login || rootGeneration != _rootGeneration ||
            attempt != _authenticationAttemptGeneration || _exiting) return;
        if (result is not null && result.Succeeded && result.Session is not null)
        {
            // A successful sign-in starts a new root generation rather than reusing the login one.
            ResolveAuthenticatedSession(result.Session, OnboardingEntrypoint.Authentication, reuseGeneration: false);
            return;
        }

        // Only the exact code unable_to_open_sign_in maps to UnableToOpenSignIn; a null result or
        // any other code maps to SignInDidNotComplete.
        var failure = string.Equals(
            result?.ErrorCode,
            "unable_to_open_sign_in",
            StringComparison.Ordinal)
            ? LoginFailureCode.UnableToOpenSignIn
            : LoginFailureCode.SignInDidNotComplete;
        Publish(new Login(
            _rootGeneration,
            new LoginFlowSnapshot(LoginOperationState.Failed, Failure: failure)));
    }

    /// <summary>
    /// Keeps the current root generation, so results carrying that generation still match after the
    /// switch to login.
    /// </summary>
    private void EnterLogin()
    {
        InvalidateActivation();
        _session = null;
        _runtimeEligibility?.SetAuthenticated(false);
        Publish(new Login(_rootGeneration, new LoginFlowSnapshot(LoginOperationState.Idle)));
    }

    /// <summary>
    /// Resets the onboarding flow to its first step with no blocker, passed evidence or completion
    /// attempt, then immediately starts a first-use full check.
    /// </summary>
    private void EnterOnboarding(OnboardingEntrypoint entrypoint)
    {
        if (_session is null || _completionSnapshot is null) return;
        StartActivation();
        _step = OnboardingStep.Permissions;
        _busy = false;
        _blocker = null;
        _passed = null;
        _completionAttempt = null;
        var firstRun = _completionSnapshot.EntryKind == DeviceOnboardingEntryKind.FirstRun;
        // On a first run the readiness held from construction or earlier watcher updates is
        // replaced by a checking state, so the first published onboarding screen does not show it
        // as a result.
        if (firstRun) _readiness = EnvironmentReadinessState.Checking(null);
        _analytics?.Capture(new OnboardingStartedAnalytics(
            _step, entrypoint,
            firstRun ? OnboardingResumeKind.Fresh : OnboardingResumeKind.ExistingSetup, firstRun));
        Publish(CreateOnboardingState());
        EmitStageShown();
        BeginFullCheck(FullCheckReason.FirstUse, MicrophoneProbeTarget.CurrentPreference());
    }

    private void EnterMain()
    {
        if (_session is null) return;
        InvalidateActivation();
        _runtimeEligibility?.SetDeviceOnboardingCompleted(true);
        // A route requested before main was reachable is applied once and then cleared; without
        // one the app opens at Home.
        var route = _pendingRoute ?? AppMainRoute.Home;
        _pendingRoute = null;
        Publish(new Main(_rootGeneration, _session.User, route));
    }

    private void EnterRootFailure(
        RootResolutionFailureCode failure,
        IReadOnlyList<RootRecoveryAction> recoveryActions)
    {
        // Without a session there is no user to show on a failure screen, so login is shown
        // instead.
        if (_session is null)
        {
            EnterLogin();
            return;
        }

        InvalidateActivation();
        Publish(new RootResolutionFailed(
            _rootGeneration,
            _session.User,
            failure,
            recoveryActions));
    }

    /// <summary>
    /// Continue means something different per step: the permission and microphone steps advance
    /// after checks, and the shortcut step starts completing onboarding.
    /// </summary>
    private OnboardingCommandResult Continue()
    {
        if (Current is not Onboarding || _busy || _session is null || _exiting)
            return OnboardingCommandResult.RejectedUnavailable;
        return _step switch
        {
            OnboardingStep.Permissions => ContinuePermissions(),
            OnboardingStep.MicrophoneCheck => ContinueMicrophone(),
            OnboardingStep.ShortcutCheck => BeginCompletion(),
            _ => OnboardingCommandResult.RejectedUnavailable
        };
    }

    private OnboardingCommandResult ContinuePermissions()
    {
        var readiness = GetLatestReadinessSnapshot();
        // Advancing requires microphone access to be reported as Available; a missing snapshot or
        // access value also rejects.
        if (readiness?.MicrophoneAccess?.Kind is not MicrophoneAccessKind.Available)
        {
            return OnboardingCommandResult.RejectedUnavailable;
        }

        TransitionTo(OnboardingStep.MicrophoneCheck, OnboardingTransitionReason.Continue);
        return OnboardingCommandResult.Accepted;
    }

    private OnboardingCommandResult ContinueMicrophone()
    {
        var readiness = GetLatestReadinessSnapshot();
        if (readiness is null || !OverallReadinessEvaluator.Evaluate(readiness).IsReady)
        {
            return OnboardingCommandResult.RejectedUnavailable;
        }

        // If the ready result came from probing a specific endpoint chosen by the user, that
        // choice is committed first instead of moving straight to the shortcut step.
        if (readiness.CheckReason == FullCheckReason.CandidateSelection &&
            readiness.RequestedTarget.Kind == MicrophoneProbeTargetKind.Endpoint)
        {
            BeginPreferenceCommit(readiness.Revision);
        }
        else
        {
            TransitionTo(OnboardingStep.ShortcutCheck, OnboardingTransitionReason.Continue);
            // Entering the shortcut step needs a keyboard test session for the user to exercise.
            EnsureTestSession();
        }

        return OnboardingCommandResult.Accepted;
    }

    private OnboardingCommandResult Retry()
    {
        if (Current is not Onboarding || _busy || _exiting)
            return OnboardingCommandResult.RejectedUnavailable;
        // The retry is recorded as accepted before the step is examined, including for a step
        // where the switch below rejects it.
        _analytics?.Capture(new OnboardingRecoveryActionAnalytics(
            _step,
            OnboardingRecoveryAction.UserRetry,
            OnboardingRecoveryActionResult.Accepted));
        switch (_step)
        {
            case OnboardingStep.Permissions:
                BeginFullCheck(FullCheckReason.UserRetry, MicrophoneProbeTarget.CurrentPreference());
                break;
            case OnboardingStep.MicrophoneCheck:
                BeginFullCheck(FullCheckReason.UserRetry, MicrophoneProbeTarget.CurrentPreference());
                break;
            case OnboardingStep.ShortcutCheck:
                // When only the settings write failed and the earlier shortcut test is still
                // valid, the completion write is retried without making the user test the shortcut
                // again.
                if (_blocker?.Owner == OnboardingBlockerOwner.SettingsStore &&
                    _blocker.RecoveryAction == OnboardingRecoveryAction.Retry &&
                    IsPassedStillValid())
                {
                    _blocker = null;
                    return BeginCompletion();
                }

                // Any other retry at this step discards the earlier test result and starts a new
                // keyboard test session.
                ClearPassedAndSession();
                EnsureTestSession();
                break;
            default:
                return OnboardingCommandResult.RejectedUnavailable;
        }

        return OnboardingCommandResult.Accepted;
    }

    private OnboardingCommandResult ProbeCandidate(MicrophoneProbeTarget target)
    {
        // Candidate probing is only meaningful on the microphone step and never for a target of
        // kind Unavailable.
        if (Current is not Onboarding || _step != OnboardingStep.MicrophoneCheck ||
            _busy || _exiting || target.Kind == MicrophoneProbeTargetKind.Unavailable)
        {
            return OnboardingCommandResult.RejectedUnavailable;
        }

        BeginFullCheck(FullCheckReason.CandidateSelection, target);
        return OnboardingCommandResult.Accepted;
    }

    /// <summary>
    /// Runs a full readiness check in the background, marking the flow busy meanwhile and recording
    /// paired start and finish analytics events that share one check id.
    /// </summary>
    private void BeginFullCheck(FullCheckReason reason, MicrophoneProbeTarget target)
    {
        // Needs a live activation scope; without one no check starts and the busy flag is left
        // unchanged.
        if (Current is not Onboarding || _activationCancellation is null) return;
        _busy = true;
        _blocker = null;
        // Published right away so the UI shows the busy state before the check starts.
        PublishOnboarding();
        // Root, activation and step are captured so ApplyFullCheckResult can tell whether the
        // result still applies when it comes back.
        var root = _rootGeneration;
        var activation = _activationGeneration;
        var step = _step;
        var token = _activationCancellation.Token;
        var checkId = Guid.NewGuid().ToString("D");
        var checkStarted = _timeProvider.GetTimestamp();
        // The analytics context is fixed at start, so both events carry the same context even if
        // it changes during the check.
        var checkContext = _analytics?.FreezeContext();
        // Every reason not listed explicitly, including UserRetry, is reported as user_retry.
        var checkTrigger = reason switch
        {
            FullCheckReason.FirstUse => "first_use",
            FullCheckReason.SettingsReturn => "settings_return",
            FullCheckReason.CandidateSelection => "candidate_selection",
            _ => "user_retry"
        };
        _analytics?.Capture(new OnboardingFactAnalytics(step, "mivatro.onboarding.permission_check_started",
            AnalyticsProperties.Strings(("check_id", checkId), ("trigger", checkTrigger))) { Context = checkContext });
        Launch(async () =>
        {
            RunFullCheckResult? result = null;
            Exception? failure = null;
            try
            {
                result = await _readinessActions.RunFullCheckAsync(reason, target, token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Returning from this catch still runs the finally block, so a cancelled check
                // records its finished event but never posts a result.
                return;
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            finally
            {
                // The finished event is built from the check result, the source's readiness at
                // that moment and whether it was cancelled or threw.
                var checkProperties = OnboardingPermissionProbeAnalytics.FromFullCheck(
                    result, _readinessSource.Current, token.IsCancellationRequested, failure is not null);
                _analytics?.Capture(new OnboardingFactAnalytics(step, "mivatro.onboarding.permission_check_finished",
                    AnalyticsProperties.Strings(("check_id", checkId), ("trigger", checkTrigger)).Merge(checkProperties)
                        .Set(AnalyticsKeys.Duration, Math.Max(0L, (long)_timeProvider.GetElapsedTime(checkStarted).TotalMilliseconds)))
                { Context = checkContext });
            }

            // Both the result and any exception are passed on, and the stale-result decision is
            // left to ApplyFullCheckResult on the worker.
            await EnqueueInternal(() =>
                ApplyFullCheckResult(root, activation, step, reason, result, failure))
                .ConfigureAwait(false);
        });
    }
}
