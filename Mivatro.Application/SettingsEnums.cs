/*
 * Declares int-backed enumerations for diagnostic export outcomes and log levels, preference and
 * settings write failures, indicator placement, system settings destinations and launch failures,
 * and the settings preference keys.
 */
namespace Mivatro.Application;

public enum LocalDiagnosticExportStatus
{
    SavedComplete,
    SavedPartial,
    SavedUnknown,
    Cancelled,
    Failed
}

public enum LocalDiagnosticLevel
{
    Verbose,
    Debug,
    Information,
    Warning,
    Error,
    Fatal,
    Stopped,
    Blocked
}

public enum PreferenceWriteFailureCode
{
    SerializationFailed,
    AtomicReplaceFailed,
    StorageUnavailable,
    UnexpectedWriteFailure,
    /// <summary>
    /// UnexpectedStorageFailure reuses 3, and the next member continues from there, so Unknown is
    /// 4, not 5.
    /// </summary>
    UnexpectedStorageFailure = UnexpectedWriteFailure,
    Unknown
}

public enum RecordingIndicatorPosition
{
    Automatic,
    Top,
    Bottom
}

public enum SettingsDestination
{
    MicrophonePrivacy,
    SoundInput,
    /// <summary>
    /// PrivacyMicrophone and Microphone equal MicrophonePrivacy (0) and Sound equals SoundInput
    /// (1), so the type still has only two distinct values.
    /// </summary>
    PrivacyMicrophone = MicrophonePrivacy,
    Microphone = MicrophonePrivacy,
    Sound = SoundInput
}

public enum SettingsLaunchFailureCode
{
    ShellDenied,
    NoHandler,
    PlatformCallFailed,
    AccessDenied = ShellDenied,
    Unexpected = PlatformCallFailed
}

public enum SettingsPreference
{
    InterfaceLanguage,
    SpokenLanguage,
    LanguageVariant,
    Microphone,
    InteractionSounds,
    MuteDuringVoiceInput,
    LaunchAtLogin,
    ShowInTaskbar,
    RecordingIndicatorPosition,
    DevelopmentVoiceShortcutListening
}

public enum SettingsWriteFailureCode
{
    LockUnavailable,
    SerializationFailed,
    TemporaryWriteFailed,
    FlushFailed,
    AtomicReplaceFailed,
    BackupFailed,
    StorageUnavailable,
    UnsupportedDocumentSchema,
    UnexpectedStorageFailure,
    Unknown
}

public enum UiSessionFailureCode
{
    QueueOverflow,
    SettingsRevisionConflict,
    SettingsWriteFailed
}
