namespace Mivatro.Application;

/// <summary>
/// User intent to switch the microphone used only by first-run checks.
/// </summary>
public sealed record OnboardingMicrophonePreviewRequest(
    bool IsVisible,
    bool IsSuspended,
    EffectiveCaptureTarget Target,
    long? ReadinessRevision);
