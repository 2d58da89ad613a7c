/*
 * Defines the keyboard domain's shared value sets: rejection and warning codes, the physical
 * modifiers a binding can hold, key transitions, and input source classifications. It also holds
 * trigger, recognition-mode and gesture-intent values. Many members are aliases assigned another
 * member's value, so an alias and its target are the same value at runtime and compare equal.
 */
namespace Mivatro.Domain.Keyboard;

/// <summary>
/// ShortcutCaptureRecognizer treats UnsupportedKey, BarePrimaryKeyNotAllowed, MultiplePrimaryKeys
/// and ReservedShortcut as final once a partial combination hits them. BareModifierNotAllowed is
/// not final, because pressing a Ctrl, Alt or primary key can still cure it.
/// </summary>
public enum BindingRejectionCode
{
    InvalidBindingShape,
    UnsupportedKey,
    BarePrimaryKeyNotAllowed,
    BareModifierNotAllowed,
    MultiplePrimaryKeys,
    ReservedShortcut,
    InvalidContract,
    StaleRevision
}

/// <summary>
/// PassThrough is 0 and so is the default value; Pass is the same value under another name.
/// </summary>
public enum KeyConsumption
{
    PassThrough,
    Consume,
    Pass = PassThrough
}

public enum KeyboardGestureIntent
{
    PressToggleActivated,
    HoldStarted,
    HoldFinished,
    HoldAborted,
    CancelRequested,
    DismissOverlayRequested,
    PressToggle = PressToggleActivated,
    StartRecording = PressToggleActivated,
    Hold = HoldStarted,
    StartHoldRecording = HoldStarted,
    Release = HoldFinished,
    EndHoldRecording = HoldFinished,
    Press = HoldAborted,
    CancelHoldRecording = HoldAborted,
    Cancel = CancelRequested,
    DismissOverlay = DismissOverlayRequested,
    OverlayDismiss = DismissOverlayRequested
}

/// <summary>
/// The recognizer lets SelfInjected events pass untouched. InjectedLowerIntegrity also passes, but
/// it raises a cleanup barrier if a capture is in progress. The other two are processed as ordinary
/// key events.
/// </summary>
public enum KeyboardInputSourceClassification
{
    PhysicalOrUnmarked,
    InjectedSameOrHigherIntegrity,
    InjectedLowerIntegrity,
    SelfInjected,
    BelowTargetInjected = InjectedLowerIntegrity,
    TrustedAppInjected = SelfInjected
}

public enum KeyboardRecognitionMode
{
    Disabled,
    Runtime,
    OnboardingTest,
    SettingsCapture,
    OnboardingCapture,
    Blocked,
    Suspended,
    Normal = Runtime,
    Suppressed = Disabled
}

public enum KeyboardTransition
{
    Down,
    Up,
    KeyDown = Down,
    KeyUp = Up
}

/// <summary>
/// The validator rejects a value outside these declared members (for example a cast integer) as
/// UnsupportedKey. Only the Ctrl and Alt members may form a binding without a primary key.
/// </summary>
public enum PhysicalModifier
{
    LeftCtrl,
    RightCtrl,
    LeftAlt,
    RightAlt,
    LeftShift,
    RightShift,
    LeftControl = LeftCtrl,
    RightControl = RightCtrl,
    LeftAlternate = LeftAlt,
    RightAlternate = RightAlt
}

public enum ReservedShortcutRuleId
{
    AltTab,
    AltF4,
    CtrlAltDelete
}

public enum ShortcutWarningCode
{
    PotentialSystemMenuConflict,
    PotentialAltGrOrInputMethodConflict,
    PotentialInputMethodConflict,
    PotentialApplicationShortcutConflict,
    LayoutDependentOemIdentity,
    DisplayUnavailableForLayout,
    SystemMenuConflict = PotentialSystemMenuConflict,
    AltGrConflict = PotentialAltGrOrInputMethodConflict,
    InputMethodConflict = PotentialInputMethodConflict,
    ApplicationConflict = PotentialApplicationShortcutConflict,
    LayoutDependentKey = LayoutDependentOemIdentity,
    DisplayUnavailable = DisplayUnavailableForLayout,
    WindowsDisplayNameUnavailable = DisplayUnavailableForLayout
}

public enum VoiceShortcutTriggerMode
{
    PressToggle,
    HoldToTalk,
    PressHold = HoldToTalk,
    PressOnce = PressToggle,
    Hold = HoldToTalk
}
