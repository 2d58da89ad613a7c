namespace Mivatro.Application;

/// <summary>
/// None is zero and distinct from Unknown, which is one. An unset reason reads as None, not
/// Unknown.
/// </summary>
public enum DiagnosticReason
{
    None,
    Unknown,
    Disabled,
    NotApplicable,
    Empty,
    PermissionDenied,
    Unavailable,
    Busy,
    Invalid,
    Stale,
    Duplicate,
    Late,
    Timeout,
    Network,
    Protocol,
    Storage,
    Authentication,
    Quota,
    Cancelled,
    BufferOverflow,
    TargetChanged,
    ClipboardUnavailable,
    Unconfirmed,
    /// <summary>
    /// The next five values share names with HistoryDeliveryOutcome and HistoryTextSource, but
    /// their numbers differ.
    /// </summary>
    Rewritten,
    RawFallback,
    InsertedConfirmed,
    DispatchedUnverified,
    CopiedToClipboard,
    CopyFailed,
    Shutdown
}
