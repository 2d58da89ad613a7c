using Mivatro.Application;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Lists capture endpoints and probes one: opens it, waits for a first valid frame, then measures
/// the coarse level (0 to 14) over the sampling window.
/// </summary>
public sealed class NAudioMicrophonePlatform : IMicrophonePlatform
{
    private readonly ICoreAudioEndpointApi _endpoints;
    private readonly IProbeCaptureSessionFactory _sessions;
    private readonly TimeProvider _time;

    public NAudioMicrophonePlatform()
        : this(new NAudioCoreAudioEndpointApi(), new NAudioProbeCaptureSessionFactory(), TimeProvider.System)
    {
    }

    internal NAudioMicrophonePlatform(ICoreAudioEndpointApi endpoints, IProbeCaptureSessionFactory sessions, TimeProvider time)
    {
        _endpoints = endpoints;
        _sessions = sessions;
        _time = time;
    }

    public Task<CaptureDeviceEnumerationResult> EnumerateCaptureDevicesAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        try
        {
            var inventory = _endpoints.EnumerateCaptureDevices();
            return CaptureDeviceEnumerationResult.Succeeded(
                inventory.Endpoints.Select(endpoint => new CaptureEndpointInfo(endpoint.Id, endpoint.DisplayName, endpoint.State)).ToArray(),
                inventory.SystemDefaultId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return CaptureDeviceEnumerationResult.Failed(ReadinessFailureCode.DeviceEnumerationFailed);
        }
    }, cancellationToken);

    public async Task<MicrophoneProbePlatformResult> ProbeAsync(
        EffectiveCaptureTarget target,
        MicrophoneProbeTimingPolicy timingPolicy,
        CancellationToken cancellationToken)
    {
        var accumulator = new AudioFrameAccumulator();
        var firstFrame = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var done = new TaskCompletionSource<MicrophoneProbePlatformResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        IProbeCaptureSession session;
        try
        {
            session = await Task.Run(() => _sessions.Create(target, (format, data, count) =>
            {
                lock (accumulator)
                {
                    var observation = accumulator.Observe(data.Span, count, format);
                    if (observation == AudioFrameObservation.Valid) firstFrame.TrySetResult();
                    else if (observation is AudioFrameObservation.Malformed or AudioFrameObservation.InvalidStructure)
                        done.TrySetResult(MicrophoneProbePlatformResult.CheckFailed(ReadinessFailureCode.InvalidCaptureFrame));
                }
            }, exception =>
            {
                if (exception is not null) done.TrySetResult(Failure(exception));
            }), cancellationToken).WaitAsync(timingPolicy.DeviceOpenTimeout, _time, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return MicrophoneProbePlatformResult.TimedOut(ProbeTimeoutStep.DeviceOpen);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Failure(ex);
        }
        using (session)
        {
            try
            {
                session.Start();
                var first = await Task.WhenAny(firstFrame.Task, done.Task)
                    .WaitAsync(timingPolicy.FirstValidFrameTimeout, _time, cancellationToken).ConfigureAwait(false);
                if (first == done.Task) return await done.Task.ConfigureAwait(false);
                await Task.WhenAny(done.Task, Task.Delay(timingPolicy.LevelSamplingWindow, _time, cancellationToken)).ConfigureAwait(false);
                if (done.Task.IsCompleted) return await done.Task.ConfigureAwait(false);
                lock (accumulator) return MicrophoneProbePlatformResult.Succeeded(accumulator.GetCoarseLevel());
            }
            catch (TimeoutException)
            {
                return MicrophoneProbePlatformResult.TimedOut(ProbeTimeoutStep.FirstValidFrame);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return Failure(ex);
            }
            finally
            {
                try { session.Stop(); } catch (Exception ex) when (ex is not OperationCanceledException) { }
            }
        }
    }

    private static MicrophoneProbePlatformResult Failure(Exception exception) => exception is EndpointInactiveException
        ? MicrophoneProbePlatformResult.Unavailable(ProbeUnavailableReason.EndpointInactive)
        : WindowsAudioFailureClassifier.Classify(exception) switch
        {
            WindowsAudioFailure.AccessDenied => MicrophoneProbePlatformResult.AccessDenied(),
            WindowsAudioFailure.DeviceBusy => MicrophoneProbePlatformResult.Unavailable(ProbeUnavailableReason.DeviceBusy),
            WindowsAudioFailure.DeviceInvalidated => MicrophoneProbePlatformResult.Unavailable(ProbeUnavailableReason.DeviceInvalidated),
            WindowsAudioFailure.AudioServiceUnavailable => MicrophoneProbePlatformResult.Unavailable(ProbeUnavailableReason.AudioServiceUnavailable),
            WindowsAudioFailure.UnsupportedFormat => MicrophoneProbePlatformResult.Unavailable(ProbeUnavailableReason.UnsupportedFormat),
            WindowsAudioFailure.EndpointInitializationFailed => MicrophoneProbePlatformResult.Unavailable(ProbeUnavailableReason.EndpointInitializationFailed),
            _ => MicrophoneProbePlatformResult.CheckFailed(ReadinessFailureCode.ProbeReadFailed),
        };
}
