/*
 * Enumerates what the app's root area can show, which single overlay sits on top of it, and where
 * an overlay was opened from; None and Unknown are the default values.
 */
namespace Mivatro.Desktop;

internal enum AppRootDisplay
{
    Resolving,
    Login,
    Onboarding,
    Main,
    ResolutionFailed
}

internal enum AppOverlay
{
    None,
    OnboardingShortcut,
    Account,
    HistoryDelete,
    HistoryRetention,
    DictionaryAdd,
    DictionaryEdit,
    DictionaryDelete,
    DictionaryImport,
    LanguageVariant,
    Microphone,
    Redeem,
    Upgrade,
    MobileDownload,
    Update,
    Confirmation,
    AmbiguousMatch,
    Voices,
    Updates,
    ToolLicense,
    KeyboardHelper,
    KeyboardCapture,
    Profile
}

internal enum AppOverlayEntrypoint
{
    Unknown,
    Account,
    Home,
    Quota
}
