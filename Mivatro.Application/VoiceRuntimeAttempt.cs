/*
 * Immutable records describe a voice attempt: a snapshot of its phase, preview text and allowed
 * actions, the final text with its source, and a barrier for a pending delivery. Each is keyed by
 * attempt id and owner generation.
 */
namespace Mivatro.Application;

/// <summary>
/// Callers that omit the trailing parameters get presentation epoch 0, not dismissed, and start
/// source Shortcut.
/// </summary>
public sealed record VoiceAttemptSnapshot(
    VoiceAttemptId AttemptId,
    long OwnerGeneration,
    long Revision,
    long RuntimeConsumerGeneration,
    AuthenticationAccountBinding AccountBinding,
    VoiceAttemptPhase Phase,
    string PreviewText,
    double NormalizedVoiceLevel,
    bool CanFinish,
    bool CanCancel,
    bool CanUndo,
    bool DeliveryPending,
    VoiceAttemptOutcome Outcome,
    bool CleanupStarted,
    bool CleanupCompleted,
    long PresentationEpoch = 0,
    bool PresentationDismissed = false,
    VoiceAttemptStartSource StartSource = VoiceAttemptStartSource.Shortcut);

/// <summary>
/// The rewrite fallback reason stays null unless given, and the learning source defaults to
/// Unknown.
/// </summary>
public sealed record VoiceFinalTextEnvelope(
    VoiceAttemptId AttemptId,
    long OwnerGeneration,
    string FinalText,
    VoiceFinalTextSource Source,
    VoiceRewriteFallbackReason? RewriteFallbackReason = null,
    DictionaryLearningSource LearningSource = DictionaryLearningSource.Unknown);

/// <summary>
/// The session id is optional and defaults to null; record equality compares all four fields.
/// </summary>
public sealed record VoiceDeliveryPendingBarrier(
    VoiceAttemptId AttemptId,
    long OwnerGeneration,
    long DeliveryGeneration,
    string? SessionId = null);
