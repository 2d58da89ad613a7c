/*
 * Defines the events that end a voice capture: one for a failure with a diagnostic and optional
 * readiness feedback, one for a plain stop.
 */
namespace Mivatro.Application;

public sealed record VoiceCaptureFailedEvent(
    VoiceCaptureIdentity Identity,
    VoiceCaptureDiagnosticCode Diagnostic,
    RuntimeCapabilityFailure? ReadinessFeedback = null) : VoiceCaptureEvent(Identity)
{
}

public sealed record VoiceCaptureStoppedEvent(VoiceCaptureIdentity Identity) : VoiceCaptureEvent(Identity);
