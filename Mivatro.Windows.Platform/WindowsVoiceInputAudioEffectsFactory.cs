using Mivatro.Application;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Adds the audio effects around dictation capture: once interaction feedback is activated, a
/// start cue plays when interaction sounds are on and the default output is muted when muting
/// during voice input is on, so playback does not bleed into the microphone; stopping restores
/// the output and plays the stop cue.
/// </summary>
public static class WindowsVoiceInputAudioEffectsFactory
{
    public static IVoiceCaptureFactory Create(IVoiceCaptureFactory capture, IVoiceInputAudioPreferencesProvider preferences) =>
        new EffectsCaptureFactory(capture, preferences, new NAudioInteractionSoundPlayer(), new NAudioOutputAudioMuter());

    internal sealed class EffectsCaptureFactory(
        IVoiceCaptureFactory capture,
        IVoiceInputAudioPreferencesProvider preferences,
        IInteractionSoundPlayer sounds,
        IOutputAudioMuter muter) : IVoiceCaptureFactory
    {
        public async Task<VoiceCaptureOpenResult> OpenAsync(
            VoiceCaptureOpenRequest request,
            Func<VoiceCaptureEvent, CancellationToken, ValueTask> publishEventAsync,
            CancellationToken cancellationToken)
        {
            // Preferences are read once, before opening, and kept by the session, so a change
            // during capture applies from the next attempt.
            var audio = await preferences.GetForNewAttemptAsync(cancellationToken).ConfigureAwait(false);
            var result = await capture.OpenAsync(request, publishEventAsync, cancellationToken).ConfigureAwait(false);
            return result.Session is { } session ? VoiceCaptureOpenResult.Success(new Session(session, sounds, muter, audio)) : result;
        }
    }

    private sealed class Session(IVoiceCaptureSession inner, IInteractionSoundPlayer sounds, IOutputAudioMuter muter, VoiceInputAudioPreferences audio) : IVoiceCaptureSession
    {
        /// <summary>
        /// Null until feedback is first activated; it holds the start task itself, so ending can
        /// await a mute still in progress.
        /// </summary>
        private Task<IOutputAudioMuteLease?>? _mute;
        /// <summary>
        /// Set to 1 by the first of StopAsync and DisposeAsync, so the restore and the stop cue
        /// happen once.
        /// </summary>
        private int _ended;

        public VoiceCaptureIdentity Identity => inner.Identity;

        public void ActivateInteractionFeedback()
        {
            inner.ActivateInteractionFeedback();
            if (Volatile.Read(ref _mute) is null) Interlocked.CompareExchange(ref _mute, StartAsync(), null);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            await inner.StopAsync(cancellationToken).ConfigureAwait(false);
            await EndAsync().ConfigureAwait(false);
        }

        public async ValueTask DisposeAsync()
        {
            await inner.DisposeAsync().ConfigureAwait(false);
            await EndAsync().ConfigureAwait(false);
        }

        private async Task<IOutputAudioMuteLease?> StartAsync()
        {
            // The start cue is awaited before muting; muting first would silence the cue on the
            // default output.
            if (audio.InteractionSoundsEnabled) await Quietly(() => sounds.PlayAsync(VoiceInputInteractionSound.CaptureStarted)).ConfigureAwait(false);
            if (!audio.MuteDuringVoiceInput) return null;
            // On these errors capture goes on unmuted; other exceptions fault the stored task and
            // surface when the session ends.
            try { return await muter.BeginMuteDefaultOutputAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException) { return null; }
        }

        private async Task EndAsync()
        {
            if (Interlocked.Exchange(ref _ended, 1) != 0 || Volatile.Read(ref _mute) is not { } mute) return;
            // Unmuting comes before the stop cue so the cue is heard.
            if (await mute.ConfigureAwait(false) is { } lease) await Quietly(lease.RestoreAsync).ConfigureAwait(false);
            if (audio.InteractionSoundsEnabled) await Quietly(() => sounds.PlayAsync(VoiceInputInteractionSound.CaptureStopped)).ConfigureAwait(false);
        }

        /// <summary>
        /// Audio errors are swallowed so a failing device never fails stopping or disposing
        /// capture; other exceptions still propagate.
        /// </summary>
        private static async Task Quietly(Func<Task> effect)
        {
            try { await effect().ConfigureAwait(false); }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException or NAudio.MmException) { }
        }
    }
}

/// <summary>
/// Plays short generated tones: a higher one when capture starts, a lower one when it stops.
/// </summary>
internal sealed class NAudioInteractionSoundPlayer : IInteractionSoundPlayer
{
    public async Task PlayAsync(VoiceInputInteractionSound sound, CancellationToken cancellationToken = default)
    {
        var format = new WaveFormat(CanonicalVoicePcmFormat.SampleRate, CanonicalVoicePcmFormat.BitsPerSample, CanonicalVoicePcmFormat.Channels);
        var frequency = sound == VoiceInputInteractionSound.CaptureStarted ? 880d : 660d;
        // 80 ms of samples; at 16,000 Hz that is 1,280.
        var samples = CanonicalVoicePcmFormat.SampleRate * 80 / 1000;
        // Two bytes per sample, which holds only while the canonical format is 16-bit mono.
        var pcm = new byte[samples * 2];
        for (var index = 0; index < samples; index++)
        {
            // A quarter-volume sine with a linear fade-out, so the cue ends without a click.
            var value = (short)(Math.Sin(2 * Math.PI * frequency * index / CanonicalVoicePcmFormat.SampleRate) * 8192 * (samples - index) / samples);
            pcm[index * 2] = (byte)value;
            pcm[index * 2 + 1] = (byte)(value >> 8);
        }
        using var output = new WasapiOut(AudioClientShareMode.Shared, 50);
        // Continuations run asynchronously, so the rest of this method, disposal included, does
        // not run inline on the thread raising PlaybackStopped.
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        output.PlaybackStopped += (_, _) => finished.TrySetResult();
        output.Init(new RawSourceWaveStream(new MemoryStream(pcm), format));
        output.Play();
        await finished.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Mutes the default render endpoint; the lease unmutes it only if it was not muted before.
/// </summary>
internal sealed class NAudioOutputAudioMuter : IOutputAudioMuter
{
    public Task<IOutputAudioMuteLease> BeginMuteDefaultOutputAsync(CancellationToken cancellationToken = default) => Task.Run<IOutputAudioMuteLease>(() =>
    {
        using var enumerator = new MMDeviceEnumerator();
        var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        // The prior state is kept so that restoring leaves a mute the user set in place.
        var wasMuted = device.AudioEndpointVolume.Mute;
        if (!wasMuted) device.AudioEndpointVolume.Mute = true;
        return new Lease(device, wasMuted);
    }, cancellationToken);

    private sealed class Lease(MMDevice device, bool wasMuted) : IOutputAudioMuteLease
    {
        public Task RestoreAsync() => Task.Run(() =>
        {
            using (device)
            {
                if (!wasMuted) device.AudioEndpointVolume.Mute = false;
            }
        });
    }
}
