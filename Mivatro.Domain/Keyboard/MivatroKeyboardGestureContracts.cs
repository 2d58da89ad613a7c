namespace Mivatro.Domain.Keyboard;

/// <summary>
/// Контекст распознавания: режим и допустимые действия жеста.
/// </summary>
public readonly record struct KeyboardRecognitionContext
(
    KeyboardRecognitionMode Mode,
    bool CanAcceptPressToggle = false,
    bool CanStartHold = false,
    bool CanCancel = false,
    bool CanDismissOverlay = false
);

/// <summary>
/// Контракт edge-triggered сигнала готовности press-кандидата.
/// </summary>
public readonly record struct KeyboardGestureCandidateReady
(
    VoiceShortcutTriggerMode TriggerMode,
    TimeSpan ObservedAtMonotonic
);
