namespace Mivatro.Application;

/// <summary>
/// Holds a saved recording readable for one purpose. Revocation fires when the record changes;
/// disposing the lease releases it.
/// </summary>
public interface IHistoryAudioReadLease : IAsyncDisposable
{
    HistoryAudioReadLeaseId LeaseId { get; }
    HistoryAccountScope Account { get; }
    HistoryAudioReadPurpose Purpose { get; }
    HistoryAudioReadDescriptor Audio { get; }
    VoiceLanguagePreferenceSnapshot LanguagePreference { get; }
    string EffectiveText { get; }
    string OriginalVoiceFlowId { get; }
    long? RetryCommittedCount { get; }
    CancellationToken Revocation { get; }

    ValueTask<HistoryAudioReadCommitPermitResult> AcquireCommitPermitAsync(CancellationToken cancellationToken);
}

/// <summary>
/// While held, no other commit can change the leased record; disposing it gives the permit back.
/// </summary>
public interface IHistoryAudioReadCommitPermit : IAsyncDisposable
{
}

public sealed record HistoryAudioReadCommitPermitResult(
    HistoryAudioReadCommitPermitStatus Status,
    IHistoryAudioReadCommitPermit? Permit);

public sealed record HistoryAudioReadLeaseResult(
    HistoryAudioReadLeaseStatus Status,
    IHistoryAudioReadLease? Lease = null);
