/*
 * Turns a set of shortcut warning codes into one localized string for a culture, joining one
 * message per distinct code with spaces.
 */
using System.Globalization;
using Mivatro.Desktop.Localization.Generated;
using Mivatro.Domain.Keyboard;

namespace Mivatro.Desktop;

internal static class WindowsShortcutWarningLocalizer
{
    internal static string Localize(
        IEnumerable<ShortcutWarningCode> warnings,
        CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(warnings);
        ArgumentNullException.ThrowIfNull(culture);
        // Repeated codes produce their message only once. An empty sequence yields an empty
        // string.
        return String.Join(" ", warnings.Distinct().Select(code => Localize(code, culture)));
    }

    /// <summary>
    /// Any code not listed, including values added to the enum later, gets the generic conflict
    /// message instead of throwing.
    /// </summary>
    private static string Localize(ShortcutWarningCode warning, CultureInfo culture) => warning switch
    {
        ShortcutWarningCode.SystemMenuConflict =>
            MivatroStrings.App.Desktop.Settings.WindowsVoiceShortcutWarningSystemMenuConflictFor(culture),
        ShortcutWarningCode.AltGrConflict =>
            MivatroStrings.App.Desktop.Settings.WindowsVoiceShortcutWarningAltGrConflictFor(culture),
        ShortcutWarningCode.InputMethodConflict =>
            MivatroStrings.App.Desktop.Settings.WindowsVoiceShortcutWarningInputMethodConflictFor(culture),
        ShortcutWarningCode.ApplicationConflict =>
            MivatroStrings.App.Desktop.Settings.WindowsVoiceShortcutWarningApplicationConflictFor(culture),
        ShortcutWarningCode.LayoutDependentKey =>
            MivatroStrings.App.Desktop.Settings.WindowsVoiceShortcutWarningLayoutDependentKeyFor(culture),
        ShortcutWarningCode.DisplayUnavailable =>
            MivatroStrings.App.Desktop.Settings.WindowsVoiceShortcutWarningDisplayUnavailableFor(culture),
        _ => MivatroStrings.App.Desktop.Settings.WindowsVoiceShortcutWarningGenericConflictFor(culture),
    };
}
