namespace Mivatro.Application;

/// <summary>
/// None is first, so default(DiagnosticCode) is None. Implicit numbering means a member inserted
/// mid-list shifts the numeric value of every member after it, so new codes belong at the end.
/// </summary>
public enum DiagnosticCode
{
    None,
    StartupFailed,
    PromotedCaptureInvariantMissing,
    ReadinessResolutionTimeout,
    AudioInputFailed,
    SenderFailed,
    PostCompletedReceiverFailed,
    ReceiverFailed,
    PostCompletedClose,
    /// <summary>
    /// Distinct from CloseBeforeCompleted below. Both concern close relative to completion and are
    /// kept as separate codes.
    /// </summary>
    CloseClaimedCompletionWithoutEvent,
    CloseBeforeCompleted,
    LatePartial,
    LateFinal,
    DuplicateFinal,
    LateCompleted,
    CompletedBeforeFinishSendConfirmed,
    DuplicatePendingCompleted,
    LateServerError,
    CleanupUnhandled,
    CleanupStartupTimeout,
    CloseTimeout,
    Close,
    CloseAckTimeout,
    CleanupWaitTimeout,
    Cleanup,
    SpeculativeCleanupTimeout,
    FirstPcmWatchdogFailed,
    EmptyPcmFrame,
    InvalidPcmFrame,
    BufferCapacityExceeded,
    NoAudioBuffersProducedDuringStartup,
    CaptureStopTimeout,
    AccessDenied,
    DeviceBusy,
    DeviceInvalidated,
    EndpointInactive,
    AudioServiceUnavailable,
    UnsupportedFormat,
    EndpointInitializationFailed,
    /// <summary>
    /// This and the next three codes, HttpRequest and HttpResponse, name measured or traced
    /// quantities rather than failures.
    /// </summary>
    AudioQueuedBytes,
    AudioSentBytes,
    HttpRequest,
    HttpResponse,
    UpdateTargetVersion,
    RunningVersion,
    CloseRequested,
    CloseAcknowledged,
    /// <summary>
    /// The History codes here pair with the lease and reader types in IHistory.
    /// </summary>
    HistoryPriorityLease,
    HistoryAudioLease,
    HistoryAudioReader,
    UpdateNoUpdate,
    UpdateDownloadSelected,
    UpdatePendingPersist,
    UpdatePendingRetained,
    UpdateClearReady,
    MembershipRemote,
    MembershipCacheFallback,
    VoiceCandidateSelected,
    VoiceDeferredSelected,
    /// <summary>
    /// The Keyboard* codes run together up to KeyboardRuntimeResyncExhausted. Keep that block
    /// contiguous when adding keyboard codes.
    /// </summary>
    KeyboardUnhandledMessageLoopException,
    KeyboardStartFailed,
    KeyboardRuntimeAcknowledgementIdentityMismatch,
    KeyboardRuntimeAcknowledgementFork,
    KeyboardResyncIdentityMismatch,
    KeyboardResyncFutureGeneration,
    KeyboardResyncCommandFork,
    KeyboardResyncGenerationInvalid,
    KeyboardOutboundQueueOverflow,
    KeyboardRuntimeResyncExhausted,
    HistoryRetryRequest,
    ConnectionOwned,
    /// <summary>
    /// The Candidate* codes are split across two blocks, with the dictionary codes in between. Keep
    /// the existing order so values already assigned stay unchanged.
    /// </summary>
    CandidateInvalidIdentity,
    CandidateLifetimeExpired,
    CandidateAdmissionStopped,
    CandidateDeliveryBlocked,
    CandidateStaleIdentity,
    CandidateUnauthenticated,
    CandidateBusy,
    CandidateMismatch,
    CandidateSuperseded,
    HomeViewLoaded,
    HomeNavigation,
    HomeWindowActivated,
    HomeManualRefresh,
    AutoRewriteNegotiationFailed,
    DictionaryObservationStarted,
    DictionaryObserverReady,
    DictionarySampleObserved,
    DictionaryObservationEnded,
    DictionaryNoticeAccepted,
    DictionaryNoticeBusy,
    DictionaryNoticeRejected,
    DictionaryCompositionStarted,
    DictionaryCompositionFinished,
    DictionaryConfirmationReadObserved,
    CandidateConfirmationTimeout,
    CandidatePhysicalCancellation,
    CandidateAdmissionFailed,
    CandidatePolicyInvalidated,
    CandidateAuthenticationInvalidated,
    CandidateCaptureFailed,
    CandidateShutdown,
    CandidateWatchdogFailed,
    ContextState,
    ContextMaterial,
    ContextRequest,
    ContextSend,
    ContextReceipt,
    ContextUsage,
    ContextDiagnosticIgnored,
    ContextBasis,
    ContextWorker,
    /// <summary>
    /// Each VoiceManualStartRejected* code names a separate rejection cause for a manual start.
    /// </summary>
    VoiceManualStartSelected,
    VoiceManualStartRejectedStopped,
    VoiceManualStartRejectedRuntimeUnavailable,
    VoiceManualStartRejectedDeliveryPending,
    VoiceManualStartRejectedBusy,
    VoiceManualStartRejectedUnauthenticated
}
