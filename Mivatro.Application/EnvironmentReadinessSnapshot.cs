/*
 * Holds the result of one readiness check: microphone, device and probe statuses, when it ran, a
 * revision, the requested target, how selection resolved, and an optional check reason.
 */
using Mivatro.Domain;

namespace Mivatro.Application;

public sealed record EnvironmentReadinessSnapshot(
    MicrophoneAccessStatus MicrophoneAccess,
    CaptureDevicesStatus CaptureDevices,
    LocalProbeStatus LocalProbe,
    DateTimeOffset CheckedAt,
    long Revision,
    MicrophoneProbeTarget RequestedTarget,
    SelectionResolution SelectionResolution,
    FullCheckReason? CheckReason)
{
    /// <summary>
    /// Both computed properties read through to SelectionResolution on each access, so they always
    /// agree with it.
    /// </summary>
    public EffectiveCaptureTarget EffectiveCaptureTarget
        => SelectionResolution.EffectiveCaptureTarget;

    public SelectionFallbackReason? FallbackReason
        => SelectionResolution.FallbackReason;
}
