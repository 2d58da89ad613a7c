using Mivatro.Application;
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Tests.Application.Keyboard;

public sealed class KeyboardInteractionSessionCoordinatorTests
{
    /// <summary>
    /// Shared by every test; a finished session releases the keyboard, so the same request can
    /// begin again.
    /// </summary>
    private static readonly OnboardingTestRequest TestRequest = new(Guid.NewGuid(), Guid.NewGuid());

    [Fact]
    public async Task OnlyOneSessionOwnsTheKeyboardAtATime()
    {
        var (capabilities, sessions) = Create();

        var first = Assert.IsType<KeyboardSessionStarted>(await sessions.BeginOnboardingTestAsync(TestRequest, CancellationToken.None));
        // A different mode is refused while the test session holds the keyboard, and the refusal
        // names the holder's mode.
        var second = await sessions.BeginOnboardingCaptureAsync(new OnboardingCaptureRequest(Guid.NewGuid(), Guid.NewGuid()), CancellationToken.None);

        Assert.Equal(KeyboardInteractionMode.OnboardingTest, Assert.IsType<KeyboardSessionBusy>(second).ActiveMode);
        Assert.Equal(KeyboardInteractionMode.OnboardingTest, capabilities.Current.EffectiveMode);
        Assert.Equal(first.Session.Handle, sessions.ActiveHandle);
    }

    [Fact]
    public async Task PassedTestCompletesSessionAndReleasesTheKeyboard()
    {
        var (capabilities, sessions) = Create();
        var started = Assert.IsType<KeyboardSessionStarted>(await sessions.BeginOnboardingTestAsync(TestRequest, CancellationToken.None));
        var gesture = Guid.NewGuid();

        // An empty gesture id is refused and leaves the session open, so the following call with a
        // real gesture still completes it.
        Assert.False(sessions.CompleteTest(started.Session.Handle, Guid.Empty));
        Assert.True(sessions.CompleteTest(started.Session.Handle, gesture));

        var passed = Assert.IsType<KeyboardTestPassed>(await started.Session.Completion);
        Assert.Equal(gesture, passed.GestureId);
        Assert.Null(sessions.ActiveHandle);
        Assert.NotEqual(KeyboardInteractionMode.OnboardingTest, capabilities.Current.EffectiveMode);
        // Once released, the keyboard accepts a new session.
        Assert.IsType<KeyboardSessionStarted>(await sessions.BeginOnboardingTestAsync(TestRequest, CancellationToken.None));
    }

    [Fact]
    public async Task CancelledSessionCannotBeCompletedAfterwards()
    {
        var (_, sessions) = Create();
        var started = Assert.IsType<KeyboardSessionStarted>(await sessions.BeginOnboardingTestAsync(TestRequest, CancellationToken.None));

        Assert.True(sessions.CancelSession(started.Session.Handle));

        Assert.IsType<KeyboardSessionCancelled>(await started.Session.Completion);
        // After cancelling, the handle no longer completes, so a late gesture cannot turn a
        // cancelled session into a pass.
        Assert.False(sessions.CompleteTest(started.Session.Handle, Guid.NewGuid()));
    }

    [Fact]
    public async Task SessionIsRefusedWhileTheKeyboardEngineIsUnavailable()
    {
        var (capabilities, sessions) = Create();
        // With the engine unavailable, begin is refused and the keyboard is not taken.
        capabilities.SetEngineState(new KeyboardEngineUnavailable(1, EngineFailureCode.HookInstallFailed, KeyboardRecoveryAction.UserRetry));

        var result = await sessions.BeginOnboardingTestAsync(TestRequest, CancellationToken.None);

        Assert.Equal(EngineFailureCode.HookInstallFailed, Assert.IsType<KeyboardSessionEngineUnavailable>(result).Failure);
        Assert.Null(sessions.ActiveHandle);
    }

    internal static (KeyboardCapabilityCoordinator, KeyboardInteractionSessionCoordinator) Create()
    {
        // Starts with the engine available and the default bindings at document revision 1.
        var capabilities = new KeyboardCapabilityCoordinator(
            new KeyboardEngineAvailable(1),
            new KeyboardConfigurationReady(ShortcutBindingSet.Default, 1));
        return (capabilities, new KeyboardInteractionSessionCoordinator(capabilities, new FakeConfigurationStore()));
    }

    internal sealed class FakeConfigurationStore : IKeyboardConfigurationStore
    {
        public Task<KeyboardConfigurationState> LoadAsync(CancellationToken cancellationToken) =>
            Task.FromResult<KeyboardConfigurationState>(new KeyboardConfigurationReady(ShortcutBindingSet.Default, 1));

        /// <summary>
        /// Every commit succeeds and stores the next revision, so an expected revision of 1 yields
        /// revision 2.
        /// </summary>
        public Task<KeyboardConfigurationCommitResult> CommitAsync(ShortcutBindingSet bindingSet, long expectedDocumentRevision, CancellationToken cancellationToken) =>
            Task.FromResult(new KeyboardConfigurationCommitResult(KeyboardConfigurationCommitKind.Committed,
                new KeyboardConfigurationReady(bindingSet, expectedDocumentRevision + 1), KeyboardConfigurationApplyResult.Applied));

        /// <summary>
        /// A reset is the same commit with the default bindings.
        /// </summary>
        public Task<KeyboardConfigurationCommitResult> ResetToDefaultsAsync(long expectedDocumentRevision, CancellationToken cancellationToken) =>
            CommitAsync(ShortcutBindingSet.Default, expectedDocumentRevision, cancellationToken);

        public Task CompletePendingWritesAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
