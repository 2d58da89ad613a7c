/*
 * Maps keyboard-related resource keys to typed members, each forwarding a fixed dotted key to the
 * shared Get or Format lookup. Class nesting mirrors the key path: Keyboard.Status members read
 * keys starting keyboard.status, and Transcription.Style members read
 * keyboard.transcription.style. Most keys come as a pair, a property that hands Get only the key
 * and a For method that also hands it a CultureInfo, so text can be produced for a chosen culture.
 * Keys with a placeholder are methods that call Format instead. Nullable annotations are off, so
 * the culture parameters can default to null without warnings.
 */
#nullable disable

using System.CodeDom.Compiler;
using System.Globalization;

namespace Mivatro.Desktop.Localization.Generated;

internal static partial class MivatroStrings
{
    internal static partial class Keyboard
    {
        internal static partial class Settings
        {
            /// <summary>
            /// Passes the caller's culture straight to Get, so the label is looked up for that
            /// culture rather than left to Get; the parameter has no default, so callers must
            /// always supply one.
            /// </summary>
            internal static string LanguageChineseSimplifiedFor(System.Globalization.CultureInfo culture) => Get("keyboard.settings.language_chinese_simplified", culture);
            /// <summary>
            /// The property and the For method below repeat the same key string; renaming a key
            /// means editing both lines, or the two members will resolve different entries.
            /// </summary>
            internal static string LanguageEnglish => Get("keyboard.settings.language_english");
            internal static string LanguageEnglishFor(System.Globalization.CultureInfo culture) => Get("keyboard.settings.language_english", culture);
            internal static string SectionKeyboard => Get("keyboard.settings.section_keyboard");
            internal static string SectionKeyboardFor(System.Globalization.CultureInfo culture) => Get("keyboard.settings.section_keyboard", culture);
            /// <summary>
            /// TurnOff and TurnOn read separate keys, so each wording is translated independently
            /// of the other.
            /// </summary>
            internal static string TurnOff => Get("keyboard.settings.turn_off");
            internal static string TurnOffFor(System.Globalization.CultureInfo culture) => Get("keyboard.settings.turn_off", culture);
            internal static string TurnOn => Get("keyboard.settings.turn_on");
            internal static string TurnOnFor(System.Globalization.CultureInfo culture) => Get("keyboard.settings.turn_on", culture);
            /// <summary>
            /// Voice input has its own on and off keys apart from TurnOff and TurnOn, so its
            /// wording can differ from the general toggle in each language.
            /// </summary>
            internal static string VoiceInputTurnOff => Get("keyboard.settings.voice_input_turn_off");
            internal static string VoiceInputTurnOffFor(System.Globalization.CultureInfo culture) => Get("keyboard.settings.voice_input_turn_off", culture);
            internal static string VoiceInputTurnOn => Get("keyboard.settings.voice_input_turn_on");
            internal static string VoiceInputTurnOnFor(System.Globalization.CultureInfo culture) => Get("keyboard.settings.voice_input_turn_on", culture);
        }
        /// <summary>
        /// Unlike Settings, Status and Transcription are not declared partial, so by C# rules all
        /// their members must sit in this one declaration, while Settings may be spread over
        /// several.
        /// </summary>
        internal static class Status
        {
            /// <summary>
            /// ChineseMode and EnglishMode, and the two symbol keys after them, are distinct
            /// entries, so each input mode's status text is translated on its own.
            /// </summary>
            internal static string ChineseMode => Get("keyboard.status.chinese_mode");
            internal static string ChineseModeFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.chinese_mode", culture);
            internal static string ChineseSymbols => Get("keyboard.status.chinese_symbols");
            internal static string ChineseSymbolsFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.chinese_symbols", culture);
            internal static string ClearedCandidates => Get("keyboard.status.cleared_candidates");
            internal static string ClearedCandidatesFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.cleared_candidates", culture);
            internal static string ClearedText => Get("keyboard.status.cleared_text");
            internal static string ClearedTextFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.cleared_text", culture);
            internal static string ClearedTextBefore => Get("keyboard.status.cleared_text_before");
            internal static string ClearedTextBeforeFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.cleared_text_before", culture);
            /// <summary>
            /// Placeholder keys go through Format instead of Get, passing the key, the culture and
            /// the value as a one-element collection. With the default culture, Committed("abc")
            /// calls Format("keyboard.status.committed", null, ["abc"]) and leaves the culture
            /// choice to Format.
            /// </summary>
            internal static string Committed(string value1, System.Globalization.CultureInfo culture = null) => Format("keyboard.status.committed", culture, [value1]);
            internal static string ConnectingTranscription => Get("keyboard.status.connecting_transcription");
            internal static string ConnectingTranscriptionFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.connecting_transcription", culture);
            internal static string EmojiMode => Get("keyboard.status.emoji_mode");
            internal static string EmojiModeFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.emoji_mode", culture);
            /// <summary>
            /// Same shape as Committed: EnglishComposition(text, culture) hands culture to Format,
            /// while omitting it hands over null.
            /// </summary>
            internal static string EnglishComposition(string value1, System.Globalization.CultureInfo culture = null) => Format("keyboard.status.english_composition", culture, [value1]);
            internal static string EnglishMode => Get("keyboard.status.english_mode");
            internal static string EnglishModeFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.english_mode", culture);
            internal static string EnglishSymbols => Get("keyboard.status.english_symbols");
            internal static string EnglishSymbolsFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.english_symbols", culture);
            internal static string FinishingDictation => Get("keyboard.status.finishing_dictation");
            internal static string FinishingDictationFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.finishing_dictation", culture);
            internal static string InsertedSharedText => Get("keyboard.status.inserted_shared_text");
            internal static string InsertedSharedTextFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.inserted_shared_text", culture);
            /// <summary>
            /// InsertedSharedText and InsertedVoiceTranscription are separate keys, so the two
            /// kinds of inserted text get distinct messages.
            /// </summary>
            internal static string InsertedVoiceTranscription => Get("keyboard.status.inserted_voice_transcription");
            internal static string InsertedVoiceTranscriptionFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.inserted_voice_transcription", culture);
            /// <summary>
            /// Listening and ListeningTranscribing read two different keys; neither is built from
            /// the other, so each has its own translation.
            /// </summary>
            internal static string Listening => Get("keyboard.status.listening");
            internal static string ListeningFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.listening", culture);
            internal static string ListeningTranscribing => Get("keyboard.status.listening_transcribing");
            internal static string ListeningTranscribingFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.listening_transcribing", culture);
            internal static string NetworkSignalAbnormal => Get("keyboard.status.network_signal_abnormal");
            internal static string NetworkSignalAbnormalFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.network_signal_abnormal", culture);
            internal static string Numbers => Get("keyboard.status.numbers");
            internal static string NumbersFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.numbers", culture);
            internal static string OpeningMivatro => Get("keyboard.status.opening_mivatro");
            internal static string OpeningMivatroFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.opening_mivatro", culture);
            internal static string OptimizedVoiceTranscription => Get("keyboard.status.optimized_voice_transcription");
            internal static string OptimizedVoiceTranscriptionFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.optimized_voice_transcription", culture);
            /// <summary>
            /// Pinyin takes the text to show as value1 and, like the other placeholder methods, has
            /// no separate For variant: the optional culture parameter covers both uses.
            /// </summary>
            internal static string Pinyin(string value1, System.Globalization.CultureInfo culture = null) => Format("keyboard.status.pinyin", culture, [value1]);
            internal static string Recognizing => Get("keyboard.status.recognizing");
            internal static string RecognizingFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.recognizing", culture);
            /// <summary>
            /// RestoredOriginalTranscription and OptimizedVoiceTranscription are separate keys, so
            /// the optimized and restored results read different messages.
            /// </summary>
            internal static string RestoredOriginalTranscription => Get("keyboard.status.restored_original_transcription");
            internal static string RestoredOriginalTranscriptionFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.restored_original_transcription", culture);
            internal static string UnableOpenMivatro => Get("keyboard.status.unable_open_mivatro");
            internal static string UnableOpenMivatroFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.unable_open_mivatro", culture);
            /// <summary>
            /// Status has four keys starting with Voice: VoiceInsertFailed, VoiceInserting,
            /// VoiceInsertionUnconfirmed and VoiceNotInserted. Each is looked up separately, so
            /// adding another state means adding a new key and its pair.
            /// </summary>
            internal static string VoiceInsertFailed => Get("keyboard.status.voice_insert_failed");
            internal static string VoiceInsertFailedFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.voice_insert_failed", culture);
            internal static string VoiceInserting => Get("keyboard.status.voice_inserting");
            internal static string VoiceInsertingFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.voice_inserting", culture);
            internal static string VoiceInsertionUnconfirmed => Get("keyboard.status.voice_insertion_unconfirmed");
            internal static string VoiceInsertionUnconfirmedFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.voice_insertion_unconfirmed", culture);
            internal static string VoiceNotInserted => Get("keyboard.status.voice_not_inserted");
            internal static string VoiceNotInsertedFor(System.Globalization.CultureInfo culture) => Get("keyboard.status.voice_not_inserted", culture);
        }
        /// <summary>
        /// Keys in this class start with keyboard.transcription; only the nested Style class adds a
        /// further segment.
        /// </summary>
        internal static class Transcription
        {
            internal static string HoldOrTapToSpeak => Get("keyboard.transcription.hold_or_tap_to_speak");
            internal static string HoldOrTapToSpeakFor(System.Globalization.CultureInfo culture) => Get("keyboard.transcription.hold_or_tap_to_speak", culture);
            internal static string NoRewriteTarget => Get("keyboard.transcription.no_rewrite_target");
            internal static string NoRewriteTargetFor(System.Globalization.CultureInfo culture) => Get("keyboard.transcription.no_rewrite_target", culture);
            internal static string NoTextToOptimize => Get("keyboard.transcription.no_text_to_optimize");
            internal static string NoTextToOptimizeFor(System.Globalization.CultureInfo culture) => Get("keyboard.transcription.no_text_to_optimize", culture);
            internal static string OptimizationThinking => Get("keyboard.transcription.optimization_thinking");
            internal static string OptimizationThinkingFor(System.Globalization.CultureInfo culture) => Get("keyboard.transcription.optimization_thinking", culture);
            internal static string Original => Get("keyboard.transcription.original");
            internal static string OriginalFor(System.Globalization.CultureInfo culture) => Get("keyboard.transcription.original", culture);
            internal static string ReplaceFailed => Get("keyboard.transcription.replace_failed");
            internal static string ReplaceFailedFor(System.Globalization.CultureInfo culture) => Get("keyboard.transcription.replace_failed", culture);
            internal static string RewriteUnchanged => Get("keyboard.transcription.rewrite_unchanged");
            internal static string RewriteUnchangedFor(System.Globalization.CultureInfo culture) => Get("keyboard.transcription.rewrite_unchanged", culture);
            /// <summary>
            /// Seed follows the same property and For pair as its neighbours, reading
            /// keyboard.transcription.seed.
            /// </summary>
            internal static string Seed => Get("keyboard.transcription.seed");
            internal static string SeedFor(System.Globalization.CultureInfo culture) => Get("keyboard.transcription.seed", culture);
            internal static string TranscriptionChangedSelectText => Get("keyboard.transcription.transcription_changed_select_text");
            internal static string TranscriptionChangedSelectTextFor(System.Globalization.CultureInfo culture) => Get("keyboard.transcription.transcription_changed_select_text", culture);
            /// <summary>
            /// Nesting adds one key segment: Keyboard.Transcription.Style.Casual reads
            /// keyboard.transcription.style.casual, and Style, like its parent, cannot gain members
            /// outside this declaration.
            /// </summary>
            internal static class Style
            {
                internal static string Casual => Get("keyboard.transcription.style.casual");
                internal static string CasualFor(System.Globalization.CultureInfo culture) => Get("keyboard.transcription.style.casual", culture);
                internal static string Formal => Get("keyboard.transcription.style.formal");
                internal static string FormalFor(System.Globalization.CultureInfo culture) => Get("keyboard.transcription.style.formal", culture);
                internal static string Structured => Get("keyboard.transcription.style.structured");
                internal static string StructuredFor(System.Globalization.CultureInfo culture) => Get("keyboard.transcription.style.structured", culture);
            }
        }
    }
}
