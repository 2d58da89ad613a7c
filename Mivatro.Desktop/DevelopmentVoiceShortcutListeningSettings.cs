namespace Mivatro.Desktop;

/// <summary>
/// The switch that lets a developer turn off the voice shortcut exists only in debug builds; in
/// release builds the shortcut always listens.
/// </summary>
internal static class DevelopmentVoiceShortcutListeningSettings
{
#if DEBUG
    internal static bool IsAvailable => true;
#else
    internal static bool IsAvailable => false;
#endif

    internal static bool IsRuntimeShortcutEnabled(bool preferenceEnabled) => !IsAvailable || preferenceEnabled;
}
