using Mivatro.Application;
using Mivatro.HostStandIns;
using Mivatro.Windows.Platform;

namespace Mivatro.Tests.Platform;

/// <summary>The cues and the output mute around a capture of the stand-in microphone follow the audio preferences.</summary>
public sealed class VoiceInputAudioEffectsTests
{
    [Fact]
    public async Task WithSoundsOffAndMuteOnTheOutputIsMutedForTheCaptureAndNoCuePlays()
    {
        // Sounds are off and muting is on, so only the mute and its restore can be logged.
        var effects = new Effects(new VoiceInputAudioPreferences(InteractionSoundsEnabled: false, MuteDuringVoiceInput: true));
        // One object serves as preferences provider, sound player and muter, so every call lands
        // in one ordered log.
        var factory = new WindowsVoiceInputAudioEffectsFactory.EffectsCaptureFactory(new MicrophoneStandIn(), effects, effects, effects);
        var identity = new VoiceCaptureIdentity(new VoiceOperationIdentity(new VoiceAttemptId(Guid.NewGuid()), 1,
            new AuthenticationAccountBinding("user-1", 1, CancellationToken.None)), Guid.NewGuid(), 1);
        var open = await factory.OpenAsync(new VoiceCaptureOpenRequest(identity, EffectiveCaptureTarget.SystemDefault(MicrophoneStandIn.DeviceId)),
            (_, _) => ValueTask.CompletedTask, CancellationToken.None);

        // Activating feedback plays no cue because sounds are off.
        open.Session!.ActivateInteractionFeedback();
        await open.Session.StopAsync(CancellationToken.None);

        // The mute is lifted when the capture stops, and no cue name appears between the two
        // entries.
        Assert.Equal(["muted", "restored"], effects.Log);
    }

    private sealed class Effects(VoiceInputAudioPreferences preferences)
        : IVoiceInputAudioPreferencesProvider, IInteractionSoundPlayer, IOutputAudioMuter, IOutputAudioMuteLease
    {
        public List<string> Log { get; } = [];

        public Task<VoiceInputAudioPreferences> GetForNewAttemptAsync(CancellationToken cancellationToken) => Task.FromResult(preferences);

        public Task PlayAsync(VoiceInputInteractionSound sound, CancellationToken cancellationToken = default)
        {
            Log.Add(sound.ToString());
            return Task.CompletedTask;
        }

        public Task<IOutputAudioMuteLease> BeginMuteDefaultOutputAsync(CancellationToken cancellationToken = default)
        {
            Log.Add("muted");
            // The lease is the same object, so its restore is logged into the same list.
            return Task.FromResult<IOutputAudioMuteLease>(this);
        }

        public Task RestoreAsync()
        {
            Log.Add("restored");
            return Task.CompletedTask;
        }
    }
}
