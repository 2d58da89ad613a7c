/*
 * Declares int-backed enumerations for clipboard preparation, text delivery failures and outcomes,
 * paste gate and post-validation results, revalidation modes and target capture strength. Most of
 * these types add aliases that share an earlier member's number, so two names can mean one value.
 */
namespace Mivatro.Application;

public enum TextDeliveryClipboardPreparationKind
{
    Prepared,
    Failed,
    Lease = Prepared,
    Unavailable = Failed
}

public enum TextDeliveryFailureReason
{
    None,
    InvalidLifecycle,
    DeadlineExceeded,
    TargetUnavailable,
    TargetChanged,
    PasteGateBlocked,
    InputRejected,
    PostValidationUnconfirmed,
    ClipboardUnavailable,
    ClipboardOwnershipLost,
    WorkerUnavailable,
    UnexpectedFailure
}

public enum TextDeliveryFieldKind
{
    SingleLine,
    MultiLine
}

public enum TextDeliveryInputResult
{
    FullyAccepted,
    PartiallyAccepted,
    Rejected,
    Dispatched = FullyAccepted
}

public enum TextDeliveryOutcomeKind
{
    InsertedConfirmed,
    CopiedToClipboard,
    CopyFailed,
    EmptyTranscript,
    DispatchedUnverified
}

public enum TextDeliveryPasteGateResult
{
    Allowed,
    ModifierStillPressed,
    InputStateUnknown,
    ImeCompositionActive,
    Ready = Allowed
}

public enum TextDeliveryPostValidationResult
{
    Confirmed,
    Unconfirmed,
    InvalidTarget,
    Verified = Confirmed,
    NotVerifiable = Unconfirmed
}

public enum TextDeliveryRevalidationMode
{
    TargetOnly,
    TargetAndBoundary,
    /// <summary>
    /// TargetAndDocument and Strict equal TargetAndBoundary (1), while NativeContinuity equals
    /// TargetOnly (0), so there are only two distinct modes.
    /// </summary>
    TargetAndDocument = TargetAndBoundary,
    NativeContinuity = TargetOnly,
    Strict = TargetAndBoundary
}

public enum TextDeliveryTargetCaptureKind
{
    Captured,
    CopyOnly,
    Failed,
    /// <summary>
    /// PasteCandidate and Available equal Captured (0) and Unavailable equals Failed (2); CopyOnly
    /// stays 1.
    /// </summary>
    PasteCandidate = Captured,
    Available = Captured,
    Unavailable = Failed
}

public enum TextDeliveryTargetStrength
{
    Strong,
    Weak
}
