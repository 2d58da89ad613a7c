namespace Mivatro.Application;

/// <summary>
/// The default is AuthenticationRequired. There is no neutral member.
/// </summary>
public enum HistoryStage6FailureCode
{
    AuthenticationRequired,
    MembershipQuotaExceeded,
    StreamFailed,
    TranscriptionFinishTimeout,
    TranscriptionRewriteFailed,
    DiagnosticUnavailable
}
