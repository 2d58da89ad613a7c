
/*
 * Results a voice attempt can end with, modelled as records derived from one abstract base, so
 * callers branch on the concrete record type.
 */
namespace Mivatro.Application;

public abstract record VoiceAttemptOutcome;

/// <summary>
/// RewriteFallbackReason defaults to null when the caller omits it.
/// </summary>
public sealed record VoiceAttemptCompleted(
    string FinalText,
    VoiceFinalTextSource Source,
    VoiceRewriteFallbackReason? RewriteFallbackReason = null) : VoiceAttemptOutcome;

/// <summary>
/// Reason defaults to Unknown when not supplied.
/// </summary>
public sealed record VoiceAttemptMicrophoneUnavailable(
    VoiceMicrophoneUnavailableReason Reason = VoiceMicrophoneUnavailableReason.Unknown) : VoiceAttemptOutcome;

public sealed record VoiceAttemptCancelled : VoiceAttemptOutcome;

public sealed record VoiceAttemptFailed(VoiceAttemptFailureReason Reason) : VoiceAttemptOutcome;
