/*
 * Enumerations shared by voice attempts and the island presentation surface. They cover action
 * kinds, auto-hide policies, action claim and registration outcomes, presentation owners,
 * priorities, modes, processing stages, submission outcomes and terminal states. None of them sets
 * explicit values, so each member's number is its declaration position. Inserting or reordering
 * members renumbers the members after them for anything that stores these values as integers.
 */
namespace Mivatro.Application;

public enum IslandActionKind
{
    Finish,
    Cancel,
    Undo,
    Close,
    Later,
    Update,
    Restart,
    GoToLogin,
    Upgrade,
    OpenSettings,
    OpenRecovery,
    Retry,
    ViewText,
    CloseText,
    Copy,
    History,
    Microphone,
    RecordAgain,
    UpdateNow
}

/// <summary>
/// None is declared first, so it is the default value 0 of an unset policy.
/// </summary>
public enum IslandAutoHidePolicy
{
    None,
    OrdinaryTerminal,
    Completed,
    Dictionary,
    ShortcutReminderAbsolute,
    MicrophoneDenied,
    VoiceRecovery
}

public enum IslandActionClaimKind
{
    Claimed,
    RejectedHidden,
    RejectedStale,
    RejectedDisabled,
    RejectedRegistration,
    HandlerFailed
}

public enum IslandActionRegistrationKind
{
    Registered,
    AlreadyRegistered,
    RejectedInactive,
    RejectedInvalid
}

public enum IslandPresentationOwnerKind
{
    Voice,
    ShortcutReminder,
    Dictionary,
    Update,
    Authentication,
    Accessibility,
    Microphone,
    Membership,
    Synthetic
}

/// <summary>
/// There are only two priorities, and Standard is the default value 0.
/// </summary>
public enum IslandPresentationPriority
{
    Standard,
    Voice
}

public enum IslandPresentationMode
{
    Listening,
    RecordingTranscript,
    Processing,
    Completed,
    CancellationRecovery,
    ShortcutReminder,
    DictionaryAutoAdded,
    DictionaryUndoSucceeded,
    UpdateAvailable,
    UpdateReady,
    Terminal,
    VoiceRecovery,
    /// <summary>
    /// Hidden is declared last, so the default value 0 of an unset mode is Listening, not Hidden.
    /// </summary>
    Hidden
}

public enum IslandProcessingStage
{
    Rewriting,
    Delivering
}

public enum IslandSubmissionKind
{
    Accepted,
    Updated,
    Duplicate,
    Busy,
    RejectedInactive,
    RejectedStale,
    RejectedConsumed,
    RejectedInvalid,
    Replaced
}

/// <summary>
/// Cancelled is declared first, so an uninitialised terminal state reads as Cancelled.
/// </summary>
public enum IslandTerminalState
{
    Cancelled,
    AuthenticationRequired,
    AccessibilityUnavailable,
    MicrophoneDenied,
    StreamFailed,
    QuotaExceeded,
    TranscriptionTimedOut,
    TranscriptionServiceTimeout,
    TranscriptionServiceError,
    RewriteServiceError,
    NetworkError,
    NoMicrophoneDetected,
    NoAudioInput,
    CopiedToClipboard,
    CopyToClipboardFailed,
    EmptyTranscript,
    Error,
    MicrophoneUnavailable,
    DispatchedUnverified,
    ActivationRaceSuppressed,
    Completed,
    RetryAvailable
}
