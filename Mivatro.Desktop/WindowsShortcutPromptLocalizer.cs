/*
 * Returns the localized voice-shortcut capture prompt and invalid-shortcut prompt for a given
 * culture, throwing when the culture is null.
 */
using System.Globalization;
using Mivatro.Desktop.Localization.Generated;

namespace Mivatro.Desktop;

internal static class WindowsShortcutPromptLocalizer
{
    internal static string CapturePrompt(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        return MivatroStrings.App.Desktop.Settings.WindowsVoiceShortcutCapturePromptFor(culture);
    }

    internal static string InvalidPrompt(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        return MivatroStrings.App.Desktop.Settings.WindowsVoiceShortcutInvalidPromptFor(culture);
    }
}
