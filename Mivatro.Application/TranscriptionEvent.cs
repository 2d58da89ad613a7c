
/*
 * Defines the immutable event records produced while receiving transcription, each tagged with an
 * operation identity and a connection generation, plus an exception type for receive failures.
 * Partial and final events carry a segment's text, the completed event carries the last segment
 * id, and rewrite events and failures can carry the same three correlation ids.
 */
namespace Mivatro.Application;

public abstract record TranscriptionEvent(
    VoiceOperationIdentity Identity,
    long ConnectionGeneration);

/// <summary>
/// Holds the same three ids that TranscriptionRewriteStartedEvent carries as separate fields, in
/// the form TranscriptionReceiveException accepts.
/// </summary>
public sealed record TranscriptionRewriteCorrelation(
    string SessionId,
    string RewriteRequestId,
    string ServerRequestId);

public sealed class TranscriptionReceiveException(
    TranscriptionReceiveFailureKind failureKind,
    string message,
    Exception? innerException = null,
    TranscriptionRewriteCorrelation? rewriteCorrelation = null) : Exception(message, innerException)
{
    public TranscriptionReceiveFailureKind FailureKind { get; } = failureKind;
    /// <summary>
    /// Null unless the thrower supplied a correlation, since the constructor parameter defaults to
    /// null.
    /// </summary>
    public TranscriptionRewriteCorrelation? RewriteCorrelation { get; } = rewriteCorrelation;
}

/// <summary>
/// As records, two events are equal when their identity, generation, segment id and text all match.
/// </summary>
public sealed record TranscriptionPartialEvent(
    VoiceOperationIdentity Identity,
    long ConnectionGeneration,
    long SegmentId,
    string Text)
    : TranscriptionEvent(Identity, ConnectionGeneration);

public sealed record TranscriptionFinalEvent(
    VoiceOperationIdentity Identity,
    long ConnectionGeneration,
    long SegmentId,
    string Text)
    : TranscriptionEvent(Identity, ConnectionGeneration);

public sealed record TranscriptionCompletedEvent(
    VoiceOperationIdentity Identity,
    long ConnectionGeneration,
    long LastSegmentId,
    string? RequestId = null,
    string? Vid = null)
    : TranscriptionEvent(Identity, ConnectionGeneration);

public sealed record TranscriptionRewriteStartedEvent(
    VoiceOperationIdentity Identity,
    long ConnectionGeneration,
    string SessionId,
    string RewriteRequestId,
    string ServerRequestId)
    : TranscriptionEvent(Identity, ConnectionGeneration);
