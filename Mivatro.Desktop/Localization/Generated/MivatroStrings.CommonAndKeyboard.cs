/*
 * Maps static members onto dotted string keys for the app's common labels and keyboard screens,
 * and sends each read through Get or Format. The nesting of the classes mirrors the key path, so
 * Common.Voice.Reason members use keys that start with "common.voice.reason.", and each PascalCase
 * member name becomes a snake_case segment. Most entries come in pairs: a property that passes a
 * null culture and an XFor method that passes the caller's CultureInfo, both with the same key.
 * Templated entries call Format instead and put their string arguments into an object array in
 * parameter order. Every member passes its own name as the last argument, and no member keeps the
 * result it returns.
 */
#nullable enable

using System.Globalization;

namespace Mivatro.Desktop.Localization.Generated;

internal static partial class MivatroStrings
{
    internal static partial class Common
    {
        internal static partial class Language
        {
            /// <summary>
            /// Passes the caller's culture straight to Get with the key "common.language.ko". The
            /// parameter is nullable, so KoFor(null) gives Get the same key and a null culture,
            /// just as a culture-less read would, with only the trailing name "KoFor" being
            /// different.
            /// </summary>
            internal static string KoFor(CultureInfo? culture) => Get("common.language.ko", culture, "KoFor");

            /// <summary>
            /// Calls Get with a null culture, so choosing a culture is left to Get. The property is
            /// expression-bodied, which means Get runs again on every access and no value is kept
            /// here. A later read can return something different if whatever Get looks at has
            /// changed.
            /// </summary>
            internal static string Lt => Get("common.language.lt", null, "Lt");

            /// <summary>
            /// Uses the same key as Lt, "common.language.lt", but passes "LtFor" rather than "Lt"
            /// as the last argument. Within a pair the key matches and the name differs, so
            /// renaming a key means changing both lines.
            /// </summary>
            internal static string LtFor(CultureInfo? culture) => Get("common.language.lt", culture, "LtFor");

            internal static string Lv => Get("common.language.lv", null, "Lv");

            internal static string LvFor(CultureInfo? culture) => Get("common.language.lv", culture, "LvFor");

            internal static string Mi => Get("common.language.mi", null, "Mi");

            internal static string MiFor(CultureInfo? culture) => Get("common.language.mi", culture, "MiFor");

            internal static string Mk => Get("common.language.mk", null, "Mk");

            internal static string MkFor(CultureInfo? culture) => Get("common.language.mk", culture, "MkFor");

            internal static string Mr => Get("common.language.mr", null, "Mr");

            internal static string MrFor(CultureInfo? culture) => Get("common.language.mr", culture, "MrFor");

            internal static string Ms => Get("common.language.ms", null, "Ms");

            internal static string MsFor(CultureInfo? culture) => Get("common.language.ms", culture, "MsFor");

            internal static string Ne => Get("common.language.ne", null, "Ne");

            internal static string NeFor(CultureInfo? culture) => Get("common.language.ne", culture, "NeFor");

            internal static string Nl => Get("common.language.nl", null, "Nl");

            internal static string NlFor(CultureInfo? culture) => Get("common.language.nl", culture, "NlFor");

            internal static string No => Get("common.language.no", null, "No");

            internal static string NoFor(CultureInfo? culture) => Get("common.language.no", culture, "NoFor");

            internal static string Pl => Get("common.language.pl", null, "Pl");

            internal static string PlFor(CultureInfo? culture) => Get("common.language.pl", culture, "PlFor");

            /// <summary>
            /// Reads "common.language.portuguese_brazil". This key is separate from
            /// "common.language.pt" a few entries below, and nothing here links the two.
            /// </summary>
            internal static string PortugueseBrazil => Get("common.language.portuguese_brazil", null, "PortugueseBrazil");

            internal static string PortugueseBrazilFor(CultureInfo? culture) => Get("common.language.portuguese_brazil", culture, "PortugueseBrazilFor");

            internal static string PortuguesePortugal => Get("common.language.portuguese_portugal", null, "PortuguesePortugal");

            internal static string PortuguesePortugalFor(CultureInfo? culture) => Get("common.language.portuguese_portugal", culture, "PortuguesePortugalFor");

            internal static string Pt => Get("common.language.pt", null, "Pt");

            internal static string PtFor(CultureInfo? culture) => Get("common.language.pt", culture, "PtFor");

            internal static string Ro => Get("common.language.ro", null, "Ro");

            internal static string RoFor(CultureInfo? culture) => Get("common.language.ro", culture, "RoFor");

            internal static string Ru => Get("common.language.ru", null, "Ru");

            internal static string RuFor(CultureInfo? culture) => Get("common.language.ru", culture, "RuFor");

            internal static string Sk => Get("common.language.sk", null, "Sk");

            internal static string SkFor(CultureInfo? culture) => Get("common.language.sk", culture, "SkFor");

            internal static string Sl => Get("common.language.sl", null, "Sl");

            internal static string SlFor(CultureInfo? culture) => Get("common.language.sl", culture, "SlFor");

            /// <summary>
            /// Shows how a member name maps to a key segment: SpanishMexico becomes
            /// "spanish_mexico" by splitting at the capital letters and joining the parts in lower
            /// case with underscores. PortugueseBrazil becomes "portuguese_brazil" in the same way.
            /// </summary>
            internal static string SpanishMexico => Get("common.language.spanish_mexico", null, "SpanishMexico");

            internal static string SpanishMexicoFor(CultureInfo? culture) => Get("common.language.spanish_mexico", culture, "SpanishMexicoFor");

            internal static string SpanishSpain => Get("common.language.spanish_spain", null, "SpanishSpain");

            internal static string SpanishSpainFor(CultureInfo? culture) => Get("common.language.spanish_spain", culture, "SpanishSpainFor");

            internal static string Sr => Get("common.language.sr", null, "Sr");

            internal static string SrFor(CultureInfo? culture) => Get("common.language.sr", culture, "SrFor");

            internal static string Sv => Get("common.language.sv", null, "Sv");

            internal static string SvFor(CultureInfo? culture) => Get("common.language.sv", culture, "SvFor");

            internal static string Sw => Get("common.language.sw", null, "Sw");

            internal static string SwFor(CultureInfo? culture) => Get("common.language.sw", culture, "SwFor");

            internal static string Ta => Get("common.language.ta", null, "Ta");

            internal static string TaFor(CultureInfo? culture) => Get("common.language.ta", culture, "TaFor");

            internal static string Th => Get("common.language.th", null, "Th");

            internal static string ThFor(CultureInfo? culture) => Get("common.language.th", culture, "ThFor");

            internal static string Tr => Get("common.language.tr", null, "Tr");

            internal static string TrFor(CultureInfo? culture) => Get("common.language.tr", culture, "TrFor");

            internal static string Uk => Get("common.language.uk", null, "Uk");

            internal static string UkFor(CultureInfo? culture) => Get("common.language.uk", culture, "UkFor");

            internal static string Ur => Get("common.language.ur", null, "Ur");

            internal static string UrFor(CultureInfo? culture) => Get("common.language.ur", culture, "UrFor");

            internal static string Vi => Get("common.language.vi", null, "Vi");

            internal static string ViFor(CultureInfo? culture) => Get("common.language.vi", culture, "ViFor");

            /// <summary>
            /// Key segments are not limited to two letters, as "yue" shows. The member name is the
            /// segment with its first letter capitalised.
            /// </summary>
            internal static string Yue => Get("common.language.yue", null, "Yue");

            internal static string YueFor(CultureInfo? culture) => Get("common.language.yue", culture, "YueFor");

            internal static string Zh => Get("common.language.zh", null, "Zh");

            internal static string ZhFor(CultureInfo? culture) => Get("common.language.zh", culture, "ZhFor");
        }

        /// <summary>
        /// Declared without partial, unlike Language. It holds five Get pairs under the prefix
        /// "common.status.".
        /// </summary>
        internal static class Status
        {
            /// <summary>
            /// Worked example: Active calls Get("common.status.active", null, "Active"), while
            /// ActiveFor(c) calls Get("common.status.active", c, "ActiveFor"). The key is the same,
            /// and only the culture and the trailing name change.
            /// </summary>
            internal static string Active => Get("common.status.active", null, "Active");

            internal static string ActiveFor(CultureInfo? culture) => Get("common.status.active", culture, "ActiveFor");

            internal static string Demo => Get("common.status.demo", null, "Demo");

            internal static string DemoFor(CultureInfo? culture) => Get("common.status.demo", culture, "DemoFor");

            internal static string Inactive => Get("common.status.inactive", null, "Inactive");

            internal static string InactiveFor(CultureInfo? culture) => Get("common.status.inactive", culture, "InactiveFor");

            internal static string Live => Get("common.status.live", null, "Live");

            internal static string LiveFor(CultureInfo? culture) => Get("common.status.live", culture, "LiveFor");

            internal static string Loading => Get("common.status.loading", null, "Loading");

            internal static string LoadingFor(CultureInfo? culture) => Get("common.status.loading", culture, "LoadingFor");
        }

        internal static class Tab
        {
            internal static string Dictionary => Get("common.tab.dictionary", null, "Dictionary");

            internal static string DictionaryFor(CultureInfo? culture) => Get("common.tab.dictionary", culture, "DictionaryFor");

            internal static string History => Get("common.tab.history", null, "History");

            internal static string HistoryFor(CultureInfo? culture) => Get("common.tab.history", culture, "HistoryFor");

            internal static string Home => Get("common.tab.home", null, "Home");

            internal static string HomeFor(CultureInfo? culture) => Get("common.tab.home", culture, "HomeFor");

            /// <summary>
            /// "common.tab.setting" and "common.tab.settings", just below, are two separate keys.
            /// Dropping or adding the final s in a member name therefore reads a different entry.
            /// </summary>
            internal static string Setting => Get("common.tab.setting", null, "Setting");

            internal static string SettingFor(CultureInfo? culture) => Get("common.tab.setting", culture, "SettingFor");

            internal static string Settings => Get("common.tab.settings", null, "Settings");

            internal static string SettingsFor(CultureInfo? culture) => Get("common.tab.settings", culture, "SettingsFor");
        }

        /// <summary>
        /// Has no members of its own. It only groups two nested classes, whose keys begin with
        /// "common.voice.critical." and "common.voice.reason.".
        /// </summary>
        internal static class Voice
        {
            internal static class Critical
            {
                /// <summary>
                /// Reads "common.voice.critical.host_app"; HostKeyboard below uses the sibling
                /// segment "host_keyboard" under the same prefix.
                /// </summary>
                internal static string HostApp => Get("common.voice.critical.host_app", null, "HostApp");

                internal static string HostAppFor(CultureInfo? culture) => Get("common.voice.critical.host_app", culture, "HostAppFor");

                internal static string HostKeyboard => Get("common.voice.critical.host_keyboard", null, "HostKeyboard");

                internal static string HostKeyboardFor(CultureInfo? culture) => Get("common.voice.critical.host_keyboard", culture, "HostKeyboardFor");

                /// <summary>
                /// Calls Format rather than Get. value1 and value2 are put into a two-element
                /// object?[] in that order, so swapping the arguments at a call site swaps them in
                /// the array. The culture comes last and defaults to null, so MessageFormat(a, b)
                /// and MessageFormat(a, b, null) pass identical arguments. This one method covers
                /// both the culture-less and the culture-specific case, with no separate For
                /// variant.
                /// </summary>
                internal static string MessageFormat(string value1, string value2, CultureInfo? culture = null) => Format("common.voice.critical.message_format", culture, new object?[] { value1, value2 }, "MessageFormat");
            }

            /// <summary>
            /// Holds thirteen Get pairs under "common.voice.reason.", listed alphabetically by
            /// member name. Each pair follows the same pattern of a null culture on the property
            /// and the caller's culture on the For method.
            /// </summary>
            internal static class Reason
            {
                internal static string AppUnavailable => Get("common.voice.reason.app_unavailable", null, "AppUnavailable");

                internal static string AppUnavailableFor(CultureInfo? culture) => Get("common.voice.reason.app_unavailable", culture, "AppUnavailableFor");

                internal static string FloatingRuntimeCold => Get("common.voice.reason.floating_runtime_cold", null, "FloatingRuntimeCold");

                internal static string FloatingRuntimeColdFor(CultureInfo? culture) => Get("common.voice.reason.floating_runtime_cold", culture, "FloatingRuntimeColdFor");

                internal static string FullAccessNotReady => Get("common.voice.reason.full_access_not_ready", null, "FullAccessNotReady");

                internal static string FullAccessNotReadyFor(CultureInfo? culture) => Get("common.voice.reason.full_access_not_ready", culture, "FullAccessNotReadyFor");

                internal static string HostReadyTimeout => Get("common.voice.reason.host_ready_timeout", null, "HostReadyTimeout");

                internal static string HostReadyTimeoutFor(CultureInfo? culture) => Get("common.voice.reason.host_ready_timeout", culture, "HostReadyTimeoutFor");

                internal static string MicrophonePermissionDenied => Get("common.voice.reason.microphone_permission_denied", null, "MicrophonePermissionDenied");

                internal static string MicrophonePermissionDeniedFor(CultureInfo? culture) => Get("common.voice.reason.microphone_permission_denied", culture, "MicrophonePermissionDeniedFor");

                internal static string MicrophoneRuntimeCold => Get("common.voice.reason.microphone_runtime_cold", null, "MicrophoneRuntimeCold");

                internal static string MicrophoneRuntimeColdFor(CultureInfo? culture) => Get("common.voice.reason.microphone_runtime_cold", culture, "MicrophoneRuntimeColdFor");

                internal static string PermissionNotReady => Get("common.voice.reason.permission_not_ready", null, "PermissionNotReady");

                internal static string PermissionNotReadyFor(CultureInfo? culture) => Get("common.voice.reason.permission_not_ready", culture, "PermissionNotReadyFor");

                /// <summary>
                /// Uses the same "common.voice.reason." prefix as the reasons around it. The key
                /// path alone does not separate this entry from the others.
                /// </summary>
                internal static string Ready => Get("common.voice.reason.ready", null, "Ready");

                internal static string ReadyFor(CultureInfo? culture) => Get("common.voice.reason.ready", culture, "ReadyFor");

                internal static string ServiceUnavailable => Get("common.voice.reason.service_unavailable", null, "ServiceUnavailable");

                internal static string ServiceUnavailableFor(CultureInfo? culture) => Get("common.voice.reason.service_unavailable", culture, "ServiceUnavailableFor");

                internal static string StartAckTimeout => Get("common.voice.reason.start_ack_timeout", null, "StartAckTimeout");

                internal static string StartAckTimeoutFor(CultureInfo? culture) => Get("common.voice.reason.start_ack_timeout", culture, "StartAckTimeoutFor");

                internal static string StartFailed => Get("common.voice.reason.start_failed", null, "StartFailed");

                internal static string StartFailedFor(CultureInfo? culture) => Get("common.voice.reason.start_failed", culture, "StartFailedFor");

                /// <summary>
                /// "transcription_connection_failed" and "transcription_failed" (the next pair)
                /// share a leading word but are separate keys. A prefix match on "transcription"
                /// would pick up both.
                /// </summary>
                internal static string TranscriptionConnectionFailed => Get("common.voice.reason.transcription_connection_failed", null, "TranscriptionConnectionFailed");

                internal static string TranscriptionConnectionFailedFor(CultureInfo? culture) => Get("common.voice.reason.transcription_connection_failed", culture, "TranscriptionConnectionFailedFor");

                internal static string TranscriptionFailed => Get("common.voice.reason.transcription_failed", null, "TranscriptionFailed");

                internal static string TranscriptionFailedFor(CultureInfo? culture) => Get("common.voice.reason.transcription_failed", culture, "TranscriptionFailedFor");
            }
        }
    }

    internal static partial class Keyboard
    {
        /// <summary>
        /// This Action is separate from HoldToSpeak.Action further down, and their keys are
        /// "keyboard.action." and "keyboard.hold_to_speak.action.". Inside HoldToSpeak the simple
        /// name Action resolves to the nested class. Inside Keyboard it resolves to this class,
        /// ahead of any Action type brought in through a using.
        /// </summary>
        internal static class Action
        {
            /// <summary>
            /// The two-word member ClearCompact maps to the segment "clear_compact".
            /// </summary>
            internal static string ClearCompact => Get("keyboard.action.clear_compact", null, "ClearCompact");

            internal static string ClearCompactFor(CultureInfo? culture) => Get("keyboard.action.clear_compact", culture, "ClearCompactFor");
        }

        /// <summary>
        /// Five Get pairs under "keyboard.android.".
        /// </summary>
        internal static class Android
        {
            internal static string SettingsDescription => Get("keyboard.android.settings_description", null, "SettingsDescription");

            internal static string SettingsDescriptionFor(CultureInfo? culture) => Get("keyboard.android.settings_description", culture, "SettingsDescriptionFor");

            internal static string SettingsTitle => Get("keyboard.android.settings_title", null, "SettingsTitle");

            internal static string SettingsTitleFor(CultureInfo? culture) => Get("keyboard.android.settings_title", culture, "SettingsTitleFor");

            internal static string TapToTryAgain => Get("keyboard.android.tap_to_try_again", null, "TapToTryAgain");

            internal static string TapToTryAgainFor(CultureInfo? culture) => Get("keyboard.android.tap_to_try_again", culture, "TapToTryAgainFor");

            internal static string VoiceUnavailable => Get("keyboard.android.voice_unavailable", null, "VoiceUnavailable");

            internal static string VoiceUnavailableFor(CultureInfo? culture) => Get("keyboard.android.voice_unavailable", culture, "VoiceUnavailableFor");

            /// <summary>
            /// "voice_unavailable_body" is a separate key from "voice_unavailable" above, even
            /// though one segment begins with the other. Each pair reads only its own key.
            /// </summary>
            internal static string VoiceUnavailableBody => Get("keyboard.android.voice_unavailable_body", null, "VoiceUnavailableBody");

            internal static string VoiceUnavailableBodyFor(CultureInfo? culture) => Get("keyboard.android.voice_unavailable_body", culture, "VoiceUnavailableBodyFor");
        }

        /// <summary>
        /// Two Get pairs under "keyboard.auth.", one for the tagline key and one for the button
        /// key.
        /// </summary>
        internal static class Auth
        {
            internal static string LoggedOutTagline => Get("keyboard.auth.logged_out_tagline", null, "LoggedOutTagline");

            internal static string LoggedOutTaglineFor(CultureInfo? culture) => Get("keyboard.auth.logged_out_tagline", culture, "LoggedOutTaglineFor");

            internal static string LoginButton => Get("keyboard.auth.login_button", null, "LoginButton");

            internal static string LoginButtonFor(CultureInfo? culture) => Get("keyboard.auth.login_button", culture, "LoginButtonFor");
        }

        /// <summary>
        /// Thirteen Get pairs under "keyboard.classic.". Each property reads with a null culture
        /// and each For method reads with the caller's culture.
        /// </summary>
        internal static class Classic
        {
            internal static string All => Get("keyboard.classic.all", null, "All");

            internal static string AllFor(CultureInfo? culture) => Get("keyboard.classic.all", culture, "AllFor");

            internal static string Confirm => Get("keyboard.classic.confirm", null, "Confirm");

            internal static string ConfirmFor(CultureInfo? culture) => Get("keyboard.classic.confirm", culture, "ConfirmFor");

            internal static string Done => Get("keyboard.classic.done", null, "Done");

            internal static string DoneFor(CultureInfo? culture) => Get("keyboard.classic.done", culture, "DoneFor");

            internal static string EmergencyCall => Get("keyboard.classic.emergency_call", null, "EmergencyCall");

            internal static string EmergencyCallFor(CultureInfo? culture) => Get("keyboard.classic.emergency_call", culture, "EmergencyCallFor");

            internal static string Go => Get("keyboard.classic.go", null, "Go");

            internal static string GoFor(CultureInfo? culture) => Get("keyboard.classic.go", culture, "GoFor");

            internal static string Join => Get("keyboard.classic.join", null, "Join");

            internal static string JoinFor(CultureInfo? culture) => Get("keyboard.classic.join", culture, "JoinFor");

            internal static string Newline => Get("keyboard.classic.newline", null, "Newline");

            internal static string NewlineFor(CultureInfo? culture) => Get("keyboard.classic.newline", culture, "NewlineFor");

            internal static string Next => Get("keyboard.classic.next", null, "Next");

            internal static string NextFor(CultureInfo? culture) => Get("keyboard.classic.next", culture, "NextFor");

            internal static string Route => Get("keyboard.classic.route", null, "Route");

            internal static string RouteFor(CultureInfo? culture) => Get("keyboard.classic.route", culture, "RouteFor");

            internal static string Send => Get("keyboard.classic.send", null, "Send");

            internal static string SendFor(CultureInfo? culture) => Get("keyboard.classic.send", culture, "SendFor");

            /// <summary>
            /// SingleCharacter maps to "single_character", following the same PascalCase to
            /// snake_case rule as the other entries.
            /// </summary>
            internal static string SingleCharacter => Get("keyboard.classic.single_character", null, "SingleCharacter");

            internal static string SingleCharacterFor(CultureInfo? culture) => Get("keyboard.classic.single_character", culture, "SingleCharacterFor");

            /// <summary>
            /// Space reads "keyboard.classic.space"; "keyboard.classic.newline", a few entries
            /// above, is a separate key.
            /// </summary>
            internal static string Space => Get("keyboard.classic.space", null, "Space");

            internal static string SpaceFor(CultureInfo? culture) => Get("keyboard.classic.space", culture, "SpaceFor");

            internal static string TapSpeakCta => Get("keyboard.classic.tap_speak_cta", null, "TapSpeakCta");

            internal static string TapSpeakCtaFor(CultureInfo? culture) => Get("keyboard.classic.tap_speak_cta", culture, "TapSpeakCtaFor");
        }

        /// <summary>
        /// Combines one Format entry with three Get pairs under "keyboard.hold_to_speak.", plus a
        /// nested Action class whose keys go one level deeper.
        /// </summary>
        internal static class HoldToSpeak
        {
            /// <summary>
            /// Puts its single string argument into a one-element object?[] for Format. Like
            /// MessageFormat, the culture is an optional trailing parameter defaulting to null
            /// rather than coming from a separate For method, so ReleaseToAction(x) and
            /// ReleaseToAction(x, null) pass the same arguments.
            /// </summary>
            internal static string ReleaseToAction(string value1, CultureInfo? culture = null) => Format("keyboard.hold_to_speak.release_to_action", culture, new object?[] { value1 }, "ReleaseToAction");

            /// <summary>
            /// Reads "keyboard.hold_to_speak.release_to_discard". This is a different key from
            /// "keyboard.hold_to_speak.action.discard" in the nested Action class.
            /// </summary>
            internal static string ReleaseToDiscard => Get("keyboard.hold_to_speak.release_to_discard", null, "ReleaseToDiscard");

            internal static string ReleaseToDiscardFor(CultureInfo? culture) => Get("keyboard.hold_to_speak.release_to_discard", culture, "ReleaseToDiscardFor");

            internal static string ReleaseToFinish => Get("keyboard.hold_to_speak.release_to_finish", null, "ReleaseToFinish");

            internal static string ReleaseToFinishFor(CultureInfo? culture) => Get("keyboard.hold_to_speak.release_to_finish", culture, "ReleaseToFinishFor");

            internal static string SwipeUpToChoose => Get("keyboard.hold_to_speak.swipe_up_to_choose", null, "SwipeUpToChoose");

            internal static string SwipeUpToChooseFor(CultureInfo? culture) => Get("keyboard.hold_to_speak.swipe_up_to_choose", culture, "SwipeUpToChooseFor");

            /// <summary>
            /// Keys here add the segment "action" under "keyboard.hold_to_speak.", for example
            /// "keyboard.hold_to_speak.action.finish" for Finish.
            /// </summary>
            internal static class Action
            {
                /// <summary>
                /// The trailing name passed is just "Discard", without the enclosing class path, so
                /// the key is the only argument that shows where the entry is nested.
                /// </summary>
                internal static string Discard => Get("keyboard.hold_to_speak.action.discard", null, "Discard");

                internal static string DiscardFor(CultureInfo? culture) => Get("keyboard.hold_to_speak.action.discard", culture, "DiscardFor");

                internal static string Finish => Get("keyboard.hold_to_speak.action.finish", null, "Finish");

                internal static string FinishFor(CultureInfo? culture) => Get("keyboard.hold_to_speak.action.finish", culture, "FinishFor");
            }
        }

        /// <summary>
        /// Three Get pairs under "keyboard.onboarding_trial."; the class name OnboardingTrial maps
        /// to the key segment "onboarding_trial".
        /// </summary>
        internal static class OnboardingTrial
        {
            internal static string CoachmarkAccessibility => Get("keyboard.onboarding_trial.coachmark_accessibility", null, "CoachmarkAccessibility");

            internal static string CoachmarkAccessibilityFor(CultureInfo? culture) => Get("keyboard.onboarding_trial.coachmark_accessibility", culture, "CoachmarkAccessibilityFor");

            internal static string CoachmarkInstruction => Get("keyboard.onboarding_trial.coachmark_instruction", null, "CoachmarkInstruction");

            internal static string CoachmarkInstructionFor(CultureInfo? culture) => Get("keyboard.onboarding_trial.coachmark_instruction", culture, "CoachmarkInstructionFor");

            internal static string TapToSpeak => Get("keyboard.onboarding_trial.tap_to_speak", null, "TapToSpeak");

            internal static string TapToSpeakFor(CultureInfo? culture) => Get("keyboard.onboarding_trial.tap_to_speak", culture, "TapToSpeakFor");
        }

        /// <summary>
        /// Four Get pairs directly under "keyboard.permission.", plus three nested classes that
        /// each add one segment before "title".
        /// </summary>
        internal static class Permission
        {
            internal static string Enable => Get("keyboard.permission.enable", null, "Enable");

            internal static string EnableFor(CultureInfo? culture) => Get("keyboard.permission.enable", culture, "EnableFor");

            /// <summary>
            /// "open_failed", "opening" and "opening_button" are three separate keys that share the
            /// leading word "open". Each member reads exactly one of them.
            /// </summary>
            internal static string OpenFailed => Get("keyboard.permission.open_failed", null, "OpenFailed");

            internal static string OpenFailedFor(CultureInfo? culture) => Get("keyboard.permission.open_failed", culture, "OpenFailedFor");

            internal static string Opening => Get("keyboard.permission.opening", null, "Opening");

            internal static string OpeningFor(CultureInfo? culture) => Get("keyboard.permission.opening", culture, "OpeningFor");

            internal static string OpeningButton => Get("keyboard.permission.opening_button", null, "OpeningButton");

            internal static string OpeningButtonFor(CultureInfo? culture) => Get("keyboard.permission.opening_button", culture, "OpeningButtonFor");

            /// <summary>
            /// Adds the segment "full_access" under "keyboard.permission.", so its one pair reads
            /// "keyboard.permission.full_access.title".
            /// </summary>
            internal static class FullAccess
            {
                /// <summary>
                /// FullAccess, Microphone and Network all pass the same trailing name "Title" (and
                /// "TitleFor"). Only the key tells these three entries apart.
                /// </summary>
                internal static string Title => Get("keyboard.permission.full_access.title", null, "Title");

                internal static string TitleFor(CultureInfo? culture) => Get("keyboard.permission.full_access.title", culture, "TitleFor");
            }

            /// <summary>
            /// Same layout as FullAccess, with the segment "microphone".
            /// </summary>
            internal static class Microphone
            {
                /// <summary>
                /// Reads "keyboard.permission.microphone.title" and passes the same trailing name
                /// "Title" as its two sibling classes.
                /// </summary>
                internal static string Title => Get("keyboard.permission.microphone.title", null, "Title");

                internal static string TitleFor(CultureInfo? culture) => Get("keyboard.permission.microphone.title", culture, "TitleFor");
            }

            /// <summary>
            /// Same layout as FullAccess, with the segment "network".
            /// </summary>
            internal static class Network
            {
                /// <summary>
                /// Reads "keyboard.permission.network.title", again with the trailing name "Title".
                /// </summary>
                internal static string Title => Get("keyboard.permission.network.title", null, "Title");

                internal static string TitleFor(CultureInfo? culture) => Get("keyboard.permission.network.title", culture, "TitleFor");
            }
        }

        /// <summary>
        /// Two Get pairs under "keyboard.recording.".
        /// </summary>
        internal static class Recording
        {
            internal static string Cancel => Get("keyboard.recording.cancel", null, "Cancel");

            internal static string CancelFor(CultureInfo? culture) => Get("keyboard.recording.cancel", culture, "CancelFor");

            /// <summary>
            /// TapAgainToFinish maps to "tap_again_to_finish"; every capital letter in the member
            /// name starts a new underscore-separated part.
            /// </summary>
            internal static string TapAgainToFinish => Get("keyboard.recording.tap_again_to_finish", null, "TapAgainToFinish");

            internal static string TapAgainToFinishFor(CultureInfo? culture) => Get("keyboard.recording.tap_again_to_finish", culture, "TapAgainToFinishFor");
        }

        internal static partial class Settings
        {
            /// <summary>
            /// The key segment is "default" with no underscore, while the trailing names passed to
            /// Get keep it, as "Default_" and "Default_For". Unlike the other entries, the key
            /// therefore cannot be rebuilt from the member name alone.
            /// </summary>
            internal static string Default_ => Get("keyboard.settings.default", null, "Default_");

            /// <summary>
            /// Passes the caller's culture with the same key as Default_,
            /// "keyboard.settings.default".
            /// </summary>
            internal static string Default_For(CultureInfo? culture) => Get("keyboard.settings.default", culture, "Default_For");

            /// <summary>
            /// Reads "keyboard.settings.language_chinese_simplified" with a null culture. This key
            /// sits under keyboard settings and is separate from the "common.language.zh" key in
            /// Common.Language, and nothing here links the two.
            /// </summary>
            internal static string LanguageChineseSimplified => Get("keyboard.settings.language_chinese_simplified", null, "LanguageChineseSimplified");
        }
    }
}
