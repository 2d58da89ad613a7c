namespace Mivatro.Application;

/// <summary>
/// The last five failure names match HistoryAttemptFailureCode, but the numbers differ, so map by
/// name.
/// </summary>
public enum HistoryRetryOutcome
{
    Rewritten,
    RawFallback,
    EmptyTranscript,
    AuthenticationRequired,
    MembershipQuotaExceeded,
    StreamFailed,
    AudioIntegrityFailure,
    TranscriptionFinishTimeout,
    TranscriptionRewriteFailed,
    Replaced = Rewritten,
    Completed = Rewritten,
    RecoveryCleared = RawFallback
}
