using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>The typed settings section of the portable settings document.</summary>
public sealed record SettingsPreferences(
    string InterfaceLanguageId,
    string SpokenLanguageId,
    IReadOnlyDictionary<string, string> LanguageVariants,
    bool InteractionSoundsEnabled,
    bool MuteDuringVoiceInput,
    bool LaunchAtLogin,
    bool ShowInTaskbar,
    RecordingIndicatorPosition RecordingIndicatorPosition,
    bool DevelopmentVoiceShortcutListeningEnabled,
    bool DevelopmentVoiceShortcutListeningInitialized,
    bool LaunchAtLoginInitialized,
    bool DiagnosticsUnlocked)
{
    /// <summary>Each configurable language starts on its first variant locale.</summary>
    public static SettingsPreferences Default { get; } = new(
        "system",
        "auto",
        VoiceInputLanguageCatalog.ConfigurableVariantLanguages.ToDictionary(
            language => language.Id, language => language.SupportedVariantLocales[0], StringComparer.Ordinal),
        InteractionSoundsEnabled: true,
        MuteDuringVoiceInput: false,
        LaunchAtLogin: true,
        ShowInTaskbar: true,
        RecordingIndicatorPosition.Automatic,
        DevelopmentVoiceShortcutListeningEnabled: true,
        DevelopmentVoiceShortcutListeningInitialized: true,
        LaunchAtLoginInitialized: false,
        DiagnosticsUnlocked: false);
}

/// <summary>
/// RepairPending and UnsupportedSchema share their names with the settings store's load outcomes.
/// </summary>
public enum SettingsPreferencesLoadKind
{
    Usable,
    Repaired,
    RepairPending,
    UnsupportedSchema,
    Failed,
    PlatformStorageUnavailable,
    Unavailable
}

/// <summary>
/// FailureCode defaults to null; DocumentRevision is the settings document revision the preferences
/// were taken from.
/// </summary>
public sealed record SettingsPreferencesLoadResult(
    SettingsPreferences Preferences,
    long DocumentRevision,
    SettingsPreferencesLoadKind Kind,
    SettingsWriteFailureCode? FailureCode = null);
