/*
 * Opens a WASAPI capture session on one chosen capture endpoint. The session passes each filled
 * buffer to the caller together with a sample format that was checked once when the session was
 * built. The factory rejects render or inactive endpoints before any capture starts. Ownership of
 * the native endpoint moves to the session, which releases it in Dispose. If construction fails,
 * the factory releases it instead, so the endpoint is disposed on every path.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

internal sealed class NAudioProbeCaptureSessionFactory : IProbeCaptureSessionFactory
{
    public IProbeCaptureSession Create(
        EffectiveCaptureTarget target,
        Action<AudioSampleFormat, ReadOnlyMemory<byte>, int> onData,
        Action<Exception?> onStopped)
    {
        using var enumerator = new MMDeviceEnumerator();
        var endpoint = enumerator.GetDevice(target.EndpointId);
        // Rejects render endpoints and any endpoint not currently active, so callers can tell an
        // unavailable device apart from other failures.
        if (endpoint.DataFlow != DataFlow.Capture || (endpoint.State & DeviceState.Active) == 0)
        {
            endpoint.Dispose();
            throw new EndpointInactiveException();
        }

        try
        {
            return new NAudioProbeCaptureSession(endpoint, onData, onStopped);
        }
        catch
        {
            endpoint.Dispose();
            throw;
        }
    }
}

internal sealed class EndpointInactiveException : Exception;

internal sealed class NAudioProbeCaptureSession : IProbeCaptureSession
{
    private readonly MMDevice _endpoint;
    private readonly WasapiCapture _capture;
    private readonly AudioSampleFormat _sampleFormat;

    public NAudioProbeCaptureSession(
        MMDevice endpoint,
        Action<AudioSampleFormat, ReadOnlyMemory<byte>, int> onData,
        Action<Exception?> onStopped)
    {
        _endpoint = endpoint;
        // Event-driven capture with a 50 ms buffer; each callback holds a small block of audio,
        // which suits a live level meter.
        _capture = new WasapiCapture(
            endpoint,
            useEventSync: true,
            audioBufferMillisecondsLength: 50);
        try
        {
            // The format is fixed for the session's lifetime, so every callback reports the same
            // format without checking it again.
            _sampleFormat = NormalizeFormat(_capture.WaveFormat);
            _capture.DataAvailable += (_, eventArgs) => onData(
                _sampleFormat,
                eventArgs.Buffer,
                eventArgs.BytesRecorded);
            // The exception is null on a normal stop and set when capture failed.
            _capture.RecordingStopped += (_, eventArgs) => onStopped(eventArgs.Exception);
        }
        catch
        {
            _capture.Dispose();
            throw;
        }
    }

    public void Start() => _capture.StartRecording();

    public void Stop() => _capture.StopRecording();

    public void Dispose()
    {
        try
        {
            // The finally block releases the endpoint even if disposing the capture throws.
            _capture.Dispose();
        }
        finally
        {
            _endpoint.Dispose();
        }
    }

    private static AudioSampleFormat NormalizeFormat(WaveFormat format)
    {
        // Extensible formats are reduced to their standard tag so the switch below matches plain
        // PCM or IEEE float.
        var standardFormat = format is WaveFormatExtensible extensible
            ? extensible.ToStandardWaveFormat()
            : format;
        var encoding = standardFormat.Encoding switch
        {
            WaveFormatEncoding.Pcm when standardFormat.BitsPerSample == 8 => AudioSampleEncoding.PcmUnsigned8,
            WaveFormatEncoding.Pcm when standardFormat.BitsPerSample == 16 => AudioSampleEncoding.PcmSigned16,
            WaveFormatEncoding.Pcm when standardFormat.BitsPerSample == 24 => AudioSampleEncoding.PcmSigned24,
            WaveFormatEncoding.Pcm when standardFormat.BitsPerSample == 32 => AudioSampleEncoding.PcmSigned32,
            WaveFormatEncoding.IeeeFloat when standardFormat.BitsPerSample == 32 => AudioSampleEncoding.IeeeFloat32,
            _ => throw new UnsupportedAudioFormatException()
        };
        var normalized = new AudioSampleFormat(
            encoding,
            standardFormat.Channels,
            standardFormat.BlockAlign);
        // A supported encoding can still come with channel or block-align values the analyzer
        // cannot step through safely, so it is rejected here.
        if (!normalized.IsStructurallyValid)
        {
            throw new InvalidAudioFormatStructureException();
        }

        return normalized;
    }
}

internal sealed class UnsupportedAudioFormatException : Exception;

internal sealed class InvalidAudioFormatStructureException : Exception;
