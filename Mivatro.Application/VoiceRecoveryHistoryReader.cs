/*
 * Looks up the history record for a voice attempt and turns it into a recovery snapshot plus the
 * record id and row version that later history operations target. A found record is checked
 * against the history service's active retry entries. A missing record, other unsuccessful reads
 * and exceptions other than this token's cancellation all become an empty snapshot, and its
 * LookupFailed flag tells those cases apart.
 */
namespace Mivatro.Application;

public sealed class VoiceRecoveryHistoryReader : IVoiceRecoveryHistoryReader
{
    private readonly IHistoryUserService _history;

    public VoiceRecoveryHistoryReader(IHistoryUserService history)
    {
        ArgumentNullException.ThrowIfNull(history);
        _history = history;
    }

    public async Task<VoiceRecoveryHistoryReadResult> ReadAsync(
        HistoryAccountScope account,
        VoiceAttemptId attemptId,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before the lookup and again before each return, so a cancelled
        // caller never receives a result. An OperationCanceledException from a different token is
        // not rethrown; it becomes a failed lookup.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            HistoryRecordId recordId = HistoryRecordId.From(attemptId);
            HistoryDetailResult result = await _history
                .GetDetailByIdAsync(account, recordId, cancellationToken)
                .ConfigureAwait(false);
            if(result.Kind is HistoryReadResultKind.Success &&
               result.Detail is { } record)
            {
                /// <summary>
                /// A retry counts as running only when an active entry matches both the record id
                /// and the account's user id, compared ordinally. While it runs, CanRetry is forced
                /// to false.
                /// </summary>
                bool recordRetrying = _history.RetrySnapshot.ActiveEntries.Any(
                    entry => entry.RecordId == recordId &&
                             string.Equals(entry.UserId, account.UserId, StringComparison.Ordinal));
                VoiceRecoveryHistorySnapshot snapshot = new(
                    HasRecord: true,
                    RecordingSaved: record.AudioState is HistoryAudioState.Ready,
                    CanRetry: record.Summary.CanRetry && !recordRetrying,
                    Text: record.Summary.EffectiveText,
                    CopyableText: record.Summary.CanCopy ? record.Summary.EffectiveText : null,
                    RetryInProgress: recordRetrying,
                    RetryCount: record.RetryCommittedCount,
                    LookupFailed: false);
                HistoryOperationTarget target = new(
                    record.Summary.RecordId,
                    record.Summary.RowVersion);
                VoiceRecoveryHistoryReadResult positiveResult = new(
                    snapshot,
                    record.AudioState != default,
                    target);
                cancellationToken.ThrowIfCancellationRequested();
                return positiveResult;
            }
            // NotFound gives LookupFailed false, a confirmed absence. Any other kind, or Success
            // without a detail, gives true.
            VoiceRecoveryHistoryReadResult noRecord = NoRecord(
                result.Kind is not HistoryReadResultKind.NotFound);
            cancellationToken.ThrowIfCancellationRequested();
            return noRecord;
        }
        catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch(Exception)
        {
            VoiceRecoveryHistoryReadResult noRecord = NoRecord(true);
            cancellationToken.ThrowIfCancellationRequested();
            return noRecord;
        }
    }

    private static VoiceRecoveryHistoryReadResult NoRecord(bool lookupFailed) => new(
        new(false, false, false, null, null, false, 0, lookupFailed),
        false,
        null);
}
