/*
 * Defines the nested types behind history audio reads and recovery records. A read lease is a thin
 * facade over an AudioReadLeaseState: it exposes the state's values and passes permit acquisition
 * and disposal back to the owning store. A commit permit gives its state back to the store once,
 * on first disposal. A reader passes reads straight through to a file stream. Small result records
 * carry commit and invalidation outcomes.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
{
    internal sealed partial record HistoryRecoveryCandidate
    {
        /// <summary>
        /// Init-only access lets the value be set only in an object initializer or a
        /// with-expression.
        /// </summary>
        public long? VerifiedLastChunkSequence
        {
            get => _verifiedLastChunkSequence;
            init => _verifiedLastChunkSequence = value;
        }

        public long AudioRowVersion
        {
            get => _audioRowVersion;
            init => _audioRowVersion = value;
        }
    }

    /// <summary>
    /// AttemptId is nullable, so a target can name only a relative path with no attempt.
    /// </summary>
    internal sealed record HistoryDeletionTarget(Guid? AttemptId, string RelativePath);

    /// <summary>
    /// Every member reads from the shared state, so leases built over the same state report
    /// identical values.
    /// </summary>
    private sealed class AudioReadLease(SqliteHistoryStore owner, AudioReadLeaseState state)
        : IHistoryAudioReadLease
    {
        public HistoryAudioReadLeaseId LeaseId => state.LeaseId;
        public HistoryAccountScope Account => state.Account;
        public HistoryAudioReadPurpose Purpose => state.Purpose;
        public HistoryAudioReadDescriptor Audio => state.Audio;
        public VoiceLanguagePreferenceSnapshot LanguagePreference => state.LanguagePreference;
        public string EffectiveText => state.EffectiveText;
        /// <summary>
        /// The "D" format gives the Guid as 32 hex digits in hyphenated 8-4-4-4-12 groups.
        /// </summary>
        public string OriginalVoiceFlowId => state.Audio.RecordId.Value.ToString("D");
        public long? RetryCommittedCount => state.PriorRetryCount;
        /// <summary>
        /// The token comes from the state's own CancellationTokenSource, so cancelling that source
        /// signals every holder of this lease.
        /// </summary>
        public CancellationToken Revocation => state.Revocation.Token;
        public ValueTask<HistoryAudioReadCommitPermitResult> AcquireCommitPermitAsync(CancellationToken cancellationToken)
            => owner.AcquireCommitPermitAsync(state, cancellationToken);
        /// <summary>
        /// Each call is forwarded to the owner and completes synchronously; the store decides how a
        /// repeated disposal is handled.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            owner.DisposeAudioReadLease(state);
            return ValueTask.CompletedTask;
        }
    }

    private sealed class AudioReadCommitPermit(SqliteHistoryStore owner, AudioReadLeaseState state)
        : IHistoryAudioReadCommitPermit
    {
        private int _disposed;
        public ValueTask DisposeAsync()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and triggers
            // the release, even under concurrent disposal; later calls do nothing.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) owner.ReleaseCommitPermit(state);
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// A read returning 0 means end of stream; disposing the reader disposes the stream, so the
    /// reader owns it.
    /// </summary>
    private sealed class AudioReader(FileStream stream) : IHistoryAudioReader
    {
        public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
            => stream.ReadAsync(buffer, cancellationToken);

        public ValueTask DisposeAsync()
            => stream.DisposeAsync();
    }

    private sealed class AudioReadLeaseState(
        HistoryAudioReadLeaseId leaseId,
        HistoryAccountScope account,
        HistoryAudioReadPurpose purpose,
        HistoryAudioReadDescriptor audio,
        VoiceLanguagePreferenceSnapshot languagePreference,
        string effectiveText,
        long priorRetryCount)
    {
        internal object Sync { get; } = new();
        internal HistoryAudioReadLeaseId LeaseId { get; } = leaseId;
        internal HistoryAccountScope Account { get; } = account;
        internal HistoryAudioReadPurpose Purpose { get; } = purpose;
        internal HistoryAudioReadDescriptor Audio { get; } = audio;
        internal VoiceLanguagePreferenceSnapshot LanguagePreference { get; } = languagePreference;
        internal string EffectiveText { get; } = effectiveText;
        internal long PriorRetryCount { get; } = priorRetryCount;
        internal CancellationTokenSource Revocation { get; } = new();
        /// <summary>
        /// These flags and committed values are mutable after construction, unlike the values
        /// passed to the constructor.
        /// </summary>
        internal bool Revoked { get; set; }
        internal bool Disposed { get; set; }
        internal bool PermitActive { get; set; }
        internal Guid? CommittedOperationId { get; set; }
        internal HistoryRecordSummary? CommittedRecord { get; set; }
    }

    private sealed record RetryCommitResult(
        HistoryCommandStatus Status,
        HistoryRecordSummary? Record = null,
        long QueryRevision = 0)
    {
        /// <summary>
        /// One shared instance with no record and query revision 0 stands for every plain Changed
        /// outcome.
        /// </summary>
        internal static RetryCommitResult Changed { get; } = new(HistoryCommandStatus.Changed);
    }

    private sealed record AudioInvalidationResult(bool Committed, long RecordRowVersion = 0, long QueryRevision = 0)
    {
        /// <summary>
        /// The shared Changed instance reports Committed as false, with both versions at 0.
        /// </summary>
        internal static AudioInvalidationResult Changed { get; } = new(false);
    }
}
