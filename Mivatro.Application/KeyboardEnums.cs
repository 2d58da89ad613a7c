/*
 * Declares int-backed enumerations for keyboard configuration results, engine stop reasons,
 * recovery actions, shortcut capture sessions, and runtime key submission and delivery outcomes.
 * Alias members share a number with an earlier member, so code that switches on these values sees
 * both names as one case.
 */
namespace Mivatro.Application;

public enum KeyboardConfigurationApplyResult
{
    Applied,
    DeferredNoDemand,
    Recovering,
    EngineUnavailable,
    /// <summary>
    /// None is declared last, so it is 4; default(KeyboardConfigurationApplyResult) is Applied,
    /// which is 0.
    /// </summary>
    None
}

public enum KeyboardConfigurationCommitKind
{
    Committed,
    StaleRevision,
    ValidationFailed,
    WriteFailed,
    ResetRequired,
    RejectedInvalid = ValidationFailed,
    SaveFailed = WriteFailed
}

public enum KeyboardEngineStopReason
{
    NoDemand,
    ConfigurationUnavailable,
    Shutdown,
    NoBindingSet = ConfigurationUnavailable
}

public enum KeyboardRecoveryAction
{
    AutomaticRetry,
    UserRetry,
    ResetKeyboardSettings,
    RestartApplication,
    None
}

public enum KeyboardRuntimeBaseMode
{
    Runtime,
    Disabled,
    /// <summary>
    /// KeyIn and Listening both equal Runtime, 0, so every name here except Disabled maps to the
    /// same value.
    /// </summary>
    KeyIn = Runtime,
    Listening = Runtime
}

public enum KeyboardSessionCancellationReason
{
    UserRequested,
    EscapePressed,
    CallerCancelled
}

public enum KeyboardSessionInvalidationReason
{
    Replaced,
    ContextLost,
    EngineEpochChanged,
    KeyboardRevisionChanged,
    Shutdown
}

public enum KeyboardSessionPhase
{
    Armed,
    Active,
    CommittedAwaitingReplace,
    Completed
}

public enum KeyboardSessionProgressKind
{
    Armed,
    KeyPressed,
    CandidatePreview,
    CandidateRejected,
    PhysicalCleanupPending,
    CandidateReady,
    Conflicting,
    /// <summary>
    /// These aliases add no values: Listening is Armed (0), Confirmable is CandidateReady (5) and
    /// CapturePendingCommit is PhysicalCleanupPending (4).
    /// </summary>
    Listening = Armed,
    Capturing = KeyPressed,
    Invalid = CandidateRejected,
    Confirmable = CandidateReady,
    CapturePendingCommit = PhysicalCleanupPending
}

public enum RuntimeKeyboardConsumerRegistrationKind
{
    Attached,
    ConsumerAlreadyAttached,
    InvalidToken,
    CleanupUnconfirmed
}

public enum RuntimeKeyboardSubmissionKind
{
    Queued,
    Busy,
    ConsumerUnavailable,
    GateRejected,
    QueueOverflow,
    CleanupUnconfirmed,
    Rejected,
    Accepted = Queued
}

public enum RuntimeDeliveryFailureCode
{
    ConsumerUnavailable,
    ConsumerAlreadyAttached,
    ConsumerAcknowledgementTimedOut,
    QueueOverflow,
    ConsumerFailed,
    CleanupUnconfirmed,
    CommitUnsupported,
    TranslationFailed
}
