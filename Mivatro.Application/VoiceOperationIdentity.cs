
/*
 * Groups attempt identifier, owner generation and account binding; as a record, two instances are
 * equal only when all three match.
 */
namespace Mivatro.Application;

public sealed record VoiceOperationIdentity(
    VoiceAttemptId AttemptId,
    long OwnerGeneration,
    AuthenticationAccountBinding AccountBinding);
