/*
 * Pairs a voice capture diagnostic code with optional readiness feedback.
 */
namespace Mivatro.Application;

public sealed record VoiceCaptureFailure(
    VoiceCaptureDiagnosticCode Diagnostic,
    RuntimeCapabilityFailure? ReadinessFeedback);
