/*
 * Platform access for microphones that enumerates capture devices and probes one effective capture
 * target under a timing policy. Both calls are asynchronous and cancellable.
 */
namespace Mivatro.Application;

public interface IMicrophonePlatform
{
    Task<CaptureDeviceEnumerationResult> EnumerateCaptureDevicesAsync(
        CancellationToken cancellationToken);

    Task<MicrophoneProbePlatformResult> ProbeAsync(
        EffectiveCaptureTarget target,
        MicrophoneProbeTimingPolicy timingPolicy,
        CancellationToken cancellationToken);
}
