/*
 * Turns an island scene snapshot into one flat, culture-aware view model for the voice island
 * window. Project sorts the presentation content into state flags, then fills in the message text,
 * text direction, voice level, figure and animation sources, size limits and the action buttons.
 * The private resolvers are pure switches over content kinds and localized strings, so their arm
 * order decides which case wins. ToActionView sets the automation ids, and Project later finds the
 * cancel, settings and close buttons by those same ids. Voice recovery content takes a separate
 * path with its own layout, detail text and up to three actions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using Mivatro.Application;
using MivatroStrings = Mivatro.Desktop.Localization.Generated.MivatroStrings;

namespace Mivatro.Desktop;

/// <summary>
/// Stateless: every call depends only on its arguments and the current UI culture, so it can be
/// called again each time the scene changes.
/// </summary>
internal static class VoiceIslandProjector
{
    /// <summary>
    /// This is a WPF component resource path inside the assembly named Mivatro; every figure and
    /// animation path is this root followed by a file name.
    /// </summary>
    private const string ImageRoot = "/Mivatro;component/Assets/Images/";

    /// <summary>
    /// A null culture falls back to the current UI culture. The result is positional, so the
    /// constructor argument order below must match the record.
    /// </summary>
    internal static VoiceIslandProjection Project(
        IslandSceneSnapshot scene,
        bool reduceMotion,
        CultureInfo? culture = null)
    {
        // A hidden result still carries the scene and the reduceMotion setting, so callers can
        // read both without a presentation. This check also runs before the culture is resolved.
        if (!scene.IsVisible || scene.Presentation is null)
            return VoiceIslandProjection.Hidden with { Scene = scene, ReduceMotion = reduceMotion };

        // The culture is resolved only past the hidden check, because hidden scenes use no
        // strings.
        culture ??= UiCultureState.CurrentUICulture;
        var content = scene.Presentation.Content;
        // Only listening or live-transcript content that asks for the finish control shows it.
        // Every other kind reports false.
        var showsFinishControl = content is IslandListeningContent { ShowsFinishControl: true }
            or IslandRecordingTranscriptContent { ShowsFinishControl: true };
        // The `or` joins patterns, so this reads as "not expanded and content is one of three
        // kinds". Expanded listening content is therefore never compact.
        var isCompact = !scene.IsExpanded && content is IslandListeningContent { ShowsFinishControl: false }
            or IslandProcessingContent
            or IslandCompletedContent;
        // Only these four terminal states count as errors, and they get the taller 127 minimum
        // height. Other failures, such as network errors, fall through to terminal-message
        // handling.
        var isError = content is IslandTerminalContent { State: IslandTerminalState.AuthenticationRequired
            or IslandTerminalState.AccessibilityUnavailable
            or IslandTerminalState.MicrophoneDenied
            or IslandTerminalState.QuotaExceeded };
        var isCancellation = content is IslandCancellationRecoveryContent;
        var isListening = content is IslandListeningContent;
        var isRecording = content is IslandRecordingTranscriptContent;
        var isRecordingFamily = isListening || isRecording;
        // Completed content and the terminal Completed state share the processing flag with real
        // processing, so they use the same visual path.
        var isProcessing = content is IslandProcessingContent or IslandCompletedContent
            || content is IslandTerminalContent { State: IslandTerminalState.Completed };
        var isCopied = content is IslandTerminalContent { State: IslandTerminalState.CopiedToClipboard };
        var isShortcutReminder = content is IslandShortcutReminderContent;
        var isDictionaryAutoAdded = content is IslandDictionaryAutoAddedContent;
        var isDictionaryUndoSucceeded = content is IslandDictionaryUndoSucceededContent;
        var isUpdate = content is IslandUpdateAvailableContent or IslandUpdateReadyContent;
        var recoveryContent = content as IslandVoiceRecoveryContent;
        // A brief recovery result with title Empty or Interrupted is shown as the matching plain
        // terminal state. Any other brief title gets no substitute and stays recovery content.
        var brief = recoveryContent is not null && recoveryContent.IsBriefResult
            ? recoveryContent.Title switch
            {
                VoiceRecoveryTitle.Empty => new IslandTerminalContent(IslandTerminalState.EmptyTranscript),
                VoiceRecoveryTitle.Interrupted => new IslandTerminalContent(IslandTerminalState.NoAudioInput),
                _ => null,
            }
            : null;
        // Anything not claimed by another flag counts as a terminal message. Recovery content
        // qualifies only when it was turned into a brief terminal substitute.
        var isTerminalMessage = !isListening && !isRecording && !isProcessing && !isCopied && !isShortcutReminder
            && !isDictionaryAutoAdded && !isDictionaryUndoSucceeded && !isUpdate && !isCancellation
            && (recoveryContent is null || brief is not null) && !isError;
        // The message and the figure use the brief substitute. The automation name, animation and
        // actions still look at the original content.
        var presentationContent = brief ?? content;
        var message = ResolveMessage(presentationContent, culture);
        var automationName = ResolveAutomationName(content, message, culture);
        // The culture's direction is the default. Only a live transcript replaces it with the
        // direction detected from its own preview text.
        var messageFlowDirection = culture.TextInfo.IsRightToLeft
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
        // For example, a preview that starts with a right-to-left letter turns right-to-left even
        // under a left-to-right UI culture.
        var messageFlowDirectionValue = content is IslandRecordingTranscriptContent
            ? VoiceIslandProjector.ResolvePreviewFlowDirection(message, fallback: messageFlowDirection)
            : messageFlowDirection;
        // The level is clamped into 0..1, so 1.4 becomes 1 and -0.2 becomes 0. Content kinds
        // without a meter report 0.
        var voiceLevel = content switch
        {
            IslandListeningContent { NormalizedVoiceLevel: var level } => Math.Clamp(level, 0, 1),
            IslandRecordingTranscriptContent { NormalizedVoiceLevel: var level } => Math.Clamp(level, 0, 1),
            _ => 0,
        };
        var figureSource = ResolveFigure(brief ?? content);
        // With reduced motion there is no animation source, and the HasAnimation argument passed
        // below becomes false as well.
        var animationSource = reduceMotion ? null : ResolveAnimation(content);
        var actionCapabilities = scene.Actions.AsEnumerable();
        // While recording, the Finish action is kept only when the content shows the finish
        // control.
        if (isRecordingFamily && !showsFinishControl)
            actionCapabilities = actionCapabilities.Where(action => action.Kind is not IslandActionKind.Finish);

        var actions = actionCapabilities
            .Select(action => ToActionView(action, content, culture))
            .ToArray();
        // The cancel button found here is drawn apart from the main action row. It is found by the
        // automation id that ToActionView gives to Cancel.
        var recordingCancel = !isRecordingFamily
            ? null
            : actions.FirstOrDefault(action => action.AutomationId == "VoiceIsland.Action.Cancel");
        // Every converted action except the one held as the recording cancel stays in the main
        // row.
        var visibleActions = actions.Where(action => action != recordingCancel).ToArray();
        // 223 is the compact width and 352 the full width.
        var maxWidth = isCompact ? 223 : 352;
        // Checks run in order, so a compact layout wins over error and finish. A fitted recovery
        // layout replaces this value further down.
        double minHeight = isCompact ? 32
            : isError ? 127
            : showsFinishControl ? 124
            : 82;
        // Brief recovery results get no detail line. Full results get one from their detail and
        // title, or null when nothing applies.
        var recoveryDetail = recoveryContent is null || recoveryContent.IsBriefResult
            ? null
            : ResolveRecoveryDetail(recoveryContent, scene.Actions, culture);
        // Whitespace-only expanded text counts as no text, so the layout is not told there is
        // text.
        var recoveryText = string.IsNullOrWhiteSpace(recoveryContent?.ExpandedText)
            ? null
            : recoveryContent.ExpandedText;
        // Recovery actions are the first three of the scene's actions, in scene order, after
        // dropping Cancel and Close. Those two go to the separate close button instead.
        var recoveryActions = recoveryContent is null
            ? Array.Empty<VoiceIslandActionView>()
            : scene.Actions
                .Where(action => action.Kind is not (IslandActionKind.Cancel or IslandActionKind.Close))
                .Take(3)
                .Select(action => ToActionView(action, content, culture))
                .ToArray();
        // The close button prefers a Cancel action and uses Close only when the scene has no
        // Cancel.
        var cancel = recoveryContent is not null
            ? scene.Actions.FirstOrDefault(action => action.Kind is IslandActionKind.Cancel)
                ?? scene.Actions.FirstOrDefault(action => action.Kind is IslandActionKind.Close)
            : null;
        VoiceIslandRecoveryLayout? recoveryLayout = null;
        // The layout is fitted whenever recovery content did not get a brief substitute, and the
        // fitted height becomes the minimum height.
        if (recoveryContent is not null && brief is null)
        {
            recoveryLayout = VoiceIslandRecoveryLayout.Fit(
                recoveryContent,
                message,
                recoveryDetail,
                recoveryText is not null,
                recoveryActions,
                culture);
            minHeight = recoveryLayout.Height;
        }

        // Outside recovery, the last visible action is secondary and the first is primary, but
        // only with two or more. For actions [A, B, C], primary is A, secondary is C, and B is not
        // shown. With one action it becomes secondary and primary is null.
        var secondary = recoveryContent is null && visibleActions.Length > 0 ? visibleActions[^1] : null;
        var primary = recoveryContent is null && visibleActions.Length > 1 ? visibleActions[0] : null;
        // MicrophoneDenied ignores the ordering rule: Open Settings is secondary and Close is
        // primary, matched by automation id; either is null when the scene lacks that action.
        if (content is IslandTerminalContent { State: IslandTerminalState.MicrophoneDenied })
        {
            secondary = actions.FirstOrDefault(action =>
                action.AutomationId == "VoiceIsland.Action.OpenSettings");
            primary = actions.FirstOrDefault(action => action.AutomationId == "VoiceIsland.Action.Close");
        }

        // IsExpanded is passed as the inverse of isCompact. The recovery-only init properties get
        // empty, null or fallback values when the content is not voice recovery.
        return new VoiceIslandProjection(
            scene,
            SemanticStateFor(content),
            automationName,
            message,
            messageFlowDirectionValue,
            voiceLevel,
            figureSource,
            animationSource,
            maxWidth,
            minHeight,
            isCompact,
            !isCompact,
            isListening,
            isRecordingFamily,
            isRecording,
            isProcessing,
            isCopied,
            isShortcutReminder,
            isDictionaryAutoAdded,
            isDictionaryUndoSucceeded,
            isUpdate,
            isTerminalMessage,
            isCancellation,
            isError,
            animationSource is not null,
            reduceMotion,
            secondary,
            primary,
            recordingCancel)
        {
            ShowsFinishControl = showsFinishControl,
            IsVoiceRecoveryLayout = recoveryLayout is not null,
            RecoveryLayout = recoveryLayout,
            RecoveryDetail = recoveryDetail,
            RecoveryText = recoveryText,
            RecoveryTextFlowDirection = ResolvePreviewFlowDirection(
                recoveryText ?? string.Empty,
                messageFlowDirection),
            IsRecoveryProcessing = recoveryContent?.IsProcessing == true,
            RecoveryProcessingText = recoveryContent is null
                ? string.Empty
                : MivatroStrings.App.Desktop.VoiceIsland.Feedback.ProcessingFor(culture),
            RecoveryActions = Array.AsReadOnly(recoveryActions),
            RecoveryCloseAction = cancel is null ? null : ToActionView(cancel, content, culture),
        };
    }

    /// <summary>
    /// Returns the direction of the first strong character. A left-to-right or right-to-left mark
    /// decides at once; otherwise the first letter decides through IsRightToLeftCodePoint. For
    /// example, "42 ok" skips the digits and space and returns LeftToRight at 'o'. An empty string,
    /// or one with only digits and punctuation, returns the fallback. A null text throws.
    /// </summary>
    internal static FlowDirection ResolvePreviewFlowDirection(
        string text,
        FlowDirection fallback)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Walking by runes keeps characters above U+FFFF whole, so the supplementary ranges in
        // IsRightToLeftCodePoint can match.
        foreach (var rune in text.EnumerateRunes())
        {
            // U+200E is the Unicode left-to-right mark and U+200F, checked next, is the
            // right-to-left mark. Each one settles the direction even when no letter comes before
            // it.
            if (rune.Value == 0x200E)
                return FlowDirection.LeftToRight;

            if (rune.Value == 0x200F)
                return FlowDirection.RightToLeft;

            // Only letter categories count as strong. Digits, punctuation, spaces and symbols are
            // skipped.
            var category = Rune.GetUnicodeCategory(rune);
            if (category is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter
                or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter
                or UnicodeCategory.OtherLetter)
            {
                return IsRightToLeftCodePoint(rune.Value)
                    ? FlowDirection.RightToLeft
                    : FlowDirection.LeftToRight;
            }
        }

        // Reached only when no mark or letter was found.
        return fallback;
    }

    /// <summary>
    /// The terminal state is filled only for terminal content and the processing stage only for
    /// processing content; all other kinds leave both null.
    /// </summary>
    private static VoiceIslandSemanticState SemanticStateFor(IslandPresentationContent content) =>
        new(
            content.Mode,
            content is IslandTerminalContent terminal ? terminal.State : null,
            content is IslandProcessingContent processing ? processing.Stage : null);

    /// <summary>
    /// A live transcript is announced by its recording label instead of the changing preview text,
    /// and cancellation recovery by its cancelled label. Every other kind announces the visible
    /// message.
    /// </summary>
    private static string ResolveAutomationName(
        IslandPresentationContent content,
        string message,
        CultureInfo culture) =>
        content switch
        {
            IslandRecordingTranscriptContent => MivatroStrings.App.Desktop.VoiceIsland.RecordingFor(culture),
            IslandCancellationRecoveryContent => MivatroStrings.App.Desktop.VoiceIsland.CancelledFor(culture),
            _ => message,
        };

    /// <summary>
    /// Fixed code-point ranges, in the basic and the supplementary planes, that are taken as
    /// right-to-left scripts. Letters outside them count as left-to-right.
    /// </summary>
    private static bool IsRightToLeftCodePoint(int value) =>
        value is (>= 0x0590 and <= 0x08FF)
            or (>= 0xFB1D and <= 0xFDFF)
            or (>= 0xFE70 and <= 0xFEFF)
            or (>= 0x10800 and <= 0x10FFF)
            or (>= 0x1E800 and <= 0x1EEFF);

    /// <summary>
    /// Arms are tried in order, so the hold-to-talk reminder and the auto-added content with an
    /// undo result must stay above their general forms. The undo arm counts Succeeded and
    /// AlreadyAbsent entries against the total, so 2 of 3 reads "(2/3)". Auto-added entries are
    /// joined with the culture's list separator and a space. Content kinds not listed here get the
    /// generic error string.
    /// </summary>
    private static string ResolveMessage(IslandPresentationContent content, CultureInfo culture) =>
        content switch
        {
            IslandListeningContent => MivatroStrings.App.Desktop.VoiceIsland.RecordingFor(culture),
            IslandRecordingTranscriptContent transcript => transcript.PreviewText,
            IslandProcessingContent => MivatroStrings.App.Desktop.VoiceIsland.RecognizingFor(culture),
            IslandCompletedContent => MivatroStrings.App.Desktop.VoiceIsland.TextInsertedFor(culture),
            IslandCancellationRecoveryContent => MivatroStrings.App.Desktop.VoiceIsland.CancelledFor(culture),
            IslandShortcutReminderContent { HoldToTalk: true } reminder =>
                reminder.ShortcutDisplay + " · "
                + MivatroStrings.App.Desktop.Settings.VoiceInputHoldFor(culture),
            IslandShortcutReminderContent reminder =>
                MivatroStrings.App.Desktop.VoiceIsland.ShortcutReminder(reminder.ShortcutDisplay, culture),
            IslandDictionaryAutoAddedContent { UndoResult: { } result } =>
                $"{MivatroStrings.App.Desktop.VoiceIsland.DictionaryAutoAddedUndoFor(culture)}: " +
                $"{MivatroStrings.App.Desktop.VoiceIsland.ErrorFor(culture)} " +
                $"({result.Entries.Count(entry => entry.Status is DictionaryUndoStatus.Succeeded or DictionaryUndoStatus.AlreadyAbsent)}/{result.Entries.Count})",
            IslandDictionaryAutoAddedContent autoAdded =>
                MivatroStrings.App.Desktop.VoiceIsland.DictionaryAutoAdded(
                    string.Join(culture.TextInfo.ListSeparator + " ", autoAdded.Entries), culture),
            IslandDictionaryUndoSucceededContent =>
                MivatroStrings.App.Desktop.VoiceIsland.DictionaryUndoSucceededFor(culture),
            IslandUpdateAvailableContent => MivatroStrings.App.Desktop.VoiceIsland.UpdateAvailableFor(culture),
            IslandUpdateReadyContent => MivatroStrings.App.Desktop.VoiceIsland.UpdateReadyFor(culture),
            IslandTerminalContent terminal => ResolveTerminalMessage(terminal.State, culture),
            IslandVoiceRecoveryContent recovery => ResolveRecoveryTitle(recovery.Title, culture),
            _ => MivatroStrings.App.Desktop.VoiceIsland.ErrorFor(culture),
        };

    /// <summary>
    /// Copied and Unverified share one title string, and they differ only in their detail hint. Any
    /// title without its own arm reads as failed.
    /// </summary>
    private static string ResolveRecoveryTitle(VoiceRecoveryTitle title, CultureInfo culture) =>
        title switch
        {
            VoiceRecoveryTitle.Empty => MivatroStrings.App.Desktop.VoiceIsland.Feedback.EmptyFor(culture),
            VoiceRecoveryTitle.Interrupted => MivatroStrings.App.Desktop.VoiceIsland.Feedback.InterruptedFor(culture),
            VoiceRecoveryTitle.Microphone => MivatroStrings.App.Desktop.VoiceIsland.Feedback.MicrophoneFor(culture),
            VoiceRecoveryTitle.Copied or VoiceRecoveryTitle.Unverified => MivatroStrings.App.Desktop.VoiceIsland.CopiedToClipboardFor(culture),
            VoiceRecoveryTitle.CopyFailed => MivatroStrings.App.Desktop.VoiceIsland.Feedback.CopyFailedTitleFor(culture),
            VoiceRecoveryTitle.TextReady => MivatroStrings.App.Desktop.VoiceIsland.Feedback.TextReadyFor(culture),
            VoiceRecoveryTitle.Retrying => MivatroStrings.App.Desktop.VoiceIsland.Feedback.RetryingFor(culture),
            _ => MivatroStrings.App.Desktop.VoiceIsland.Feedback.FailedFor(culture),
        };

    /// <summary>
    /// A SavedRetry detail always wins over the title. After that the title picks a hint, or null
    /// when none fits.
    /// </summary>
    private static string? ResolveRecoveryDetail(
        IslandVoiceRecoveryContent content,
        IReadOnlyList<IslandActionCapability> actions,
        CultureInfo culture)
    {
        // This check runs before the title switch, so a SavedRetry detail shows even on copy
        // titles.
        if (content.Detail == VoiceRecoveryDetail.SavedRetry)
            return MivatroStrings.App.Desktop.VoiceIsland.Feedback.SavedRetryFor(culture);

        // The CopyFailed detail needs a ViewText action somewhere in the scene's full action list,
        // whether or not that action is among the three shown.
        return content.Title switch
        {
            VoiceRecoveryTitle.Copied => WindowsPasteHint(MivatroStrings.App.Desktop.VoiceIsland.Feedback.PasteHintFor(culture)),
            VoiceRecoveryTitle.Unverified => WindowsPasteHint(MivatroStrings.App.Desktop.VoiceIsland.Feedback.PasteIfMissingFor(culture)),
            VoiceRecoveryTitle.CopyFailed when actions.Any(action => action.Kind is IslandActionKind.ViewText) =>
                MivatroStrings.App.Desktop.VoiceIsland.Feedback.CopyFailedDetailFor(culture),
            VoiceRecoveryTitle.TextReady => MivatroStrings.App.Desktop.VoiceIsland.Feedback.CopyHintFor(culture),
            _ => null,
        };
    }

    /// <summary>
    /// An ordinal replace of the Mac paste shortcut with the Windows one. Hints without "⌘V" are
    /// returned unchanged.
    /// </summary>
    private static string WindowsPasteHint(string hint) =>
        hint.Replace("⌘V", "Ctrl+V", StringComparison.Ordinal);

    /// <summary>
    /// Internal so other desktop code can reuse the same terminal wording. States without an arm
    /// get the generic error string.
    /// </summary>
    internal static string ResolveTerminalMessage(IslandTerminalState terminal, CultureInfo culture) =>
        terminal switch
        {
            IslandTerminalState.Cancelled => MivatroStrings.App.Desktop.VoiceIsland.CancelledFor(culture),
            IslandTerminalState.AuthenticationRequired => MivatroStrings.App.Desktop.VoiceIsland.NotSignedInFor(culture),
            IslandTerminalState.AccessibilityUnavailable => MivatroStrings.App.Desktop.VoiceIsland.AccessibilityRequiredFor(culture),
            IslandTerminalState.MicrophoneDenied => MivatroStrings.App.Desktop.VoiceIsland.MicrophoneRequiredFor(culture),
            IslandTerminalState.StreamFailed => MivatroStrings.App.Desktop.VoiceIsland.TranscriptionFailedFor(culture),
            IslandTerminalState.QuotaExceeded => MivatroStrings.App.Desktop.VoiceIsland.QuotaExceededFor(culture),
            IslandTerminalState.TranscriptionTimedOut => MivatroStrings.App.Desktop.VoiceIsland.TimedOutFor(culture),
            IslandTerminalState.TranscriptionServiceTimeout => MivatroStrings.App.Desktop.VoiceIsland.TranscriptionServiceTimeoutFor(culture),
            IslandTerminalState.TranscriptionServiceError => MivatroStrings.App.Desktop.VoiceIsland.TranscriptionServiceErrorFor(culture),
            IslandTerminalState.RewriteServiceError => MivatroStrings.App.Desktop.VoiceIsland.RewriteServiceErrorFor(culture),
            IslandTerminalState.NetworkError => MivatroStrings.App.Desktop.VoiceIsland.NetworkErrorFor(culture),
            IslandTerminalState.NoMicrophoneDetected => MivatroStrings.App.Desktop.VoiceIsland.NoMicrophoneDetectedFor(culture),
            IslandTerminalState.NoAudioInput => MivatroStrings.App.Desktop.VoiceIsland.NoAudioInputFor(culture),
            IslandTerminalState.Completed => MivatroStrings.App.Desktop.VoiceIsland.CompletedFor(culture),
            IslandTerminalState.CopiedToClipboard => MivatroStrings.App.Desktop.VoiceIsland.CopiedToClipboardFor(culture),
            IslandTerminalState.CopyToClipboardFailed => MivatroStrings.App.Desktop.VoiceIsland.CopyFailedFor(culture),
            IslandTerminalState.EmptyTranscript => MivatroStrings.App.Desktop.VoiceIsland.EmptyTranscriptFor(culture),
            IslandTerminalState.MicrophoneUnavailable => MivatroStrings.App.Desktop.VoiceIsland.MicrophoneUnavailableFor(culture),
            _ => MivatroStrings.App.Desktop.VoiceIsland.ErrorFor(culture),
        };

    /// <summary>
    /// The first matching arm wins: recovery arms go from processing to title to fallback, and
    /// specific terminal states come before the general terminal arm. AuthenticationRequired reuses
    /// the completed still image. The result is a path string, while ResolveAnimation returns a
    /// Uri.
    /// </summary>
    private static string ResolveFigure(IslandPresentationContent content) =>
        content switch
        {
            IslandVoiceRecoveryContent { IsProcessing: true } => ImageRoot + "voice-island-rewriting-mascot.png",
            IslandVoiceRecoveryContent { Title: VoiceRecoveryTitle.Microphone } => ImageRoot + "voice-island-permission-microphone.png",
            IslandVoiceRecoveryContent { Title: VoiceRecoveryTitle.Copied
                or VoiceRecoveryTitle.Unverified or VoiceRecoveryTitle.TextReady } =>
                ImageRoot + "voice-island-copied-to-clipboard-figure.png",
            IslandVoiceRecoveryContent => ImageRoot + "voice-island-terminal-figure.png",
            IslandProcessingContent => ImageRoot + "voice-island-rewriting-mascot.png",
            IslandTerminalContent { State: IslandTerminalState.Completed } => ImageRoot + "voice-island-completed-mascot-still.png",
            IslandTerminalContent { State: IslandTerminalState.CopiedToClipboard } => ImageRoot + "voice-island-copied-to-clipboard-figure.png",
            IslandCancellationRecoveryContent => ImageRoot + "voice-island-terminal-figure.png",
            IslandTerminalContent { State: IslandTerminalState.AuthenticationRequired } => ImageRoot + "voice-island-completed-mascot-still.png",
            IslandTerminalContent { State: IslandTerminalState.MicrophoneDenied or IslandTerminalState.MicrophoneUnavailable } => ImageRoot + "voice-island-permission-microphone.png",
            IslandUpdateAvailableContent or IslandUpdateReadyContent => ImageRoot + "voice-island-update-figure.png",
            IslandTerminalContent => ImageRoot + "voice-island-terminal-figure.png",
            IslandListeningContent or IslandRecordingTranscriptContent or IslandShortcutReminderContent => ImageRoot + "voice-island-completed-mascot-crop.png",
            _ => ImageRoot + "voice-island-completed-mascot-still.png",
        };

    /// <summary>
    /// Returns a relative Uri for the animated figure, or null for content kinds that have no
    /// animation.
    /// </summary>
    private static Uri? ResolveAnimation(IslandPresentationContent content)
    {
        var source = content switch
        {
            IslandListeningContent or IslandRecordingTranscriptContent or IslandShortcutReminderContent =>
                "voice-island-animated-mascot.gif",
            IslandProcessingContent => "voice-island-processing-mascot.gif",
            IslandVoiceRecoveryContent { IsProcessing: true } => "voice-island-processing-mascot.gif",
            IslandCompletedContent or IslandTerminalContent { State: IslandTerminalState.Completed } =>
                "voice-island-completed-mascot.gif",
            _ => null,
        };
        // The relative Uri is built on the same component root as the still images.
        return source is null ? null : new Uri(ImageRoot + source, UriKind.Relative);
    }

    /// <summary>
    /// Maps each action kind to a visible label and an automation id. Project searches for the
    /// Cancel, Close and OpenSettings ids, so renaming those ids breaks the recording-cancel and
    /// microphone-denied button placement. Cancel and Close labels depend on the content, and the
    /// Copy label depends on the recovery title. Unmatched kinds fall back to the Close label and
    /// id.
    /// </summary>
    private static VoiceIslandActionView ToActionView(
        IslandActionCapability capability,
        IslandPresentationContent content,
        CultureInfo culture)
    {
        // The guarded Cancel and Close arms must stay above their plain forms, or they would never
        // match. UpdateNow uses the id "VoiceIsland.Action.Update", which does not match its kind
        // name.
        var (name, automationId) = capability.Kind switch
        {
            IslandActionKind.Finish => (
                MivatroStrings.App.Desktop.VoiceIsland.FinishRecordingFor(culture),
                "VoiceIsland.Action.Finish"),
            IslandActionKind.Cancel when content is IslandVoiceRecoveryContent => (
                MivatroStrings.App.Desktop.VoiceIsland.Feedback.CancelFor(culture),
                "VoiceIsland.Action.Cancel"),
            IslandActionKind.Cancel => (
                MivatroStrings.Common.Action.CancelFor(culture),
                "VoiceIsland.Action.Cancel"),
            IslandActionKind.Undo => (
                MivatroStrings.App.Desktop.VoiceIsland.DictionaryAutoAddedUndoFor(culture),
                "VoiceIsland.Action.Undo"),
            IslandActionKind.Close when content is IslandVoiceRecoveryContent => (
                MivatroStrings.App.Desktop.VoiceIsland.Feedback.DismissFor(culture),
                "VoiceIsland.Action.Close"),
            IslandActionKind.Close when content is IslandTerminalContent
            {
                // Microphone-denied Close gets the same dismiss wording as recovery content, and
                // it is the button Project places as primary for that state.
                State: IslandTerminalState.MicrophoneDenied,
            } =>
                (MivatroStrings.App.Desktop.VoiceIsland.Feedback.DismissFor(culture),
                    "VoiceIsland.Action.Close"),
            IslandActionKind.Close => (
                MivatroStrings.Common.Action.CloseFor(culture),
                "VoiceIsland.Action.Close"),
            IslandActionKind.Later => (
                MivatroStrings.App.Desktop.VoiceIsland.UpdateLaterFor(culture),
                "VoiceIsland.Action.Later"),
            IslandActionKind.UpdateNow => (
                MivatroStrings.App.Desktop.VoiceIsland.UpdateActionFor(culture),
                "VoiceIsland.Action.Update"),
            IslandActionKind.Restart => (
                MivatroStrings.App.Desktop.VoiceIsland.UpdateRestartFor(culture),
                "VoiceIsland.Action.Restart"),
            IslandActionKind.GoToLogin => (
                MivatroStrings.App.Desktop.VoiceIsland.GoToLoginFor(culture),
                "VoiceIsland.Action.GoToLogin"),
            IslandActionKind.Upgrade => (
                MivatroStrings.App.Desktop.Account.UpgradeFor(culture),
                "VoiceIsland.Action.Upgrade"),
            IslandActionKind.OpenSettings => (
                MivatroStrings.App.Desktop.VoiceIsland.OpenSystemSettingsFor(culture),
                "VoiceIsland.Action.OpenSettings"),
            IslandActionKind.OpenRecovery => (
                MivatroStrings.App.Desktop.VoiceIsland.AccessibilityRequiredFor(culture),
                "VoiceIsland.Action.OpenRecovery"),
            IslandActionKind.Retry => (
                MivatroStrings.App.Desktop.VoiceIsland.Feedback.RetryFor(culture),
                "VoiceIsland.Action.Retry"),
            IslandActionKind.ViewText => (
                MivatroStrings.App.Desktop.VoiceIsland.Feedback.ViewTextFor(culture),
                "VoiceIsland.Action.ViewText"),
            IslandActionKind.CloseText =>
                (MivatroStrings.Common.Action.BackFor(culture), "VoiceIsland.Action.CloseText"),
            IslandActionKind.Copy => (
                content is IslandVoiceRecoveryContent
                {
                    // After a copy attempt, whether it succeeded, was unverified or failed, the
                    // button says "copy again". Everywhere else it says plain copy.
                    Title: VoiceRecoveryTitle.Copied or VoiceRecoveryTitle.Unverified or VoiceRecoveryTitle.CopyFailed,
                }
                    ? MivatroStrings.App.Desktop.VoiceIsland.Feedback.CopyAgainFor(culture)
                    : MivatroStrings.App.Desktop.VoiceIsland.Feedback.CopyFor(culture),
                "VoiceIsland.Action.Copy"),
            IslandActionKind.History => (
                MivatroStrings.App.Desktop.VoiceIsland.Feedback.HistoryFor(culture),
                "VoiceIsland.Action.History"),
            IslandActionKind.Microphone => (
                MivatroStrings.App.Desktop.VoiceIsland.Feedback.MicrophoneSettingsFor(culture),
                "VoiceIsland.Action.Microphone"),
            IslandActionKind.RecordAgain => (
                MivatroStrings.App.Desktop.VoiceIsland.Feedback.RecordAgainFor(culture),
                "VoiceIsland.Action.RecordAgain"),
            _ => (
                MivatroStrings.Common.Action.CloseFor(culture),
                "VoiceIsland.Action.Close"),
        };
        // The capability's identity and enabled state go through unchanged, so the click still
        // reaches the original capability.
        var view = new VoiceIslandActionView(
            name,
            automationId,
            capability.Identity,
            capability.IsEnabled);
        // In recovery content, the announced name can differ from the visible label: Cancel during
        // processing is announced as stop retrying, and Close as close feedback. Outside recovery,
        // the visible label is used.
        view.AutomationName = content is IslandVoiceRecoveryContent recovery
            ? capability.Kind switch
            {
                IslandActionKind.Cancel when recovery.IsProcessing =>
                    MivatroStrings.App.Desktop.VoiceIsland.Feedback.StopRetryingFor(culture),
                IslandActionKind.Close =>
                    MivatroStrings.App.Desktop.VoiceIsland.Feedback.CloseFeedbackFor(culture),
                _ => name,
            }
            : name;
        return view;
    }
}
