/*
 * Failure codes numbered 0 to 5 in declaration order, starting from AuthenticationRequired.
 */
namespace Mivatro.Application;

public enum HistoryAttemptFailureCode
{
    AuthenticationRequired,
    MembershipQuotaExceeded,
    StreamFailed,
    TranscriptionFinishTimeout,
    TranscriptionRewriteFailed,
    DiagnosticUnavailable
}
