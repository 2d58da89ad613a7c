namespace Mivatro.Application;

/// <summary>
/// Unknown is the default, zero. Several names repeat members of DiagnosticReason and
/// HistoryDeliveryOutcome, but each enum is numbered independently. Their integer values do not
/// line up, so map by name, not by cast.
/// </summary>
public enum DiagnosticDeliveryResult
{
    Unknown,
    Started,
    Success,
    Failed,
    Rejected,
    Matched,
    Changed,
    Unavailable,
    Skipped,
    TimedOut,
    Cancelled,
    Blocked,
    Abandoned,
    Prepared,
    Restored,
    RestoreFailed,
    Copied,
    Allowed,
    Captured,
    CopyOnly,
    FullyAccepted,
    PartiallyAccepted,
    Confirmed,
    Unconfirmed,
    ModifierStillPressed,
    InputStateUnknown,
    ImeCompositionActive,
    InsertedConfirmed,
    CopiedToClipboard,
    CopyFailed,
    EmptyTranscript,
    DispatchedUnverified,
    MainActive,
    MainInactive,
    AwaitingPlatformConvergence,
    /// <summary>
    /// The Baseline* members run to the end of the list. New members appended after them join that
    /// block.
    /// </summary>
    BaselineBeforeUnavailable,
    BaselineAfterUnavailable,
    BaselineBeforeIncomplete,
    BaselineAfterIncomplete,
    BaselineBeforeSelectionUnavailable,
    BaselineAfterSelectionUnavailable,
    BaselineSensitive,
    BaselineComposing,
    BaselineWriteTimeUnavailable,
    BaselineTimingInvalid,
    BaselineContentMismatch,
    BaselineSelectionMismatch,
    BaselineTargetUnavailable,
    BaselineRangeUnavailable,
    BaselineReadFailed,
    BaselineReady,
    BaselineInputUnverified,
    BaselineInputChanged,
    BaselinePostInsertionReady,
    BaselineInsertionNotObserved
}
