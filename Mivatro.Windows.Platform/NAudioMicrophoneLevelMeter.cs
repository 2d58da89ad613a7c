/*
 * Measures microphone input level for a preview by capturing from one WASAPI endpoint and exposing
 * the latest level under a lock. Update decides under _gate whether to stop, keep or replace the
 * current capture. It then stops old resources and opens the new device outside the lock. It
 * attaches the new device only if _captureRevision has not moved in the meantime, so a concurrent
 * Update, Stop or Dispose wins. Capture callbacks ignore any sender that is not the attached
 * capture. Stop and Dispose use the same detach-then-stop path.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Mivatro.Application;
using Mivatro.Domain;

namespace Mivatro.Windows.Platform;

public sealed class NAudioMicrophoneLevelMeterFactory : IMicrophoneLevelMeterFactory
{
    public IMicrophoneLevelMeter Create()
    {
        return new NAudioMicrophoneLevelMeter();
    }
}

public sealed class NAudioMicrophoneLevelMeter : IOnboardingMicrophonePreviewMeter, IMicrophoneLevelMeter
{
    private readonly object _gate = new();
    private MMDevice? _endpoint;
    private WasapiCapture? _capture;
    private AudioSampleFormat _sampleFormat;
    /// <summary>
    /// Reset to its default value on every attach and detach so analysis of one capture carries
    /// nothing into the next.
    /// </summary>
    private MicrophoneLevelSignalAnalyzer _signalAnalyzer;
    private double _level;
    private bool _isRunning;
    private bool _disposed;
    private string? _activeEndpointId;
    /// <summary>
    /// Readiness revision of the running request; a different value for the same endpoint restarts
    /// capture.
    /// </summary>
    private long? _activeReadinessRevision;
    /// <summary>
    /// Bumped by every detach path; Update keeps the value it set and drops its startup if another
    /// call bumped it while the device was being opened.
    /// </summary>
    private long _captureRevision;

    public double Level
    {
        get
        {
            lock (_gate)
            {
                return _level;
            }
        }
    }

    public bool IsRunning
    {
        get
        {
            lock (_gate)
            {
                return _isRunning;
            }
        }
    }

    /// <summary>
    /// Returns false if the device could not be opened, formatted or started; throws
    /// ObjectDisposedException after Dispose, as Update does.
    /// </summary>
    public bool TryStart(
        string endpointId)
    {
        Update(new OnboardingMicrophonePreviewRequest(
            IsVisible: true,
            IsSuspended: false,
            EffectiveCaptureTarget.Endpoint(endpointId),
            ReadinessRevision: null));
        return IsRunning;
    }

    public void Update(
        OnboardingMicrophonePreviewRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        CaptureResources staleResources = default;
        EffectiveCaptureTarget? targetToStart = null;
        long? requestedReadinessRevision = null;
        long authorityRevision = 0;

        lock (_gate)
        {
            ThrowIfDisposed();
            // No visible, unsuspended target means stop; bumping the revision also invalidates a
            // startup another Update is preparing.
            if (!request.IsVisible
                || request.IsSuspended
                || request.Target is not { } requestedTarget)
            {
                staleResources = DetachLocked();
                _captureRevision++;
            }
            else if (string.Equals(
                         _activeEndpointId,
                         requestedTarget.EndpointId,
                         StringComparison.Ordinal)
                     && _activeReadinessRevision == request.ReadinessRevision
                     && _capture is not null
                     && _isRunning)
            {
                // An unchanged target with a running capture needs no restart; after
                // RecordingStopped, _isRunning is false, so the same request opens a new capture.
                return;
            }
            else
            {
                staleResources = DetachLocked();
                authorityRevision = ++_captureRevision;
                targetToStart = requestedTarget;
                requestedReadinessRevision = request.ReadinessRevision;
            }
        }

        // Handlers were already detached, so the stale capture can no longer touch the level while
        // it is stopped unlocked.
        StopResources(staleResources);
        if (targetToStart is not { } target)
        {
            return;
        }

        // A null result leaves the meter detached with IsRunning false.
        var startup = CreateStartup(target);
        if (startup is null)
        {
            return;
        }

        CaptureResources rejectedResources = default;
        lock (_gate)
        {
            // Another call moved the revision or disposed the meter while the device was opened,
            // so this startup is discarded.
            if (_disposed || _captureRevision != authorityRevision)
            {
                rejectedResources = startup.Value.Resources;
            }
            else
            {
                AttachStartupLocked(
                    startup.Value,
                    target.EndpointId,
                    requestedReadinessRevision);
                // If StartRecording throws, DetachLocked resets _isRunning and the resources are
                // stopped once the lock is released.
                try
                {
                    _isRunning = true;
                    startup.Value.Capture.StartRecording();
                }
                catch (Exception)
                {
                    rejectedResources = DetachLocked();
                }
            }
        }

        StopResources(rejectedResources);
    }

    /// <summary>
    /// Returns null instead of throwing on any failure. It disposes the device when it is not an
    /// active capture endpoint or the capture cannot be built. It disposes both capture and device
    /// when the format is rejected.
    /// </summary>
    private CaptureStartup? CreateStartup(
        EffectiveCaptureTarget target)
    {
        MMDevice? device = null;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            device = enumerator.GetDevice(target.EndpointId);
            if (device.DataFlow != DataFlow.Capture
                || (device.State & DeviceState.Active) == 0)
            {
                device.Dispose();
                return null;
            }
            // Event-driven capture with a 50 ms buffer.
            var capture = new WasapiCapture(
                device,
                useEventSync: true,
                audioBufferMillisecondsLength: 50);
            try
            {
                var format = NormalizeFormat(capture.WaveFormat);
                return new CaptureStartup(device, capture, format);
            }
            catch (Exception)
            {
                StopResources(new CaptureResources(capture, device));
                return null;
            }
        }
        catch (Exception)
        {
            device?.Dispose();
            return null;
        }
    }

    private void AttachStartupLocked(
        CaptureStartup startup,
        string endpointId,
        long? readinessRevision)
    {
        startup.Capture.DataAvailable += OnDataAvailable;
        startup.Capture.RecordingStopped += OnRecordingStopped;
        _endpoint = startup.Endpoint;
        _capture = startup.Capture;
        _sampleFormat = startup.SampleFormat;
        _signalAnalyzer = default;
        _activeEndpointId = endpointId;
        _activeReadinessRevision = readinessRevision;
    }

    public void Stop()
    {
        CaptureResources resources;
        lock (_gate)
        {
            resources = DetachLocked();
            _captureRevision++;
        }

        StopResources(resources);
    }

    public void Dispose()
    {
        CaptureResources resources;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            resources = DetachLocked();
            _captureRevision++;
        }

        StopResources(resources);
    }

    private void OnDataAvailable(
        object? sender,
        WaveInEventArgs eventArgs)
    {
        lock (_gate)
        {
            // Late buffers from a detached or replaced capture are dropped.
            if (!ReferenceEquals(sender, _capture) || _capture is null)
            {
                return;
            }

            var measuredLevel = _signalAnalyzer.Analyze(
                eventArgs.Buffer.AsSpan(),
                eventArgs.BytesRecorded,
                _sampleFormat);
            // Levels at or below 0.03 read as silence and higher ones are raised to at least 0.06:
            // 0.02 gives 0, 0.04 gives 0.06, 0.5 stays 0.5.
            _level = measuredLevel > 0.03
                ? Math.Max(measuredLevel, 0.06)
                : 0;
        }
    }

    private void OnRecordingStopped(
        object? sender,
        StoppedEventArgs eventArgs)
    {
        lock (_gate)
        {
            // The stopped capture stays attached; only the level and running flag are cleared.
            if (!ReferenceEquals(sender, _capture))
            {
                return;
            }

            _level = 0;
            _isRunning = false;
        }
    }

    /// <summary>
    /// Callers must hold _gate. Returns the old capture and device for the caller to stop outside
    /// the lock, or empty resources when nothing was attached.
    /// </summary>
    private CaptureResources DetachLocked()
    {
        var capture = _capture;
        var endpoint = _endpoint;
        if (capture is not null)
        {
            capture.DataAvailable -= OnDataAvailable;
            capture.RecordingStopped -= OnRecordingStopped;
        }

        _capture = null;
        _isRunning = false;
        _endpoint = null;
        _level = 0;
        _signalAnalyzer = default;
        _activeEndpointId = null;
        _activeReadinessRevision = null;
        return new CaptureResources(capture, endpoint);
    }

    /// <summary>
    /// Each step swallows its own exception, so the device is still disposed if stopping or
    /// disposing the capture fails.
    /// </summary>
    private static void StopResources(CaptureResources resources)
    {
        if (resources.Capture is not null)
        {
            try
            {
                resources.Capture.StopRecording();
            }
            catch (Exception)
            {
            }

            try
            {
                resources.Capture.Dispose();
            }
            catch (Exception)
            {
            }
        }

        try
        {
            resources.Endpoint?.Dispose();
        }
        catch (Exception)
        {
        }
    }

    private static AudioSampleFormat NormalizeFormat(WaveFormat format)
    {
        // Extensible formats are reduced to their standard form before mapping.
        var standard = format is WaveFormatExtensible extensible
            ? extensible.ToStandardWaveFormat()
            : format;
        // Only 8, 16, 24 and 32-bit PCM and 32-bit IEEE float are accepted; anything else throws,
        // which CreateStartup turns into a null startup.
        var encoding = standard.Encoding switch
        {
            WaveFormatEncoding.Pcm when standard.BitsPerSample == 8
                => AudioSampleEncoding.PcmUnsigned8,
            WaveFormatEncoding.Pcm when standard.BitsPerSample == 16
                => AudioSampleEncoding.PcmSigned16,
            WaveFormatEncoding.Pcm when standard.BitsPerSample == 24
                => AudioSampleEncoding.PcmSigned24,
            WaveFormatEncoding.Pcm when standard.BitsPerSample == 32
                => AudioSampleEncoding.PcmSigned32,
            WaveFormatEncoding.IeeeFloat when standard.BitsPerSample == 32
                => AudioSampleEncoding.IeeeFloat32,
            _ => throw new UnsupportedAudioFormatException()
        };
        var sampleFormat = new AudioSampleFormat(
            encoding,
            standard.Channels,
            standard.BlockAlign);
        if (!sampleFormat.IsStructurallyValid)
        {
            throw new InvalidAudioFormatStructureException();
        }

        return sampleFormat;
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    private readonly record struct CaptureResources(
        WasapiCapture? Capture,
        MMDevice? Endpoint);

    private readonly record struct CaptureStartup(
        MMDevice Endpoint,
        WasapiCapture Capture,
        AudioSampleFormat SampleFormat)
    {
        /// <summary>
        /// Used when Update rejects a startup, so both capture and device get stopped.
        /// </summary>
        public CaptureResources Resources => new(Capture, Endpoint);
    }
}
