
/*
 * Immutable request carrying one attempt identifier, compared by value as a record.
 */
namespace Mivatro.Application;

public sealed record VoiceManualStartRequest(VoiceAttemptId SourceAttemptId);
