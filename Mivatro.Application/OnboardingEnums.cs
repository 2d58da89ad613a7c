/*
 * Declares the enumerations that describe onboarding: its steps, stage statuses, triggers, entry
 * points, failures, recovery actions and the voice tutorial's phases. Many members are aliases
 * that share another member's value, so they compare equal and cannot be told apart at run time.
 */
namespace Mivatro.Application;

/// <summary>
/// Stage3 is value 0, so default(OnboardingBlockerOwner) names Stage3 rather than no owner.
/// </summary>
public enum OnboardingBlockerOwner
{
    Stage3,
    Stage4,
    SettingsStore
}

public enum OnboardingCheckTrigger
{
    FirstUse,
    UserRetry,
    SettingsReturn
}

public enum OnboardingCommandResult
{
    Accepted,
    RejectedUnavailable,
    RejectedStale
}

public enum OnboardingCompletionReason
{
    /// <summary>
    /// As the only member, AllRequiredStagesSatisfied is also the default value 0.
    /// </summary>
    AllRequiredStagesSatisfied
}

/// <summary>
/// Buckets are half-open: under 5 s, 5 s up to but not including 30 s, then 30 s and above. For
/// example, 4.9 s is LessThanFiveSeconds, 5.0 s is FiveToThirtySeconds and 30.0 s is
/// AtLeastThirtySeconds.
/// </summary>
public enum OnboardingElapsedBucket
{
    LessThanFiveSeconds,
    FiveToThirtySeconds,
    AtLeastThirtySeconds
}

public enum OnboardingEntrypoint
{
    Startup,
    Authentication,
    ExternalActivation
}

public enum OnboardingExternalReturnResult
{
    PublishedChanged,
    PublishedUnchanged,
    Superseded,
    Failed,
    Unavailable,
    /// <summary>
    /// Succeeded and StatusUnchanged are aliases, so a result set to Succeeded is indistinguishable
    /// from PublishedChanged.
    /// </summary>
    Succeeded = PublishedChanged,
    StatusUnchanged = PublishedUnchanged
}

public enum OnboardingFailureCode
{
    /// <summary>
    /// SystemRestricted is value 0, so an unassigned failure code reads as SystemRestricted, not as
    /// no failure.
    /// </summary>
    SystemRestricted,
    AccessDenied,
    DevicesMissing,
    DevicesUnavailable,
    DeviceSelectionRequired,
    ProbeUnavailable,
    ProbeTimedOut,
    CheckFailed,
    StaleRevision,
    NotReady,
    PreferenceWriteFailed,
    SettingsLaunchUnsupported,
    SettingsLaunchFailed,
    KeyboardBusy,
    HookThreadStartFailed,
    HookThreadStartTimedOut,
    HookInstallFailed,
    MessageLoopUnresponsive,
    MessageLoopExited,
    HookUninstallFailed,
    HookUninstallTimedOut,
    HookRebuildExhausted,
    UnexpectedPlatformFailure,
    ConfigurationRepairPending,
    ConfigurationResetRequired,
    UnsupportedDocumentSchema,
    InvalidSessionRequest,
    QueueOverflow,
    SettingsRevisionConflict,
    SettingsWriteFailed,
    SessionCancelled,
    SessionInvalidated,
    ReplaceFailed,
    LockUnavailable,
    VoiceTutorialCleanupTimedOut,
    SerializationFailed,
    TemporaryWriteFailed,
    FlushFailed,
    AtomicReplaceFailed,
    BackupFailed,
    StorageUnavailable,
    UnexpectedStorageFailure,
    CompletionLoadFailed,
    CompletionCommitFailed,
    StaleCaptureCandidate,
    ConfigurationUnavailable,
    /// <summary>
    /// OpenPrivacySettingsFailed and OpenSoundSettingsFailed both equal SettingsLaunchFailed, so
    /// the value cannot show which settings page failed to open, and one switch cannot use two of
    /// these names as case labels.
    /// </summary>
    SettingsUnsupported = SettingsLaunchUnsupported,
    OpenPrivacySettingsFailed = SettingsLaunchFailed,
    OpenSoundSettingsFailed = SettingsLaunchFailed
}

public enum OnboardingLifecycleEvent
{
    WindowShownAndActivated,
    WindowDeactivated,
    WindowMinimized,
    WindowHidden,
    OnboardingPageReplaced,
    ApplicationActivated,
    ExitRequested
}

/// <summary>
/// Unknown is value 0, so a permission state that was never set reads as Unknown, not Allowed.
/// </summary>
public enum OnboardingPermissionState
{
    Unknown,
    Allowed,
    Denied,
    SystemRestricted,
    NotObserved,
    CheckFailed,
    /// <summary>
    /// NotDetermined shares value 0 with Unknown, so both names describe a never-set state.
    /// </summary>
    NotDetermined = Unknown
}

public enum OnboardingRecoveryAction
{
    /// <summary>
    /// UserRetry is value 0, so default(OnboardingRecoveryAction) and its alias Retry both mean a
    /// user retry.
    /// </summary>
    UserRetry,
    OpenPrivacySettings,
    OpenSoundSettings,
    RestartKeyboardListener,
    ResetKeyboardSettings,
    RestartApplication,
    Logout,
    CloseApplication,
    OpenMicrophonePrivacy = OpenPrivacySettings,
    Retry = UserRetry,
    KeyboardReset = ResetKeyboardSettings,
    KeyboardRestart = RestartKeyboardListener
}

public enum OnboardingRecoveryActionResult
{
    Accepted,
    Succeeded,
    Failed
}

public enum OnboardingResumeKind
{
    FirstRun,
    Resume,
    /// <summary>
    /// Fresh and ExistingSetup alias FirstRun and Resume, and a default value is FirstRun.
    /// </summary>
    Fresh = FirstRun,
    ExistingSetup = Resume
}

public enum OnboardingShortcutCaptureAction
{
    Opened,
    CandidateReady,
    Changed,
    Cancelled
}

/// <summary>
/// Checking is value 0, so a default stage status reads as Checking.
/// </summary>
public enum OnboardingStageStatus
{
    Checking,
    Ready,
    Blocked,
    Completing,
    /// <summary>
    /// Failed, Opening and Presented share the values of Blocked, Checking and Ready, so Completing
    /// is the only status without an alias.
    /// </summary>
    Failed = Blocked,
    Opening = Checking,
    Presented = Ready
}

/// <summary>
/// Steps are numbered 0 to 3 in declaration order. Any integer comparison between steps depends on
/// this order.
/// </summary>
public enum OnboardingStep
{
    Permissions,
    MicrophoneCheck,
    ShortcutCheck,
    Completing,
    /// <summary>
    /// Binding, Test, ShortcutRecord, CaptureUniverse and ShortcutFailure all equal ShortcutCheck
    /// (2), so Enum.ToString on that value may return any of those names.
    /// </summary>
    Privacy = Permissions,
    Microphone = MicrophoneCheck,
    Binding = ShortcutCheck,
    Test = ShortcutCheck,
    ShortcutRecord = ShortcutCheck,
    CaptureUniverse = ShortcutCheck,
    ShortcutFailure = ShortcutCheck
}

public enum OnboardingTransitionReason
{
    Continue,
    ReadinessChanged,
    CaptureCommitted,
    CompletionCommitted,
    Recovery
}

public enum OnboardingVoiceTutorialFailureKind
{
    NoSpeech,
    Generic,
    CopiedToClipboard,
    InsertionUnverified
}

public enum OnboardingVoiceTutorialPhase
{
    Waiting,
    Starting,
    Recording,
    Processing,
    Success,
    RetryableFailure,
    QuotaExceeded,
    Hands,
    /// <summary>
    /// Listening and Holding both equal Recording, Ready equals Waiting and Failure equals
    /// RetryableFailure, so a default phase reads as Waiting.
    /// </summary>
    Listening = Recording,
    Holding = Recording,
    Ready = Waiting,
    Failure = RetryableFailure
}

public enum RootRecoveryAction
{
    /// <summary>
    /// RetryRootResolution is value 0 and is what an unassigned action reads as.
    /// </summary>
    RetryRootResolution,
    Logout,
    CloseApplication
}

public enum RootResolutionFailureCode
{
    CompletionLoadFailed,
    UnsupportedDocumentSchema,
    CompletionCommitFailed,
    AppliedVoicesInvalid
}
