namespace Mivatro.Desktop.Localization.Generated;

internal static partial class MivatroStrings
{
    internal static partial class App
    {
        internal static partial class Desktop
        {
            internal static partial class VoiceIsland
            {
                internal static string RewriteServiceError => MivatroStrings.Get("app.desktop.voiceIsland.rewriteServiceError");
                internal static string RewriteServiceErrorFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.rewriteServiceError", culture);
                internal static string Rewriting => MivatroStrings.Get("app.desktop.voiceIsland.rewriting");
                internal static string RewritingFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.rewriting", culture);
                internal static string ShortcutReminder(string value1, global::System.Globalization.CultureInfo? culture = null) => MivatroStrings.Format("app.desktop.voiceIsland.shortcutReminder", culture, new object[] { value1 });
                internal static string Starting => MivatroStrings.Get("app.desktop.voiceIsland.starting");
                internal static string StartingFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.starting", culture);
                internal static string TextInserted => MivatroStrings.Get("app.desktop.voiceIsland.textInserted");
                internal static string TextInsertedFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.textInserted", culture);
                internal static string TimedOut => MivatroStrings.Get("app.desktop.voiceIsland.timedOut");
                internal static string TimedOutFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.timedOut", culture);
                internal static string TranscriptionFailed => MivatroStrings.Get("app.desktop.voiceIsland.transcriptionFailed");
                internal static string TranscriptionFailedFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.transcriptionFailed", culture);
                internal static string TranscriptionServiceError => MivatroStrings.Get("app.desktop.voiceIsland.transcriptionServiceError");
                internal static string TranscriptionServiceErrorFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.transcriptionServiceError", culture);
                internal static string TranscriptionServiceTimeout => MivatroStrings.Get("app.desktop.voiceIsland.transcriptionServiceTimeout");
                internal static string TranscriptionServiceTimeoutFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.transcriptionServiceTimeout", culture);
                internal static string UpdateAction => MivatroStrings.Get("app.desktop.voiceIsland.updateAction");
                internal static string UpdateActionFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.updateAction", culture);
                internal static string UpdateAvailable => MivatroStrings.Get("app.desktop.voiceIsland.updateAvailable");
                internal static string UpdateAvailableFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.updateAvailable", culture);
                internal static string UpdateLater => MivatroStrings.Get("app.desktop.voiceIsland.updateLater");
                internal static string UpdateLaterFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.updateLater", culture);
                internal static string UpdateReady => MivatroStrings.Get("app.desktop.voiceIsland.updateReady");
                internal static string UpdateReadyFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.updateReady", culture);
                internal static string UpdateRestart => MivatroStrings.Get("app.desktop.voiceIsland.updateRestart");
                internal static string UpdateRestartFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.updateRestart", culture);
                internal static string VoiceInputFailed => MivatroStrings.Get("app.desktop.voiceIsland.voiceInputFailed");
                internal static string VoiceInputFailedFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.voiceInputFailed", culture);
                internal static class Feedback
                {
                    internal static string Cancel => MivatroStrings.Get("app.desktop.voiceIsland.feedback.cancel");
                    internal static string CancelFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.cancel", culture);
                    internal static string CloseFeedback => MivatroStrings.Get("app.desktop.voiceIsland.feedback.closeFeedback");
                    internal static string CloseFeedbackFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.closeFeedback", culture);
                    internal static string Copied => MivatroStrings.Get("app.desktop.voiceIsland.feedback.copied");
                    internal static string CopiedFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.copied", culture);
                    internal static string Copy => MivatroStrings.Get("app.desktop.voiceIsland.feedback.copy");
                    internal static string CopyFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.copy", culture);
                    internal static string CopyAgain => MivatroStrings.Get("app.desktop.voiceIsland.feedback.copyAgain");
                    internal static string CopyAgainFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.copyAgain", culture);
                    internal static string CopyFailed => MivatroStrings.Get("app.desktop.voiceIsland.feedback.copyFailed");
                    internal static string CopyFailedFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.copyFailed", culture);
                    internal static string CopyFailedDetail => MivatroStrings.Get("app.desktop.voiceIsland.feedback.copyFailedDetail");
                    internal static string CopyFailedDetailFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.copyFailedDetail", culture);
                    internal static string CopyFailedTitle => MivatroStrings.Get("app.desktop.voiceIsland.feedback.copyFailedTitle");
                    internal static string CopyFailedTitleFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.copyFailedTitle", culture);
                    internal static string CopyHint => MivatroStrings.Get("app.desktop.voiceIsland.feedback.copyHint");
                    internal static string CopyHintFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.copyHint", culture);
                    internal static string Dismiss => MivatroStrings.Get("app.desktop.voiceIsland.feedback.dismiss");
                    internal static string DismissFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.dismiss", culture);
                    internal static string Empty => MivatroStrings.Get("app.desktop.voiceIsland.feedback.empty");
                    internal static string EmptyFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.empty", culture);
                    internal static string Failed => MivatroStrings.Get("app.desktop.voiceIsland.feedback.failed");
                    internal static string FailedFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.failed", culture);
                    internal static string History => MivatroStrings.Get("app.desktop.voiceIsland.feedback.history");
                    internal static string HistoryFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.history", culture);
                    internal static string Interrupted => MivatroStrings.Get("app.desktop.voiceIsland.feedback.interrupted");
                    internal static string InterruptedFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.interrupted", culture);
                    internal static string LocalRecording => MivatroStrings.Get("app.desktop.voiceIsland.feedback.localRecording");
                    internal static string LocalRecordingFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.localRecording", culture);
                    internal static string Microphone => MivatroStrings.Get("app.desktop.voiceIsland.feedback.microphone");
                    internal static string MicrophoneFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.microphone", culture);
                    internal static string MicrophoneSettings => MivatroStrings.Get("app.desktop.voiceIsland.feedback.microphoneSettings");
                    internal static string MicrophoneSettingsFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.microphoneSettings", culture);
                    internal static string NetworkUnavailable => MivatroStrings.Get("app.desktop.voiceIsland.feedback.networkUnavailable");
                    internal static string NetworkUnavailableFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.networkUnavailable", culture);
                    internal static string PasteHint => MivatroStrings.Get("app.desktop.voiceIsland.feedback.pasteHint");
                    internal static string PasteHintFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.pasteHint", culture);
                    internal static string PasteIfMissing => MivatroStrings.Get("app.desktop.voiceIsland.feedback.pasteIfMissing");
                    internal static string PasteIfMissingFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.pasteIfMissing", culture);
                    internal static string PreparingRecovery => MivatroStrings.Get("app.desktop.voiceIsland.feedback.preparingRecovery");
                    internal static string PreparingRecoveryFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.preparingRecovery", culture);
                    internal static string Processing => MivatroStrings.Get("app.desktop.voiceIsland.feedback.processing");
                    internal static string ProcessingFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.processing", culture);
                    internal static string RecordAgain => MivatroStrings.Get("app.desktop.voiceIsland.feedback.recordAgain");
                    internal static string RecordAgainFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.recordAgain", culture);
                    internal static string Retry => MivatroStrings.Get("app.desktop.voiceIsland.feedback.retry");
                    internal static string RetryFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.retry", culture);
                    internal static string Retrying => MivatroStrings.Get("app.desktop.voiceIsland.feedback.retrying");
                    internal static string RetryingFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.retrying", culture);
                    internal static string SavedRetry => MivatroStrings.Get("app.desktop.voiceIsland.feedback.savedRetry");
                    internal static string SavedRetryFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.savedRetry", culture);
                    internal static string Slow => MivatroStrings.Get("app.desktop.voiceIsland.feedback.slow");
                    internal static string SlowFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.slow", culture);
                    internal static string StopRecognizing => MivatroStrings.Get("app.desktop.voiceIsland.feedback.stopRecognizing");
                    internal static string StopRecognizingFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.stopRecognizing", culture);
                    internal static string StopRetrying => MivatroStrings.Get("app.desktop.voiceIsland.feedback.stopRetrying");
                    internal static string StopRetryingFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.stopRetrying", culture);
                    internal static string TextReady => MivatroStrings.Get("app.desktop.voiceIsland.feedback.textReady");
                    internal static string TextReadyFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.textReady", culture);
                    internal static string Unverified => MivatroStrings.Get("app.desktop.voiceIsland.feedback.unverified");
                    internal static string UnverifiedFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.unverified", culture);
                    internal static string ViewText => MivatroStrings.Get("app.desktop.voiceIsland.feedback.viewText");
                    internal static string ViewTextFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.feedback.viewText", culture);
                }
                internal static class Stage10
                {
                    internal static string Undo => MivatroStrings.Get("app.desktop.voiceIsland.stage10.undo");
                    internal static string UndoFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.stage10.undo", culture);
                    internal static string UndoSucceeded => MivatroStrings.Get("app.desktop.voiceIsland.stage10.undoSucceeded");
                    internal static string UndoSucceededFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("app.desktop.voiceIsland.stage10.undoSucceeded", culture);
                }
            }
        }
    }
    internal static partial class Common
    {
        internal static class Action
        {
            internal static string Back => MivatroStrings.Get("common.action.back");
            internal static string BackFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.action.back", culture);
            internal static string Cancel => MivatroStrings.Get("common.action.cancel");
            internal static string CancelFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.action.cancel", culture);
            internal static string Close => MivatroStrings.Get("common.action.close");
            internal static string CloseFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.action.close", culture);
            internal static string Continue_ => MivatroStrings.Get("common.action.continue");
            internal static string Continue_For(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.action.continue", culture);
            internal static string Copy => MivatroStrings.Get("common.action.copy");
            internal static string CopyFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.action.copy", culture);
            internal static string DeleteAccount => MivatroStrings.Get("common.action.delete_account");
            internal static string DeleteAccountFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.action.delete_account", culture);
            internal static string Edit => MivatroStrings.Get("common.action.edit");
            internal static string EditFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.action.edit", culture);
            internal static string Ok => MivatroStrings.Get("common.action.ok");
            internal static string OkFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.action.ok", culture);
            internal static string Open => MivatroStrings.Get("common.action.open");
            internal static string OpenFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.action.open", culture);
            internal static string Retry => MivatroStrings.Get("common.action.retry");
            internal static string RetryFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.action.retry", culture);
            internal static string Save => MivatroStrings.Get("common.action.save");
            internal static string SaveFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.action.save", culture);
            internal static string Search => MivatroStrings.Get("common.action.search");
            internal static string SearchFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.action.search", culture);
            internal static string Send => MivatroStrings.Get("common.action.send");
            internal static string SendFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.action.send", culture);
            internal static string SignOut => MivatroStrings.Get("common.action.sign_out");
            internal static string SignOutFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.action.sign_out", culture);
        }
        internal static class Auth
        {
            internal static string AppleLinkSubtitle => MivatroStrings.Get("common.auth.apple_link_subtitle");
            internal static string AppleLinkSubtitleFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.auth.apple_link_subtitle", culture);
            internal static string AppleLinkTitle => MivatroStrings.Get("common.auth.apple_link_title");
            internal static string AppleLinkTitleFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.auth.apple_link_title", culture);
            internal static string CodeResentMessage(string value1, global::System.Globalization.CultureInfo? culture = null) => MivatroStrings.Format("common.auth.code_resent_message", culture, new object[] { value1 });
            internal static string CodeResentTitle => MivatroStrings.Get("common.auth.code_resent_title");
            internal static string CodeResentTitleFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.auth.code_resent_title", culture);
            internal static string Email => MivatroStrings.Get("common.auth.email");
            internal static string EmailFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.auth.email", culture);
            internal static string EmailLogin => MivatroStrings.Get("common.auth.email_login");
            internal static string EmailLoginFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.auth.email_login", culture);
            internal static string GoogleLinkSubtitle => MivatroStrings.Get("common.auth.google_link_subtitle");
            internal static string GoogleLinkSubtitleFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.auth.google_link_subtitle", culture);
            internal static string GoogleLinkTitle => MivatroStrings.Get("common.auth.google_link_title");
            internal static string GoogleLinkTitleFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.auth.google_link_title", culture);
            internal static string InvalidEmail => MivatroStrings.Get("common.auth.invalid_email");
            internal static string InvalidEmailFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.auth.invalid_email", culture);
            internal static string LoginFailed => MivatroStrings.Get("common.auth.login_failed");
            internal static string LoginFailedFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.auth.login_failed", culture);
            internal static string Or => MivatroStrings.Get("common.auth.or");
            internal static string OrFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.auth.or", culture);
            internal static string ResendCode => MivatroStrings.Get("common.auth.resend_code");
            internal static string ResendCodeFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.auth.resend_code", culture);
            internal static string ResendCodeCountdown(string value1, global::System.Globalization.CultureInfo? culture = null) => MivatroStrings.Format("common.auth.resend_code_countdown", culture, new object[] { value1 });
            internal static string SignedIn => MivatroStrings.Get("common.auth.signed_in");
            internal static string SignedInFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.auth.signed_in", culture);
            internal static string SignedOut => MivatroStrings.Get("common.auth.signed_out");
            internal static string SignedOutFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.auth.signed_out", culture);
            internal static string SignInIncomplete => MivatroStrings.Get("common.auth.sign_in_incomplete");
            internal static string SignInIncompleteFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.auth.sign_in_incomplete", culture);
            internal static string VerificationFailed => MivatroStrings.Get("common.auth.verification_failed");
            internal static string VerificationFailedFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.auth.verification_failed", culture);
        }
        internal static partial class Error
        {
            internal static string AudioActivateFailed => MivatroStrings.Get("common.error.audio_activate_failed");
            internal static string AudioActivateFailedFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.error.audio_activate_failed", culture);
            internal static string AudioCreateFailed => MivatroStrings.Get("common.error.audio_create_failed");
            internal static string AudioCreateFailedFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.error.audio_create_failed", culture);
            internal static string AudioEngineFailed => MivatroStrings.Get("common.error.audio_engine_failed");
            internal static string AudioEngineFailedFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.error.audio_engine_failed", culture);
            internal static string AudioMissingRecording => MivatroStrings.Get("common.error.audio_missing_recording");
            internal static string AudioMissingRecordingFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.error.audio_missing_recording", culture);
            internal static string AudioPermissionDenied => MivatroStrings.Get("common.error.audio_permission_denied");
            internal static string AudioPermissionDeniedFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.error.audio_permission_denied", culture);
            internal static string AuthAccountBanned => MivatroStrings.Get("common.error.auth_account_banned");
            internal static string AuthAccountBannedFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.error.auth_account_banned", culture);
            internal static string AuthAccountDeleted => MivatroStrings.Get("common.error.auth_account_deleted");
            internal static string AuthAccountDeletedFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.error.auth_account_deleted", culture);
            internal static string AuthAccountDisabled => MivatroStrings.Get("common.error.auth_account_disabled");
            internal static string AuthAccountDisabledFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.error.auth_account_disabled", culture);
            internal static string AuthAppleTokenInvalid => MivatroStrings.Get("common.error.auth_apple_token_invalid");
            internal static string AuthAppleTokenInvalidFor(global::System.Globalization.CultureInfo culture) => MivatroStrings.Get("common.error.auth_apple_token_invalid", culture);
        }
    }
}
