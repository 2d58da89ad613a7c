using Mivatro.Domain.Keyboard;

namespace Mivatro.Desktop;

/// <summary>
/// One key of the onboarding shortcut, with its width in the hero and in the recorder.
/// </summary>
internal sealed record OnboardingShortcutKeyPart(string Text, double HeroWidth, double RecorderWidth);

/// <summary>
/// One word or keycap of the shortcut instruction line.
/// </summary>
internal sealed record OnboardingShortcutInstructionSegment(
    string Text,
    bool IsKeyCap = false,
    double Width = 0d,
    bool AppendPreviousToken = false);

/// <summary>
/// A selectable trigger mode for the onboarding shortcut.
/// </summary>
internal sealed record OnboardingShortcutTriggerOption(VoiceShortcutTriggerMode Mode, string Title, bool IsSelected);
