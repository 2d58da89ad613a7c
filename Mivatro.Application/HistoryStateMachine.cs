/*
 * Validates record and audio state changes against fixed tables of allowed pairs. It derives how a
 * history entry is displayed, computes retention expiry, normalizes search text and maps
 * voice-pipeline enums onto history enums. The display methods chain through their inputs. The
 * presentation status, combined with the text, gives the content state. Status and content state
 * then give tone, actions and terminal state. No state is held, so every result depends only on
 * the arguments.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Mivatro.Application
{
    /// <summary>
    /// Pure deterministic transitions, retention arithmetic, and presentation projection.
    /// </summary>
    public static class HistoryStateMachine
    {
        public const int DefaultPageSize = 80;
        public const int MaximumPageSize = 100;
        public const int MaximumSearchScalars = 256;
        public const long MinimumReadyAudioBytes = 6400L;

        /// <summary>
        /// Record states only move forward. DeletePending is reachable from each other state and
        /// has no exits. Any same-state pair returns false.
        /// </summary>
        public static bool CanTransition(
            HistoryRecordState current,
            HistoryRecordState next)
            => (current, next) switch
            {
                (HistoryRecordState.Provisional, HistoryRecordState.AwaitingDelivery) => true,
                (HistoryRecordState.Provisional, HistoryRecordState.Visible) => true,
                (HistoryRecordState.Provisional, HistoryRecordState.DeletePending) => true,
                (HistoryRecordState.AwaitingDelivery, HistoryRecordState.Visible) => true,
                (HistoryRecordState.AwaitingDelivery, HistoryRecordState.DeletePending) => true,
                (HistoryRecordState.Visible, HistoryRecordState.DeletePending) => true,
                _ => false
            };

        /// <summary>
        /// Audio can go from Writing to Ready or Unavailable but never back from Unavailable to
        /// Ready. DeletePending is terminal, and same-state pairs are rejected.
        /// </summary>
        public static bool CanTransition(
            HistoryAudioState current,
            HistoryAudioState next)
            => (current, next) switch
            {
                (HistoryAudioState.Writing, HistoryAudioState.Ready) => true,
                (HistoryAudioState.Writing, HistoryAudioState.Unavailable) => true,
                (HistoryAudioState.Writing, HistoryAudioState.DeletePending) => true,
                (HistoryAudioState.Ready, HistoryAudioState.Unavailable) => true,
                (HistoryAudioState.Ready, HistoryAudioState.DeletePending) => true,
                (HistoryAudioState.Unavailable, HistoryAudioState.DeletePending) => true,
                _ => false
            };

        /// <summary>
        /// Checks run in priority order: non-blank text, then a successful empty result, then a
        /// recorded retry outcome, then the original outcome. For example, blank text with retry
        /// StreamFailed and original Success gives Success, while blank text with no retry and
        /// original Failed gives Failed.
        /// </summary>
        public static HistoryPresentationStatus ProjectPresentationStatus(
            string? effectiveText,
            HistoryRetryOutcome? lastRetryOutcome,
            HistoryAttemptOutcome? originalOutcome,
            HistoryRecoveryCode? recoveryCode)
        {
            // Any non-blank text counts as success whatever the recorded outcomes say.
            if (!string.IsNullOrWhiteSpace(effectiveText))
            {
                return HistoryPresentationStatus.Success;
            }

            // Exact whitespace is part of an empty successful result; never
            // present it under a stale raw-attempt failure.
            if (lastRetryOutcome == HistoryRetryOutcome.EmptyTranscript
                || originalOutcome == HistoryAttemptOutcome.Success)
            {
                return HistoryPresentationStatus.Success;
            }

            // Any recorded retry outcome other than EmptyTranscript yields Failed, even when the
            // original attempt was cancelled. With no retry, a missing original outcome is
            // acceptable only with InterruptedBeforeTerminal. Any other unmapped combination
            // throws.
            return lastRetryOutcome is not null
                ? HistoryPresentationStatus.Failed
                : originalOutcome switch
                {
                    HistoryAttemptOutcome.Cancelled
                        => HistoryPresentationStatus.Cancelled,
                    HistoryAttemptOutcome.Failed
                        => HistoryPresentationStatus.Failed,
                    null when recoveryCode
                        == HistoryRecoveryCode.InterruptedBeforeTerminal
                        => HistoryPresentationStatus.Failed,
                    _ => throw new InvalidOperationException(
                        "The history facts do not form a visible projection.")
                };
        }

        /// <summary>
        /// EmptyTranscript requires both Success and blank text; a failed or cancelled entry with
        /// blank text still reports Transcript.
        /// </summary>
        public static HistoryEntryContentState ProjectContentState(
            HistoryPresentationStatus status,
            string? effectiveText)
            => status == HistoryPresentationStatus.Success
                && string.IsNullOrWhiteSpace(effectiveText)
                    ? HistoryEntryContentState.EmptyTranscript
                    : HistoryEntryContentState.Transcript;

        /// <summary>
        /// Secondary is checked first, so an empty transcript is Secondary even under a failed
        /// status. Failed and DeliveryUnknown become Accent; Success with a transcript is Primary.
        /// </summary>
        public static HistoryEntryTone ProjectTone(
            HistoryPresentationStatus status,
            HistoryEntryContentState contentState)
            => contentState == HistoryEntryContentState.EmptyTranscript
                || status == HistoryPresentationStatus.Cancelled
                    ? HistoryEntryTone.Secondary
                    : status is HistoryPresentationStatus.Failed
                        or HistoryPresentationStatus.DeliveryUnknown
                            ? HistoryEntryTone.Accent
                            : HistoryEntryTone.Primary;

        /// <summary>
        /// A new array is built on each call. Any non-success status with a transcript, including
        /// Cancelled and DeliveryUnknown, offers Retry instead of Copy.
        /// </summary>
        public static IReadOnlyList<HistoryEntryAction> ProjectActions(
            HistoryPresentationStatus status,
            HistoryEntryContentState contentState)
            => contentState == HistoryEntryContentState.EmptyTranscript
                ? new[] { HistoryEntryAction.More }
                : status == HistoryPresentationStatus.Success
                    ? new[] { HistoryEntryAction.Copy, HistoryEntryAction.More }
                    : new[] { HistoryEntryAction.Retry, HistoryEntryAction.More };

        /// <summary>
        /// Selects the Island-owned terminal shell. A recorded retry outcome
        /// takes precedence over the original failure.
        /// </summary>
        public static IslandTerminalState? ProjectTerminalState(
            HistoryPresentationStatus status,
            HistoryAttemptFailureCode? originalFailure,
            HistoryRecoveryCode? recoveryCode,
            HistoryRetryOutcome? lastRetryOutcome,
            HistoryEntryContentState contentState)
        {
            // An empty transcript outranks cancellation and any failure code.
            if (contentState == HistoryEntryContentState.EmptyTranscript)
            {
                return IslandTerminalState.EmptyTranscript;
            }

            if (status == HistoryPresentationStatus.Cancelled)
            {
                return IslandTerminalState.Cancelled;
            }

            // Once a retry outcome exists, the original failure is ignored even when the outcome
            // has no mapping here and the result is null.
            if (lastRetryOutcome is not null)
            {
                return lastRetryOutcome switch
                {
                    HistoryRetryOutcome.AuthenticationRequired
                        => IslandTerminalState.AuthenticationRequired,
                    HistoryRetryOutcome.MembershipQuotaExceeded
                        => IslandTerminalState.QuotaExceeded,
                    HistoryRetryOutcome.StreamFailed
                        => IslandTerminalState.TranscriptionServiceError,
                    HistoryRetryOutcome.TranscriptionFinishTimeout
                        => IslandTerminalState.TranscriptionServiceTimeout,
                    HistoryRetryOutcome.TranscriptionRewriteFailed
                        => IslandTerminalState.RewriteServiceError,
                    HistoryRetryOutcome.EmptyTranscript
                        => IslandTerminalState.EmptyTranscript,
                    HistoryRetryOutcome.AudioIntegrityFailure
                        => IslandTerminalState.Error,
                    _ => null
                };
            }

            // A null or unlisted original failure code gives no terminal state.
            return originalFailure switch
            {
                HistoryAttemptFailureCode.AuthenticationRequired
                    => IslandTerminalState.AuthenticationRequired,
                HistoryAttemptFailureCode.MembershipQuotaExceeded
                    => IslandTerminalState.QuotaExceeded,
                HistoryAttemptFailureCode.StreamFailed
                    => IslandTerminalState.TranscriptionServiceError,
                HistoryAttemptFailureCode.TranscriptionFinishTimeout
                    => IslandTerminalState.TranscriptionServiceTimeout,
                HistoryAttemptFailureCode.TranscriptionRewriteFailed
                    => IslandTerminalState.RewriteServiceError,
                _ => null
            };
        }

        /// <summary>
        /// Expiry is computed in UTC. DoNotSave expires at the creation instant itself, and
        /// SevenDays is 168 hours. OneCalendarMonth uses AddMonths, which clamps to the month's
        /// last day, so 31 January becomes 28 or 29 February. Forever returns null, and an unknown
        /// policy throws.
        /// </summary>
        public static DateTimeOffset? ComputeExpiry(
            DateTimeOffset createdAtUtc,
            HistoryRetentionPolicy policy)
        {
            var created = createdAtUtc.ToUniversalTime();
            return policy switch
            {
                HistoryRetentionPolicy.DoNotSave => created,
                HistoryRetentionPolicy.TwentyFourHours
                    => created.AddHours(24d),
                HistoryRetentionPolicy.SevenDays
                    => created.AddHours(7d * 24d),
                HistoryRetentionPolicy.OneCalendarMonth
                    => created.AddMonths(1),
                HistoryRetentionPolicy.Forever => null,
                _ => throw new ArgumentOutOfRangeException(nameof(policy))
            };
        }

        /// <summary>
        /// Null expiry (Forever) is never expired. The &gt;= comparison makes an entry expired at
        /// its exact expiry instant, so DoNotSave is expired as soon as now reaches creation time.
        /// </summary>
        public static bool IsExpired(
            DateTimeOffset createdAtUtc,
            HistoryRetentionPolicy policy,
            DateTimeOffset nowUtc)
            => ComputeExpiry(createdAtUtc, policy) is
                { } expiry && nowUtc.ToUniversalTime() >= expiry;

        /// <summary>
        /// Trims leading and trailing whitespace and collapses each inner run of whitespace into
        /// one ASCII space. Work proceeds per Rune, so surrogate pairs stay whole, and case is
        /// unchanged. For example, "  a \t\n b  " becomes "a b".
        /// </summary>
        public static string NormalizeSearchText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var result = new StringBuilder(value.Length);
            var pendingSpace = false;
            foreach (Rune rune in value.EnumerateRunes())
            {
                if (Rune.IsWhiteSpace(rune))
                {
                    // The flag is set only after something has been written, which drops leading
                    // whitespace. Trailing whitespace is dropped because a pending space is
                    // written only before the next non-space rune.
                    pendingSpace = result.Length > 0;
                    continue;
                }

                if (pendingSpace)
                {
                    _ = result.Append(' ');
                    pendingSpace = false;
                }
                _ = result.Append(rune.ToString());
            }
            return result.ToString();
        }

        internal static HistoryTextSource MapTextSource(
            VoiceFinalTextSource source) => source switch
            {
                VoiceFinalTextSource.Rewritten => HistoryTextSource.Rewritten,
                VoiceFinalTextSource.RawFallback => HistoryTextSource.RawFallback,
                VoiceFinalTextSource.EmptyTranscript
                    => HistoryTextSource.EmptyTranscript,
                _ => throw new ArgumentOutOfRangeException(nameof(source))
            };

        /// <summary>
        /// Startup with no audio buffers and capture-stop timeouts fold into StreamFailed, so they
        /// later project to TranscriptionServiceError. Unknown reasons throw.
        /// </summary>
        internal static HistoryAttemptFailureCode MapFailure(
            VoiceAttemptFailureReason reason) => reason switch
            {
                VoiceAttemptFailureReason.AuthenticationRequired
                    => HistoryAttemptFailureCode.AuthenticationRequired,
                VoiceAttemptFailureReason.MembershipQuotaExceeded
                    => HistoryAttemptFailureCode.MembershipQuotaExceeded,
                VoiceAttemptFailureReason.StreamFailed
                    => HistoryAttemptFailureCode.StreamFailed,
                VoiceAttemptFailureReason.TranscriptionFinishTimeout
                    => HistoryAttemptFailureCode.TranscriptionFinishTimeout,
                VoiceAttemptFailureReason.TranscriptionRewriteFailed
                    => HistoryAttemptFailureCode.TranscriptionRewriteFailed,
                VoiceAttemptFailureReason.NoAudioBuffersProducedDuringStartup
                or VoiceAttemptFailureReason.CaptureStopTimeout
                    => HistoryAttemptFailureCode.StreamFailed,
                _ => throw new ArgumentOutOfRangeException(nameof(reason))
            };

        internal static HistoryDeliveryOutcome MapDeliveryOutcome(
            TextDeliveryOutcomeKind outcome) => outcome switch
            {
                TextDeliveryOutcomeKind.InsertedConfirmed
                    => HistoryDeliveryOutcome.InsertedConfirmed,
                TextDeliveryOutcomeKind.DispatchedUnverified
                    => HistoryDeliveryOutcome.DispatchedUnverified,
                TextDeliveryOutcomeKind.CopiedToClipboard
                    => HistoryDeliveryOutcome.CopiedToClipboard,
                TextDeliveryOutcomeKind.CopyFailed
                    => HistoryDeliveryOutcome.CopyFailed,
                TextDeliveryOutcomeKind.EmptyTranscript
                    => HistoryDeliveryOutcome.EmptyTranscript,
                _ => throw new ArgumentOutOfRangeException(nameof(outcome))
            };
    }
}
