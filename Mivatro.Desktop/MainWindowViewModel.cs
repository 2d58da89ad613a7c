/*
 * Projects the onboarding coordinator's root-state stream onto the main window: root display,
 * route, overlays, account-scoped Home resets, login and onboarding snapshots, page-view analytics
 * and the shortcut reminder's context. StartRootProjection starts WatchRootStateAsync, which hands
 * each state to ApplyRootState on the UI dispatcher. A ResolvingRoot state opens a
 * RootTransitionGate. Later states are buffered in that gate and not shown, and once the
 * transition service's RunAsync finishes, only the latest buffered state is applied through
 * ApplyRootStateCore. The gate, its cancellation source and its task are shared under
 * _rootProjectionLock. DisposeAsync cancels the transition first, then detaches handlers, then
 * stops the watch loop.
 */
using System.ComponentModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mivatro.Application;
using Mivatro.Domain;
using Mivatro.Desktop.Localization.Generated;
using Mivatro.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Mivatro.Windows.KeyboardProtocol;
using Mivatro.Windows.Platform;

namespace Mivatro.Desktop;

internal sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    private readonly AppNavigationService _navigationService;
    private readonly IAppOverlayService _overlayService;
    private readonly IOnboardingCoordinator _coordinator;
    private readonly IDesktopWindowController _windowController;
    private readonly IAppTransitionService _transitionService;
    private readonly IUiCultureController? _uiCulture;
    private readonly DesktopApplicationName _applicationName;
    private readonly ILogger<MainWindowViewModel> _logger;
    private readonly DiagnosticFeatureAccessStore? _diagnosticFeatureAccessStore;
    private readonly IAppToastService? _toastService;
    private readonly IAnalyticsClient? _analytics;
    /// <summary>
    /// Guards _transitionGate, _transitionCancellation and _transitionTask, and serializes
    /// ApplyRootState with the post-transition apply, so a published state cannot slip between a
    /// gate check and the gate's teardown.
    /// </summary>
    private readonly object _rootProjectionLock = new();
    private CancellationTokenSource? _watchCancellation;
    private Task? _watchTask;
    /// <summary>
    /// Makes StartRootProjection run only once. DisposeAsync never resets it, so a disposed
    /// instance cannot start a second watch loop.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Set whenever an Onboarding state is applied and consumed by TryShowDiscordWelcome once the
    /// route is Home. Any state other than Onboarding or Main clears it.
    /// </summary>
    private bool _showDiscordWelcomeAfterOnboarding;
    /// <summary>
    /// Holds the Home.ResetDiscordWelcomeAsync task started on entering onboarding. The welcome
    /// dialog waits for it so the reset cannot race the show.
    /// </summary>
    private Task? _discordWelcomeResetTask;
    /// <summary>
    /// True while ShowDiscordWelcomeAfterResetAsync runs. UpdateShortcutReminder reports the
    /// reminder as blocked during that time.
    /// </summary>
    private bool _discordWelcomePending;
    /// <summary>
    /// Last composed onboarding diagnostic string. LogOnboardingKeyboardState logs only when a new
    /// snapshot differs from it.
    /// </summary>
    private string? _lastOnboardingDiagnosticKey;
    /// <summary>
    /// User id that Home was last reset for. A change to another id, or to no user, triggers
    /// exactly one Home.ResetForAccount.
    /// </summary>
    private string? _homeAccountUserId;
    /// <summary>
    /// These three transition fields are non-null only from BeginRootTransition until the run's
    /// finally block, or until CancelRootTransition clears the first two. Read and write them under
    /// _rootProjectionLock.
    /// </summary>
    private CancellationTokenSource? _transitionCancellation;
    private RootTransitionGate? _transitionGate;
    private Task? _transitionTask;

    /// <summary>
    /// The attributes make every RootState assignment also raise change notifications for the
    /// recovery flags and RootFailureText, because those are computed from RootState.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCloseAfterRootFailure))]
    [NotifyPropertyChangedFor(nameof(CanLogoutAfterRootFailure))]
    [NotifyPropertyChangedFor(nameof(CanRetryRootResolution))]
    [NotifyPropertyChangedFor(nameof(RootFailureText))]
    private AppRootState _rootState;

    [ObservableProperty]
    private AppRootDisplay _rootDisplay;

    /// <summary>
    /// Last route reported to analytics. Leaving Main resets it to null, so the first page seen
    /// after returning to Main is reported again even if its route is unchanged.
    /// </summary>
    private AppRoute? _lastTrackedPage;
    private readonly DesktopAnalyticsLifecycle? _analyticsLifecycle;
    /// <summary>
    /// Stays false until MarkInitialSurfaceShown. Until then no page views are tracked and the
    /// analytics lifecycle is never marked ready.
    /// </summary>
    private bool _analyticsSurfaceShown;
    /// <summary>
    /// Distinguishes the very first tracked page view, whose entrypoint is always reported as
    /// "startup", from all later ones.
    /// </summary>
    private bool _hasViewedAnalyticsPage;

    public MainWindowViewModel(
        AppNavigationService navigationService,
        IAppOverlayService overlayService,
        IOnboardingCoordinator coordinator,
        IDesktopWindowController windowController,
        LoginViewModel login,
        OnboardingViewModel onboarding,
        HistoryViewModel history,
        DictionaryViewModel dictionary,
        SettingsViewModel settings,
        ShellExperienceViewModel shell,
        DiagnosticFeatureAccessStore? diagnosticFeatureAccessStore = null,
        IAppToastService? toastService = null,
        IAnalyticsClient? analytics = null,
        IUiCultureController? uiCulture = null,
        DesktopApplicationName? applicationName = null,
        ILogger<MainWindowViewModel>? logger = null,
        HomeViewModel? home = null,
        IAppTransitionService? transitionService = null,
        HomepageShortcutReminder? shortcutReminder = null,
        DesktopAnalyticsLifecycle? analyticsLifecycle = null)
    {
        _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
        _overlayService = overlayService ?? throw new ArgumentNullException(nameof(overlayService));
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _windowController = windowController ?? throw new ArgumentNullException(nameof(windowController));
        Login = login ?? throw new ArgumentNullException(nameof(login));
        Onboarding = onboarding ?? throw new ArgumentNullException(nameof(onboarding));
        History = history ?? throw new ArgumentNullException(nameof(history));
        Dictionary = dictionary ?? throw new ArgumentNullException(nameof(dictionary));
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        Shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _diagnosticFeatureAccessStore = diagnosticFeatureAccessStore;
        _toastService = toastService;
        _analytics = analytics;
        _analyticsLifecycle = analyticsLifecycle;
        // Home falls back to a fresh instance, so Home is never null in the rest of the class.
        Home = home ?? new HomeViewModel();
        ShortcutReminder = shortcutReminder;
        // Both subscriptions go through OnReminderInputsChanged, which ignores every property
        // except the three that affect the shortcut reminder.
        Home.PropertyChanged += OnReminderInputsChanged;
        Settings.PropertyChanged += OnReminderInputsChanged;
        _uiCulture = uiCulture;
        _applicationName = applicationName ?? DesktopApplicationName.Default;
        _logger = logger ?? NullLogger<MainWindowViewModel>.Instance;
        // With no injected service, a zero-duration AppTransitionService is used.
        _transitionService = transitionService ?? new AppTransitionService(TimeSpan.Zero);
        _transitionService.VisibilityChanged += OnTransitionVisibilityChanged;
        // The current state is read synchronously so bindings have a value before InitializeAsync
        // starts the watch loop.
        _rootState = coordinator.Current;
        _rootDisplay = GetRootDisplay(_rootState);
        _navigationService.NavigationChanged += OnNavigationChanged;
        _overlayService.OverlayChanged += OnOverlayChanged;
        if (_uiCulture is not null)
        {
            _uiCulture.CultureChanged += OnUiCultureChanged;
        }

        // If the initial state is ResolvingRoot, this call already opens a transition gate from
        // the constructor.
        ApplyRootState(_rootState);
    }

    public bool CanCloseAfterRootFailure => HasRootRecoveryAction(RootRecoveryAction.CloseApplication);

    public bool CanLogoutAfterRootFailure => HasRootRecoveryAction(RootRecoveryAction.Logout);

    public bool CanRetryRootResolution => HasRootRecoveryAction(RootRecoveryAction.RetryRootResolution);

    public string CloseText => MivatroStrings.Common.Action.Close;

    public string HomeText => MivatroStrings.App.Desktop.Shell.Home;

    /// <summary>
    /// Uppercasing uses the current UI culture. OnUiCultureChanged raises a change for all
    /// properties, so these values are recomputed after a language switch.
    /// </summary>
    public string HomeNavigationText => MivatroStrings.App.Desktop.Shell.Home.ToUpper(UiCultureState.CurrentUICulture);

    public string DictionaryText => MivatroStrings.App.Desktop.Shell.Dictionary;

    public string DictionaryNavigationText =>
        MivatroStrings.App.Desktop.Shell.Dictionary.ToUpper(UiCultureState.CurrentUICulture);

    public DictionaryViewModel Dictionary { get; }

    public string HistoryText => MivatroStrings.App.Desktop.Shell.History;

    public string HistoryNavigationText => MivatroStrings.App.Desktop.Shell.History.ToUpper(UiCultureState.CurrentUICulture);

    public HistoryViewModel History { get; }

    public HomeViewModel Home { get; }

    public HomepageShortcutReminder? ShortcutReminder { get; }

    /// <summary>
    /// True only in the Main display with one of the listed page-level overlays open. It is
    /// computed, so ApplyRootStateCore and OnOverlayChanged raise its change notification by hand.
    /// </summary>
    public bool IsPageModalOpen =>
        RootDisplay == AppRootDisplay.Main &&
        Overlay is AppOverlay.Confirmation or AppOverlay.AmbiguousMatch or
        AppOverlay.Voices or AppOverlay.Updates or AppOverlay.ToolLicense or
        AppOverlay.KeyboardHelper or AppOverlay.KeyboardCapture or AppOverlay.Profile;

    public bool IsTransitionVisible => _transitionService.IsVisible;

    public LoginViewModel Login { get; }

    public string LogoutText => MivatroStrings.App.Desktop.Account.SignOut;

    public OnboardingViewModel Onboarding { get; }

    public AppOverlay Overlay => _overlayService.Current;

    public string RetryText => MivatroStrings.Common.Action.Retry;

    public AppRoute Route => _navigationService.Route;

    /// <summary>
    /// The applied-voices failure code gets its own message. Every other failure, and any
    /// non-failure state, yields the generic voice island error text.
    /// </summary>
    public string RootFailureText => RootState is RootResolutionFailed { FailureCode: RootResolutionFailureCode.AppliedVoicesInvalid }
        ? MivatroStrings.App.Desktop.Settings.Stage11.SummaryUnavailable
        : MivatroStrings.App.Desktop.VoiceIsland.Error;

    /// <summary>
    /// Only the four routes have a title. Any other AppRoute value throws when the binding reads
    /// this property.
    /// </summary>
    public string RouteTitle => Route switch
    {
        AppRoute.Home => MivatroStrings.App.Desktop.Shell.Home,
        AppRoute.History => MivatroStrings.App.Desktop.Shell.History,
        AppRoute.Dictionary => MivatroStrings.App.Desktop.Shell.Dictionary,
        AppRoute.Settings => MivatroStrings.App.Desktop.Shell.Settings,
        _ => throw new InvalidOperationException($"Unsupported route: {Route}")
    };

    public string SettingsText => MivatroStrings.App.Desktop.Shell.Settings;

    public string SettingsNavigationText => MivatroStrings.App.Desktop.Shell.Settings.ToUpper(UiCultureState.CurrentUICulture);

    public SettingsViewModel Settings { get; }

    public ShellExperienceViewModel Shell { get; }

    public string Title => _applicationName.Value;

    /// <summary>
    /// The projection starts before the coordinator, so the watch loop is already running when
    /// StartAsync begins.
    /// </summary>
    internal async Task InitializeAsync(OnboardingEntrypoint entrypoint = OnboardingEntrypoint.Startup)
    {
        StartRootProjection();
        await _coordinator.StartAsync(entrypoint).ConfigureAwait(false);
    }

    internal void StartRootProjection()
    {
        if (_isInitialized)
        {
            return;
        }

        _isInitialized = true;
        _watchCancellation = new CancellationTokenSource();
        // The watch task is stored but not awaited here. Its exceptions only surface when
        // DisposeAsync awaits it.
        _watchTask = WatchRootStateAsync(_watchCancellation.Token);
    }

    [RelayCommand]
    private async Task RecoverRootAsync(RootRecoveryAction action)
    {
        // Exit is requested only when the coordinator accepts a close. Other accepted actions take
        // effect through a new root state arriving on the watch stream.
        var result = await _coordinator.RecoverRootAsync(action).ConfigureAwait(false);
        if (result == OnboardingCommandResult.Accepted && action == RootRecoveryAction.CloseApplication)
        {
            _windowController.RequestExit();
        }
    }

    [RelayCommand]
    private Task ShowHomeAsync() =>
        _navigationService.RequestAsync(AppRoute.Home);

    [RelayCommand]
    private Task ShowDictionaryAsync() =>
        _navigationService.RequestAsync(AppRoute.Dictionary);

    [RelayCommand]
    private Task ShowHistoryAsync() =>
        _navigationService.RequestAsync(AppRoute.History);

    [RelayCommand]
    private Task ShowSettingsAsync() =>
        _navigationService.RequestAsync(AppRoute.Settings);

    internal async Task RegisterDiagnosticLogoTapAsync()
    {
        // A missing store makes logo taps a no-op. A false result means the unlock sequence is not
        // complete yet.
        if (_diagnosticFeatureAccessStore is null ||
            !await _diagnosticFeatureAccessStore.RegisterLogoTapAsync())
        {
            return;
        }

        _analytics?.Capture(new AnalyticsEvent(
            "mivatro.diagnostics.action",
            "desktop",
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["action"] = "unlocked",
                ["is_user_initiated"] = "true"
            }));
        _toastService?.Show(
            MivatroStrings.App.Desktop.Settings.DiagnosticsUnlockedToast,
            AppToastKind.Success);
        // Diagnostics unlock on the settings page only after the event has been captured and the
        // toast shown.
        Settings.IsDiagnosticsUnlocked = true;
    }

    internal void ResetDiagnosticLogoTapSequence()
    {
        _diagnosticFeatureAccessStore?.ResetTapSequence();
    }

    public async ValueTask DisposeAsync()
    {
        // Transition teardown comes first, so a pending gate wait ends with cancellation. Awaiting
        // the task lets its finally block run before the event handlers below are detached.
        _transitionCancellation?.Cancel();
        _transitionGate?.Cancel();
        if (_transitionTask is not null)
        {
            try
            {
                await _transitionTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        _transitionService.VisibilityChanged -= OnTransitionVisibilityChanged;
        _navigationService.NavigationChanged -= OnNavigationChanged;
        Home.PropertyChanged -= OnReminderInputsChanged;
        Settings.PropertyChanged -= OnReminderInputsChanged;
        ShortcutReminder?.Dispose();
        _overlayService.OverlayChanged -= OnOverlayChanged;
        if (_uiCulture is not null)
        {
            _uiCulture.CultureChanged -= OnUiCultureChanged;
        }

        // If the projection was never started, only Home needs disposing.
        if (_watchCancellation is null)
        {
            await Home.DisposeAsync().ConfigureAwait(false);
            return;
        }

        // Cancels the watch loop and waits for it to finish. Its expected
        // OperationCanceledException is swallowed so disposal continues.
        await _watchCancellation.CancelAsync().ConfigureAwait(false);
        if (_watchTask is not null)
        {
            try
            {
                await _watchTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        _watchCancellation.Dispose();
        _watchCancellation = null;
        _watchTask = null;
        await Home.DisposeAsync().ConfigureAwait(false);
    }

    private void ApplyRootState(AppRootState state)
    {
        lock (_rootProjectionLock)
        {
            // Every ResolvingRoot state starts a fresh transition, cancelling any transition
            // already running.
            if (state is ResolvingRoot resolving)
            {
                BeginRootTransition(resolving);
                return;
            }

            // While a gate exists, states are buffered instead of shown. For example, if Login and
            // then Main arrive during a transition, only Main is applied when it ends.
            var gate = _transitionGate;
            if (gate is not null)
            {
                gate.Publish(state);
                return;
            }

            // With no transition running, the state is shown immediately.
            ApplyRootStateCore(state);
        }
    }

    private void ApplyRootStateCore(AppRootState state)
    {
        RootState = state;
        RootDisplay = GetRootDisplay(state);
        // The analytics lifecycle is marked ready only after the first surface has been shown and
        // while no transition overlay is visible.
        if (_analyticsSurfaceShown && !_transitionService.IsVisible)
        {
            _analyticsLifecycle?.Ready(state);
        }
        if (state.AuthenticatedUser is { } authenticatedUser)
        {
            // The comparison is ordinal. Re-applying states for the same user keeps Home's data,
            // while switching from one user id to another resets it once.
            if (!string.Equals(_homeAccountUserId, authenticatedUser.Id, StringComparison.Ordinal))
            {
                _homeAccountUserId = authenticatedUser.Id;
                Home.ResetForAccount();
            }
            Shell.PrepareForAuthenticatedUser(authenticatedUser.Id, authenticatedUser.AvatarUrl);
        }
        else
        {
            // Signing out resets Home only on the first state without a user, not on each later
            // one.
            if (_homeAccountUserId is not null)
            {
                _homeAccountUserId = null;
                Home.ResetForAccount();
            }
            Shell.ClearAuthenticatedUser();
        }

        switch (state)
        {
            // Entering Main projects the state's route, reports the page, and starts shell
            // initialization without awaiting it before the welcome check.
            case Main main:
                _navigationService.Project(main.Route);
                TrackVisiblePage("startup");
                Shell.InitializeAsync();
                TryShowDiscordWelcome();
                break;

            default:
                // Every non-Main state closes overlays and forgets the tracked page.
                _overlayService.Close();
                _lastTrackedPage = null;
                break;
        }

        if (state is Onboarding onboarding)
        {
            // Onboarding arms the welcome dialog for later and starts clearing Home's welcome
            // state right away.
            _showDiscordWelcomeAfterOnboarding = true;
            _discordWelcomeResetTask = Home.ResetDiscordWelcomeAsync();
            LogOnboardingKeyboardState(onboarding.Flow);
            Onboarding.ApplySnapshot(onboarding.Flow);
        }
        else
        {
            // Main keeps the flag armed so the welcome can still appear when the user later
            // navigates to Home. Login, resolving and failure states disarm it.
            if (state is not Main)
            {
                _showDiscordWelcomeAfterOnboarding = false;
            }
            Onboarding.ClearProjection();
        }

        switch (state)
        {
            case Login login:
                Login.ApplySnapshot(login.Flow);
                break;
            default:
                Login.ClearProjection();
                break;
        }

        // These two calls are needed because IsPageModalOpen and the reminder context depend on
        // state that was just replaced.
        OnPropertyChanged(nameof(IsPageModalOpen));
        UpdateShortcutReminder();
    }

    private void BeginRootTransition(ResolvingRoot resolving)
    {
        // This runs inside ApplyRootState's lock, and the nested lock is re-entrant. The previous
        // run is not awaited, and its finally block leaves the fields alone because they no longer
        // reference its cancellation source.
        CancelRootTransition();
        var gate = new RootTransitionGate();
        var cancellation = new CancellationTokenSource();
        _transitionGate = gate;
        _transitionCancellation = cancellation;
        // The resolving state is shown at once, so the display switches to Resolving while the
        // transition runs.
        ApplyRootStateCore(resolving);

        // Shell initialization starts now, concurrently with the transition, but only when the
        // resolving state already carries an authenticated user.
        var preparation = resolving.AuthenticatedUser is null
            ? Task.CompletedTask
            : PrepareAuthenticatedStateAsync();
        _transitionTask = RunRootTransitionAsync(gate, preparation, cancellation);
    }

    private async Task PrepareAuthenticatedStateAsync()
    {
        await Shell.InitializeAsync().ConfigureAwait(false);
    }

    private async Task RunRootTransitionAsync(
        RootTransitionGate transitionGate,
        Task preparation,
        CancellationTokenSource cancellation)
    {
        try
        {
            AppRootState? finalState = null;
            // The transition stays up until a target state is published and the preparation has
            // finished. A preparation failure is only logged, so the published state is still
            // applied. Cancellation is rethrown only when it belongs to this run.
            await _transitionService.RunAsync(async () =>
            {
                var target = await transitionGate.WaitForTargetAsync(cancellation.Token).ConfigureAwait(false);
                finalState = target;
                try
                {
                    await preparation.ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(
                        exception,
                        "Authenticated root preparation failed; continuing with the authoritative root state.");
                }
            }, cancellation.Token).ConfigureAwait(false);

            // The target captured in the callback serves as a fallback if the gate's latest target
            // is somehow null at apply time.
            await ApplyRootStateAfterTransitionAsync(
                transitionGate,
                finalState,
                cancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        finally
        {
            lock (_rootProjectionLock)
            {
                // The fields are cleared only if they still belong to this run. A newer
                // BeginRootTransition may already have replaced them.
                if (ReferenceEquals(_transitionCancellation, cancellation))
                {
                    _transitionGate = null;
                    _transitionCancellation = null;
                    _transitionTask = null;
                }
            }

            // Each run owns and disposes its own cancellation source. CancelRootTransition only
            // cancels it.
            cancellation.Dispose();
        }
    }

    private async Task ApplyRootStateAfterTransitionAsync(
        RootTransitionGate transitionGate,
        AppRootState? fallbackState,
        CancellationToken cancellationToken)
    {
        // The state is marshalled to the UI thread when one exists and is not current. Without a
        // WPF Application it is applied inline.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            await dispatcher.InvokeAsync(ApplyPublishedTargetIfCurrent, DispatcherPriority.Normal, cancellationToken)
                .Task.ConfigureAwait(false);
            return;
        }

        ApplyPublishedTargetIfCurrent();

        void ApplyPublishedTargetIfCurrent()
        {
            lock (_rootProjectionLock)
            {
                // Cancellation is checked inside the lock, so a transition cancelled just before
                // applying cannot overwrite newer state.
                cancellationToken.ThrowIfCancellationRequested();
                // A different gate means this transition was superseded, and its target must not
                // be shown.
                if (!ReferenceEquals(_transitionGate, transitionGate))
                {
                    return;
                }

                // LatestTarget may be newer than the state that ended the wait. Clearing the gate
                // first makes later ApplyRootState calls apply directly instead of buffering into
                // a finished gate.
                var target = transitionGate.LatestTarget ?? fallbackState!;
                _transitionGate = null;
                ApplyRootStateCore(target);
            }
        }
    }

    private void CancelRootTransition()
    {
        lock (_rootProjectionLock)
        {
            // Cancelling the gate faults any pending WaitForTargetAsync with cancellation, even if
            // the token is not observed there.
            _transitionCancellation?.Cancel();
            _transitionGate?.Cancel();
            _transitionCancellation = null;
            _transitionGate = null;
        }
    }

    /// <summary>
    /// The transition service may raise this off the UI thread, so the handler posts itself to the
    /// dispatcher without waiting.
    /// </summary>
    private void OnTransitionVisibilityChanged(object? sender, EventArgs e)
    {
        void Apply()
        {
            OnPropertyChanged(nameof(IsTransitionVisible));
            if (_analyticsSurfaceShown && !_transitionService.IsVisible)
            {
                _analyticsLifecycle?.Ready(RootState);
            }

            // When the transition hides, page tracking resumes. TrackVisiblePage ignores this call
            // while the transition is still visible.
            TrackVisiblePage("programmatic");
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.InvokeAsync(Apply);
            return;
        }

        Apply();
    }

    private void LogOnboardingKeyboardState(OnboardingFlowSnapshot flow)
    {
        // Missing session, blocker or progress values become "none" so the key stays comparable
        // between snapshots.
        var sessionMode = flow.ActiveSessionHandle?.Mode.ToString() ?? "none";
        var blocker = flow.Blocker is null
            ? "none"
            : $"{flow.Blocker.Owner}/{flow.Blocker.FailureCode}/{flow.Blocker.RecoveryAction}";
        var diagnosticState = string.Concat(
            flow.Step.ToString(), "|",
            flow.IsBusy.ToString(), "|",
            flow.HasPassed.ToString(), "|",
            sessionMode, "|",
            flow.KeyboardProgress?.ToString() ?? "none", "|",
            flow.KeyboardCapability.Engine, "|",
            flow.KeyboardCapability.BaseMode, "|",
            flow.KeyboardCapability.EffectiveMode, "|",
            flow.KeyboardCapability.RuntimeConsumerAttached, "|",
            flow.KeyboardCapability.CanStartOnboardingTest, "|",
            blocker, "|",
            flow.VoiceTutorial.Phase);
        // Identical consecutive snapshots, for example repeated busy-state pushes, produce a
        // single log entry.
        if (string.Equals(_lastOnboardingDiagnosticKey, diagnosticState, StringComparison.Ordinal))
        {
            return;
        }

        _lastOnboardingDiagnosticKey = diagnosticState;
        _logger.LogInformation(
            "Onboarding keyboard state. Step: {Step}; Busy: {Busy}; HasPassed: {HasPassed}; SessionMode: {SessionMode}; Progress: {Progress}; Engine: {Engine}; BaseMode: {BaseMode}; EffectiveMode: {EffectiveMode}; RuntimeConsumerAttached: {RuntimeConsumerAttached}; CanStartOnboardingTest: {CanStartOnboardingTest}; Blocker: {Blocker}; VoiceTutorialPhase: {VoiceTutorialPhase}",
            flow.Step,
            flow.IsBusy,
            flow.HasPassed,
            sessionMode,
            flow.KeyboardProgress?.ToString() ?? "none",
            flow.KeyboardCapability.Engine,
            flow.KeyboardCapability.BaseMode,
            flow.KeyboardCapability.EffectiveMode,
            flow.KeyboardCapability.RuntimeConsumerAttached,
            flow.KeyboardCapability.CanStartOnboardingTest,
            blocker,
            flow.VoiceTutorial.Phase);
    }

    /// <summary>
    /// Root state types not listed here throw, so each new root state needs a display mapping.
    /// </summary>
    private static AppRootDisplay GetRootDisplay(AppRootState state) => state switch
    {
        ResolvingRoot => AppRootDisplay.Resolving,
        Login _ => AppRootDisplay.Login,
        Onboarding _ => AppRootDisplay.Onboarding,
        Main => AppRootDisplay.Main,
        RootResolutionFailed => AppRootDisplay.ResolutionFailed,
        _ => throw new ArgumentOutOfRangeException(nameof(state))
    };

    /// <summary>
    /// Outside RootResolutionFailed no recovery action is offered, so all three Can* properties are
    /// false.
    /// </summary>
    private bool HasRootRecoveryAction(RootRecoveryAction action) =>
        RootState is RootResolutionFailed failed &&
        failed.RecoveryActions.Contains(action);

    private void OnNavigationChanged(object? sender, EventArgs e)
    {
        // The refresh runs without being awaited. RefreshVisibleHomeAsync only records a skip
        // unless the state is Main and the route is Home.
        _ = RefreshVisibleHomeAsync(DiagnosticCode.AppMainHomeNavigationRefresh);
        if (Route == AppRoute.History)
        {
            History.PrepareForNavigationEntry();
        }
        else if (Route == AppRoute.Dictionary)
        {
            Dictionary.PrepareForNavigationEntry();
        }

        TrackVisiblePage("navigation");
        // Navigating away restarts the hidden logo-tap unlock sequence.
        ResetDiagnosticLogoTapSequence();
        OnPropertyChanged(nameof(Route));
        OnPropertyChanged(nameof(RouteTitle));
        TryShowDiscordWelcome();
        UpdateShortcutReminder();
    }

    internal Task RefreshVisibleHomeAsync(
        DiagnosticCode source = DiagnosticCode.AppMainHomeRouteProjection)
    {
        // Home reloads only while it is actually on screen. Otherwise the skip is recorded with
        // the surface-hidden reason.
        if (RootState is Main && Route == AppRoute.Home)
        {
            return Home.RefreshFromAsync(source);
        }

        Home.RecordRefreshSkipped(source, DiagnosticReason.SurfaceHidden);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called once the window is first visible. It releases page tracking and the lifecycle ready
    /// signal, which earlier root states could not trigger.
    /// </summary>
    internal void MarkInitialSurfaceShown()
    {
        _analyticsSurfaceShown = true;
        if (!_transitionService.IsVisible)
        {
            _analyticsLifecycle?.Ready(RootState);
        }

        TrackVisiblePage("startup");
    }

    private void TrackVisiblePage(string entrypoint)
    {
        // A page view is recorded only after the first surface is shown, while no transition is
        // visible, in Main, and when the route differs from the last reported one.
        if (!_analyticsSurfaceShown ||
            _transitionService.IsVisible ||
            RootState is not Main ||
            _lastTrackedPage == Route)
        {
            return;
        }

        _analytics?.Track(
            "mivatro.navigation.page_viewed",
            AnalyticsProperties.Strings(
                ("page", Route.ToString().ToLowerInvariant()),
                ("previous_page", _lastTrackedPage?.ToString().ToLowerInvariant() ?? "none"),
                ("entrypoint", _hasViewedAnalyticsPage
                    ? (_lastTrackedPage is null ? "programmatic" : entrypoint)
                    : "startup")));
        _hasViewedAnalyticsPage = true;
        _lastTrackedPage = Route;
    }

    private void TryShowDiscordWelcome()
    {
        // The welcome is attempted only once per onboarding completion, and only on the Home
        // route.
        if (!_showDiscordWelcomeAfterOnboarding || Route != AppRoute.Home)
        {
            return;
        }

        _showDiscordWelcomeAfterOnboarding = false;
        // The pending flag is set before the async show starts so the reminder is blocked
        // immediately.
        _discordWelcomePending = true;
        _ = ShowDiscordWelcomeAfterResetAsync(_discordWelcomeResetTask);
    }

    private async Task ShowDiscordWelcomeAfterResetAsync(Task? resetTask)
    {
        try
        {
            if (resetTask is not null)
            {
                // Capturing the context keeps the RootState and Route checks and the Home call on
                // the calling thread's context.
                await resetTask.ConfigureAwait(true);
            }

            // The state and route are rechecked because they may have changed while the reset was
            // running.
            if (RootState is Main && Route == AppRoute.Home)
            {
                await Home.ShowDiscordWelcomeIfNeededAsync().ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Unable to prepare the community welcome dialog.");
        }
        finally
        {
            // The finally block always clears the pending flag and refreshes the reminder, whether
            // the dialog showed, was skipped or failed.
            _discordWelcomePending = false;
            UpdateShortcutReminder();
        }
    }

    private void OnOverlayChanged(object? sender, EventArgs e)
    {
        ResetDiagnosticLogoTapSequence();
        OnPropertyChanged(nameof(Overlay));
        OnPropertyChanged(nameof(IsPageModalOpen));
        UpdateShortcutReminder();
    }

    private void OnReminderInputsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so it also triggers an
        // update.
        if (!string.IsNullOrEmpty(e.PropertyName) &&
            e.PropertyName is not (
                nameof(HomeViewModel.IsDiscordDialogOpen) or
                nameof(HomeViewModel.HomeVoiceShortcutText) or
                nameof(HomeViewModel.HomeShortcutDescription)))
        {
            return;
        }

        UpdateShortcutReminder();
    }

    private void UpdateShortcutReminder()
    {
        // The reminder counts as blocked while the welcome is pending or open, or while any
        // overlay is showing.
        ShortcutReminder?.UpdateContext(
            RootState,
            Route,
            _discordWelcomePending || Home.IsDiscordDialogOpen || Overlay != AppOverlay.None);
    }

    private void OnUiCultureChanged(object? sender, UiCultureChangedEventArgs e)
    {
        Login.RefreshLocalization();
        Onboarding.RefreshLocalization();
        Shell.RefreshLocalization();
        Settings.RefreshLocalization();
        History.RefreshLocalization();
        Dictionary.RefreshLocalization();
        Home.RefreshLocalization();
        UpdateShortcutReminder();
        // An empty property name tells bindings that every property changed, which refreshes all
        // localized text and the uppercased navigation labels.
        OnPropertyChanged(string.Empty);
    }

    private async Task WatchRootStateAsync(CancellationToken cancellationToken)
    {
        await foreach (var state in _coordinator.WatchAsync(cancellationToken).ConfigureAwait(false))
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                // A cancellation during the dispatcher hop throws and ends the loop, which
                // DisposeAsync expects.
                await dispatcher.InvokeAsync(() => ApplyRootState(state), DispatcherPriority.Normal, cancellationToken)
                    .Task.ConfigureAwait(false);
                continue;
            }

            ApplyRootState(state);
        }
    }

    /// <summary>
    /// Single-use rendezvous for one transition. The first Publish releases the waiter, and later
    /// Publish calls only replace the target that will be applied.
    /// </summary>
    private sealed class RootTransitionGate
    {
        private readonly object _stateLock = new();
        /// <summary>
        /// Continuations run asynchronously so the waiter never resumes inline inside Publish,
        /// which is called while _rootProjectionLock is held.
        /// </summary>
        private readonly TaskCompletionSource _targetArrived =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private AppRootState? _latestTarget;

        internal AppRootState? LatestTarget
        {
            get
            {
                lock (_stateLock)
                {
                    return _latestTarget;
                }
            }
        }

        internal void Publish(AppRootState state)
        {
            lock (_stateLock)
            {
                _latestTarget = state;
            }

            // Only the first call completes the task. Repeated publishes update the target without
            // further signalling.
            _targetArrived.TrySetResult();
        }

        internal void Cancel()
        {
            // Cancelling after a publish has no effect because the task has already completed
            // successfully.
            _targetArrived.TrySetCanceled();
        }

        internal async Task<AppRootState> WaitForTargetAsync(CancellationToken cancellationToken)
        {
            // After release, the newest target is returned, which can be later than the one that
            // completed the wait.
            await _targetArrived.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            lock (_stateLock)
            {
                return _latestTarget ??
                    throw new InvalidOperationException("The root transition completed without a target state.");
            }
        }
    }
}
