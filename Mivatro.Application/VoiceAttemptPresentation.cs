namespace Mivatro.Application;

/// <summary>
/// A presentation step of one attempt with the snapshot it shows and the languages it resolved.
/// </summary>
public sealed record VoiceAttemptPresentation(
    VoiceAttemptPresentationKind Kind,
    VoiceAttemptSnapshot Snapshot,
    string? RequestId = null,
    string? TranscriptionLanguage = null,
    string? RewriteTargetLanguage = null);
