using System.Buffers.Binary;
using System.Threading.Channels;
using Mivatro.Application;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Dictation capture over WASAPI: the endpoint's audio is converted to the canonical PCM of
/// CanonicalVoicePcmFormat (16 kHz mono 16-bit) and published, with a level, in capture order.
/// </summary>
public sealed class NAudioVoiceCaptureAdapter : IPcmCapturePlatform, IVoiceCaptureFactory
{
    private readonly IVoiceCaptureBackendSessionFactory _sessions;
    private readonly ICanonicalPcmConverterFactory _converters;

    public NAudioVoiceCaptureAdapter()
        : this(new NAudioVoiceCaptureBackendSessionFactory(), new CanonicalPcmConverterFactory())
    {
    }

    internal NAudioVoiceCaptureAdapter(IVoiceCaptureBackendSessionFactory sessions, ICanonicalPcmConverterFactory converters)
    {
        _sessions = sessions;
        _converters = converters;
    }

    public IPcmCaptureBackend CreateBackend(string endpointId, Action<ReadOnlyMemory<byte>> onData, Action<Exception> onStopped) =>
        _sessions.Create(endpointId, onData, onStopped);

    public ICanonicalPcmConverter CreateConverter(IPcmCaptureBackend backend) =>
        _converters.Create(((IVoiceCaptureBackendSession)backend).WaveFormat);

    public VoiceCaptureFailure MapFailure(Exception exception) => WindowsAudioFailureClassifier.Classify(exception) switch
    {
        WindowsAudioFailure.AccessDenied => new(VoiceCaptureDiagnosticCode.AccessDenied, RuntimeCapabilityFailure.AccessDenied),
        WindowsAudioFailure.DeviceBusy => new(VoiceCaptureDiagnosticCode.DeviceBusy, RuntimeCapabilityFailure.DeviceBusy),
        WindowsAudioFailure.DeviceInvalidated => new(VoiceCaptureDiagnosticCode.DeviceInvalidated, RuntimeCapabilityFailure.DeviceInvalidated),
        WindowsAudioFailure.AudioServiceUnavailable => new(VoiceCaptureDiagnosticCode.AudioServiceUnavailable, RuntimeCapabilityFailure.AudioServiceUnavailable),
        WindowsAudioFailure.UnsupportedFormat => new(VoiceCaptureDiagnosticCode.UnsupportedFormat, RuntimeCapabilityFailure.UnsupportedFormat),
        WindowsAudioFailure.EndpointInitializationFailed => new(VoiceCaptureDiagnosticCode.EndpointInitializationFailed, RuntimeCapabilityFailure.EndpointInitializationFailed),
        _ => new(VoiceCaptureDiagnosticCode.CaptureReadFailed, null),
    };

    public async Task<VoiceCaptureOpenResult> OpenAsync(
        VoiceCaptureOpenRequest request,
        Func<VoiceCaptureEvent, CancellationToken, ValueTask> publishEventAsync,
        CancellationToken cancellationToken)
    {
        var events = Channel.CreateUnbounded<VoiceCaptureEvent>(new UnboundedChannelOptions { SingleReader = true });
        var identity = request.Identity;
        ICanonicalPcmConverter? converter = null;
        IPcmCaptureBackend? backend = null;
        try
        {
            backend = await Task.Run(() => CreateBackend(request.CaptureTarget.EndpointId, data =>
            {
                converter?.Convert(data, pcm =>
                {
                    events.Writer.TryWrite(new VoiceCapturePcmEvent(identity, pcm.ToArray()));
                    events.Writer.TryWrite(new VoiceCaptureLevelEvent(identity, Level(pcm.Span)));
                });
            }, exception =>
            {
                if (exception is not null)
                {
                    var failure = MapFailure(exception);
                    events.Writer.TryWrite(new VoiceCaptureFailedEvent(identity, failure.Diagnostic, failure.ReadinessFeedback));
                }
                events.Writer.TryWrite(new VoiceCaptureStoppedEvent(identity));
                events.Writer.TryComplete();
            }), cancellationToken).ConfigureAwait(false);
            converter = CreateConverter(backend);
            backend.Start();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            converter?.Dispose();
            backend?.Dispose();
            var failure = MapFailure(ex);
            return VoiceCaptureOpenResult.Failed(failure.Diagnostic, failure.ReadinessFeedback);
        }
        var pump = Task.Run(async () =>
        {
            await foreach (var captureEvent in events.Reader.ReadAllAsync(CancellationToken.None).ConfigureAwait(false))
                await publishEventAsync(captureEvent, CancellationToken.None).ConfigureAwait(false);
        }, CancellationToken.None);
        return VoiceCaptureOpenResult.Success(new Session(identity, backend, converter, pump));
    }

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

    private sealed class Session(VoiceCaptureIdentity identity, IPcmCaptureBackend backend, ICanonicalPcmConverter converter, Task pump)
        : IVoiceCaptureSession
    {
        private int _stopped;

        public VoiceCaptureIdentity Identity { get; } = identity;

        /// <summary>
        /// Completes once every event captured before the stop has been published.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            if (Interlocked.Exchange(ref _stopped, 1) == 0) backend.Stop();
            await pump.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _stopped, 1) == 0) backend.Stop();
            await pump.ConfigureAwait(false);
            backend.Dispose();
            converter.Dispose();
        }
    }
}

/// <summary>
/// Event-driven shared-mode WASAPI capture on one endpoint.
/// </summary>
internal sealed class NAudioVoiceCaptureBackendSessionFactory : IVoiceCaptureBackendSessionFactory
{
    public IVoiceCaptureBackendSession Create(string endpointId, Action<ReadOnlyMemory<byte>> onData, Action<Exception> onStopped)
    {
        using var enumerator = new MMDeviceEnumerator();
        var endpoint = enumerator.GetDevice(endpointId);
        try
        {
            return new Session(endpoint, onData, onStopped);
        }
        catch
        {
            endpoint.Dispose();
            throw;
        }
    }

    private sealed class Session : IVoiceCaptureBackendSession
    {
        private readonly MMDevice _endpoint;
        private readonly WasapiCapture _capture;

        public Session(MMDevice endpoint, Action<ReadOnlyMemory<byte>> onData, Action<Exception> onStopped)
        {
            _endpoint = endpoint;
            _capture = new WasapiCapture(endpoint, useEventSync: true, audioBufferMillisecondsLength: 50);
            _capture.DataAvailable += (_, e) => onData(e.Buffer.AsMemory(0, e.BytesRecorded).ToArray());
            _capture.RecordingStopped += (_, e) => onStopped(e.Exception!);
        }

        public WaveFormat WaveFormat => _capture.WaveFormat;

        public void Start() => _capture.StartRecording();

        public void Stop() => _capture.StopRecording();

        public void Dispose()
        {
            try { _capture.Dispose(); }
            finally { _endpoint.Dispose(); }
        }
    }
}

internal sealed class CanonicalPcmConverterFactory : ICanonicalPcmConverterFactory
{
    public ICanonicalPcmConverter Create(WaveFormat sourceFormat) => new CanonicalPcmConverter(sourceFormat);
}

/// <summary>
/// Converts device audio to 16 kHz mono 16-bit: channels are averaged, the signal is resampled by
/// linear interpolation, and samples are clipped to 16 bits. A partial frame at the end of a
/// buffer is kept for the next one.
/// </summary>
internal sealed class CanonicalPcmConverter : ICanonicalPcmConverter
{
    private readonly AudioSampleFormat _format;
    private readonly double _step;
    private readonly List<byte> _pending = [];
    private double _position = 1;
    private float _previous;
    private bool _hasPrevious;

    public CanonicalPcmConverter(WaveFormat sourceFormat)
    {
        var format = sourceFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : sourceFormat;
        var encoding = (format.Encoding, format.BitsPerSample) switch
        {
            (WaveFormatEncoding.Pcm, 8) => AudioSampleEncoding.PcmUnsigned8,
            (WaveFormatEncoding.Pcm, 16) => AudioSampleEncoding.PcmSigned16,
            (WaveFormatEncoding.Pcm, 24) => AudioSampleEncoding.PcmSigned24,
            (WaveFormatEncoding.Pcm, 32) => AudioSampleEncoding.PcmSigned32,
            (WaveFormatEncoding.IeeeFloat, 32) => AudioSampleEncoding.IeeeFloat32,
            _ => throw new UnsupportedAudioFormatException(),
        };
        _format = new AudioSampleFormat(encoding, format.Channels, format.BlockAlign);
        if (!_format.IsStructurallyValid || format.SampleRate <= 0) throw new InvalidAudioFormatStructureException();
        _step = (double)format.SampleRate / CanonicalVoicePcmFormat.SampleRate;
    }

    public void Convert(ReadOnlyMemory<byte> source, Action<ReadOnlyMemory<byte>> onPcm)
    {
        _pending.AddRange(source.Span);
        var frames = _pending.Count / _format.BlockAlign;
        if (frames == 0) return;
        var data = _pending.GetRange(0, frames * _format.BlockAlign).ToArray();
        _pending.RemoveRange(0, data.Length);
        var output = new List<byte>(frames * 2);
        for (var frame = 0; frame < frames; frame++)
        {
            float mono = 0;
            for (var channel = 0; channel < _format.Channels; channel++)
                mono += Sample(data.AsSpan(frame * _format.BlockAlign + channel * _format.BytesPerSample));
            mono /= _format.Channels;
            var previous = _hasPrevious ? _previous : mono;
            // Output samples fall at fractional source positions between the previous and this frame.
            while (_position <= 1)
            {
                var value = previous + (float)_position * (mono - previous);
                var sample = (short)Math.Clamp(Math.Round(value * 32767), short.MinValue, short.MaxValue);
                output.Add((byte)sample);
                output.Add((byte)(sample >> 8));
                _position += _step;
            }
            _position -= 1;
            _previous = mono;
            _hasPrevious = true;
        }
        if (output.Count > 0) onPcm(output.ToArray());
    }

    public void Dispose()
    {
        _pending.Clear();
    }

    private float Sample(ReadOnlySpan<byte> bytes) => _format.Encoding switch
    {
        AudioSampleEncoding.PcmUnsigned8 => (bytes[0] - 128) / 128f,
        AudioSampleEncoding.PcmSigned16 => BinaryPrimitives.ReadInt16LittleEndian(bytes) / 32768f,
        AudioSampleEncoding.PcmSigned24 => ((bytes[0] | (bytes[1] << 8) | ((sbyte)bytes[2] << 16))) / 8388608f,
        AudioSampleEncoding.PcmSigned32 => BinaryPrimitives.ReadInt32LittleEndian(bytes) / 2147483648f,
        _ => BinaryPrimitives.ReadSingleLittleEndian(bytes),
    };
}
