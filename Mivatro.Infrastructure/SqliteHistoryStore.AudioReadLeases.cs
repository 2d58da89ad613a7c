/*
 * Gates commits against audio read leases and batches history change notifications for each
 * subscriber. To get a commit permit, the code waits on the shared _audioReadCommitFence, checks
 * the lease flags under the lease's Sync lock, and confirms in the database that the record and
 * audio rows still match the lease's descriptor. Only then does it mark PermitActive, and the
 * fence stays held until ReleaseCommitPermit clears that flag. Leases are revoked by record or
 * user, or disposed, by setting flags under Sync and cancelling their Revocation source.
 * Subscriptions fold published changes into per-record entries, one refresh, or a capability
 * change, and wake a single reader through a one-slot channel.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Security.AccessControl;
using Microsoft.Data.Sqlite;
using Mivatro.Application;
using Mivatro.Domain;

namespace Mivatro.Infrastructure;

using IoFileShare = System.IO.FileShare;

public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
{
    /// <summary>
    /// Read-only and unavailable storage are reported before waiting on the fence, so those callers
    /// never hold it. On Acquired the fence is deliberately left held, and its release is tied to
    /// PermitActive through ReleaseCommitPermit.
    /// </summary>
    private async ValueTask<HistoryAudioReadCommitPermitResult> AcquireCommitPermitAsync(
        AudioReadLeaseState state,
        CancellationToken cancellationToken)
    {
        if (Capability is HistoryStorageCapability.ReadOnly)
        {
            return new HistoryAudioReadCommitPermitResult(
                HistoryAudioReadCommitPermitStatus.ReadOnly,
                null);
        }

        if (Capability is HistoryStorageCapability.Unavailable)
        {
            return new HistoryAudioReadCommitPermitResult(
                HistoryAudioReadCommitPermitStatus.StorageUnavailable,
                null);
        }

        await _audioReadCommitFence.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Every early return, and any exception from the database check, releases the fence in the
        // finally block. Only the Acquired path clears this flag.
        var releaseFence = true;
        try
        {
            lock (state.Sync)
            {
                // A lease that is disposed, revoked, already committed or already holding a permit
                // is reported as Revoked before any database work.
                if (state.Disposed || state.Revoked || state.CommittedOperationId is not null || state.PermitActive)
                {
                    return new HistoryAudioReadCommitPermitResult(
                        HistoryAudioReadCommitPermitStatus.Revoked,
                        null);
                }
            }

            // The query awaits, so it runs outside the lock, and the lease can be revoked or
            // disposed while it is in flight.
            if (!await IsAudioLeaseCurrentAsync(state, cancellationToken).ConfigureAwait(false))
            {
                return new HistoryAudioReadCommitPermitResult(
                    HistoryAudioReadCommitPermitStatus.Stale,
                    null);
            }

            lock (state.Sync)
            {
                // Re-checked because revocation or disposal may have happened during the database
                // query.
                if (state.Disposed || state.Revoked)
                {
                    return new HistoryAudioReadCommitPermitResult(
                        HistoryAudioReadCommitPermitStatus.Revoked,
                        null);
                }

                // Set under Sync so that ReleaseCommitPermit can see it and release the fence
                // exactly once for this acquisition.
                state.PermitActive = true;
            }

            releaseFence = false;
            return new HistoryAudioReadCommitPermitResult(
                HistoryAudioReadCommitPermitStatus.Acquired,
                new AudioReadCommitPermit(this, state));
        }
        finally
        {
            if (releaseFence)
            {
                _audioReadCommitFence.Release();
            }
        }
    }

    /// <summary>
    /// Counts joined record and audio rows that match every value captured in the lease, and
    /// returns true only when the count is exactly 1. A change to either row version, the path,
    /// format, length or hash drops the count to 0, and the caller reports Stale.
    /// </summary>
    private async Task<bool> IsAudioLeaseCurrentAsync(AudioReadLeaseState state, CancellationToken cancellationToken)
    {
        await using var connection = await OpenReadConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT count(*) FROM history_records AS r JOIN history_audio AS a " +
            "ON a.HistoryRecordId = r.HistoryRecordId WHERE " + UserOperablePredicate + " " +
            "AND r.HistoryRecordId = $recordId\n" +
            " AND r.RowVersion = $recordRowVersion\n" +
            " AND a.RowVersion = $audioRowVersion\n" +
            " AND a.AudioState = 'Ready'\n" +
            " AND a.RelativePath = $relativePath\n" +
            " AND a.FormatCode = $formatCode\n" +
            " AND a.VerifiedByteLength = $verifiedByteLength\n" +
            " AND a.ContentSha256 = $contentSha256;";
        // $userId does not appear in the visible query text, so it is bound for use by
        // UserOperablePredicate.
        command.Parameters.AddWithValue("$userId", state.Account.UserId);
        command.Parameters.AddWithValue("$recordId", CanonicalId(state.Audio.RecordId.Value));
        command.Parameters.AddWithValue("$recordRowVersion", state.Audio.RecordRowVersion);
        command.Parameters.AddWithValue("$audioRowVersion", state.Audio.AudioRowVersion);
        command.Parameters.AddWithValue("$relativePath", state.Audio.RelativePath);
        command.Parameters.AddWithValue("$formatCode", state.Audio.Format.ToString());
        command.Parameters.AddWithValue("$verifiedByteLength", state.Audio.VerifiedByteLength);
        // Bound explicitly as a blob so the comparison is made against the stored hash bytes.
        command.Parameters.Add("$contentSha256", SqliteType.Blob).Value = state.Audio.ContentSha256.ToArray();
        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(result, CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// Idempotent: a second call finds PermitActive false and does not release the fence again. The
    /// release happens outside the lock.
    /// </summary>
    private void ReleaseCommitPermit(AudioReadLeaseState state)
    {
        var release = false;
        lock (state.Sync)
        {
            if (state.PermitActive)
            {
                state.PermitActive = false;
                release = true;
            }
        }

        if (release)
        {
            _audioReadCommitFence.Release();
        }
    }

    /// <summary>
    /// The Disposed flag makes repeat calls no-ops. The first call signals Revocation under the
    /// lock, then removes the lease from _audioReadLeases outside it.
    /// </summary>
    private void DisposeAudioReadLease(AudioReadLeaseState state)
    {
        lock (state.Sync)
        {
            if (state.Disposed)
            {
                return;
            }

            state.Disposed = true;
            state.Revocation.Cancel();
        }

        _audioReadLeases.TryRemove(state.LeaseId.Value, out _);
    }

    /// <summary>
    /// A null filter matches everything, so calling with no arguments revokes every lease. With
    /// only recordId set, every user's leases on that record are revoked. Revoked leases stay in
    /// the map until they are disposed.
    /// </summary>
    private void RevokeAudioReadLeases(
        Guid? recordId = null,
        string? userId = null)
    {
        foreach (var state in _audioReadLeases.Values)
        {
            if (recordId is not null && state.Audio.RecordId.Value != recordId.Value)
            {
                continue;
            }

            if (userId is not null && !string.Equals(state.Account.UserId, userId, StringComparison.Ordinal))
            {
                continue;
            }

            lock (state.Sync)
            {
                if (!state.Revoked)
                {
                    state.Revoked = true;
                    state.Revocation.Cancel();
                }
            }
        }
    }

    /// <summary>
    /// Accepts only Pcm16MonoWav with a length at or above MinimumAudioLength that is even, a
    /// 32-byte hash (the SHA-256 digest size), and the exact ready path for the record. For
    /// example, a length of 1001 fails the even check.
    /// </summary>
    private static bool IsCanonicalReadyDescriptor(HistoryAudioReadDescriptor descriptor) =>
        descriptor.Format == HistoryAudioFormat.Pcm16MonoWav &&
        descriptor.VerifiedByteLength >= MinimumAudioLength &&
        (descriptor.VerifiedByteLength & 1L) == 0 &&
        descriptor.ContentSha256.Length == 32 &&
        string.Equals(
            descriptor.RelativePath,
            ReadyRelativePath(descriptor.RecordId.Value),
            StringComparison.Ordinal);

    private static string? NullableString(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    private sealed record AdmittedOperation(
        HistoryAdmission Admission,
        long AdmissionSequence,
        long PolicyGeneration
    );

    /// <summary>
    /// Tracks one in-progress audio write on an open stream. Gate is a single-count semaphore, so
    /// only one holder at a time works with the stream and the mutable progress fields. Failure
    /// stays null until a reason is set.
    /// </summary>
    private sealed class ActiveAudioWriter(
        HistoryOperationIdentity identity,
        string path,
        FileStream stream)
    {
        internal HistoryOperationIdentity Identity { get; } = identity;
        internal string Path { get; } = path;
        internal FileStream Stream { get; } = stream;
        internal SemaphoreSlim Gate { get; } = new(1, 1);
        internal long Length { get; set; }
        internal long LastChunkSequence { get; set; }
        internal long LastCheckpointLength { get; set; }
        internal HistoryAudioUnavailableReason? Failure { get; set; }
    }

    /// <summary>
    /// Keeps one subscriber's pending changes behind _gate, with Channel used only as a wake-up
    /// signal. Publish coalesces changes, and ReadAllAsync drains whatever has accumulated each
    /// time it is woken.
    /// </summary>
    private sealed class HistoryChangeSubscription(
        long id,
        HistoryAccountScope account
    )
    {
        private const int MaxPendingRecordChanges = 64;

        private readonly object _gate = new();
        private readonly Dictionary<HistoryRecordId, HistoryChange> _pendingByRecord = new();
        private HistoryChange? _queryRefreshChange;
        private HistoryChange? _storageCapabilityChange;
        private bool _completed;

        internal long Id { get; } = id;
        internal HistoryAccountScope Account { get; } = account;
        /// <summary>
        /// Capacity 1 with DropOldest means any number of publishes leave at most one pending
        /// signal. The change data itself lives in the fields above, not in the channel.
        /// </summary>
        private Channel<bool> Channel { get; } = System.Threading.Channels.Channel.CreateBounded<bool>(
            new BoundedChannelOptions(1)
            {
                AllowSynchronousContinuations = false,
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false
            });

        internal void Publish(HistoryChange change)
        {
            lock (_gate)
            {
                if (_completed)
                {
                    return;
                }

                // A capability change replaces any earlier one and drops per-record entries. A
                // pending refresh is kept so both are delivered together.
                if (change.Kind == HistoryChangeKind.StorageCapabilityChanged)
                {
                    _storageCapabilityChange = change;
                    _pendingByRecord.Clear();
                }
                else if (change.Kind is HistoryChangeKind.RecordAdded or HistoryChangeKind.HistoryRefreshRequired or HistoryChangeKind.PurgeRequested ||
                    change.RecordId is null)
                {
                    // Record-less changes and refresh-type kinds become one refresh. A pending
                    // purge is not downgraded by a later non-purge change, but it takes the newer
                    // revision. For example, a pending PurgeRequested at revision 5 followed by
                    // RecordAdded at revision 7 leaves PurgeRequested at revision 7.
                    var candidate = ToRefreshChange(change);
                    if (_queryRefreshChange?.Kind == HistoryChangeKind.PurgeRequested &&
                        candidate.Kind != HistoryChangeKind.PurgeRequested)
                    {
                        candidate = _queryRefreshChange with
                        {
                            QueryRevision = candidate.QueryRevision
                        };
                    }

                    _queryRefreshChange = candidate;
                    _pendingByRecord.Clear();
                }
                else if (_queryRefreshChange is null)
                {
                    // Per-record entries are only kept while no refresh is pending, because a
                    // refresh already covers them. For each record the latest change wins, except
                    // that a pending RecordDeleted is only replaced by another RecordDeleted.
                    var recordId = change.RecordId.Value;
                    if (!_pendingByRecord.TryGetValue(recordId, out var pending) ||
                        change.Kind == HistoryChangeKind.RecordDeleted ||
                        pending.Kind != HistoryChangeKind.RecordDeleted)
                    {
                        _pendingByRecord[recordId] = change;
                    }

                    // When a 65th distinct record arrives, the entries collapse into a refresh
                    // carrying the newest revision.
                    if (_pendingByRecord.Count > MaxPendingRecordChanges)
                    {
                        _queryRefreshChange = new HistoryChange(
                            null,
                            null,
                            HistoryChangeKind.HistoryRefreshRequired,
                            change.QueryRevision);
                        _pendingByRecord.Clear();
                    }
                }

                // The result is ignored because a full channel just replaces its single signal.
                // After Complete the write fails harmlessly, although Publish already returns
                // early in that case.
                _ = Channel.Writer.TryWrite(true);
            }
        }

        /// <summary>
        /// Idempotent. Completing the channel ends ReadAllAsync, and any later Publish call is
        /// ignored.
        /// </summary>
        internal void Complete()
        {
            lock (_gate)
            {
                if (_completed)
                {
                    return;
                }

                _completed = true;
                _ = Channel.Writer.TryComplete();
            }
        }

        /// <summary>
        /// Each signal drains all accumulated state in one batch: the capability change followed by
        /// any refresh, or a refresh alone, or the per-record changes. A signal that arrives after
        /// its data was already drained yields nothing.
        /// </summary>
        internal async IAsyncEnumerable<HistoryChange> ReadAllAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await foreach (var _ in Channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                HistoryChange[] changes;
                lock (_gate)
                {
                    if (_storageCapabilityChange is { } storageCapability)
                    {
                        changes = _queryRefreshChange is null
                            ? [storageCapability]
                            : [storageCapability, _queryRefreshChange];
                        _storageCapabilityChange = null;
                        _queryRefreshChange = null;
                        _pendingByRecord.Clear();
                    }
                    else if (_queryRefreshChange is not null)
                    {
                        changes = [_queryRefreshChange];
                        _queryRefreshChange = null;
                        _pendingByRecord.Clear();
                    }
                    else
                    {
                        changes = [.._pendingByRecord.Values];
                        _pendingByRecord.Clear();
                    }
                }

                foreach (var batchedChange in changes)
                {
                    yield return batchedChange;
                }
            }
        }

        /// <summary>
        /// Capability and purge changes pass through unchanged. Any other kind becomes a
        /// record-less HistoryRefreshRequired that keeps the original QueryRevision.
        /// </summary>
        private static HistoryChange ToRefreshChange(HistoryChange change) =>
            change.Kind is HistoryChangeKind.StorageCapabilityChanged or HistoryChangeKind.PurgeRequested
                ? change
                : new HistoryChange(
                    null,
                    null,
                    HistoryChangeKind.HistoryRefreshRequired,
                    change.QueryRevision);
    }

}
