namespace Mivatro.Domain.Keyboard;

/// <summary>
/// Rejection codes; the recognizer treats some as final and others as recoverable while keys are
/// still being pressed.
/// </summary>
public enum BindingRejectionCode
{
    InvalidBindingShape,
    UnsupportedKey,
    BarePrimaryKeyNotAllowed,
    BareModifierNotAllowed,
    MultiplePrimaryKeys,
    ReservedShortcut
}

public enum KeyConsumption
{
    PassThrough,
    Consume
}

public enum KeyboardGestureIntent
{
    PressToggleActivated,
    HoldStarted,
    HoldFinished,
    HoldAborted,
    CancelRequested,
    DismissOverlayRequested
}

/// <summary>
/// Classifies where input came from: the recognizer ignores SelfInjected input and spoils an active
/// capture on InjectedLowerIntegrity input, while other sources count as physical.
/// </summary>
public enum KeyboardInputSourceClassification
{
    PhysicalOrUnmarked,
    InjectedSameOrHigherIntegrity,
    InjectedLowerIntegrity,
    SelfInjected
}

public enum KeyboardRecognitionMode
{
    Disabled,
    Runtime,
    OnboardingTest,
    SettingsCapture,
    OnboardingCapture,
    Blocked,
    Suspended
}

public enum KeyboardTransition
{
    Down,
    Up
}

/// <summary>
/// Left and right variants are separate; RightAlt alone triggers the AltGr warning.
/// </summary>
public enum PhysicalModifier
{
    LeftCtrl,
    RightCtrl,
    LeftAlt,
    RightAlt,
    LeftShift,
    RightShift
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
    DisplayUnavailableForLayout
}

public enum VoiceShortcutTriggerMode
{
    PressToggle,
    HoldToTalk
}
