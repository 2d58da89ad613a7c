/*
 * Declares int-backed enumerations for transcription connection and request details, voice attempt
 * phases and failures, capture diagnostics and lifecycle, delivery outcomes, insertion boundaries,
 * manual start results, microphone and readiness reasons, and recovery presentation. Three of them
 * are internal and the rest are public. VoiceAttemptInternalPhase and VoiceAttemptPhase are
 * separate types with different member lists, so a phase moves between them only through explicit
 * mapping. For example, Recording is 8 in the internal type but 6 in the public one.
 */
namespace Mivatro.Application;

public enum TranscriptionConnectionFailureReason
{
    AutoRewriteNegotiationFailed,
    ProtocolError
}

public enum TranscriptionProtocolCapability
{
    None,
    LegacyAutoRewrite
}

public enum TranscriptionReceiveFailureKind
{
    Unknown,
    BlankRewriteOutput
}

public enum TranscriptionRequestSource
{
    Live,
    HistoryRetry,
    /// <summary>
    /// Vocal is an alias of Live, 0, so it is also the default value.
    /// </summary>
    Vocal = Live
}

public enum VoiceAttemptFailureReason
{
    AuthenticationRequired,
    MembershipQuotaExceeded,
    StreamFailed,
    TranscriptionFinishTimeout,
    TranscriptionRewriteFailed,
    NoAudioBuffersProducedDuringStartup,
    CaptureStopTimeout,
    NoAccurateSpeechStarted,
    NoSpeech,
    TranscriptionCancelled,
    SessionSuperseded,
    AudioChanged
}

/// <summary>
/// Internal, so it is visible only within this assembly. Members are numbered 0 to 22 in
/// declaration order, so Terminal has the highest value.
/// </summary>
internal enum VoiceAttemptInternalPhase
{
    CandidateStarting,
    SpeculativeCapturing,
    PromotingPendingAuth,
    PromotingPendingCapture,
    FormalRecording,
    AcquiringReadiness,
    Starting,
    WaitingForAudio,
    Recording,
    Finishing,
    AwaitingCompleted,
    Rewriting,
    CancellationRecovery,
    Cancelling,
    Failing,
    DeliveryPending,
    Delivering,
    Cleanup,
    EndingCapture,
    EndingCancellationCapture,
    TerminalDeliveryPending,
    TerminalNoDelivery,
    Terminal
}

public enum VoiceAttemptPhase
{
    AcquiringReadiness,
    Starting,
    Listening,
    Processing,
    CancellationRecovery,
    Priming,
    Recording,
    RecordingCandidate,
    RecordingHold,
    Finishing,
    Stopping,
    Suspended,
    Recovering,
    EndingCapture,
    EndingActionCapture,
    Terminal
}

public enum VoiceAttemptStartSource
{
    Shortcut,
    Manual
}

public enum VoiceCaptureDiagnosticCode
{
    AccessDenied,
    DeviceBusy,
    DeviceInvalidated,
    EndpointInactive,
    AudioServiceUnavailable,
    UnsupportedFormat,
    EndpointInitializationFailed,
    CaptureReadFailed,
    BufferCapacityExceeded,
    EmptyPcmFrame,
    InvalidPcmFrame,
    NoAudioBuffersProducedDuringStartup,
    CaptureStopTimeout,
    CaptureEmpty,
    CaptureContractViolation
}

internal enum VoiceCaptureLifecycleState
{
    /// <summary>
    /// Members run 0 to 5 in declaration order, so Opened is the default value.
    /// </summary>
    Opened,
    StopRequested,
    Draining,
    Stopped,
    Quarantined,
    Disposed
}

public enum VoiceDeliveryOutcomeKind
{
    Inserted,
    Copied,
    CopyFailed,
    Empty,
    DispatchedUnverified
}

public enum VoiceDeliveryPresentationOutcome
{
    /// <summary>
    /// The first five names match TextDeliveryOutcomeKind exactly in order and number.
    /// VoiceDeliveryOutcomeKind has five members at the same positions under shorter names.
    /// InternalFailure, 5, has no counterpart in either type.
    /// </summary>
    InsertedConfirmed,
    CopiedToClipboard,
    CopyFailed,
    EmptyTranscript,
    DispatchedUnverified,
    InternalFailure
}

internal enum VoiceEngineOperationKind
{
    Finish,
    Cancel,
    Undo
}

public enum VoiceFinalTextSource
{
    /// <summary>
    /// Values 0 to 5 are all distinct; none of these names is an alias of another.
    /// </summary>
    Rewritten,
    RawFallback,
    EmptyTranscript,
    Rewrite,
    RemoteRewrite,
    FallbackAfterRewriteError
}

public enum VoiceInsertionBoundaryPlan
{
    /// <summary>
    /// Direct is 0 and the default; the other four pair a leading or trailing side with a space or
    /// a line feed.
    /// </summary>
    Direct,
    LeadingSpace,
    LeadingLineFeed,
    TrailingSpace,
    TrailingLineFeed
}

public enum VoiceManualStartResult
{
    Started,
    RejectedUnauthenticated,
    RejectedBusy,
    RejectedDeliveryPending,
    RejectedRuntimeUnavailable,
    RejectedStopped
}

public enum VoiceMicrophoneUnavailableReason
{
    Unknown,
    AccessDenied,
    NoDevice,
    DeviceUnavailable,
    DeviceSelectionRequired,
    DeviceBusy,
    DeviceInvalidated,
    AudioServiceUnavailable,
    UnsupportedFormat,
    EndpointInitializationFailed
}

public enum VoiceOverlayKeyboardRegistrationKind
{
    Attached,
    ConsumerAlreadyAttached,
    RejectedInvalid
}

public enum VoiceReadinessUnavailableReason
{
    NotChecked,
    Checking,
    RefreshFailed
}

public enum VoiceRecoveryDetail
{
    SavedRetry
}

public enum VoiceRecoveryInvalidationReason
{
    NewInput,
    AccountChanged,
    IslandClosed
}

public enum VoiceRecoveryTitle
{
    Failed,
    Empty,
    Interrupted,
    Microphone,
    Copied,
    Unverified,
    CopyFailed,
    TextReady,
    Retrying,
    Retried
}

public enum VoiceRewriteFallbackReason
{
    Timeout,
    RequestFailed,
    BlankResponse
}
