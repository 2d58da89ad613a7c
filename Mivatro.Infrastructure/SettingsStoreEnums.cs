namespace Mivatro.Infrastructure;

/// <summary>The part of the settings document a load, repair or write concerns.</summary>
public enum SettingsSection
{
    Document,
    Settings,
    Keyboard,
    Microphone,
    Onboarding
}

public enum SettingsLoadResultKind
{
    Loaded,
    DocumentRecovered,
    SectionRecovered,
    RepairPending,
    ResetRequired,
    UnsupportedDocumentSchema
}

public enum SettingsWriteResultKind
{
    Committed,
    StaleRevision,
    ValidationFailed,
    Failed,
    UnsupportedDocumentSchema,
    Succeeded = Committed
}
