/*
 * Carries the text and warning codes shown for one keyboard binding.
 */
using Mivatro.Domain.Keyboard;

namespace Mivatro.Application;

public sealed record KeyboardBindingDisplay(
    string DisplayName,
    string KeycapText,
    string GuidanceText,
    IReadOnlyList<ShortcutWarningCode> Warnings);
