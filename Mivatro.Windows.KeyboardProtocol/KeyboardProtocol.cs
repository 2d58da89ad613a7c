/*
 * Defines the shared vocabulary for messages between a keyboard helper and its peer: message
 * kinds, the protocol version and size limit, and the enums for gestures, actions, outcomes,
 * lifecycle events, rejection reasons and interaction modes. Most enums declare each underlying
 * value once, then add alias names that reuse an existing value. Aliases add names only, so
 * ordinals stay fixed. Two interfaces close the file: one returns an acknowledgement for each
 * runtime command, the other exposes a nonce.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Mivatro.Domain;

namespace Mivatro.Windows.KeyboardProtocol;

/// <summary>
/// Members have no explicit values, so their ordinals follow declaration order; add new kinds only
/// at the end, or a peer on the same version number reads shifted kinds.
/// </summary>
public enum KeyboardHelperMessageType
{
    Hello,
    HelloAck,
    ControlUpdate,
    ControlAppliedAcknowledgement,
    RuntimeCommand,
    RuntimeAcknowledgement,
    SemanticEvent,
    CaptureCandidate,
    ResyncRequest,
    ResyncSnapshot,
    PhysicalReconcileRequest,
    PhysicalStateSnapshot,
    Ready,
    Fault,
    Stop,
    StopAck,
    Ping,
    Pong,
    RuntimeCandidate,
    LearningSubscription,
    LearningActivity,
    LearningActivityFault,
    OverlayDismiss,
    OverlayDismissRejected,
    OverlayControlUpdate,
    /// <summary>
    /// Each alias below takes the value of the member it names; for example, Shutdown equals Stop,
    /// which is 14. A switch cannot list an alias and its target as separate cases. Which name
    /// Enum.ToString returns for a shared value isn't guaranteed.
    /// </summary>
    ControlApplied = ControlAppliedAcknowledgement,
    Shutdown = Stop,
    LearningFault = LearningActivityFault,
    OverlayDismissRequest = OverlayDismiss,
    OverlayDismissCapabilityRejected = OverlayDismissRejected
}

public static class KeyboardHelperProtocolVersion
{
    /// <summary>
    /// Protocol version carried in the handshake; raise it whenever a message kind, enum value or
    /// payload shape changes so both ends detect a mismatch.
    /// </summary>
    public const int Current = 8;
    /// <summary>
    /// Largest accepted message in bytes: 64 * 1024 = 65536.
    /// </summary>
    public const int MaxMessageLength = 64 * 1024;
}

/// <summary>
/// Every alias maps to one of two values. For example, Held, PressHold and ChordTriggerKeyDown all
/// equal HoldToTalk, which is 1.
/// </summary>
public enum RuntimeKeyboardGestureKind
{
    PressToggle,
    HoldToTalk,
    Press = PressToggle,
    PressedWhileIdle = PressToggle,
    ModifierRelease = PressToggle,
    Hold = HoldToTalk,
    PressHold = HoldToTalk,
    Held = HoldToTalk,
    ChordTriggerKeyDown = HoldToTalk
}

public enum RuntimeKeyboardAction
{
    Start,
    Finish,
    Cancel,
    /// <summary>
    /// Toggle is 3 and has no counterpart in KeyboardHelperRuntimeAction, which stops at Cancel
    /// (2).
    /// </summary>
    Toggle,
    PressToggleHoldStart = Start,
    DictationStart = Start,
    StartShortcutHold = Start,
    PressToggleHoldFinish = Finish,
    DictationFinish = Finish,
    /// <summary>
    /// This Stop is an alias of Finish (1). It is unrelated to KeyboardHelperMessageType.Stop.
    /// </summary>
    Stop = Finish,
    CancelFromCurrentGate = Cancel,
    DictationCancel = Cancel
}

/// <summary>
/// Applied is 0, so a default-initialized outcome reads as Applied, and so do its aliases Success
/// and Succeeded.
/// </summary>
public enum RuntimeKeyboardAcknowledgementOutcome
{
    Applied,
    RejectedStale,
    RejectedState,
    Failed,
    Rejected,
    Busy,
    Blocked,
    Accepted,
    Unavailable,
    Conflicted,
    Success = Applied,
    Succeeded = Applied,
    Stale = RejectedStale,
    PreconditionFail = RejectedState
}

/// <summary>
/// Rejected is 0, so a default-initialized dismiss outcome reads as Rejected.
/// </summary>
public enum OverlayDismissOutcome
{
    Rejected,
    Accepted,
    Committed,
    NotExecuted,
    NoEffect,
    Failed,
    Cancelled,
    RetainedTrusted,
    CleanCommit,
    UnsafePreCommit,
    AlreadyDismissed,
    NotPresented,
    Applied,
    Skipped,
    Duplicate
}

public enum KeyboardPlatformLifecycleEventKind
{
    Locked,
    Suspended,
    SessionDisconnected,
    DefaultInputDesktopUnavailable,
    Resumed,
    SessionConnected,
    DefaultInputDesktopAvailable,
    MessageLoopExited,
    SessionLock = Locked,
    Suspend = Suspended,
    SessionDisconnect = SessionDisconnected,
    DesktopUnavailable = DefaultInputDesktopUnavailable,
    Resume = Resumed,
    /// <summary>
    /// DesktopChange shares SessionConnected's value (5), not a desktop-availability value.
    /// </summary>
    DesktopChange = SessionConnected,
    DesktopAvailable = DefaultInputDesktopAvailable
}

/// <summary>
/// Names that look alike here, such as SequenceStale, Stale and StaleMonotonic, each have their own
/// value, and none is an alias.
/// </summary>
public enum KeyboardRejectionReason
{
    /// <summary>
    /// None comes first so a default-initialized value means no rejection.
    /// </summary>
    None,
    InvalidIdentity,
    HelperChanged,
    EngineChanged,
    KeyboardChanged,
    ConsumerChanged,
    PolicyChanged,
    LifetimeExpired,
    ControlChanged,
    RuntimeChanged,
    SequenceStale,
    DeadlineExpired,
    StateUnavailable,
    TargetChanged,
    InFlight,
    AlreadyConsumed,
    CleanupUnconfirmed,
    QueueOverflow,
    CallbackReturnedFalse,
    CallbackFailed,
    CancellationScopeChanged,
    SessionChanged,
    DismissTargetChanged,
    RuntimePolicyChanged,
    EngineEpochChanged,
    BindingChanged,
    ScopeRestarted,
    RuntimeDisabled,
    DeadlineExceeded,
    TimeInvalid,
    HelperGenerationChanged,
    OverlayAuthorityLost,
    Invalid,
    Late,
    Busy,
    Duplicate,
    Unconfirmed,
    BufferOverflow,
    Unavailable,
    ShutdownRequired,
    Unknown,
    InvalidContract,
    StaleHelper,
    StaleEngine,
    StaleKeyboardRevision,
    StaleConsumer,
    PolicyMismatch,
    Cancelled,
    PreconditionChanged,
    StaleMonotonic,
    ListenerUnavailable,
    StaleGeneration,
    OldEngineEpoch,
    StaleHelperInstance,
    StaleControl,
    RecordingRejected,
    ConsumerInvalidated,
    ConsumerReplaced,
    ConsumerMismatch,
    EngineEpochMismatch,
    PolicyRevisionMismatch,
    HelperInstanceMismatch,
    ProtocolIdentityMismatch,
    RuntimeRevisionStale,
    Stale
}

/// <summary>
/// Runtime is 0 and is also the default. Each row of aliases folds into the single base mode that
/// starts it.
/// </summary>
public enum KeyboardInteractionMode
{
    Runtime, SettingsCapture, OnboardingCapture, OnboardingTest, Disabled,
    Normal = Runtime, NormalSession = Runtime, General = Runtime, KeyIn = Runtime, Inert = Disabled,
    ModifierCapture = SettingsCapture, VoiceShortcutCapture = SettingsCapture, VoiceCapture = SettingsCapture,
    ShortcutCapture = OnboardingCapture, CaptureBinding = OnboardingCapture, Capture = OnboardingCapture, ShortcutCapturePreview = OnboardingCapture,
    ShortcutTest = OnboardingTest, TestInteraction = OnboardingTest, VoiceExecution = OnboardingTest
}

/// <summary>
/// Receives a runtime keyboard command and returns the acknowledgement whose outcome reports what
/// happened to it.
/// </summary>
public interface IKeyboardRuntimeCommandResultSink
{ ValueTask<RuntimeKeyboardAcknowledgement> HandleRuntimeCommandAsync(KeyboardRuntimeCommandEvent command, CancellationToken cancellationToken); }

/// <summary>
/// Exposes a pointer-sized nonce tied to this process's own keyboard injection.
/// </summary>
public interface IWindowsKeyboardInjectionIdentity
{ nuint SelfInjectionNonce { get; } }

/// <summary>
/// Same members and order as RuntimeKeyboardAction; keep the two in step if values are converted by
/// ordinal.
/// </summary>
public enum KeyboardHelperRuntimeAction
{
    Start,
    Finish,
    Cancel,
    PressToggleHoldStart = Start,
    PressToggleHoldFinish = Finish,
    CancelFromCurrentGate = Cancel,
}

/// <summary>
/// Values match the first two members of RuntimeKeyboardGestureKind: PressToggle is 0 and
/// HoldToTalk is 1.
/// </summary>
public enum KeyboardHelperGestureKind
{
    PressToggle,
    HoldToTalk,
    Hold = HoldToTalk,
}
