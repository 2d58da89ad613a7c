using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Mivatro.Application;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Tests.Application.Keyboard;

public sealed class OnboardingCoordinatorTests
{
    /// <summary>
    /// Upper bound for every wait below, so a state that never arrives fails the test instead of
    /// hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task NewUserAdvancesThroughEveryStepIntoTheMainWindow()
    {
        var completion = new FakeCompletionStore();
        var (capabilities, sessions) = KeyboardInteractionSessionCoordinatorTests.Create();
        await using var runtime = new RuntimeKeyboardDeliveryCoordinator(capabilities);
        await using var subsystem = new KeyboardSubsystemCoordinator(
            capabilities, sessions, runtime, new KeyboardInteractionSessionCoordinatorTests.FakeConfigurationStore(), new UnusedListener());
        using var readiness = EnvironmentReadinessCoordinatorTests.Create(
            new EnvironmentReadinessCoordinatorTests.FakeMicrophonePlatform(MicrophoneProbePlatformResult.Succeeded(5)));
        // The readiness and session coordinators are each passed twice, as each fills two of the
        // onboarding coordinator's dependencies.
        await using var onboarding = new OnboardingCoordinator(
            new FakeAuthentication(), completion, readiness, readiness, capabilities, sessions, subsystem, sessions);

        await onboarding.StartAsync(OnboardingEntrypoint.Startup);
        // Continue is sent only after the readiness check has settled on the permissions step.
        await UntilAsync(onboarding, state => state is Onboarding { Flow: { Step: OnboardingStep.Permissions, Readiness: EnvironmentReadinessState.ReadyState } });
        Assert.Equal(OnboardingCommandResult.Accepted, await onboarding.ContinueAsync());
        await UntilAsync(onboarding, state => state is Onboarding { Flow.Step: OnboardingStep.MicrophoneCheck });
        Assert.Equal(OnboardingCommandResult.Accepted, await onboarding.ContinueAsync());

        // The shortcut step opens the keyboard test; pressing the shortcut passes it.
        var test = await UntilAsync(onboarding, state => state is Onboarding { Flow: { Step: OnboardingStep.ShortcutCheck, ActiveSessionHandle: not null } });
        var handle = ((Onboarding)test).Flow.ActiveSessionHandle!.Value;
        Assert.Equal(KeyboardInteractionMode.OnboardingTest, handle.Mode);
        Assert.True(sessions.CompleteTest(handle, Guid.NewGuid()));
        // The pass must show in the flow before Continue, which otherwise has no passed test to
        // move on from.
        await UntilAsync(onboarding, state => state is Onboarding { Flow.HasPassed: true });
        Assert.Equal(OnboardingCommandResult.Accepted, await onboarding.ContinueAsync());

        await UntilAsync(onboarding, state => state is Main);
        // Reaching the main window goes through marking this device's onboarding as completed.
        Assert.True(completion.Marked);
    }

    [Fact]
    public async Task PermissionsStepHoldsWhileMicrophoneAccessIsDenied()
    {
        var (capabilities, sessions) = KeyboardInteractionSessionCoordinatorTests.Create();
        await using var runtime = new RuntimeKeyboardDeliveryCoordinator(capabilities);
        await using var subsystem = new KeyboardSubsystemCoordinator(
            capabilities, sessions, runtime, new KeyboardInteractionSessionCoordinatorTests.FakeConfigurationStore(), new UnusedListener());
        using var readiness = EnvironmentReadinessCoordinatorTests.Create(
            new EnvironmentReadinessCoordinatorTests.FakeMicrophonePlatform(MicrophoneProbePlatformResult.AccessDenied()));
        await using var onboarding = new OnboardingCoordinator(
            new FakeAuthentication(), new FakeCompletionStore(), readiness, readiness, capabilities, sessions, subsystem, sessions);

        await onboarding.StartAsync(OnboardingEntrypoint.Startup);
        // The check still settles into a ready state when access is denied; it is the denial it
        // carries that rejects Continue.
        await UntilAsync(onboarding, state => state is Onboarding { Flow: { Step: OnboardingStep.Permissions, Readiness: EnvironmentReadinessState.ReadyState } });

        Assert.Equal(OnboardingCommandResult.RejectedUnavailable, await onboarding.ContinueAsync());
        Assert.Equal(OnboardingStep.Permissions, Assert.IsType<Onboarding>(onboarding.Current).Flow.Step);
    }

    internal static async Task<AppRootState> UntilAsync(OnboardingCoordinator coordinator, Func<AppRootState, bool> condition)
    {
        // Polls every 10 ms; when the timeout fires, the delay throws, so an unmet condition ends
        // the test within Wait.
        using var timeout = new CancellationTokenSource(Wait);
        while (!condition(coordinator.Current)) await Task.Delay(10, timeout.Token);
        return coordinator.Current;
    }

    internal sealed class FakeAuthentication : IAuthenticationService
    {
        /// <summary>
        /// The session never expires, so no refresh is needed during a test.
        /// </summary>
        private static readonly AuthenticationSession Session = new(
            new AuthenticatedUser("user-1", "user@example.com", "User", null, "en", "UTC", null, null, UserAuthenticationProvider.Email, true),
            "access", "refresh", DateTimeOffset.MaxValue);

        public Task<AuthenticationSession?> GetCurrentSessionAsync(CancellationToken cancellationToken) =>
            Task.FromResult<AuthenticationSession?>(Session);

        /// <summary>
        /// The user is already signed in, so the browser sign-in is never reached.
        /// </summary>
        public Task<AuthenticationResult> AuthenticateInBrowserAsync(AuthenticationProvider provider, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public Task SignOutAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    internal sealed class FakeCompletionStore : IDeviceOnboardingCompletionStore
    {
        /// <summary>
        /// Unbounded, so TryWrite in MarkCompletedAsync always succeeds.
        /// </summary>
        private readonly Channel<DeviceOnboardingCompletionState> _changes = Channel.CreateUnbounded<DeviceOnboardingCompletionState>();

        public bool Marked { get; private set; }

        public DeviceOnboardingCompletionState Current { get; private set; } = DeviceOnboardingCompletionState.Available(
            new DeviceOnboardingCompletionSnapshot(false, 1, entryKind: DeviceOnboardingEntryKind.FirstRun));

        /// <summary>
        /// Yields the current state first, then each change written after it.
        /// </summary>
        public async IAsyncEnumerable<DeviceOnboardingCompletionState> WatchAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            yield return Current;
            await foreach (var state in _changes.Reader.ReadAllAsync(cancellationToken)) yield return state;
        }

        public Task LoadAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task<DeviceOnboardingCompletionCommitResult> MarkCompletedAsync(CancellationToken cancellationToken)
        {
            Marked = true;
            // The completed state carries revision 2, matching the commit result returned below.
            Current = DeviceOnboardingCompletionState.Available(new DeviceOnboardingCompletionSnapshot(true, 2));
            _changes.Writer.TryWrite(Current);
            return Task.FromResult(DeviceOnboardingCompletionCommitResult.Committed(2, true));
        }
    }

    /// <summary>The engine is already available in these tests, so the listener is never started.</summary>
    private sealed class UnusedListener : IKeyboardPlatformListener
    {
        public Task RegisterLifecycleNotificationsAsync(IKeyboardPlatformLifecycleEventSink sink, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task<KeyboardPlatformStartResult> StartAsync(KeyboardPlatformControlSnapshot initialControl, IKeyboardPlatformEventSink sink, CancellationToken cancellationToken) => throw new NotSupportedException();
        public bool TryUpdateControl(in KeyboardPlatformControlSnapshot control) => true;
        public Task<bool> PingAsync(long expectedEngineEpoch, CancellationToken cancellationToken) => Task.FromResult(true);
        public Task<KeyboardPlatformStopResult> StopAsync(long expectedEngineEpoch, TimeSpan cleanupTimeout, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task UnregisterLifecycleNotificationsAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
