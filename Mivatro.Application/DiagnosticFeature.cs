/*
 * Names the feature area of a diagnostic. None is not first: Application holds 0, so an unset
 * value reads as Application, while None is 21.
 */
namespace Mivatro.Application;

public enum DiagnosticFeature
{
    Application,
    Keyboard,
    Voice,
    Authentication,
    Onboarding,
    History,
    Dictionary,
    Membership,
    Settings,
    Update,
    Diagnostics,
    Api,
    CloudSync,
    Context,
    ContextHost,
    Dictation,
    DictionaryImport,
    Gesture,
    Home,
    Interaction,
    LocalDiagnostics,
    None,
    OpenMivatroDelivery,
    Runtime,
    Shutdown,
    System,
    VoiceSettings,
    VoiceTransfer
}
