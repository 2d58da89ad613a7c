/*
 * Command statuses, Completed 0 through AppliedMemoryOnly 16; the later names alias earlier
 * values.
 */
namespace Mivatro.Application;

public enum HistoryCommandStatus
{
    Completed,
    Pending,
    Rejected,
    Busy,
    Cancelled,
    VoiceActive,
    PreemptedByLiveAttempt,
    AccountChanged,
    Shutdown,
    RecordChanged,
    Superseded,
    RefreshRequired,
    ReadOnly,
    Unavailable,
    ExportTooLarge,
    Failed,
    AppliedMemoryOnly,
    Succeeded = Completed,
    CopyUnavailable = Unavailable,
    CopyGenerationSuperseded = Superseded,
    StaleLease = RecordChanged,
    Changed = RecordChanged,
    /// <summary>
    /// LocalDeletionSucceeded equals Completed, so a switch cannot list both as separate cases.
    /// </summary>
    LocalDeletionSucceeded = Completed,
    ValidationFailed = Rejected
}
