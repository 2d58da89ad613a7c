/*
 * Exposes localized texts for the desktop app's onboarding, microphone permission, code redemption
 * and settings screens as static members, nested to match their dotted keys, and each member
 * forwards one fixed key to MivatroStrings. Plain texts go through MivatroStrings.Get, usually as
 * a property that passes a null culture beside a For method that passes the caller's culture.
 * Texts with placeholders go through MivatroStrings.Format instead: a single method takes its
 * values in an object array and an optional culture that defaults to null. Each member also passes
 * its own name via nameof, so the two members of a pair give Get different names for the same key.
 * Nothing is stored here, so every read calls into MivatroStrings again.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Resources;

namespace Mivatro.Desktop.Localization.Generated;

internal static partial class MivatroStrings
{
    internal static partial class App
    {
        internal static partial class Desktop
        {
            internal static partial class Onboarding
            {
                /// <summary>Translate &quot;app.desktop.onboarding.closeShortcutDialog&quot;.</summary>
                internal static string CloseShortcutDialogFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.closeShortcutDialog", culture, nameof(CloseShortcutDialogFor));

                /// <summary>
                /// Every plain text appears as a pair. The property passes null and leaves the
                /// choice of culture to MivatroStrings.Get, while the For method passes the
                /// caller's culture. Both must name the same key, or the two can show different
                /// texts.
                /// </summary>
                internal static string ExternalKeyboardUnavailable => MivatroStrings.Get("app.desktop.onboarding.externalKeyboardUnavailable", null, nameof(ExternalKeyboardUnavailable));

                /// <summary>
                /// The culture argument goes to Get without any check, so passing null here reaches
                /// Get the same way the property above does; how null or an unknown culture is
                /// handled is left entirely to Get.
                /// </summary>
                internal static string ExternalKeyboardUnavailableFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.externalKeyboardUnavailable", culture, nameof(ExternalKeyboardUnavailableFor));

                /// <summary>
                /// The key literal is the only link to the text. The compiler checks the nameof
                /// argument but not the key, so a misspelt key still builds, and what happens then
                /// depends only on how Get treats an unknown key.
                /// </summary>
                internal static string FunctionKeyLabel => MivatroStrings.Get("app.desktop.onboarding.functionKeyLabel", null, nameof(FunctionKeyLabel));

                /// <summary>
                /// Nothing is cached in this class, and each call returns whatever Get yields at
                /// that moment. A caller that stores the string keeps that call's text and sees no
                /// later change.
                /// </summary>
                internal static string FunctionKeyLabelFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.functionKeyLabel", culture, nameof(FunctionKeyLabelFor));

                internal static string MicrophonePermissionTitle => MivatroStrings.Get("app.desktop.onboarding.microphonePermissionTitle", null, nameof(MicrophonePermissionTitle));

                /// <summary>
                /// The third argument is nameof this method. Renaming the method changes the name
                /// Get receives, while the key, and so the text looked up, stays the same.
                /// </summary>
                internal static string MicrophonePermissionTitleFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.microphonePermissionTitle", culture, nameof(MicrophonePermissionTitleFor));

                internal static string MicrophoneTestDescription => MivatroStrings.Get("app.desktop.onboarding.microphoneTestDescription", null, nameof(MicrophoneTestDescription));

                /// <summary>
                /// The keys start with app.desktop.onboarding, which mirrors the
                /// App.Desktop.Onboarding nesting; the Permissions, Redeem and Settings groups
                /// below follow the same pattern. Moving a member to another group leaves its key
                /// unchanged unless the literal is edited too.
                /// </summary>
                internal static string MicrophoneTestDescriptionFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.microphoneTestDescription", culture, nameof(MicrophoneTestDescriptionFor));

                /// <summary>
                /// The question, title and description of the microphone test are three separate
                /// keys. A screen that shows all three makes three Get calls, one for each text.
                /// </summary>
                internal static string MicrophoneTestQuestion => MivatroStrings.Get("app.desktop.onboarding.microphoneTestQuestion", null, nameof(MicrophoneTestQuestion));

                internal static string MicrophoneTestQuestionFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.microphoneTestQuestion", culture, nameof(MicrophoneTestQuestionFor));

                internal static string MicrophoneTestTitle => MivatroStrings.Get("app.desktop.onboarding.microphoneTestTitle", null, nameof(MicrophoneTestTitle));

                /// <summary>
                /// Only the key differs between this method and its neighbours. Copying a pair to
                /// add a new text means changing the key in both members, and the nameof arguments
                /// then follow the new member names.
                /// </summary>
                internal static string MicrophoneTestTitleFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.microphoneTestTitle", culture, nameof(MicrophoneTestTitleFor));

                internal static string ModifyHere => MivatroStrings.Get("app.desktop.onboarding.modifyHere", null, nameof(ModifyHere));

                /// <summary>
                /// Here the C# name is the key tail with its first letter capitalised. That match
                /// does not hold for every entry, as RedeemValue and InterfaceLanguageValue show,
                /// so search by the key literal, not the name.
                /// </summary>
                internal static string ModifyHereFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.modifyHere", culture, nameof(ModifyHereFor));

                /// <summary>Translate &quot;app.desktop.onboarding.permissionCardTitle&quot;.</summary>
                internal static string PermissionCardTitle(string value1, CultureInfo culture = null) =>
                    MivatroStrings.Format("app.desktop.onboarding.permissionCardTitle", culture, new object[] { value1 }, nameof(PermissionCardTitle));

                /// <summary>
                /// The members are ordered by key, ignoring case, so SetupTitle falls between the
                /// permissionCardTitle and shortcutRecommendation Format members. A new key fits
                /// into that order, not into screen order.
                /// </summary>
                internal static string SetupTitle => MivatroStrings.Get("app.desktop.onboarding.setupTitle", null, nameof(SetupTitle));

                internal static string SetupTitleFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.setupTitle", culture, nameof(SetupTitleFor));

                /// <summary>Translate &quot;app.desktop.onboarding.shortcutRecommendation&quot;.</summary>
                internal static string ShortcutRecommendation(string value1, CultureInfo culture = null) =>
                    MivatroStrings.Format("app.desktop.onboarding.shortcutRecommendation", culture, new object[] { value1 }, nameof(ShortcutRecommendation));

                /// <summary>
                /// ShortcutTestQuestion and ShortcutTestTitle are independent lookups. Get receives
                /// nothing that ties them together, so one can be found for a culture while the
                /// other is not.
                /// </summary>
                internal static string ShortcutTestQuestion => MivatroStrings.Get("app.desktop.onboarding.shortcutTestQuestion", null, nameof(ShortcutTestQuestion));

                internal static string ShortcutTestQuestionFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.shortcutTestQuestion", culture, nameof(ShortcutTestQuestionFor));

                internal static string ShortcutTestTitle => MivatroStrings.Get("app.desktop.onboarding.shortcutTestTitle", null, nameof(ShortcutTestTitle));

                /// <summary>
                /// The For form lets a caller that already holds a culture use it, rather than
                /// relying on whatever Get does with null. Mixing both forms on one screen passes
                /// two different culture arguments.
                /// </summary>
                internal static string ShortcutTestTitleFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.shortcutTestTitle", culture, nameof(ShortcutTestTitleFor));

                internal static string VoiceInputShortcutInstruction => MivatroStrings.Get("app.desktop.onboarding.voiceInputShortcutInstruction", null, nameof(VoiceInputShortcutInstruction));

                /// <summary>
                /// This text takes no value, unlike ShortcutRecommendation, which takes one. Any
                /// shortcut name shown with it has to come from the caller's own layout, not from
                /// the translation.
                /// </summary>
                internal static string VoiceInputShortcutInstructionFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.voiceInputShortcutInstruction", culture, nameof(VoiceInputShortcutInstructionFor));

                /// <summary>Translate &quot;app.desktop.onboarding.voiceInputTutorialCardPrompt&quot;.</summary>
                internal static string VoiceInputTutorialCardPrompt(string value1, CultureInfo culture = null) =>
                    MivatroStrings.Format("app.desktop.onboarding.voiceInputTutorialCardPrompt", culture, new object[] { value1 }, nameof(VoiceInputTutorialCardPrompt));

                /// <summary>
                /// ChangeKey is plain, while its neighbours CardPrompt and EditorPlaceholder each
                /// take one value. Turning a plain text into a formatted one means replacing this
                /// pair with a single Format method and updating every caller of both members.
                /// </summary>
                internal static string VoiceInputTutorialChangeKey => MivatroStrings.Get("app.desktop.onboarding.voiceInputTutorialChangeKey", null, nameof(VoiceInputTutorialChangeKey));

                internal static string VoiceInputTutorialChangeKeyFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.voiceInputTutorialChangeKey", culture, nameof(VoiceInputTutorialChangeKeyFor));

                /// <summary>Translate &quot;app.desktop.onboarding.voiceInputTutorialEditorPlaceholder&quot;.</summary>
                internal static string VoiceInputTutorialEditorPlaceholder(string value1, CultureInfo culture = null) =>
                    MivatroStrings.Format("app.desktop.onboarding.voiceInputTutorialEditorPlaceholder", culture, new object[] { value1 }, nameof(VoiceInputTutorialEditorPlaceholder));

                /// <summary>
                /// The example is fixed text with no placeholder, so what it shows depends only on
                /// the key and the culture Get settles on.
                /// </summary>
                internal static string VoiceInputTutorialExample => MivatroStrings.Get("app.desktop.onboarding.voiceInputTutorialExample", null, nameof(VoiceInputTutorialExample));

                internal static string VoiceInputTutorialExampleFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.voiceInputTutorialExample", culture, nameof(VoiceInputTutorialExampleFor));

                /// <summary>Translate &quot;app.desktop.onboarding.voiceInputTutorialFailureRetry&quot;.</summary>
                internal static string VoiceInputTutorialFailureRetry(string value1, CultureInfo culture = null) =>
                    MivatroStrings.Format("app.desktop.onboarding.voiceInputTutorialFailureRetry", culture, new object[] { value1 }, nameof(VoiceInputTutorialFailureRetry));

                /// <summary>
                /// The tutorial instruction is split into separate Prefix, Middle and Suffix keys
                /// instead of one Format string. The caller joins the pieces and decides what goes
                /// between them, and a translation can change only the wording inside each piece,
                /// not their order.
                /// </summary>
                internal static string VoiceInputTutorialHoldInstructionPrefix => MivatroStrings.Get("app.desktop.onboarding.voiceInputTutorialHoldInstructionPrefix", null, nameof(VoiceInputTutorialHoldInstructionPrefix));

                internal static string VoiceInputTutorialHoldInstructionPrefixFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.voiceInputTutorialHoldInstructionPrefix", culture, nameof(VoiceInputTutorialHoldInstructionPrefixFor));

                /// <summary>
                /// The Middle piece is looked up independently of the prefix and suffix. It needs
                /// its own culture argument if the For forms are used.
                /// </summary>
                internal static string VoiceInputTutorialInstructionMiddle => MivatroStrings.Get("app.desktop.onboarding.voiceInputTutorialInstructionMiddle", null, nameof(VoiceInputTutorialInstructionMiddle));

                internal static string VoiceInputTutorialInstructionMiddleFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.voiceInputTutorialInstructionMiddle", culture, nameof(VoiceInputTutorialInstructionMiddleFor));

                /// <summary>
                /// InstructionPrefix and HoldInstructionPrefix are different keys, so the two
                /// tutorial wordings can differ for each culture, even where one text would do.
                /// </summary>
                internal static string VoiceInputTutorialInstructionPrefix => MivatroStrings.Get("app.desktop.onboarding.voiceInputTutorialInstructionPrefix", null, nameof(VoiceInputTutorialInstructionPrefix));

                internal static string VoiceInputTutorialInstructionPrefixFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.voiceInputTutorialInstructionPrefix", culture, nameof(VoiceInputTutorialInstructionPrefixFor));

                /// <summary>
                /// Building the full sentence with an explicit culture means using the For form of
                /// every piece. If property and For forms are mixed, the pieces are fetched with a
                /// null culture and with a given one, which can produce a mixed sentence.
                /// </summary>
                internal static string VoiceInputTutorialInstructionSuffix => MivatroStrings.Get("app.desktop.onboarding.voiceInputTutorialInstructionSuffix", null, nameof(VoiceInputTutorialInstructionSuffix));

                internal static string VoiceInputTutorialInstructionSuffixFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.voiceInputTutorialInstructionSuffix", culture, nameof(VoiceInputTutorialInstructionSuffixFor));

                /// <summary>Translate &quot;app.desktop.onboarding.voiceInputTutorialNoSpeechRetry&quot;.</summary>
                internal static string VoiceInputTutorialNoSpeechRetry(string value1, CultureInfo culture = null) =>
                    MivatroStrings.Format("app.desktop.onboarding.voiceInputTutorialNoSpeechRetry", culture, new object[] { value1 }, nameof(VoiceInputTutorialNoSpeechRetry));

                /// <summary>
                /// The two members of the yesContinue pair pass null and a given culture
                /// respectively. Code that compares their results should not expect them to match
                /// unless Get resolves null to that same culture.
                /// </summary>
                internal static string YesContinue => MivatroStrings.Get("app.desktop.onboarding.yesContinue", null, nameof(YesContinue));

                internal static string YesContinueFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.onboarding.yesContinue", culture, nameof(YesContinueFor));
            }

            /// <summary>
            /// Permissions is declared without partial, so all of its members must be declared in
            /// this class body. Its one Format method shows how the formatted members work: the
            /// values are boxed into a new object array in parameter order, so for example
            /// DiagnosticUploadProgress(3, 10) passes {3L, 10L}. Parameter order is the only link
            /// between a value and its position.
            /// </summary>
            internal static class Permissions
            {
                /// <summary>Translate &quot;app.desktop.permissions.microphoneUsageDescription&quot;.</summary>
                internal static string MicrophoneUsageDescription(string value1, CultureInfo culture = null) =>
                    MivatroStrings.Format("app.desktop.permissions.microphoneUsageDescription", culture, new object[] { value1 }, nameof(MicrophoneUsageDescription));
            }

            /// <summary>
            /// Redeem is not partial, so any new redemption text must be added inside this class
            /// body. Its keys follow the same case-insensitive key order as the other groups.
            /// </summary>
            internal static class Redeem
            {
                /// <summary>
                /// The failure outcomes each have their own key: AlreadyUsedCode, ExpiredCode,
                /// InvalidCode, InvalidFormat, UnavailableCode, EmptyCode, SessionExpired and
                /// Failure. Nothing here takes a result value, so choosing which text applies is
                /// left to the caller.
                /// </summary>
                internal static string AlreadyUsedCode => MivatroStrings.Get("app.desktop.redeem.alreadyUsedCode", null, nameof(AlreadyUsedCode));

                internal static string AlreadyUsedCodeFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.redeem.alreadyUsedCode", culture, nameof(AlreadyUsedCodeFor));

                internal static string Cancel => MivatroStrings.Get("app.desktop.redeem.cancel", null, nameof(Cancel));

                internal static string CancelFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.redeem.cancel", culture, nameof(CancelFor));

                /// <summary>
                /// The accessibility text for the code field has a different key from InputLabel.
                /// That lets it differ from the visible label, though both are looked up the same
                /// way.
                /// </summary>
                internal static string CodeAccessibility => MivatroStrings.Get("app.desktop.redeem.codeAccessibility", null, nameof(CodeAccessibility));

                internal static string CodeAccessibilityFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.redeem.codeAccessibility", culture, nameof(CodeAccessibilityFor));

                /// <summary>
                /// EmptyCode takes no value, so the message cannot include any part of what was
                /// entered.
                /// </summary>
                internal static string EmptyCode => MivatroStrings.Get("app.desktop.redeem.emptyCode", null, nameof(EmptyCode));

                internal static string EmptyCodeFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.redeem.emptyCode", culture, nameof(EmptyCodeFor));

                internal static string ExpiredCode => MivatroStrings.Get("app.desktop.redeem.expiredCode", null, nameof(ExpiredCode));

                internal static string ExpiredCodeFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.redeem.expiredCode", culture, nameof(ExpiredCodeFor));

                internal static string Failure => MivatroStrings.Get("app.desktop.redeem.failure", null, nameof(Failure));

                internal static string FailureFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.redeem.failure", culture, nameof(FailureFor));

                /// <summary>
                /// InputLabel and InputPlaceholder are separate keys. A change to one translation
                /// does not affect the other.
                /// </summary>
                internal static string InputLabel => MivatroStrings.Get("app.desktop.redeem.inputLabel", null, nameof(InputLabel));

                internal static string InputLabelFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.redeem.inputLabel", culture, nameof(InputLabelFor));

                internal static string InputPlaceholder => MivatroStrings.Get("app.desktop.redeem.inputPlaceholder", null, nameof(InputPlaceholder));

                internal static string InputPlaceholderFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.redeem.inputPlaceholder", culture, nameof(InputPlaceholderFor));

                internal static string InvalidCode => MivatroStrings.Get("app.desktop.redeem.invalidCode", null, nameof(InvalidCode));

                internal static string InvalidCodeFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.redeem.invalidCode", culture, nameof(InvalidCodeFor));

                /// <summary>
                /// InvalidFormat and InvalidCode are distinct keys. A caller that shows one text
                /// for both cases loses a distinction the translations keep.
                /// </summary>
                internal static string InvalidFormat => MivatroStrings.Get("app.desktop.redeem.invalidFormat", null, nameof(InvalidFormat));

                internal static string InvalidFormatFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.redeem.invalidFormat", culture, nameof(InvalidFormatFor));

                internal static string MembershipRefreshDelayed => MivatroStrings.Get("app.desktop.redeem.membershipRefreshDelayed", null, nameof(MembershipRefreshDelayed));

                internal static string MembershipRefreshDelayedFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.redeem.membershipRefreshDelayed", culture, nameof(MembershipRefreshDelayedFor));

                /// <summary>
                /// C# does not allow a member named Redeem inside class Redeem, so this member is
                /// named RedeemValue while its key stays redeem. Searching by member name will not
                /// find the key tail, and searching by key tail will not find the member.
                /// </summary>
                internal static string RedeemValue => MivatroStrings.Get("app.desktop.redeem.redeem", null, nameof(RedeemValue));

                internal static string RedeemValueFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.redeem.redeem", culture, nameof(RedeemValueFor));

                internal static string Redeeming => MivatroStrings.Get("app.desktop.redeem.redeeming", null, nameof(Redeeming));

                internal static string RedeemingFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.redeem.redeeming", culture, nameof(RedeemingFor));

                /// <summary>
                /// This text sits under the app.desktop.redeem key path. Using the same wording on
                /// another screen means calling into this class or adding a key of its own.
                /// </summary>
                internal static string SessionExpired => MivatroStrings.Get("app.desktop.redeem.sessionExpired", null, nameof(SessionExpired));

                internal static string SessionExpiredFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.redeem.sessionExpired", culture, nameof(SessionExpiredFor));

                /// <summary>Translate &quot;app.desktop.redeem.success&quot;.</summary>
                internal static string Success(string value1, CultureInfo culture = null) =>
                    MivatroStrings.Format("app.desktop.redeem.success", culture, new object[] { value1 }, nameof(Success));

                /// <summary>
                /// Title and TitleFor share the key title. Success, just above, is the only Format
                /// member in Redeem; it takes one value, and its culture defaults to null like the
                /// properties.
                /// </summary>
                internal static string Title => MivatroStrings.Get("app.desktop.redeem.title", null, nameof(Title));

                internal static string TitleFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.redeem.title", culture, nameof(TitleFor));

                internal static string UnavailableCode => MivatroStrings.Get("app.desktop.redeem.unavailableCode", null, nameof(UnavailableCode));

                internal static string UnavailableCodeFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.redeem.unavailableCode", culture, nameof(UnavailableCodeFor));
            }

            internal static partial class Settings
            {
                /// <summary>
                /// Settings is partial, unlike Redeem and Permissions. Its keys are sorted ignoring
                /// case, so appBehavior comes first here and launchAtLogin last.
                /// </summary>
                internal static string AppBehavior => MivatroStrings.Get("app.desktop.settings.appBehavior", null, nameof(AppBehavior));

                internal static string AppBehaviorFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.appBehavior", culture, nameof(AppBehaviorFor));

                internal static string Audio => MivatroStrings.Get("app.desktop.settings.audio", null, nameof(Audio));

                internal static string AudioFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.audio", culture, nameof(AudioFor));

                internal static string AutoDetectLanguage => MivatroStrings.Get("app.desktop.settings.autoDetectLanguage", null, nameof(AutoDetectLanguage));

                internal static string AutoDetectLanguageFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.autoDetectLanguage", culture, nameof(AutoDetectLanguageFor));

                /// <summary>Translate &quot;app.desktop.settings.autoDetectMicrophone&quot;.</summary>
                internal static string AutoDetectMicrophone(string value1, CultureInfo culture = null) =>
                    MivatroStrings.Format("app.desktop.settings.autoDetectMicrophone", culture, new object[] { value1 }, nameof(AutoDetectMicrophone));

                /// <summary>
                /// The label and its description are two keys, each looked up on its own. Updating
                /// one translation leaves the other as it was.
                /// </summary>
                internal static string DevelopmentVoiceShortcutListening => MivatroStrings.Get("app.desktop.settings.developmentVoiceShortcutListening", null, nameof(DevelopmentVoiceShortcutListening));

                internal static string DevelopmentVoiceShortcutListeningFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.developmentVoiceShortcutListening", culture, nameof(DevelopmentVoiceShortcutListeningFor));

                internal static string DevelopmentVoiceShortcutListeningDescription => MivatroStrings.Get("app.desktop.settings.developmentVoiceShortcutListeningDescription", null, nameof(DevelopmentVoiceShortcutListeningDescription));

                internal static string DevelopmentVoiceShortcutListeningDescriptionFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.developmentVoiceShortcutListeningDescription", culture, nameof(DevelopmentVoiceShortcutListeningDescriptionFor));

                /// <summary>
                /// Collecting, Uploading, Submitted and Failed are plain status texts with fixed
                /// keys. The caller picks among them according to the stage it is in, because
                /// nothing here takes a status value.
                /// </summary>
                internal static string DiagnosticCollecting => MivatroStrings.Get("app.desktop.settings.diagnosticCollecting", null, nameof(DiagnosticCollecting));

                internal static string DiagnosticCollectingFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.diagnosticCollecting", culture, nameof(DiagnosticCollectingFor));

                internal static string DiagnosticCopied => MivatroStrings.Get("app.desktop.settings.diagnosticCopied", null, nameof(DiagnosticCopied));

                internal static string DiagnosticCopiedFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.diagnosticCopied", culture, nameof(DiagnosticCopiedFor));

                internal static string DiagnosticCopy => MivatroStrings.Get("app.desktop.settings.diagnosticCopy", null, nameof(DiagnosticCopy));

                internal static string DiagnosticCopyFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.diagnosticCopy", culture, nameof(DiagnosticCopyFor));

                /// <summary>Translate &quot;app.desktop.settings.diagnosticCoverage&quot;.</summary>
                internal static string DiagnosticCoverage(string value1, string value2, CultureInfo culture = null) =>
                    MivatroStrings.Format("app.desktop.settings.diagnosticCoverage", culture, new object[] { value1, value2 }, nameof(DiagnosticCoverage));

                internal static string DiagnosticFailed => MivatroStrings.Get("app.desktop.settings.diagnosticFailed", null, nameof(DiagnosticFailed));

                internal static string DiagnosticFailedFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.diagnosticFailed", culture, nameof(DiagnosticFailedFor));

                /// <summary>
                /// The time spans are part of the key and of the translation, not values passed in.
                /// A different range therefore needs a new key, not a new argument.
                /// </summary>
                internal static string DiagnosticLast24Hours => MivatroStrings.Get("app.desktop.settings.diagnosticLast24Hours", null, nameof(DiagnosticLast24Hours));

                internal static string DiagnosticLast24HoursFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.diagnosticLast24Hours", culture, nameof(DiagnosticLast24HoursFor));

                internal static string DiagnosticLast7Days => MivatroStrings.Get("app.desktop.settings.diagnosticLast7Days", null, nameof(DiagnosticLast7Days));

                internal static string DiagnosticLast7DaysFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.diagnosticLast7Days", culture, nameof(DiagnosticLast7DaysFor));

                /// <summary>
                /// DiagnosticNoLogCoverage is plain, while DiagnosticCoverage above takes two
                /// strings. This key carries no values at all, so it cannot show any part of a
                /// range.
                /// </summary>
                internal static string DiagnosticNoLogCoverage => MivatroStrings.Get("app.desktop.settings.diagnosticNoLogCoverage", null, nameof(DiagnosticNoLogCoverage));

                internal static string DiagnosticNoLogCoverageFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.diagnosticNoLogCoverage", culture, nameof(DiagnosticNoLogCoverageFor));

                internal static string DiagnosticPendingReport => MivatroStrings.Get("app.desktop.settings.diagnosticPendingReport", null, nameof(DiagnosticPendingReport));

                internal static string DiagnosticPendingReportFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.diagnosticPendingReport", culture, nameof(DiagnosticPendingReportFor));

                internal static string DiagnosticRange => MivatroStrings.Get("app.desktop.settings.diagnosticRange", null, nameof(DiagnosticRange));

                internal static string DiagnosticRangeFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.diagnosticRange", culture, nameof(DiagnosticRangeFor));

                internal static string DiagnosticRangeDescription => MivatroStrings.Get("app.desktop.settings.diagnosticRangeDescription", null, nameof(DiagnosticRangeDescription));

                internal static string DiagnosticRangeDescriptionFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.diagnosticRangeDescription", culture, nameof(DiagnosticRangeDescriptionFor));

                /// <summary>
                /// The member keeps the key's capitalised ID ending. Here the name and the key tail
                /// match letter for letter.
                /// </summary>
                internal static string DiagnosticReportID => MivatroStrings.Get("app.desktop.settings.diagnosticReportID", null, nameof(DiagnosticReportID));

                internal static string DiagnosticReportIDFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.diagnosticReportID", culture, nameof(DiagnosticReportIDFor));

                internal static string DiagnosticRetry => MivatroStrings.Get("app.desktop.settings.diagnosticRetry", null, nameof(DiagnosticRetry));

                internal static string DiagnosticRetryFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.diagnosticRetry", culture, nameof(DiagnosticRetryFor));

                /// <summary>
                /// The sort ignores case, so diagnostics comes before diagnosticSubmitted, and
                /// diagnosticsUnlockedToast comes before diagnosticUploading. An ordinal sort would
                /// order these differently.
                /// </summary>
                internal static string Diagnostics => MivatroStrings.Get("app.desktop.settings.diagnostics", null, nameof(Diagnostics));

                internal static string DiagnosticsFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.diagnostics", culture, nameof(DiagnosticsFor));

                internal static string DiagnosticSubmitted => MivatroStrings.Get("app.desktop.settings.diagnosticSubmitted", null, nameof(DiagnosticSubmitted));

                internal static string DiagnosticSubmittedFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.diagnosticSubmitted", culture, nameof(DiagnosticSubmittedFor));

                /// <summary>Translate &quot;app.desktop.settings.diagnosticSubmittedDetail&quot;.</summary>
                internal static string DiagnosticSubmittedDetail(long value1, string value2, CultureInfo culture = null) =>
                    MivatroStrings.Format("app.desktop.settings.diagnosticSubmittedDetail", culture, new object[] { value1, value2 }, nameof(DiagnosticSubmittedDetail));

                /// <summary>
                /// The DiagnosticSubmittedDetail method above boxes its long first and its string
                /// second into the object array. Swapping its parameters would change which value
                /// fills which position without any compile error.
                /// </summary>
                internal static string DiagnosticsUnlockedToast => MivatroStrings.Get("app.desktop.settings.diagnosticsUnlockedToast", null, nameof(DiagnosticsUnlockedToast));

                internal static string DiagnosticsUnlockedToastFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.diagnosticsUnlockedToast", culture, nameof(DiagnosticsUnlockedToastFor));

                /// <summary>
                /// DiagnosticUploadProgress, below, takes two long values, so a call with the two
                /// swapped still compiles and only the displayed text shows the mistake.
                /// </summary>
                internal static string DiagnosticUploading => MivatroStrings.Get("app.desktop.settings.diagnosticUploading", null, nameof(DiagnosticUploading));

                internal static string DiagnosticUploadingFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.diagnosticUploading", culture, nameof(DiagnosticUploadingFor));

                /// <summary>Translate &quot;app.desktop.settings.diagnosticUploadProgress&quot;.</summary>
                internal static string DiagnosticUploadProgress(long value1, long value2, CultureInfo culture = null) =>
                    MivatroStrings.Format("app.desktop.settings.diagnosticUploadProgress", culture, new object[] { value1, value2 }, nameof(DiagnosticUploadProgress));

                /// <summary>
                /// Enabling and disabling launch at login each have their own failure key. The
                /// caller must pick by which direction of the change failed, because no shared
                /// message is declared here.
                /// </summary>
                internal static string DisableLaunchAtLoginFailed => MivatroStrings.Get("app.desktop.settings.disableLaunchAtLoginFailed", null, nameof(DisableLaunchAtLoginFailed));

                internal static string DisableLaunchAtLoginFailedFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.disableLaunchAtLoginFailed", culture, nameof(DisableLaunchAtLoginFailedFor));

                internal static string EnableLaunchAtLoginFailed => MivatroStrings.Get("app.desktop.settings.enableLaunchAtLoginFailed", null, nameof(EnableLaunchAtLoginFailed));

                internal static string EnableLaunchAtLoginFailedFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.enableLaunchAtLoginFailed", culture, nameof(EnableLaunchAtLoginFailedFor));

                /// <summary>
                /// Like the other Settings pairs, InteractionSounds and its Description are two
                /// separate keys and two separate Get calls.
                /// </summary>
                internal static string InteractionSounds => MivatroStrings.Get("app.desktop.settings.interactionSounds", null, nameof(InteractionSounds));

                internal static string InteractionSoundsFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.interactionSounds", culture, nameof(InteractionSoundsFor));

                internal static string InteractionSoundsDescription => MivatroStrings.Get("app.desktop.settings.interactionSoundsDescription", null, nameof(InteractionSoundsDescription));

                internal static string InteractionSoundsDescriptionFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.interactionSoundsDescription", culture, nameof(InteractionSoundsDescriptionFor));

                /// <summary>
                /// The member name ends in Value, but the key is interfaceLanguage, while the next
                /// two members keep their key tails as names. Use the key literal, not the name,
                /// when matching code to translations.
                /// </summary>
                internal static string InterfaceLanguageValue => MivatroStrings.Get("app.desktop.settings.interfaceLanguage", null, nameof(InterfaceLanguageValue));

                internal static string InterfaceLanguageValueFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.interfaceLanguage", culture, nameof(InterfaceLanguageValueFor));

                internal static string InterfaceLanguageAccessibility => MivatroStrings.Get("app.desktop.settings.interfaceLanguageAccessibility", null, nameof(InterfaceLanguageAccessibility));

                internal static string InterfaceLanguageAccessibilityFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.interfaceLanguageAccessibility", culture, nameof(InterfaceLanguageAccessibilityFor));

                internal static string InterfaceLanguageDescription => MivatroStrings.Get("app.desktop.settings.interfaceLanguageDescription", null, nameof(InterfaceLanguageDescription));

                internal static string InterfaceLanguageDescriptionFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.interfaceLanguageDescription", culture, nameof(InterfaceLanguageDescriptionFor));

                internal static string KeyboardShortcuts => MivatroStrings.Get("app.desktop.settings.keyboardShortcuts", null, nameof(KeyboardShortcuts));

                internal static string KeyboardShortcutsFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.keyboardShortcuts", culture, nameof(KeyboardShortcutsFor));

                internal static string LanguageSection => MivatroStrings.Get("app.desktop.settings.languageSection", null, nameof(LanguageSection));

                internal static string LanguageSectionFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.languageSection", culture, nameof(LanguageSectionFor));

                /// <summary>
                /// LanguageVariant, its Description and its Help are three keys. A screen that uses
                /// the For forms should pass the same culture to each so the three texts agree.
                /// </summary>
                internal static string LanguageVariant => MivatroStrings.Get("app.desktop.settings.languageVariant", null, nameof(LanguageVariant));

                internal static string LanguageVariantFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.languageVariant", culture, nameof(LanguageVariantFor));

                internal static string LanguageVariantDescription => MivatroStrings.Get("app.desktop.settings.languageVariantDescription", null, nameof(LanguageVariantDescription));

                internal static string LanguageVariantDescriptionFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.languageVariantDescription", culture, nameof(LanguageVariantDescriptionFor));

                internal static string LanguageVariantHelp => MivatroStrings.Get("app.desktop.settings.languageVariantHelp", null, nameof(LanguageVariantHelp));

                internal static string LanguageVariantHelpFor(CultureInfo culture) =>
                    MivatroStrings.Get("app.desktop.settings.languageVariantHelp", culture, nameof(LanguageVariantHelpFor));

                /// <summary>
                /// Here launchAtLogin has only the property form, which always passes a null
                /// culture. A caller that needs an explicit culture for this text has no For method
                /// declared beside it.
                /// </summary>
                internal static string LaunchAtLogin => MivatroStrings.Get("app.desktop.settings.launchAtLogin", null, nameof(LaunchAtLogin));
            }
        }
    }
}
