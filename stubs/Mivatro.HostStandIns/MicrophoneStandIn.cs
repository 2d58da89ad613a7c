// Stand-in for the Windows microphone (WASAPI: Mivatro.Windows.Platform's NAudioMicrophonePlatform and NAudioVoiceCaptureAdapter),
// which can't run here. Its one device "hears" the given canonical PCM (16 kHz mono 16-bit little-endian) and
// publishes it as the real capture does: 20 ms chunks, each with its level, and a stop event at the end.
using System.Buffers.Binary;
using Mivatro.Application;

namespace Mivatro.HostStandIns;

public sealed class MicrophoneStandIn : IMicrophonePlatform, IVoiceCaptureFactory
{
    public const string DeviceId = "standin-microphone";
    private const int SampleRate = 16000;
    private const int ChunkBytes = 640;
    private static readonly TimeSpan ChunkPace = TimeSpan.FromMilliseconds(5);

    /// <summary>When false the microphone is unplugged: none is listed, and probe and open fail.</summary>
    public bool Available { get; set; } = true;

    /// <summary>What the microphone hears in each capture, in canonical PCM.</summary>
    public byte[] Pcm { get; set; } = [];

    /// <summary>A sine tone at 30% of full scale, in canonical PCM.</summary>
    public static byte[] Tone(TimeSpan duration, double frequency = 440)
    {
        var pcm = new byte[(int)(duration.TotalSeconds * SampleRate) * 2];
        for (var index = 0; index < pcm.Length / 2; index++)
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(index * 2),
                (short)(0.3 * short.MaxValue * Math.Sin(2 * Math.PI * frequency * index / SampleRate)));
        return pcm;
    }

    public Task<CaptureDeviceEnumerationResult> EnumerateCaptureDevicesAsync(CancellationToken cancellationToken) =>
        Task.Run(() => Available
            ? CaptureDeviceEnumerationResult.Succeeded([new CaptureEndpointInfo(DeviceId, "Stand-in microphone", CaptureEndpointState.Active)], DeviceId)
            : CaptureDeviceEnumerationResult.Succeeded([], null), cancellationToken);

    /// <summary>
    /// Like the real probe of an endpoint that is not active, an absent microphone answers Unavailable(EndpointInactive).
    /// </summary>
    public Task<MicrophoneProbePlatformResult> ProbeAsync(
        EffectiveCaptureTarget target,
        MicrophoneProbeTimingPolicy timingPolicy,
        CancellationToken cancellationToken) =>
        Task.Run(() => Available && target.EndpointId == DeviceId
            ? MicrophoneProbePlatformResult.Succeeded(Math.Clamp((int)Math.Round(Level(Pcm) * 14, MidpointRounding.AwayFromZero), 0, 14))
            : MicrophoneProbePlatformResult.Unavailable(ProbeUnavailableReason.EndpointInactive), cancellationToken);

    /// <summary>
    /// An absent microphone fails as WASAPI's AUDCLNT_E_DEVICE_INVALIDATED maps in the real adapter.
    /// </summary>
    public Task<VoiceCaptureOpenResult> OpenAsync(
        VoiceCaptureOpenRequest request,
        Func<VoiceCaptureEvent, CancellationToken, ValueTask> publishEventAsync,
        CancellationToken cancellationToken) =>
        Task.Run(() => Available && request.CaptureTarget.EndpointId == DeviceId
            ? VoiceCaptureOpenResult.Success(new Session(request.Identity, Pcm, publishEventAsync))
            : VoiceCaptureOpenResult.Failed(VoiceCaptureDiagnosticCode.DeviceInvalidated, RuntimeCapabilityFailure.DeviceInvalidated),
            cancellationToken);

    /// <summary>
    /// RMS of the canonical samples, 0 for silence and 1 for full scale.
    /// </summary>
    private static double Level(ReadOnlySpan<byte> pcm)
    {
        double sum = 0;
        var samples = pcm.Length / 2;
        for (var index = 0; index < samples; index++)
        {
            var value = BinaryPrimitives.ReadInt16LittleEndian(pcm[(index * 2)..]) / 32768d;
            sum += value * value;
        }
        return samples == 0 ? 0 : Math.Min(1, Math.Sqrt(sum / samples));
    }

    private sealed class Session : IVoiceCaptureSession
    {
        private readonly CancellationTokenSource _stop = new();
        private readonly Task _pump;

        public Session(VoiceCaptureIdentity identity, byte[] pcm, Func<VoiceCaptureEvent, CancellationToken, ValueTask> publish)
        {
            Identity = identity;
            _pump = Task.Run(() => PumpAsync(pcm, publish));
        }

        public VoiceCaptureIdentity Identity { get; }

        /// <summary>
        /// Completes once every event published before the stop, and the stop event, have been published.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            _stop.Cancel();
            return _pump.WaitAsync(cancellationToken);
        }

        public async ValueTask DisposeAsync()
        {
            _stop.Cancel();
            await _pump.ConfigureAwait(false);
        }

        private async Task PumpAsync(byte[] pcm, Func<VoiceCaptureEvent, CancellationToken, ValueTask> publish)
        {
            var length = pcm.Length & ~1;
            for (var offset = 0; offset < length && !_stop.IsCancellationRequested; offset += ChunkBytes)
            {
                var chunk = pcm[offset..Math.Min(offset + ChunkBytes, length)];
                await publish(new VoiceCapturePcmEvent(Identity, chunk), CancellationToken.None).ConfigureAwait(false);
                await publish(new VoiceCaptureLevelEvent(Identity, Level(chunk)), CancellationToken.None).ConfigureAwait(false);
                await Task.Delay(ChunkPace, _stop.Token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
            await Task.Delay(Timeout.Infinite, _stop.Token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            await publish(new VoiceCaptureStoppedEvent(Identity), CancellationToken.None).ConfigureAwait(false);
        }
    }
}
