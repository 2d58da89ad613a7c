using Mivatro.Application;
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Tests.Application.Keyboard;

/// <summary>The onboarding dialog's and recovery buttons' commands, each followed to its result.</summary>
public sealed class OnboardingRecoveryTests
{
    [Fact]
    public async Task SavedShortcutEndsInAFreshTestSession()
    {
        await using var app = new App(new KeyboardConfigurationReady(ShortcutBindingSet.Default, 1));
        // The sessions publish the committed configuration before they complete the capture; here it
        // reaches onboarding first every time.
        app.Store.Committing = async committed =>
        {
            app.Capabilities.SetConfigurationState(committed);
            // Holding the commit until onboarding shows the new configuration fixes the order that
            // the confirmation depends on.
            await app.UntilAsync(flow => flow.KeyboardCapability.Configuration == committed);
        };
        await app.ToShortcutStepAsync();
        // Capture starts only once onboarding's own test session is running and no command is in
        // flight.
        await app.UntilAsync(flow => flow is { IsBusy: false, ActiveSessionHandle: not null });
        Assert.Equal(OnboardingCommandResult.Accepted, await app.Coordinator.StartCaptureAsync());
        // The capture session replaces the test session as the one holding the keyboard.
        var capture = await app.UntilAsync(flow => flow is { IsBusy: false, ActiveSessionHandle.Mode: KeyboardInteractionMode.OnboardingCapture });
        var candidate = new ShortcutBinding([PhysicalModifier.LeftCtrl], VirtualKeys.Space);
        // Stands in for the user pressing Left Ctrl + Space during capture.
        Assert.True(app.Sessions.TryPublishProgress(capture.ActiveSessionHandle!.Value,
            new KeyboardSessionProgress(KeyboardSessionProgressKind.CandidateReady, candidate)));
        await app.UntilAsync(flow => flow.CaptureCandidate is not null);

        // Confirming commits the candidate; the test session that follows must freeze that
        // binding, not the earlier default.
        Assert.Equal(OnboardingCommandResult.Accepted, await app.Coordinator.ConfirmCaptureAsync());

        var test = await app.UntilAsync(flow => flow is { IsBusy: false, ActiveSessionHandle.Mode: KeyboardInteractionMode.OnboardingTest });
        Assert.Equal(candidate, test.FrozenBindingSnapshot!.Binding);
    }

    /// <summary>
    /// Denied access offers the privacy settings; a microphone that is only disabled offers the
    /// sound input settings.
    /// </summary>
    [Theory]
    [InlineData(true, OnboardingRecoveryAction.OpenPrivacySettings, SettingsDestination.MicrophonePrivacy)]
    [InlineData(false, OnboardingRecoveryAction.OpenSoundSettings, SettingsDestination.SoundInput)]
    public async Task PermissionsStepOpensTheSettingsItsBlockerOffers(
        bool accessDenied, OnboardingRecoveryAction offered, SettingsDestination opened)
    {
        await using var app = new App(new KeyboardConfigurationReady(ShortcutBindingSet.Default, 1), accessDenied
            ? new EnvironmentReadinessCoordinatorTests.FakeMicrophonePlatform(MicrophoneProbePlatformResult.AccessDenied())
            : new EnvironmentReadinessCoordinatorTests.FakeMicrophonePlatform(MicrophoneProbePlatformResult.Succeeded(5),
                new CaptureEndpointInfo("mic-1", "Microphone", CaptureEndpointState.Disabled)));
        await app.Coordinator.StartAsync(OnboardingEntrypoint.Startup);
        var blocked = await app.UntilAsync(flow => flow is { Step: OnboardingStep.Permissions, IsBusy: false, Blocker: not null });
        // Each blocker offers exactly one recovery action.
        Assert.Equal([offered], blocked.RecoveryActions);

        Assert.Equal(OnboardingCommandResult.Accepted, await app.Coordinator.RecoverOnboardingAsync(offered));

        // The settings open while the command is in flight, so the launcher is checked only once
        // the flow is no longer busy.
        await app.UntilAsync(flow => !flow.IsBusy);
        Assert.Equal(opened, app.Launcher.Opened);
    }

    [Fact]
    public async Task ResetDuringOnboardingsOwnTestSessionStartsAFreshTest()
    {
        await using var app = new App(new KeyboardConfigurationReady(ShortcutBindingSet.Default, 1));
        await app.ToShortcutStepAsync();
        // The first test session starts from document revision 1.
        await app.UntilAsync(flow => flow is { IsBusy: false, ActiveSessionHandle.StartingDocumentRevision: 1 });

        Assert.Equal(OnboardingCommandResult.Accepted, await app.Coordinator.ResetKeyboardSettingsAsync());

        // The reset's stored document (revision 2) is what the fresh test session starts from.
        await app.UntilAsync(flow => flow is { IsBusy: false, ActiveSessionHandle.StartingDocumentRevision: 2 });
    }

    [Fact]
    public async Task ShortcutStepOffersTheResetAndTheRestartTheKeyboardCallsFor()
    {
        // The stored configuration needs a reset, so the shortcut step is blocked from the start.
        await using var app = new App(new KeyboardConfigurationResetRequired(1));
        // Started here because this test needs the listener; the other tests leave the subsystem
        // stopped.
        await app.Subsystem.StartAsync(CancellationToken.None);
        await app.ToShortcutStepAsync();

        var blocked = await app.UntilAsync(flow => flow is { Step: OnboardingStep.ShortcutCheck, IsBusy: false, Blocker: not null });
        Assert.Equal(OnboardingFailureCode.ConfigurationResetRequired, blocked.Blocker!.FailureCode);
        Assert.Equal(OnboardingCommandResult.Accepted,
            await app.Coordinator.RecoverOnboardingAsync(OnboardingRecoveryAction.ResetKeyboardSettings));

        // The reset bindings start the listener, which keeps failing until its automatic retries are spent.
        blocked = await app.UntilAsync(flow => flow is { IsBusy: false, Blocker: not null, KeyboardCapability.Engine: KeyboardEngineUnavailable });
        Assert.Equal([OnboardingRecoveryAction.RestartKeyboardListener], blocked.RecoveryActions);
        // Set before the restart so that this start succeeds where the automatic retries failed.
        app.Listener.Starts = true;
        Assert.Equal(OnboardingCommandResult.Accepted,
            await app.Coordinator.RecoverOnboardingAsync(OnboardingRecoveryAction.RestartKeyboardListener));

        // The restarted listener clears the blocker and onboarding opens a fresh test session.
        await app.UntilAsync(flow => flow is { IsBusy: false, Blocker: null, ActiveSessionHandle.Mode: KeyboardInteractionMode.OnboardingTest });
    }

    /// <summary>
    /// The real keyboard, readiness and onboarding coordinators joined as the desktop joins them; the
    /// keyboard subsystem is started only where a test needs its listener.
    /// </summary>
    private sealed class App : IAsyncDisposable
    {
        private readonly RuntimeKeyboardDeliveryCoordinator _runtime;
        private readonly EnvironmentReadinessCoordinator _readiness;

        /// <summary>
        /// Listener and Launcher are set by their initializers before this body runs, so they are
        /// ready when passed below.
        /// </summary>
        public App(KeyboardConfigurationState configuration, IMicrophonePlatform? microphone = null)
        {
            Store = new FakeStore(configuration);
            Capabilities = new KeyboardCapabilityCoordinator(new KeyboardEngineAvailable(1), configuration);
            Sessions = new KeyboardInteractionSessionCoordinator(Capabilities, Store);
            _runtime = new RuntimeKeyboardDeliveryCoordinator(Capabilities);
            Subsystem = new KeyboardSubsystemCoordinator(Capabilities, Sessions, _runtime, Store, Listener, new FastTime());
            var eligibility = new KeyboardRuntimeEligibilityCoordinator(Capabilities);
            // Evaluated as signed out with onboarding not completed, the state the onboarding
            // coordinator starts from.
            eligibility.EvaluateInitial(authenticated: false, deviceOnboardingCompleted: false, applicationRunning: true);
            _readiness = new EnvironmentReadinessCoordinator(
                microphone ?? new EnvironmentReadinessCoordinatorTests.FakeMicrophonePlatform(MicrophoneProbePlatformResult.Succeeded(5)),
                new EnvironmentReadinessCoordinatorTests.FakePreferenceStore(), EnvironmentReadinessOptions.Default, Launcher);
            Coordinator = new OnboardingCoordinator(new OnboardingCoordinatorTests.FakeAuthentication(),
                new OnboardingCoordinatorTests.FakeCompletionStore(), _readiness, _readiness, Capabilities, Sessions, Subsystem,
                Sessions, eligibility);
        }

        public FakeStore Store { get; }
        public FakeListener Listener { get; } = new();
        public FakeLauncher Launcher { get; } = new();
        public KeyboardCapabilityCoordinator Capabilities { get; }
        public KeyboardInteractionSessionCoordinator Sessions { get; }
        public KeyboardSubsystemCoordinator Subsystem { get; }
        public OnboardingCoordinator Coordinator { get; }

        public async Task ToShortcutStepAsync()
        {
            await Coordinator.StartAsync(OnboardingEntrypoint.Startup);
            await UntilAsync(flow => flow is { Step: OnboardingStep.Permissions, Readiness: EnvironmentReadinessState.ReadyState });
            Assert.Equal(OnboardingCommandResult.Accepted, await Coordinator.ContinueAsync());
            await UntilAsync(flow => flow.Step == OnboardingStep.MicrophoneCheck);
            Assert.Equal(OnboardingCommandResult.Accepted, await Coordinator.ContinueAsync());
        }

        /// <summary>
        /// The cast holds because the condition passes only for an Onboarding state.
        /// </summary>
        public async Task<OnboardingFlowSnapshot> UntilAsync(Func<OnboardingFlowSnapshot, bool> condition) =>
            ((Onboarding)await OnboardingCoordinatorTests.UntilAsync(
                Coordinator, state => state is Onboarding onboarding && condition(onboarding.Flow))).Flow;

        /// <summary>
        /// Disposed in the reverse order of construction, so each coordinator goes before the ones
        /// it uses.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Coordinator.DisposeAsync();
            await Subsystem.DisposeAsync();
            await _runtime.DisposeAsync();
            _readiness.Dispose();
        }
    }

    private sealed class FakeStore(KeyboardConfigurationState loaded) : IKeyboardConfigurationStore
    {
        public Func<KeyboardConfigurationState, Task> Committing { get; set; } = _ => Task.CompletedTask;

        public Task<KeyboardConfigurationState> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(loaded);

        public async Task<KeyboardConfigurationCommitResult> CommitAsync(ShortcutBindingSet bindingSet, long expectedDocumentRevision, CancellationToken cancellationToken)
        {
            // The commit stores the next revision, e.g. 1 becomes 2.
            var committed = new KeyboardConfigurationReady(bindingSet, expectedDocumentRevision + 1);
            // Awaited before the result is returned, so the hook can hold the commit back.
            await Committing(committed);
            return new KeyboardConfigurationCommitResult(KeyboardConfigurationCommitKind.Committed, committed, KeyboardConfigurationApplyResult.Applied);
        }

        public Task<KeyboardConfigurationCommitResult> ResetToDefaultsAsync(long expectedDocumentRevision, CancellationToken cancellationToken) =>
            CommitAsync(ShortcutBindingSet.Default, expectedDocumentRevision, cancellationToken);

        public Task CompletePendingWritesAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>The keyboard helper: its hook fails to start until <see cref="Starts"/> is set.</summary>
    private sealed class FakeListener : IKeyboardPlatformListener
    {
        /// <summary>
        /// Volatile because the test sets it while the subsystem's retries read it on other
        /// threads.
        /// </summary>
        public volatile bool Starts;

        public Task RegisterLifecycleNotificationsAsync(IKeyboardPlatformLifecycleEventSink sink, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task<KeyboardPlatformStartResult> StartAsync(KeyboardPlatformControlSnapshot initialControl, IKeyboardPlatformEventSink sink, CancellationToken cancellationToken) =>
            Task.FromResult(new KeyboardPlatformStartResult(Starts, Starts ? null : EngineFailureCode.StartTimedOut));
        public bool TryUpdateControl(in KeyboardPlatformControlSnapshot control) => true;
        public Task<bool> PingAsync(long expectedEngineEpoch, CancellationToken cancellationToken) => Task.FromResult(true);
        public Task<KeyboardPlatformStopResult> StopAsync(long expectedEngineEpoch, TimeSpan cleanupTimeout, CancellationToken cancellationToken) =>
            Task.FromResult(new KeyboardPlatformStopResult(true));
        public Task UnregisterLifecycleNotificationsAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private sealed class FakeLauncher : ISystemSettingsLauncher
    {
        public SettingsDestination? Opened { get; private set; }

        public Task<OpenSystemSettingsResult> OpenAsync(SettingsDestination destination, CancellationToken cancellationToken)
        {
            Opened = destination;
            return Task.FromResult(OpenSystemSettingsResult.Opened());
        }
    }

    /// <summary>Runs the keyboard's retry delays a thousand times faster.</summary>
    private sealed class FastTime : TimeProvider
    {
        /// <summary>
        /// Only the due time shrinks, e.g. a 2 s retry delay fires after 2 ms; the period is left
        /// unchanged.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
            base.CreateTimer(callback, state, dueTime / 1000, period);
    }
}
