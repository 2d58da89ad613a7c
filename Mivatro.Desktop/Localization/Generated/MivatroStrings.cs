/*
 * Exposes localized UI text as named members whose dotted string keys follow the class nesting,
 * such as app.desktop.dictionary.stage10.cancelled for Stage10.Cancelled. Plain texts go through
 * Get and are paired: a property that passes null as the culture, and a method ending in For that
 * forwards the caller's culture unchanged. The two texts that carry numbers, TypelessProgress and
 * Entries, go through Format instead, with long values and an optional culture that defaults to
 * null. Every call also passes the member's own name through nameof, so twins send different names
 * with one key. Nothing is cached, because each member is expression-bodied.
 */
#nullable enable
using System.Globalization;

namespace Mivatro.Desktop.Localization.Generated;

internal static partial class MivatroStrings
{
    internal static partial class App
    {
        internal static partial class Desktop
        {
            internal static partial class Dictionary
            {
                /// <summary>
                /// Only the culture-taking form is declared for this key in this class. Its key
                /// ends in moreActions directly under dictionary, so it differs from the key that
                /// Stage10.MoreActionsFor reads.
                /// </summary>
                internal static string MoreActionsFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.moreActions", culture, nameof(MoreActionsFor));
                /// <summary>
                /// The key is a hand-written literal, while the name argument comes from nameof.
                /// Renaming NoResults changes the name sent to Get but leaves the key string as
                /// written.
                /// </summary>
                internal static string NoResults => Get("app.desktop.dictionary.noResults", null, nameof(NoResults));
                /// <summary>
                /// Reads the same key as NoResults and differs only in forwarding the caller's
                /// culture, which the nullable annotation allows to be null. The name argument is
                /// NoResultsFor rather than NoResults.
                /// </summary>
                internal static string NoResultsFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.noResults", culture, nameof(NoResultsFor));
                /// <summary>
                /// Being an expression-bodied property, RequestFailed stores no text. Each read
                /// calls Get again, so whatever Get returns at that moment is what the caller sees.
                /// </summary>
                internal static string RequestFailed => Get("app.desktop.dictionary.requestFailed", null, nameof(RequestFailed));
                /// <summary>
                /// The For form makes the culture a required argument, even though it may be null.
                /// A caller with no culture to hand uses the property instead.
                /// </summary>
                internal static string RequestFailedFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.requestFailed", culture, nameof(RequestFailedFor));
                /// <summary>
                /// Dictionary.Retry and History.Retry share a member name but not a key. This one
                /// reads app.desktop.dictionary.retry, so callers must qualify it by its enclosing
                /// class to get this text.
                /// </summary>
                internal static string Retry => Get("app.desktop.dictionary.retry", null, nameof(Retry));
                internal static string RetryFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.retry", culture, nameof(RetryFor));
                /// <summary>
                /// The last key segment is the member name with its first letter lowered. For
                /// example, Save maps to save.
                /// </summary>
                internal static string Save => Get("app.desktop.dictionary.save", null, nameof(Save));
                internal static string SaveFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.save", culture, nameof(SaveFor));
                /// <summary>
                /// Search and SearchDictionary use separate keys, search and searchDictionary.
                /// Changing the text behind one has no effect on the other.
                /// </summary>
                internal static string Search => Get("app.desktop.dictionary.search", null, nameof(Search));
                internal static string SearchFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.search", culture, nameof(SearchFor));
                internal static string SearchDictionary => Get("app.desktop.dictionary.searchDictionary", null, nameof(SearchDictionary));
                internal static string SearchDictionaryFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.searchDictionary", culture, nameof(SearchDictionaryFor));
                /// <summary>
                /// SupportedFormats is fetched as one plain string through Get, with no values
                /// passed. Any list of formats it shows comes from the text stored under the key,
                /// not from this code.
                /// </summary>
                internal static string SupportedFormats => Get("app.desktop.dictionary.supportedFormats", null, nameof(SupportedFormats));
                internal static string SupportedFormatsFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.supportedFormats", culture, nameof(SupportedFormatsFor));
                /// <summary>
                /// Dictionary.Title and History.Title both read a key ending in title. The
                /// dictionary or history segment before it keeps the two apart.
                /// </summary>
                internal static string Title => Get("app.desktop.dictionary.title", null, nameof(Title));
                internal static string TitleFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.title", culture, nameof(TitleFor));
                /// <summary>
                /// The Typeless members follow the same naming rule for keys. For example,
                /// TypelessAdded reads typelessAdded and TypelessUnsupportedStore reads
                /// typelessUnsupportedStore.
                /// </summary>
                internal static string TypelessAdded => Get("app.desktop.dictionary.typelessAdded", null, nameof(TypelessAdded));
                internal static string TypelessAddedFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.typelessAdded", culture, nameof(TypelessAddedFor));
                /// <summary>
                /// TypelessComplete and TypelessFailed are separate keys. A caller reporting an
                /// outcome picks the member, and this code does not choose between them.
                /// </summary>
                internal static string TypelessComplete => Get("app.desktop.dictionary.typelessComplete", null, nameof(TypelessComplete));
                internal static string TypelessCompleteFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.typelessComplete", culture, nameof(TypelessCompleteFor));
                /// <summary>
                /// TypelessDataNotFound, TypelessLoginExpired and TypelessNetworkFailed each read
                /// their own key. No member here maps one failure to another or falls back between
                /// them.
                /// </summary>
                internal static string TypelessDataNotFound => Get("app.desktop.dictionary.typelessDataNotFound", null, nameof(TypelessDataNotFound));
                internal static string TypelessDataNotFoundFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.typelessDataNotFound", culture, nameof(TypelessDataNotFoundFor));
                internal static string TypelessFailed => Get("app.desktop.dictionary.typelessFailed", null, nameof(TypelessFailed));
                internal static string TypelessFailedFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.typelessFailed", culture, nameof(TypelessFailedFor));
                internal static string TypelessLoginExpired => Get("app.desktop.dictionary.typelessLoginExpired", null, nameof(TypelessLoginExpired));
                internal static string TypelessLoginExpiredFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.typelessLoginExpired", culture, nameof(TypelessLoginExpiredFor));
                internal static string TypelessNetworkFailed => Get("app.desktop.dictionary.typelessNetworkFailed", null, nameof(TypelessNetworkFailed));
                internal static string TypelessNetworkFailedFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.typelessNetworkFailed", culture, nameof(TypelessNetworkFailedFor));
                /// <summary>
                /// This takes two long values and an optional culture in a single method, unlike
                /// the property and For pairs. The collection expression lists value1 then value2.
                /// For example, TypelessProgress(5, 12) hands Format the key, a null culture, the
                /// values 5 and 12 in that order, and the name TypelessProgress, while swapping the
                /// arguments swaps their order in that list.
                /// </summary>
                internal static string TypelessProgress(long value1, long value2, CultureInfo? culture = null)
                    => Format("app.desktop.dictionary.typelessProgress", culture, [value1, value2], nameof(TypelessProgress));
                /// <summary>
                /// TypelessReading is a plain text with no values. Progress counts belong to
                /// TypelessProgress, which goes through Format.
                /// </summary>
                internal static string TypelessReading => Get("app.desktop.dictionary.typelessReading", null, nameof(TypelessReading));
                internal static string TypelessReadingFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.typelessReading", culture, nameof(TypelessReadingFor));
                /// <summary>
                /// TypelessSkipped reads typelessSkipped through Get with the same null-culture
                /// pattern as its neighbours.
                /// </summary>
                internal static string TypelessSkipped => Get("app.desktop.dictionary.typelessSkipped", null, nameof(TypelessSkipped));
                internal static string TypelessSkippedFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.typelessSkipped", culture, nameof(TypelessSkippedFor));
                internal static string TypelessUnsupportedStore => Get("app.desktop.dictionary.typelessUnsupportedStore", null, nameof(TypelessUnsupportedStore));
                internal static string TypelessUnsupportedStoreFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.typelessUnsupportedStore", culture, nameof(TypelessUnsupportedStoreFor));
                /// <summary>
                /// TypeWord reads typeWord, a key outside the typeless group despite the shared
                /// start of the name.
                /// </summary>
                internal static string TypeWord => Get("app.desktop.dictionary.typeWord", null, nameof(TypeWord));
                internal static string TypeWordFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.typeWord", culture, nameof(TypeWordFor));
                /// <summary>
                /// UploadFiles and its For twin close the Dictionary members outside Stage10. Both
                /// read app.desktop.dictionary.uploadFiles.
                /// </summary>
                internal static string UploadFiles => Get("app.desktop.dictionary.uploadFiles", null, nameof(UploadFiles));
                internal static string UploadFilesFor(CultureInfo? culture)
                    => Get("app.desktop.dictionary.uploadFiles", culture, nameof(UploadFilesFor));

                /// <summary>
                /// Stage10 is declared without partial, unlike every class enclosing it. Under C#
                /// rules no other declaration can add to it, so its members must all live in this
                /// body. Its keys insert a stage10 segment after dictionary.
                /// </summary>
                internal static class Stage10
                {
                    /// <summary>
                    /// Cancelled reads app.desktop.dictionary.stage10.cancelled. The stage10
                    /// segment is written into each literal by hand, not derived from the class
                    /// name.
                    /// </summary>
                    internal static string Cancelled => Get("app.desktop.dictionary.stage10.cancelled", null, nameof(Cancelled));
                    /// <summary>
                    /// The culture is passed through unchanged, so a null here reaches Get exactly
                    /// as the property form's null does.
                    /// </summary>
                    internal static string CancelledFor(CultureInfo? culture)
                        => Get("app.desktop.dictionary.stage10.cancelled", culture, nameof(CancelledFor));
                    /// <summary>
                    /// Error is a plain text. Any error detail a caller wants to show is not passed
                    /// in, because Get receives only the key, culture and name.
                    /// </summary>
                    internal static string Error => Get("app.desktop.dictionary.stage10.error", null, nameof(Error));
                    internal static string ErrorFor(CultureInfo? culture)
                        => Get("app.desktop.dictionary.stage10.error", culture, nameof(ErrorFor));
                    /// <summary>
                    /// Import and ImportTitle are separate keys, import and importTitle. A button
                    /// label and a heading can therefore differ.
                    /// </summary>
                    internal static string Import => Get("app.desktop.dictionary.stage10.import", null, nameof(Import));
                    internal static string ImportFor(CultureInfo? culture)
                        => Get("app.desktop.dictionary.stage10.import", culture, nameof(ImportFor));
                    /// <summary>
                    /// ImportTitle follows the same rule as its neighbours: the key segment is the
                    /// member name with its first letter lowered.
                    /// </summary>
                    internal static string ImportTitle => Get("app.desktop.dictionary.stage10.importTitle", null, nameof(ImportTitle));
                    internal static string ImportTitleFor(CultureInfo? culture)
                        => Get("app.desktop.dictionary.stage10.importTitle", culture, nameof(ImportTitleFor));
                    /// <summary>
                    /// The five LearningDisclosure members read separate keys for body, confirm,
                    /// later, privacy and title. Each part of that disclosure is fetched on its
                    /// own, and none is built from another.
                    /// </summary>
                    internal static string LearningDisclosureBody => Get("app.desktop.dictionary.stage10.learningDisclosureBody", null, nameof(LearningDisclosureBody));
                    internal static string LearningDisclosureBodyFor(CultureInfo? culture)
                        => Get("app.desktop.dictionary.stage10.learningDisclosureBody", culture, nameof(LearningDisclosureBodyFor));
                    /// <summary>
                    /// LearningDisclosureConfirm and LearningDisclosureLater are distinct keys.
                    /// Callers take the two choices from two members, not from one text.
                    /// </summary>
                    internal static string LearningDisclosureConfirm => Get("app.desktop.dictionary.stage10.learningDisclosureConfirm", null, nameof(LearningDisclosureConfirm));
                    internal static string LearningDisclosureConfirmFor(CultureInfo? culture)
                        => Get("app.desktop.dictionary.stage10.learningDisclosureConfirm", culture, nameof(LearningDisclosureConfirmFor));
                    internal static string LearningDisclosureLater => Get("app.desktop.dictionary.stage10.learningDisclosureLater", null, nameof(LearningDisclosureLater));
                    internal static string LearningDisclosureLaterFor(CultureInfo? culture)
                        => Get("app.desktop.dictionary.stage10.learningDisclosureLater", culture, nameof(LearningDisclosureLaterFor));
                    /// <summary>
                    /// LearningDisclosurePrivacy reads its own key under stage10, so its text can
                    /// be changed without touching the disclosure body.
                    /// </summary>
                    internal static string LearningDisclosurePrivacy => Get("app.desktop.dictionary.stage10.learningDisclosurePrivacy", null, nameof(LearningDisclosurePrivacy));
                    internal static string LearningDisclosurePrivacyFor(CultureInfo? culture)
                        => Get("app.desktop.dictionary.stage10.learningDisclosurePrivacy", culture, nameof(LearningDisclosurePrivacyFor));
                    internal static string LearningDisclosureTitle => Get("app.desktop.dictionary.stage10.learningDisclosureTitle", null, nameof(LearningDisclosureTitle));
                    internal static string LearningDisclosureTitleFor(CultureInfo? culture)
                        => Get("app.desktop.dictionary.stage10.learningDisclosureTitle", culture, nameof(LearningDisclosureTitleFor));
                    /// <summary>
                    /// Unlike the outer Dictionary class, Stage10 declares both forms for this
                    /// text. Its key includes stage10, so Stage10.MoreActions and
                    /// Dictionary.MoreActionsFor never read the same key.
                    /// </summary>
                    internal static string MoreActions => Get("app.desktop.dictionary.stage10.moreActions", null, nameof(MoreActions));
                    internal static string MoreActionsFor(CultureInfo? culture)
                        => Get("app.desktop.dictionary.stage10.moreActions", culture, nameof(MoreActionsFor));
                    /// <summary>
                    /// Partial reads stage10.partial. It is a plain string, so any counts of what
                    /// was done are not supplied through this member.
                    /// </summary>
                    internal static string Partial => Get("app.desktop.dictionary.stage10.partial", null, nameof(Partial));
                    internal static string PartialFor(CultureInfo? culture)
                        => Get("app.desktop.dictionary.stage10.partial", culture, nameof(PartialFor));
                    /// <summary>
                    /// Preflight reads stage10.preflight through Get with the usual null culture in
                    /// the property form.
                    /// </summary>
                    internal static string Preflight => Get("app.desktop.dictionary.stage10.preflight", null, nameof(Preflight));
                    internal static string PreflightFor(CultureInfo? culture)
                        => Get("app.desktop.dictionary.stage10.preflight", culture, nameof(PreflightFor));
                    /// <summary>
                    /// Progress is a plain text fetched through Get with no values.
                    /// TypelessProgress, by contrast, passes numbers through Format.
                    /// </summary>
                    internal static string Progress => Get("app.desktop.dictionary.stage10.progress", null, nameof(Progress));
                    internal static string ProgressFor(CultureInfo? culture)
                        => Get("app.desktop.dictionary.stage10.progress", culture, nameof(ProgressFor));
                    /// <summary>
                    /// RetryRemaining takes no count. Any number of remaining items would have to
                    /// be part of the stored text or added by the caller.
                    /// </summary>
                    internal static string RetryRemaining => Get("app.desktop.dictionary.stage10.retryRemaining", null, nameof(RetryRemaining));
                    internal static string RetryRemainingFor(CultureInfo? culture)
                        => Get("app.desktop.dictionary.stage10.retryRemaining", culture, nameof(RetryRemainingFor));
                }
            }

            internal static partial class History
            {
                /// <summary>
                /// History keys sit directly under app.desktop.history, with no dictionary segment.
                /// Same-named members such as Retry, Search and Title therefore read different keys
                /// from their Dictionary counterparts.
                /// </summary>
                internal static string Cancel => Get("app.desktop.history.cancel", null, nameof(Cancel));
                internal static string CancelFor(CultureInfo? culture)
                    => Get("app.desktop.history.cancel", culture, nameof(CancelFor));
                internal static string CloseSearch => Get("app.desktop.history.closeSearch", null, nameof(CloseSearch));
                internal static string CloseSearchFor(CultureInfo? culture)
                    => Get("app.desktop.history.closeSearch", culture, nameof(CloseSearchFor));
                /// <summary>
                /// Copied and Copy read separate keys, copied and copy. One name is not derived
                /// from the other at runtime.
                /// </summary>
                internal static string Copied => Get("app.desktop.history.copied", null, nameof(Copied));
                internal static string CopiedFor(CultureInfo? culture)
                    => Get("app.desktop.history.copied", culture, nameof(CopiedFor));
                internal static string Copy => Get("app.desktop.history.copy", null, nameof(Copy));
                internal static string CopyFor(CultureInfo? culture)
                    => Get("app.desktop.history.copy", culture, nameof(CopyFor));
                /// <summary>
                /// DataSovereignty reads one plain key. Whatever statement it shows is held
                /// entirely in the stored text.
                /// </summary>
                internal static string DataSovereignty => Get("app.desktop.history.dataSovereignty", null, nameof(DataSovereignty));
                internal static string DataSovereigntyFor(CultureInfo? culture)
                    => Get("app.desktop.history.dataSovereignty", culture, nameof(DataSovereigntyFor));
                /// <summary>
                /// The Delete group has five members, Delete, DeleteFailed, DeleteSucceeded,
                /// DeleteTitle and DeleteWarning, each with its own key and For twin. The caller
                /// chooses which one fits the current step.
                /// </summary>
                internal static string Delete => Get("app.desktop.history.delete", null, nameof(Delete));
                internal static string DeleteFor(CultureInfo? culture)
                    => Get("app.desktop.history.delete", culture, nameof(DeleteFor));
                internal static string DeleteFailed => Get("app.desktop.history.deleteFailed", null, nameof(DeleteFailed));
                internal static string DeleteFailedFor(CultureInfo? culture)
                    => Get("app.desktop.history.deleteFailed", culture, nameof(DeleteFailedFor));
                internal static string DeleteSucceeded => Get("app.desktop.history.deleteSucceeded", null, nameof(DeleteSucceeded));
                internal static string DeleteSucceededFor(CultureInfo? culture)
                    => Get("app.desktop.history.deleteSucceeded", culture, nameof(DeleteSucceededFor));
                internal static string DeleteTitle => Get("app.desktop.history.deleteTitle", null, nameof(DeleteTitle));
                internal static string DeleteTitleFor(CultureInfo? culture)
                    => Get("app.desktop.history.deleteTitle", culture, nameof(DeleteTitleFor));
                internal static string DeleteWarning => Get("app.desktop.history.deleteWarning", null, nameof(DeleteWarning));
                internal static string DeleteWarningFor(CultureInfo? culture)
                    => Get("app.desktop.history.deleteWarning", culture, nameof(DeleteWarningFor));
                /// <summary>
                /// DownloadAudio, DownloadAudioFailed and DownloadAudioSucceeded are separate keys.
                /// Outcome texts are picked by member, not by a parameter.
                /// </summary>
                internal static string DownloadAudio => Get("app.desktop.history.downloadAudio", null, nameof(DownloadAudio));
                internal static string DownloadAudioFor(CultureInfo? culture)
                    => Get("app.desktop.history.downloadAudio", culture, nameof(DownloadAudioFor));
                internal static string DownloadAudioFailed => Get("app.desktop.history.downloadAudioFailed", null, nameof(DownloadAudioFailed));
                internal static string DownloadAudioFailedFor(CultureInfo? culture)
                    => Get("app.desktop.history.downloadAudioFailed", culture, nameof(DownloadAudioFailedFor));
                internal static string DownloadAudioSucceeded => Get("app.desktop.history.downloadAudioSucceeded", null, nameof(DownloadAudioSucceeded));
                internal static string DownloadAudioSucceededFor(CultureInfo? culture)
                    => Get("app.desktop.history.downloadAudioSucceeded", culture, nameof(DownloadAudioSucceededFor));
                /// <summary>
                /// EncryptionActive reads a fixed text and takes no state. Whether encryption is
                /// actually active is not checked here.
                /// </summary>
                internal static string EncryptionActive => Get("app.desktop.history.encryptionActive", null, nameof(EncryptionActive));
                internal static string EncryptionActiveFor(CultureInfo? culture)
                    => Get("app.desktop.history.encryptionActive", culture, nameof(EncryptionActiveFor));
                /// <summary>
                /// Entries(3) passes Format the key app.desktop.history.entries, a null culture, a
                /// one-element list holding 3, and the name Entries. A CultureInfo given as the
                /// second argument is sent in place of null. The parameter is a long, so an int
                /// count converts implicitly.
                /// </summary>
                internal static string Entries(long value1, CultureInfo? culture = null)
                    => Format("app.desktop.history.entries", culture, [value1], nameof(Entries));
                /// <summary>
                /// ExportedCopies and HistoryRetention are plain texts read through Get with no
                /// values.
                /// </summary>
                internal static string ExportedCopies => Get("app.desktop.history.exportedCopies", null, nameof(ExportedCopies));
                internal static string ExportedCopiesFor(CultureInfo? culture)
                    => Get("app.desktop.history.exportedCopies", culture, nameof(ExportedCopiesFor));
                internal static string HistoryRetention => Get("app.desktop.history.historyRetention", null, nameof(HistoryRetention));
                internal static string HistoryRetentionFor(CultureInfo? culture)
                    => Get("app.desktop.history.historyRetention", culture, nameof(HistoryRetentionFor));
                /// <summary>
                /// InviteCopied lives under history even though its name speaks of an invite. The
                /// key is app.desktop.history.inviteCopied as written.
                /// </summary>
                internal static string InviteCopied => Get("app.desktop.history.inviteCopied", null, nameof(InviteCopied));
                internal static string InviteCopiedFor(CultureInfo? culture)
                    => Get("app.desktop.history.inviteCopied", culture, nameof(InviteCopiedFor));
                internal static string More => Get("app.desktop.history.more", null, nameof(More));
                internal static string MoreFor(CultureInfo? culture)
                    => Get("app.desktop.history.more", culture, nameof(MoreFor));
                /// <summary>
                /// NoRecords and NoSpeechDetected are distinct keys. An empty list and an empty
                /// transcription can therefore show different text.
                /// </summary>
                internal static string NoRecords => Get("app.desktop.history.noRecords", null, nameof(NoRecords));
                internal static string NoRecordsFor(CultureInfo? culture)
                    => Get("app.desktop.history.noRecords", culture, nameof(NoRecordsFor));
                internal static string NoSpeechDetected => Get("app.desktop.history.noSpeechDetected", null, nameof(NoSpeechDetected));
                internal static string NoSpeechDetectedFor(CultureInfo? culture)
                    => Get("app.desktop.history.noSpeechDetected", culture, nameof(NoSpeechDetectedFor));
                /// <summary>
                /// ReadOnlyDescription and ReadOnlyTitle are separate keys, so a heading and its
                /// body text are fetched with two calls.
                /// </summary>
                internal static string ReadOnlyDescription => Get("app.desktop.history.readOnlyDescription", null, nameof(ReadOnlyDescription));
                internal static string ReadOnlyDescriptionFor(CultureInfo? culture)
                    => Get("app.desktop.history.readOnlyDescription", culture, nameof(ReadOnlyDescriptionFor));
                internal static string ReadOnlyTitle => Get("app.desktop.history.readOnlyTitle", null, nameof(ReadOnlyTitle));
                internal static string ReadOnlyTitleFor(CultureInfo? culture)
                    => Get("app.desktop.history.readOnlyTitle", culture, nameof(ReadOnlyTitleFor));
                internal static string RecordingsStayLocal => Get("app.desktop.history.recordingsStayLocal", null, nameof(RecordingsStayLocal));
                internal static string RecordingsStayLocalFor(CultureInfo? culture)
                    => Get("app.desktop.history.recordingsStayLocal", culture, nameof(RecordingsStayLocalFor));
                /// <summary>
                /// Each retention choice has its own key, and the digits in the member name carry
                /// into the key unchanged. For example, Retention1Month reads retention1Month and
                /// Retention24Hours reads retention24Hours.
                /// </summary>
                internal static string Retention1Month => Get("app.desktop.history.retention1Month", null, nameof(Retention1Month));
                internal static string Retention1MonthFor(CultureInfo? culture)
                    => Get("app.desktop.history.retention1Month", culture, nameof(Retention1MonthFor));
                internal static string Retention1Week => Get("app.desktop.history.retention1Week", null, nameof(Retention1Week));
                internal static string Retention1WeekFor(CultureInfo? culture)
                    => Get("app.desktop.history.retention1Week", culture, nameof(Retention1WeekFor));
                internal static string Retention24Hours => Get("app.desktop.history.retention24Hours", null, nameof(Retention24Hours));
                internal static string Retention24HoursFor(CultureInfo? culture)
                    => Get("app.desktop.history.retention24Hours", culture, nameof(Retention24HoursFor));
                /// <summary>
                /// The three Retention AccessibilityLabel members, for cancel, close and confirm,
                /// are read like any other text. They have separate keys from the visible Cancel or
                /// RetryConfirmAction labels.
                /// </summary>
                internal static string RetentionCancelAccessibilityLabel => Get("app.desktop.history.retentionCancelAccessibilityLabel", null, nameof(RetentionCancelAccessibilityLabel));
                internal static string RetentionCancelAccessibilityLabelFor(CultureInfo? culture)
                    => Get("app.desktop.history.retentionCancelAccessibilityLabel", culture, nameof(RetentionCancelAccessibilityLabelFor));
                /// <summary>
                /// RetentionChangeTitle and RetentionChangeWarning pair a heading with a warning
                /// under two keys. Neither takes the chosen period as a value.
                /// </summary>
                internal static string RetentionChangeTitle => Get("app.desktop.history.retentionChangeTitle", null, nameof(RetentionChangeTitle));
                internal static string RetentionChangeTitleFor(CultureInfo? culture)
                    => Get("app.desktop.history.retentionChangeTitle", culture, nameof(RetentionChangeTitleFor));
                internal static string RetentionChangeWarning => Get("app.desktop.history.retentionChangeWarning", null, nameof(RetentionChangeWarning));
                internal static string RetentionChangeWarningFor(CultureInfo? culture)
                    => Get("app.desktop.history.retentionChangeWarning", culture, nameof(RetentionChangeWarningFor));
                internal static string RetentionCloseAccessibilityLabel => Get("app.desktop.history.retentionCloseAccessibilityLabel", null, nameof(RetentionCloseAccessibilityLabel));
                internal static string RetentionCloseAccessibilityLabelFor(CultureInfo? culture)
                    => Get("app.desktop.history.retentionCloseAccessibilityLabel", culture, nameof(RetentionCloseAccessibilityLabelFor));
                internal static string RetentionConfirmAccessibilityLabel => Get("app.desktop.history.retentionConfirmAccessibilityLabel", null, nameof(RetentionConfirmAccessibilityLabel));
                internal static string RetentionConfirmAccessibilityLabelFor(CultureInfo? culture)
                    => Get("app.desktop.history.retentionConfirmAccessibilityLabel", culture, nameof(RetentionConfirmAccessibilityLabelFor));
                /// <summary>
                /// RetentionNever and RetentionNeverExpire are two keys. Changing one text leaves
                /// the other as it is.
                /// </summary>
                internal static string RetentionNever => Get("app.desktop.history.retentionNever", null, nameof(RetentionNever));
                internal static string RetentionNeverFor(CultureInfo? culture)
                    => Get("app.desktop.history.retentionNever", culture, nameof(RetentionNeverFor));
                internal static string RetentionNeverExpire => Get("app.desktop.history.retentionNeverExpire", null, nameof(RetentionNeverExpire));
                internal static string RetentionNeverExpireFor(CultureInfo? culture)
                    => Get("app.desktop.history.retentionNeverExpire", culture, nameof(RetentionNeverExpireFor));
                internal static string RetentionQuestion => Get("app.desktop.history.retentionQuestion", null, nameof(RetentionQuestion));
                internal static string RetentionQuestionFor(CultureInfo? culture)
                    => Get("app.desktop.history.retentionQuestion", culture, nameof(RetentionQuestionFor));
                /// <summary>
                /// RetentionSaveAndDelete and RetentionSaveFailed are plain strings. Whether
                /// anything is saved or deleted is decided outside these members.
                /// </summary>
                internal static string RetentionSaveAndDelete => Get("app.desktop.history.retentionSaveAndDelete", null, nameof(RetentionSaveAndDelete));
                internal static string RetentionSaveAndDeleteFor(CultureInfo? culture)
                    => Get("app.desktop.history.retentionSaveAndDelete", culture, nameof(RetentionSaveAndDeleteFor));
                internal static string RetentionSaveFailed => Get("app.desktop.history.retentionSaveFailed", null, nameof(RetentionSaveFailed));
                internal static string RetentionSaveFailedFor(CultureInfo? culture)
                    => Get("app.desktop.history.retentionSaveFailed", culture, nameof(RetentionSaveFailedFor));
                /// <summary>
                /// The Retry group reads separate keys for retry, retryCompleted,
                /// retryConfirmAction, retryConfirmTitle, retryConfirmWarning, retryFailed,
                /// retrying and retrySucceeded. Each state's text is fetched independently.
                /// </summary>
                internal static string Retry => Get("app.desktop.history.retry", null, nameof(Retry));
                internal static string RetryFor(CultureInfo? culture)
                    => Get("app.desktop.history.retry", culture, nameof(RetryFor));
                internal static string RetryCompleted => Get("app.desktop.history.retryCompleted", null, nameof(RetryCompleted));
                internal static string RetryCompletedFor(CultureInfo? culture)
                    => Get("app.desktop.history.retryCompleted", culture, nameof(RetryCompletedFor));
                internal static string RetryConfirmAction => Get("app.desktop.history.retryConfirmAction", null, nameof(RetryConfirmAction));
                internal static string RetryConfirmActionFor(CultureInfo? culture)
                    => Get("app.desktop.history.retryConfirmAction", culture, nameof(RetryConfirmActionFor));
                internal static string RetryConfirmTitle => Get("app.desktop.history.retryConfirmTitle", null, nameof(RetryConfirmTitle));
                internal static string RetryConfirmTitleFor(CultureInfo? culture)
                    => Get("app.desktop.history.retryConfirmTitle", culture, nameof(RetryConfirmTitleFor));
                internal static string RetryConfirmWarning => Get("app.desktop.history.retryConfirmWarning", null, nameof(RetryConfirmWarning));
                internal static string RetryConfirmWarningFor(CultureInfo? culture)
                    => Get("app.desktop.history.retryConfirmWarning", culture, nameof(RetryConfirmWarningFor));
                internal static string RetryFailed => Get("app.desktop.history.retryFailed", null, nameof(RetryFailed));
                internal static string RetryFailedFor(CultureInfo? culture)
                    => Get("app.desktop.history.retryFailed", culture, nameof(RetryFailedFor));
                /// <summary>
                /// Retrying reads retrying, which is distinct from retry. The two member names
                /// differ only by suffix, so pick carefully.
                /// </summary>
                internal static string Retrying => Get("app.desktop.history.retrying", null, nameof(Retrying));
                internal static string RetryingFor(CultureInfo? culture)
                    => Get("app.desktop.history.retrying", culture, nameof(RetryingFor));
                internal static string RetrySucceeded => Get("app.desktop.history.retrySucceeded", null, nameof(RetrySucceeded));
                internal static string RetrySucceededFor(CultureInfo? culture)
                    => Get("app.desktop.history.retrySucceeded", culture, nameof(RetrySucceededFor));
                /// <summary>
                /// History.Search and SearchHistory read search and searchHistory under history.
                /// Neither shares a key with the Dictionary search members.
                /// </summary>
                internal static string Search => Get("app.desktop.history.search", null, nameof(Search));
                internal static string SearchFor(CultureInfo? culture)
                    => Get("app.desktop.history.search", culture, nameof(SearchFor));
                internal static string SearchHistory => Get("app.desktop.history.searchHistory", null, nameof(SearchHistory));
                internal static string SearchHistoryFor(CultureInfo? culture)
                    => Get("app.desktop.history.searchHistory", culture, nameof(SearchHistoryFor));
                /// <summary>
                /// StorageLowSpace and StorageLowSpaceDescription are separate keys for a short
                /// text and its longer description. No storage figure is passed to either.
                /// </summary>
                internal static string StorageLowSpace => Get("app.desktop.history.storageLowSpace", null, nameof(StorageLowSpace));
                internal static string StorageLowSpaceFor(CultureInfo? culture)
                    => Get("app.desktop.history.storageLowSpace", culture, nameof(StorageLowSpaceFor));
                internal static string StorageLowSpaceDescription => Get("app.desktop.history.storageLowSpaceDescription", null, nameof(StorageLowSpaceDescription));
                internal static string StorageLowSpaceDescriptionFor(CultureInfo? culture)
                    => Get("app.desktop.history.storageLowSpaceDescription", culture, nameof(StorageLowSpaceDescriptionFor));
                /// <summary>
                /// Title reads app.desktop.history.title. It is the last pair in History and
                /// follows the same property and For pattern as the rest.
                /// </summary>
                internal static string Title => Get("app.desktop.history.title", null, nameof(Title));
                internal static string TitleFor(CultureInfo? culture)
                    => Get("app.desktop.history.title", culture, nameof(TitleFor));
            }
        }
    }
}
