/*
 * Supplies the text for the desktop settings screen and for its diagnostic-failure messages
 * through static members, each of which forwards one fixed resource key to Get. Most entries come
 * in pairs. A property calls Get with a null culture, and a method ending in For passes the
 * caller's culture instead. Both members of a pair use the same key. The third argument is always
 * the calling member's own name, taken from nameof. The nested partial classes mirror the key
 * path, so App.Desktop.Settings.Microphone reads "app.desktop.settings.microphone". Nothing is
 * stored here, and every read reaches Get again.
 */
namespace Mivatro.Desktop.Localization.Generated;

internal static partial class MivatroStrings
{
    internal static partial class App
    {
        internal static partial class Desktop
        {
            internal static partial class Settings
            {
        /// <summary>
        /// Forwards the caller's culture unchanged, so passing null makes the same key and culture
        /// arguments as a property lookup would; only the name argument differs. The key is the
        /// shared "app.desktop.settings." prefix plus the member name without its For suffix,
        /// lowercased at the first letter: LaunchAtLogin becomes "launchAtLogin".
        /// </summary>
        internal static string LaunchAtLoginFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.launchAtLogin", culture, nameof(LaunchAtLoginFor));
        /// <summary>
        /// Being expression-bodied, this property calls Get on every read rather than holding a
        /// value. A screen that reads it twice therefore asks Get twice, and the null culture
        /// leaves the choice of language to Get.
        /// </summary>
        internal static string LaunchAtLoginDescription =>
            Get("app.desktop.settings.launchAtLoginDescription", null, nameof(LaunchAtLoginDescription));
        /// <summary>
        /// Carries the same key literal as LaunchAtLoginDescription above. The two copies are
        /// independent strings, so renaming one and not the other makes the pair return different
        /// entries without any compile error.
        /// </summary>
        internal static string LaunchAtLoginDescriptionFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.launchAtLoginDescription", culture, nameof(LaunchAtLoginDescriptionFor));
        /// <summary>
        /// Get is called unqualified. C# looks it up on Settings first and then outward through
        /// Desktop, App and MivatroStrings, so every member in these nested classes reaches the
        /// same Get.
        /// </summary>
        internal static string LaunchAtLoginRequiresApproval =>
            Get("app.desktop.settings.launchAtLoginRequiresApproval", null, nameof(LaunchAtLoginRequiresApproval));
        /// <summary>
        /// nameof(LaunchAtLoginRequiresApprovalFor) yields "LaunchAtLoginRequiresApprovalFor". The
        /// name Get receives therefore includes the For suffix, while the property above sends the
        /// bare name.
        /// </summary>
        internal static string LaunchAtLoginRequiresApprovalFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.launchAtLoginRequiresApproval", culture, nameof(LaunchAtLoginRequiresApprovalFor));
        /// <summary>
        /// Starts the LocalDiagnostics group. Like all entries here, it has no parameters for
        /// values to insert, so any wording that needs numbers or paths must be assembled by the
        /// caller.
        /// </summary>
        internal static string LocalDiagnosticsDescription =>
            Get("app.desktop.settings.localDiagnosticsDescription", null, nameof(LocalDiagnosticsDescription));
        /// <summary>
        /// The culture parameter is declared nullable. Callers may pass a specific culture, such as
        /// one obtained from CultureInfo.GetCultureInfo("de-DE"), or null without a compiler
        /// warning.
        /// </summary>
        internal static string LocalDiagnosticsDescriptionFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.localDiagnosticsDescription", culture, nameof(LocalDiagnosticsDescriptionFor));
        /// <summary>
        /// The return type is a non-nullable string. What comes back when the key has no entry for
        /// the chosen culture is decided entirely by Get.
        /// </summary>
        internal static string LocalDiagnosticsFailed =>
            Get("app.desktop.settings.localDiagnosticsFailed", null, nameof(LocalDiagnosticsFailed));
        /// <summary>
        /// Paired with LocalDiagnosticsFailed through the key
        /// "app.desktop.settings.localDiagnosticsFailed". Adding a new entry means adding both the
        /// property and its For method with an identical key so that both lookup styles stay
        /// available.
        /// </summary>
        internal static string LocalDiagnosticsFailedFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.localDiagnosticsFailed", culture, nameof(LocalDiagnosticsFailedFor));
        /// <summary>
        /// The key is derived by lowering only the first letter of the member name:
        /// LocalDiagnosticsOpenFolder gives "localDiagnosticsOpenFolder". Inner capitals stay as
        /// they are.
        /// </summary>
        internal static string LocalDiagnosticsOpenFolder =>
            Get("app.desktop.settings.localDiagnosticsOpenFolder", null, nameof(LocalDiagnosticsOpenFolder));
        internal static string LocalDiagnosticsOpenFolderFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.localDiagnosticsOpenFolder", culture, nameof(LocalDiagnosticsOpenFolderFor));
        /// <summary>
        /// Saved results have three distinct keys, Complete, Partial and Unknown, each with its own
        /// pair of accessors. A caller choosing among them must pick the member that matches the
        /// outcome.
        /// </summary>
        internal static string LocalDiagnosticsSavedComplete =>
            Get("app.desktop.settings.localDiagnosticsSavedComplete", null, nameof(LocalDiagnosticsSavedComplete));
        internal static string LocalDiagnosticsSavedCompleteFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.localDiagnosticsSavedComplete", culture, nameof(LocalDiagnosticsSavedCompleteFor));
        /// <summary>
        /// Middle entry of the three saved-result keys. Its key differs from the Complete one only
        /// in the final word, so copying a neighbouring line when editing is easy to get wrong.
        /// </summary>
        internal static string LocalDiagnosticsSavedPartial =>
            Get("app.desktop.settings.localDiagnosticsSavedPartial", null, nameof(LocalDiagnosticsSavedPartial));
        internal static string LocalDiagnosticsSavedPartialFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.localDiagnosticsSavedPartial", culture, nameof(LocalDiagnosticsSavedPartialFor));
        /// <summary>
        /// This Unknown key lives under localDiagnostics. It is unrelated to
        /// DiagnosticFailure.Unknown further down, which uses its own "diagnosticFailure" segment.
        /// </summary>
        internal static string LocalDiagnosticsSavedUnknown =>
            Get("app.desktop.settings.localDiagnosticsSavedUnknown", null, nameof(LocalDiagnosticsSavedUnknown));
        internal static string LocalDiagnosticsSavedUnknownFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.localDiagnosticsSavedUnknown", culture, nameof(LocalDiagnosticsSavedUnknownFor));
        /// <summary>
        /// Members are ordered alphabetically by name throughout Settings, from LaunchAtLogin to
        /// WindowsVoiceShortcut. Keeping that order when inserting entries keeps each property next
        /// to its For partner.
        /// </summary>
        internal static string LocalDiagnosticsTitle =>
            Get("app.desktop.settings.localDiagnosticsTitle", null, nameof(LocalDiagnosticsTitle));
        internal static string LocalDiagnosticsTitleFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.localDiagnosticsTitle", culture, nameof(LocalDiagnosticsTitleFor));
        /// <summary>
        /// Starts the Microphone group, whose four keys share the "microphone" stem. "microphone",
        /// "microphoneDescription", "microphonePickerHelp" and "microphoneUsesSystemDefault" are
        /// all separate entries, so each must exist in the resources on its own.
        /// </summary>
        internal static string Microphone =>
            Get("app.desktop.settings.microphone", null, nameof(Microphone));
        internal static string MicrophoneFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.microphone", culture, nameof(MicrophoneFor));
        /// <summary>
        /// Read without a culture, like every property in this class, so it follows whatever
        /// default Get applies when handed null.
        /// </summary>
        internal static string MicrophoneDescription =>
            Get("app.desktop.settings.microphoneDescription", null, nameof(MicrophoneDescription));
        internal static string MicrophoneDescriptionFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.microphoneDescription", culture, nameof(MicrophoneDescriptionFor));
        /// <summary>
        /// The key suffix "PickerHelp" is taken from the member name as written. Changing the
        /// member name would change only the nameof argument, not this literal.
        /// </summary>
        internal static string MicrophonePickerHelp =>
            Get("app.desktop.settings.microphonePickerHelp", null, nameof(MicrophonePickerHelp));
        internal static string MicrophonePickerHelpFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.microphonePickerHelp", culture, nameof(MicrophonePickerHelpFor));
        /// <summary>
        /// Distinct from SystemDefault further down. That key is
        /// "app.desktop.settings.systemDefault", while this one is the longer
        /// "microphoneUsesSystemDefault".
        /// </summary>
        internal static string MicrophoneUsesSystemDefault =>
            Get("app.desktop.settings.microphoneUsesSystemDefault", null, nameof(MicrophoneUsesSystemDefault));
        internal static string MicrophoneUsesSystemDefaultFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.microphoneUsesSystemDefault", culture, nameof(MicrophoneUsesSystemDefaultFor));
        /// <summary>
        /// The label and description for muting have separate keys, "muteDuringVoiceInput" and
        /// "muteDuringVoiceInputDescription", so each can be translated independently.
        /// </summary>
        internal static string MuteDuringVoiceInput =>
            Get("app.desktop.settings.muteDuringVoiceInput", null, nameof(MuteDuringVoiceInput));
        internal static string MuteDuringVoiceInputFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.muteDuringVoiceInput", culture, nameof(MuteDuringVoiceInputFor));
        internal static string MuteDuringVoiceInputDescription =>
            Get("app.desktop.settings.muteDuringVoiceInputDescription", null, nameof(MuteDuringVoiceInputDescription));
        internal static string MuteDuringVoiceInputDescriptionFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.muteDuringVoiceInputDescription", culture, nameof(MuteDuringVoiceInputDescriptionFor));
        /// <summary>
        /// Off and On use the shortest keys in the class, "off" and "on". They are still scoped
        /// under "app.desktop.settings.", so they are separate from any similar words under other
        /// prefixes.
        /// </summary>
        internal static string Off =>
            Get("app.desktop.settings.off", null, nameof(Off));
        internal static string OffFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.off", culture, nameof(OffFor));
        /// <summary>
        /// Read on each access like the others. Binding it in a view and changing the culture later
        /// would need the view to read it again to pick up new text.
        /// </summary>
        internal static string On =>
            Get("app.desktop.settings.on", null, nameof(On));
        internal static string OnFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.on", culture, nameof(OnFor));
        /// <summary>
        /// The label has key "otherLanguages" and the tooltip has key "otherLanguagesTooltip".
        /// These are two separate resource entries, not a single entry with a variant.
        /// </summary>
        internal static string OtherLanguages =>
            Get("app.desktop.settings.otherLanguages", null, nameof(OtherLanguages));
        internal static string OtherLanguagesFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.otherLanguages", culture, nameof(OtherLanguagesFor));
        internal static string OtherLanguagesTooltip =>
            Get("app.desktop.settings.otherLanguagesTooltip", null, nameof(OtherLanguagesTooltip));
        internal static string OtherLanguagesTooltipFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.otherLanguagesTooltip", culture, nameof(OtherLanguagesTooltipFor));
        /// <summary>
        /// Begins ten modifier-key labels: Left and Right, each combined with Alt, Command,
        /// Control, Option and Shift. Every one of the ten combinations has its own key, so the
        /// side of the key is part of the lookup, not added by the caller.
        /// </summary>
        internal static string PhysicalModifierLeftAlt =>
            Get("app.desktop.settings.physicalModifierLeftAlt", null, nameof(PhysicalModifierLeftAlt));
        internal static string PhysicalModifierLeftAltFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.physicalModifierLeftAlt", culture, nameof(PhysicalModifierLeftAltFor));
        /// <summary>
        /// Alphabetical order puts LeftCommand between LeftAlt and LeftControl. Inserting a new
        /// modifier should follow the same sorting.
        /// </summary>
        internal static string PhysicalModifierLeftCommand =>
            Get("app.desktop.settings.physicalModifierLeftCommand", null, nameof(PhysicalModifierLeftCommand));
        internal static string PhysicalModifierLeftCommandFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.physicalModifierLeftCommand", culture, nameof(PhysicalModifierLeftCommandFor));
        internal static string PhysicalModifierLeftControl =>
            Get("app.desktop.settings.physicalModifierLeftControl", null, nameof(PhysicalModifierLeftControl));
        internal static string PhysicalModifierLeftControlFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.physicalModifierLeftControl", culture, nameof(PhysicalModifierLeftControlFor));
        internal static string PhysicalModifierLeftOption =>
            Get("app.desktop.settings.physicalModifierLeftOption", null, nameof(PhysicalModifierLeftOption));
        internal static string PhysicalModifierLeftOptionFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.physicalModifierLeftOption", culture, nameof(PhysicalModifierLeftOptionFor));
        /// <summary>
        /// Last of the Left group. Its Right counterpart below differs only in the word Left or
        /// Right, both in the member name and in the key.
        /// </summary>
        internal static string PhysicalModifierLeftShift =>
            Get("app.desktop.settings.physicalModifierLeftShift", null, nameof(PhysicalModifierLeftShift));
        internal static string PhysicalModifierLeftShiftFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.physicalModifierLeftShift", culture, nameof(PhysicalModifierLeftShiftFor));
        /// <summary>
        /// Begins the Right half of the modifier labels. It mirrors the Left half entry for entry,
        /// with keys such as "physicalModifierRightAlt".
        /// </summary>
        internal static string PhysicalModifierRightAlt =>
            Get("app.desktop.settings.physicalModifierRightAlt", null, nameof(PhysicalModifierRightAlt));
        internal static string PhysicalModifierRightAltFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.physicalModifierRightAlt", culture, nameof(PhysicalModifierRightAltFor));
        internal static string PhysicalModifierRightCommand =>
            Get("app.desktop.settings.physicalModifierRightCommand", null, nameof(PhysicalModifierRightCommand));
        internal static string PhysicalModifierRightCommandFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.physicalModifierRightCommand", culture, nameof(PhysicalModifierRightCommandFor));
        internal static string PhysicalModifierRightControl =>
            Get("app.desktop.settings.physicalModifierRightControl", null, nameof(PhysicalModifierRightControl));
        internal static string PhysicalModifierRightControlFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.physicalModifierRightControl", culture, nameof(PhysicalModifierRightControlFor));
        internal static string PhysicalModifierRightOption =>
            Get("app.desktop.settings.physicalModifierRightOption", null, nameof(PhysicalModifierRightOption));
        internal static string PhysicalModifierRightOptionFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.physicalModifierRightOption", culture, nameof(PhysicalModifierRightOptionFor));
        /// <summary>
        /// Closes the ten modifier pairs. A caller mapping a physical key to its label needs one
        /// branch per member, since nothing here takes the key as a parameter.
        /// </summary>
        internal static string PhysicalModifierRightShift =>
            Get("app.desktop.settings.physicalModifierRightShift", null, nameof(PhysicalModifierRightShift));
        internal static string PhysicalModifierRightShiftFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.physicalModifierRightShift", culture, nameof(PhysicalModifierRightShiftFor));
        /// <summary>
        /// A single-word key, "recommended", with no group prefix beyond settings. It can therefore
        /// be used next to any option.
        /// </summary>
        internal static string Recommended =>
            Get("app.desktop.settings.recommended", null, nameof(Recommended));
        internal static string RecommendedFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.recommended", culture, nameof(RecommendedFor));
        /// <summary>
        /// The RecordingIndicatorPosition group has a label, a description and three choices:
        /// Automatic, Bottom and Top. Each has its own pair of accessors.
        /// </summary>
        internal static string RecordingIndicatorPosition =>
            Get("app.desktop.settings.recordingIndicatorPosition", null, nameof(RecordingIndicatorPosition));
        internal static string RecordingIndicatorPositionFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.recordingIndicatorPosition", culture, nameof(RecordingIndicatorPositionFor));
        /// <summary>
        /// One of three position choices. Its key suffix "Automatic" sorts first, which is why it
        /// appears before Bottom and Top.
        /// </summary>
        internal static string RecordingIndicatorPositionAutomatic =>
            Get("app.desktop.settings.recordingIndicatorPositionAutomatic", null, nameof(RecordingIndicatorPositionAutomatic));
        internal static string RecordingIndicatorPositionAutomaticFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.recordingIndicatorPositionAutomatic", culture, nameof(RecordingIndicatorPositionAutomaticFor));
        internal static string RecordingIndicatorPositionBottom =>
            Get("app.desktop.settings.recordingIndicatorPositionBottom", null, nameof(RecordingIndicatorPositionBottom));
        internal static string RecordingIndicatorPositionBottomFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.recordingIndicatorPositionBottom", culture, nameof(RecordingIndicatorPositionBottomFor));
        /// <summary>
        /// Description sorts between Bottom and Top by name. That is why it sits in the middle of
        /// the position choices rather than next to the label.
        /// </summary>
        internal static string RecordingIndicatorPositionDescription =>
            Get("app.desktop.settings.recordingIndicatorPositionDescription", null, nameof(RecordingIndicatorPositionDescription));
        internal static string RecordingIndicatorPositionDescriptionFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.recordingIndicatorPositionDescription", culture, nameof(RecordingIndicatorPositionDescriptionFor));
        internal static string RecordingIndicatorPositionTop =>
            Get("app.desktop.settings.recordingIndicatorPositionTop", null, nameof(RecordingIndicatorPositionTop));
        internal static string RecordingIndicatorPositionTopFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.recordingIndicatorPositionTop", culture, nameof(RecordingIndicatorPositionTopFor));
        /// <summary>
        /// "selectLanguage" and "selectLanguageVariant" are separate keys. The variant entry is not
        /// derived from the base one.
        /// </summary>
        internal static string SelectLanguage =>
            Get("app.desktop.settings.selectLanguage", null, nameof(SelectLanguage));
        internal static string SelectLanguageFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.selectLanguage", culture, nameof(SelectLanguageFor));
        internal static string SelectLanguageVariant =>
            Get("app.desktop.settings.selectLanguageVariant", null, nameof(SelectLanguageVariant));
        internal static string SelectLanguageVariantFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.selectLanguageVariant", culture, nameof(SelectLanguageVariantFor));
        /// <summary>
        /// Dock and taskbar visibility have parallel entries: ShowInDock and ShowInTaskbar, each
        /// with a Description. Their keys are distinct, so each is looked up separately.
        /// </summary>
        internal static string ShowInDock =>
            Get("app.desktop.settings.showInDock", null, nameof(ShowInDock));
        internal static string ShowInDockFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.showInDock", culture, nameof(ShowInDockFor));
        internal static string ShowInDockDescription =>
            Get("app.desktop.settings.showInDockDescription", null, nameof(ShowInDockDescription));
        internal static string ShowInDockDescriptionFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.showInDockDescription", culture, nameof(ShowInDockDescriptionFor));
        /// <summary>
        /// Keys "showInTaskbar" and "showInTaskbarDescription" mirror the dock pair above in shape
        /// but not in value.
        /// </summary>
        internal static string ShowInTaskbar =>
            Get("app.desktop.settings.showInTaskbar", null, nameof(ShowInTaskbar));
        internal static string ShowInTaskbarFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.showInTaskbar", culture, nameof(ShowInTaskbarFor));
        internal static string ShowInTaskbarDescription =>
            Get("app.desktop.settings.showInTaskbarDescription", null, nameof(ShowInTaskbarDescription));
        internal static string ShowInTaskbarDescriptionFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.showInTaskbarDescription", culture, nameof(ShowInTaskbarDescriptionFor));
        /// <summary>
        /// The label and description for submitting logs have separate keys, "submitDiagnosticLogs"
        /// and "submitDiagnosticLogsDescription". They are separate from the LocalDiagnostics
        /// group.
        /// </summary>
        internal static string SubmitDiagnosticLogs =>
            Get("app.desktop.settings.submitDiagnosticLogs", null, nameof(SubmitDiagnosticLogs));
        internal static string SubmitDiagnosticLogsFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.submitDiagnosticLogs", culture, nameof(SubmitDiagnosticLogsFor));
        internal static string SubmitDiagnosticLogsDescription =>
            Get("app.desktop.settings.submitDiagnosticLogsDescription", null, nameof(SubmitDiagnosticLogsDescription));
        internal static string SubmitDiagnosticLogsDescriptionFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.submitDiagnosticLogsDescription", culture, nameof(SubmitDiagnosticLogsDescriptionFor));
        /// <summary>
        /// A generic entry keyed "systemDefault", separate from MicrophoneUsesSystemDefault.
        /// Choosing the wrong one yields different text.
        /// </summary>
        internal static string SystemDefault =>
            Get("app.desktop.settings.systemDefault", null, nameof(SystemDefault));
        internal static string SystemDefaultFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.systemDefault", culture, nameof(SystemDefaultFor));
        /// <summary>
        /// Key "app.desktop.settings.title" is the shortest path into the settings group, apart
        /// from "off" and "on".
        /// </summary>
        internal static string Title =>
            Get("app.desktop.settings.title", null, nameof(Title));
        internal static string TitleFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.title", culture, nameof(TitleFor));
        /// <summary>
        /// The label and description have separate keys, "translationTarget" and
        /// "translationTargetDescription".
        /// </summary>
        internal static string TranslationTarget =>
            Get("app.desktop.settings.translationTarget", null, nameof(TranslationTarget));
        internal static string TranslationTargetFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.translationTarget", culture, nameof(TranslationTargetFor));
        internal static string TranslationTargetDescription =>
            Get("app.desktop.settings.translationTargetDescription", null, nameof(TranslationTargetDescription));
        internal static string TranslationTargetDescriptionFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.translationTargetDescription", culture, nameof(TranslationTargetDescriptionFor));
        /// <summary>
        /// The two Update...Failed entries, for dock visibility and for launch at login, each have
        /// a key of their own. A caller reports each failure through the matching member.
        /// </summary>
        internal static string UpdateDockVisibilityFailed =>
            Get("app.desktop.settings.updateDockVisibilityFailed", null, nameof(UpdateDockVisibilityFailed));
        internal static string UpdateDockVisibilityFailedFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.updateDockVisibilityFailed", culture, nameof(UpdateDockVisibilityFailedFor));
        /// <summary>
        /// Like the other failure texts, it takes no argument for error details. Only the fixed
        /// text for the key is returned.
        /// </summary>
        internal static string UpdateLaunchAtLoginFailed =>
            Get("app.desktop.settings.updateLaunchAtLoginFailed", null, nameof(UpdateLaunchAtLoginFailed));
        internal static string UpdateLaunchAtLoginFailedFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.updateLaunchAtLoginFailed", culture, nameof(UpdateLaunchAtLoginFailedFor));
        /// <summary>
        /// Starts the VoiceInput group. Hold and PressToggle are separate keys from the label and
        /// description, so each mode name is looked up on its own.
        /// </summary>
        internal static string VoiceInput =>
            Get("app.desktop.settings.voiceInput", null, nameof(VoiceInput));
        internal static string VoiceInputFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.voiceInput", culture, nameof(VoiceInputFor));
        internal static string VoiceInputDescription =>
            Get("app.desktop.settings.voiceInputDescription", null, nameof(VoiceInputDescription));
        internal static string VoiceInputDescriptionFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.voiceInputDescription", culture, nameof(VoiceInputDescriptionFor));
        /// <summary>
        /// Key "voiceInputHold". Its sibling "voiceInputPressToggle" follows, and the order again
        /// follows the member names.
        /// </summary>
        internal static string VoiceInputHold =>
            Get("app.desktop.settings.voiceInputHold", null, nameof(VoiceInputHold));
        internal static string VoiceInputHoldFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.voiceInputHold", culture, nameof(VoiceInputHoldFor));
        internal static string VoiceInputPressToggle =>
            Get("app.desktop.settings.voiceInputPressToggle", null, nameof(VoiceInputPressToggle));
        internal static string VoiceInputPressToggleFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.voiceInputPressToggle", culture, nameof(VoiceInputPressToggleFor));
        /// <summary>
        /// The unprefixed VoiceShortcut prompts have keys separate from the Windows-prefixed ones
        /// below. "voiceShortcutCapturePrompt" and "windowsVoiceShortcutCapturePrompt" can
        /// therefore hold different text.
        /// </summary>
        internal static string VoiceShortcutCapturePrompt =>
            Get("app.desktop.settings.voiceShortcutCapturePrompt", null, nameof(VoiceShortcutCapturePrompt));
        internal static string VoiceShortcutCapturePromptFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.voiceShortcutCapturePrompt", culture, nameof(VoiceShortcutCapturePromptFor));
        /// <summary>
        /// The invalid-shortcut prompt has its own key, "voiceShortcutInvalidPrompt". A caller
        /// choosing between this and the Windows variant must pick the member explicitly.
        /// </summary>
        internal static string VoiceShortcutInvalidPrompt =>
            Get("app.desktop.settings.voiceShortcutInvalidPrompt", null, nameof(VoiceShortcutInvalidPrompt));
        internal static string VoiceShortcutInvalidPromptFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.voiceShortcutInvalidPrompt", culture, nameof(VoiceShortcutInvalidPromptFor));
        /// <summary>
        /// The Windows-prefixed entries sort last in Settings because of their leading W. All their
        /// keys start with "windowsVoiceShortcut".
        /// </summary>
        internal static string WindowsVoiceShortcutCapturePrompt =>
            Get("app.desktop.settings.windowsVoiceShortcutCapturePrompt", null, nameof(WindowsVoiceShortcutCapturePrompt));
        internal static string WindowsVoiceShortcutCapturePromptFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.windowsVoiceShortcutCapturePrompt", culture, nameof(WindowsVoiceShortcutCapturePromptFor));
        internal static string WindowsVoiceShortcutInvalidPrompt =>
            Get("app.desktop.settings.windowsVoiceShortcutInvalidPrompt", null, nameof(WindowsVoiceShortcutInvalidPrompt));
        internal static string WindowsVoiceShortcutInvalidPromptFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.windowsVoiceShortcutInvalidPrompt", culture, nameof(WindowsVoiceShortcutInvalidPromptFor));
        /// <summary>
        /// Begins seven warning entries: AltGrConflict, ApplicationConflict, DisplayUnavailable,
        /// GenericConflict, InputMethodConflict, LayoutDependentKey and SystemMenuConflict. Each
        /// has its own key under "windowsVoiceShortcutWarning".
        /// </summary>
        internal static string WindowsVoiceShortcutWarningAltGrConflict =>
            Get("app.desktop.settings.windowsVoiceShortcutWarningAltGrConflict", null, nameof(WindowsVoiceShortcutWarningAltGrConflict));
        internal static string WindowsVoiceShortcutWarningAltGrConflictFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.windowsVoiceShortcutWarningAltGrConflict", culture, nameof(WindowsVoiceShortcutWarningAltGrConflictFor));
        internal static string WindowsVoiceShortcutWarningApplicationConflict =>
            Get("app.desktop.settings.windowsVoiceShortcutWarningApplicationConflict", null, nameof(WindowsVoiceShortcutWarningApplicationConflict));
        internal static string WindowsVoiceShortcutWarningApplicationConflictFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.windowsVoiceShortcutWarningApplicationConflict", culture, nameof(WindowsVoiceShortcutWarningApplicationConflictFor));
        internal static string WindowsVoiceShortcutWarningDisplayUnavailable =>
            Get("app.desktop.settings.windowsVoiceShortcutWarningDisplayUnavailable", null, nameof(WindowsVoiceShortcutWarningDisplayUnavailable));
        internal static string WindowsVoiceShortcutWarningDisplayUnavailableFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.windowsVoiceShortcutWarningDisplayUnavailable", culture, nameof(WindowsVoiceShortcutWarningDisplayUnavailableFor));
        /// <summary>
        /// GenericConflict is one of the seven warning keys. It is fetched like the others and has
        /// no special handling here.
        /// </summary>
        internal static string WindowsVoiceShortcutWarningGenericConflict =>
            Get("app.desktop.settings.windowsVoiceShortcutWarningGenericConflict", null, nameof(WindowsVoiceShortcutWarningGenericConflict));
        internal static string WindowsVoiceShortcutWarningGenericConflictFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.windowsVoiceShortcutWarningGenericConflict", culture, nameof(WindowsVoiceShortcutWarningGenericConflictFor));
        internal static string WindowsVoiceShortcutWarningInputMethodConflict =>
            Get("app.desktop.settings.windowsVoiceShortcutWarningInputMethodConflict", null, nameof(WindowsVoiceShortcutWarningInputMethodConflict));
        internal static string WindowsVoiceShortcutWarningInputMethodConflictFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.windowsVoiceShortcutWarningInputMethodConflict", culture, nameof(WindowsVoiceShortcutWarningInputMethodConflictFor));
        /// <summary>
        /// Key "windowsVoiceShortcutWarningLayoutDependentKey" is among the longest here. A typo in
        /// either copy of it within the pair would make only that accessor miss its entry.
        /// </summary>
        internal static string WindowsVoiceShortcutWarningLayoutDependentKey =>
            Get("app.desktop.settings.windowsVoiceShortcutWarningLayoutDependentKey", null, nameof(WindowsVoiceShortcutWarningLayoutDependentKey));
        internal static string WindowsVoiceShortcutWarningLayoutDependentKeyFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.windowsVoiceShortcutWarningLayoutDependentKey", culture, nameof(WindowsVoiceShortcutWarningLayoutDependentKeyFor));
        /// <summary>
        /// Last Settings entry before the nested DiagnosticFailure class. Its For partner below
        /// closes the Settings members.
        /// </summary>
        internal static string WindowsVoiceShortcutWarningSystemMenuConflict =>
            Get("app.desktop.settings.windowsVoiceShortcutWarningSystemMenuConflict", null, nameof(WindowsVoiceShortcutWarningSystemMenuConflict));
        internal static string WindowsVoiceShortcutWarningSystemMenuConflictFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.windowsVoiceShortcutWarningSystemMenuConflict", culture, nameof(WindowsVoiceShortcutWarningSystemMenuConflictFor));
        internal static partial class DiagnosticFailure
        {
        /// <summary>
        /// Members of DiagnosticFailure are reached as Settings.DiagnosticFailure.CollectionFailed.
        /// Their keys add a "diagnosticFailure" segment, as in
        /// "app.desktop.settings.diagnosticFailure.collectionFailed". Get is still found by the
        /// same outward lookup through the enclosing classes.
        /// </summary>
        internal static string CollectionFailed =>
            Get("app.desktop.settings.diagnosticFailure.collectionFailed", null, nameof(CollectionFailed));
        internal static string CollectionFailedFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.diagnosticFailure.collectionFailed", culture, nameof(CollectionFailedFor));
        /// <summary>
        /// Key "diagnosticFailure.missingConfiguration" follows the same rule of lowering the first
        /// letter of the member name.
        /// </summary>
        internal static string MissingConfiguration =>
            Get("app.desktop.settings.diagnosticFailure.missingConfiguration", null, nameof(MissingConfiguration));
        internal static string MissingConfigurationFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.diagnosticFailure.missingConfiguration", culture, nameof(MissingConfigurationFor));
        /// <summary>
        /// A single-word failure key, "offline". It is scoped under diagnosticFailure and is
        /// unrelated to Off or On in Settings.
        /// </summary>
        internal static string Offline =>
            Get("app.desktop.settings.diagnosticFailure.offline", null, nameof(Offline));
        internal static string OfflineFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.diagnosticFailure.offline", culture, nameof(OfflineFor));
        /// <summary>
        /// Key "pendingReportExpired". Like the other failure texts, it takes no arguments, such as
        /// an age or a time.
        /// </summary>
        internal static string PendingReportExpired =>
            Get("app.desktop.settings.diagnosticFailure.pendingReportExpired", null, nameof(PendingReportExpired));
        internal static string PendingReportExpiredFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.diagnosticFailure.pendingReportExpired", culture, nameof(PendingReportExpiredFor));
        /// <summary>
        /// The key lowers only the first letter, so PostHogRejected becomes "postHogRejected". The
        /// capital H inside is kept.
        /// </summary>
        internal static string PostHogRejected =>
            Get("app.desktop.settings.diagnosticFailure.postHogRejected", null, nameof(PostHogRejected));
        internal static string PostHogRejectedFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.diagnosticFailure.postHogRejected", culture, nameof(PostHogRejectedFor));
        /// <summary>
        /// Last of the six failure entries. Its key "diagnosticFailure.unknown" is separate from
        /// "localDiagnosticsSavedUnknown" in Settings.
        /// </summary>
        internal static string Unknown =>
            Get("app.desktop.settings.diagnosticFailure.unknown", null, nameof(Unknown));
        internal static string UnknownFor(System.Globalization.CultureInfo? culture) =>
            Get("app.desktop.settings.diagnosticFailure.unknown", culture, nameof(UnknownFor));
        }
            }
        }
    }
}
