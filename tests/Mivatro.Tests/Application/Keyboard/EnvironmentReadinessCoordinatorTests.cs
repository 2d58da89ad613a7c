using Mivatro.Application;

namespace Mivatro.Tests.Application.Keyboard;

/// <summary>
/// Each test drives the real coordinator against the fakes below, so probe counts and saved
/// preferences show what the coordinator did.
/// </summary>
public sealed class EnvironmentReadinessCoordinatorTests
{
    [Fact]
    public async Task GrantsLeaseForTheProbedMicrophone()
    {
        var platform = new FakeMicrophonePlatform(MicrophoneProbePlatformResult.Succeeded(7));
        IVoiceReadinessGate gate = Create(platform);

        var result = await gate.AcquireAsync(CancellationToken.None);

        Assert.Equal(AcquireVoiceReadinessResultKind.Granted, result.Kind);
        Assert.Equal(EffectiveCaptureTarget.SystemDefault("mic-1"), result.Lease!.EffectiveCaptureTarget);
        Assert.Equal(FullCheckReason.VoicePreflight,
            Assert.IsType<EnvironmentReadinessState.ReadyState>(((IEnvironmentReadinessStateSource)gate).Current).Snapshot.CheckReason);
    }

    [Fact]
    public async Task BlocksAttemptWhenMicrophoneAccessIsDenied()
    {
        IVoiceReadinessGate gate = Create(new FakeMicrophonePlatform(MicrophoneProbePlatformResult.AccessDenied()));

        var result = await gate.AcquireAsync(CancellationToken.None);

        Assert.Equal(AcquireVoiceReadinessResultKind.Blocked, result.Kind);
        Assert.Equal(ReadinessBlocker.AccessDenied, result.PrimaryBlocker);
        Assert.Null(result.Lease);
    }

    [Fact]
    public async Task BlocksAttemptWhenNoMicrophoneIsActive()
    {
        var platform = new FakeMicrophonePlatform(MicrophoneProbePlatformResult.Succeeded(7),
            new CaptureEndpointInfo("mic-1", "Microphone", CaptureEndpointState.Disabled));
        IVoiceReadinessGate gate = Create(platform);

        var result = await gate.AcquireAsync(CancellationToken.None);

        Assert.Equal(AcquireVoiceReadinessResultKind.Blocked, result.Kind);
        Assert.Equal(ReadinessBlocker.DevicesUnavailable, result.PrimaryBlocker);
        // The disabled endpoint blocks the attempt before anything is probed, so the probe count
        // stays at zero.
        Assert.Equal(0, platform.Probes);
    }

    [Fact]
    public async Task RuntimeFailureInvalidatesLeaseAndForcesANewCheck()
    {
        var platform = new FakeMicrophonePlatform(MicrophoneProbePlatformResult.Succeeded(7));
        IVoiceReadinessGate gate = Create(platform);
        var lease = (await gate.AcquireAsync(CancellationToken.None)).Lease!;
        // A second acquire while the state is ready reuses it without probing again, which the
        // count of one below confirms.
        await gate.AcquireAsync(CancellationToken.None);
        Assert.Equal(1, platform.Probes);

        await gate.ReportRuntimeCapabilityFailureAsync(lease.LeaseId, RuntimeCapabilityFailure.DeviceBusy, CancellationToken.None);
        // The result is swapped only after the failure report, so the forced re-check is the probe
        // that sees the busy device.
        platform.Result = MicrophoneProbePlatformResult.Unavailable(ProbeUnavailableReason.DeviceBusy);
        var next = await gate.AcquireAsync(CancellationToken.None);

        Assert.True(lease.InvalidatedToken.IsCancellationRequested);
        Assert.Equal(2, platform.Probes);
        Assert.Equal(ReadinessBlocker.ProbeUnavailable, next.PrimaryBlocker);
    }

    [Fact]
    public async Task CommitsProbedPreferenceOnlyForTheCurrentRevision()
    {
        var preferences = new FakePreferenceStore();
        var coordinator = Create(new FakeMicrophonePlatform(MicrophoneProbePlatformResult.Succeeded(3)), preferences);
        var check = await coordinator.RunFullCheckAsync(FullCheckReason.CandidateSelection,
            MicrophoneProbeTarget.Endpoint("mic-1"), CancellationToken.None);

        // A revision one below the check's stands for a check that has since been superseded; it
        // must be refused without saving.
        var stale = await coordinator.CommitProbedPreferenceAsync(check.Revision!.Value - 1, CancellationToken.None);
        var committed = await coordinator.CommitProbedPreferenceAsync(check.Revision.Value, CancellationToken.None);

        Assert.Equal(CommitProbedPreferenceResultKind.StaleRevision, stale.Kind);
        Assert.Equal(CommitProbedPreferenceResultKind.Committed, committed.Kind);
        Assert.Equal(MicrophoneSelection.Endpoint("mic-1"), preferences.Saved);
    }

    internal static EnvironmentReadinessCoordinator Create(IMicrophonePlatform platform, FakePreferenceStore? preferences = null) =>
        new(platform, preferences ?? new FakePreferenceStore(), EnvironmentReadinessOptions.Default);

    internal sealed class FakeMicrophonePlatform(MicrophoneProbePlatformResult result, params CaptureEndpointInfo[] endpoints) : IMicrophonePlatform
    {
        /// <summary>
        /// With no endpoints given, one active "mic-1" is used, matching the default id that
        /// enumeration reports.
        /// </summary>
        private readonly CaptureEndpointInfo[] _endpoints =
            endpoints.Length > 0 ? endpoints : [new CaptureEndpointInfo("mic-1", "Microphone", CaptureEndpointState.Active)];

        public MicrophoneProbePlatformResult Result { get; set; } = result;
        public int Probes { get; private set; }

        public Task<CaptureDeviceEnumerationResult> EnumerateCaptureDevicesAsync(CancellationToken cancellationToken) =>
            Task.FromResult(CaptureDeviceEnumerationResult.Succeeded(_endpoints, "mic-1"));

        public Task<MicrophoneProbePlatformResult> ProbeAsync(EffectiveCaptureTarget target, MicrophoneProbeTimingPolicy timingPolicy, CancellationToken cancellationToken)
        {
            // Counted so a test can tell a fresh check from a reused ready state.
            Probes++;
            return Task.FromResult(Result);
        }
    }

    internal sealed class FakePreferenceStore : IMicrophonePreferenceStore
    {
        public MicrophoneSelection? Saved { get; private set; }

        /// <summary>
        /// Until something is saved, loading returns the system default selection.
        /// </summary>
        public Task<MicrophoneSelection> LoadAsync(CancellationToken cancellationToken) =>
            Task.FromResult(Saved ?? MicrophoneSelection.SystemDefault());

        public Task<MicrophonePreferenceWriteResult> SaveAsync(MicrophoneSelection selection, CancellationToken cancellationToken)
        {
            Saved = selection;
            return Task.FromResult(MicrophonePreferenceWriteResult.Written());
        }
    }
}
