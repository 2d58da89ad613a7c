using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed partial class SqliteHistoryStore : IHistoryRepository, IHistoryAudioStore, IAsyncDisposable
{
    /// <summary>
    /// Byte distance between durable checkpoints once the first one exists. With 3,200-byte chunks,
    /// the first checkpoint comes at 6,400 bytes and the next at 38,400.
    /// </summary>
    private const long DurableCheckpointInterval = 32_000;
    /// <summary>
    /// Audio shorter than this many bytes earns no checkpoint in AppendAsync and ends as TooShort
    /// in CompleteAsync.
    /// </summary>
    private const long MinimumAudioLength = 6_400;
    /// <summary>
    /// Raised with Interlocked.Increment, so the first admission gets 1. A number taken by a
    /// rejected duplicate admission is never reused, which leaves gaps.
    /// </summary>
    private long _nextAdmissionSequence;
    private long _nextChangeSubscriptionId;
    public const long NewHistoryFreeSpaceThreshold = 652_070_912L;
    public const string PcmFormatCode = "PcmS16Le16000MonoV1";
    private const int DefaultBusyTimeoutMilliseconds = 1_000;
    private const int CursorVersion = 1;
    /// <summary>
    /// SQL filter that expects the history table to be aliased r and a $userId parameter to be
    /// bound. A row passes if it belongs to the user, is Visible, and no RetentionSweep job for
    /// that user has a high watermark at or above its AdmissionSequence and a history_sweep_covers
    /// result of 1.
    /// </summary>
    private const string UserOperablePredicate = """
r.UserId = $userId
AND r.RecordState = 'Visible'
AND NOT EXISTS (
    SELECT 1
    FROM history_deletion_jobs AS sweep
    WHERE sweep.DeletionScope = 'RetentionSweep'
      AND sweep.UserId = r.UserId
      AND r.AdmissionSequence <= sweep.RecordHighWatermark
      AND history_sweep_covers(
            sweep.SweepPolicy,
            r.CreatedAtUtcMs,
            sweep.EvaluatedAtUtcMs) = 1)
""";

    private readonly string _databasePath;
    private readonly TimeProvider _timeProvider;
    private WriterRuntime? _writerRuntime;
    private int _capability;
    private string? _failureCode;
    private int _databaseCreationAllowed;
    private int _disposed;
    private int _pendingDeletionObserverCount;
    private readonly AnalyticsClock _pendingCommandClock;
    private const int MaximumPendingDeletionObservers = 256;
    private int _maintenanceOwnerClaimed;

    public HistoryStorageCapabilitySnapshot StorageCapability
    {
        get
        {
            // The capability and the free-space flag come from one status snapshot, so they agree
            // with each other. The revision is read separately with Volatile.Read.
            var status = GetStatus();
            return new(MapCapability(status.Capability), status.CanSaveNewHistory, Volatile.Read(ref _capabilityRevision));
        }
    }

    public async ValueTask<HistoryAdmissionDecision> AdmitAsync(HistoryAdmission admission, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(admission);
        // This cheap suppression check runs before any database work.
        if (_doNotSaveSuppressedUsers.ContainsKey(admission.Identity.UserId))
            return new(HistoryAdmissionDecisionKind.NotSaved, null, null);
        // Checks run in a fixed order: Unavailable, then ReadOnly, then low free space. Only the
        // first one that applies is reported.
        var status = GetStatus();
        if (status.Capability == HistoryStorageCapability.Unavailable)
            return new(HistoryAdmissionDecisionKind.Unavailable, null, null);
        if (status.Capability == HistoryStorageCapability.ReadOnly)
            return new(HistoryAdmissionDecisionKind.ReadOnly, null, null);
        if (!status.CanSaveNewHistory)
            return new(HistoryAdmissionDecisionKind.FreeSpaceLow, null, null);
        var account = await EnsureAccountAsync(admission.Identity.UserId, admission.CreatedAtUtc, cancellationToken).ConfigureAwait(false);
        if (account.RetentionPolicy == HistoryRetentionPolicy.DoNotSave)
            return new(HistoryAdmissionDecisionKind.NotSaved, null, null);
        // Suppression is checked again because it can be set while EnsureAccountAsync is awaited.
        if (_doNotSaveSuppressedUsers.ContainsKey(admission.Identity.UserId))
            return new(HistoryAdmissionDecisionKind.NotSaved, null, null);
        var sequence = Interlocked.Increment(ref _nextAdmissionSequence);
        var admitted = new AdmittedOperation(admission, sequence, account.PolicyGeneration);
        // The map is keyed by record id, so a second admission of the same record is refused and
        // its sequence number is lost.
        return _admittedOperations.TryAdd(admission.Identity.RecordId.Value, admitted)
            ? new(HistoryAdmissionDecisionKind.Accepted, sequence, account.PolicyGeneration)
            : new(HistoryAdmissionDecisionKind.UnavailableForRecording, null, null);
    }

    public async ValueTask<HistoryAudioStartResult> BeginAsync(HistoryAdmission admission, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(admission);
        var id = admission.Identity.RecordId.Value;
        // Both the id and the full identity must match, so a stale or foreign identity with a
        // reused id cannot start audio.
        if (!_admittedOperations.TryGetValue(id, out var admitted) || admitted.Admission.Identity != admission.Identity)
            return HistoryAudioStartResult.NotAdmitted;
        var directory = Path.Combine(Path.GetDirectoryName(_databasePath) ?? string.Empty, "Recordings");
        // Audio is written under a .part name until CompleteAsync hashes it and renames it to
        // .pcm.
        var path = Path.Combine(directory, CanonicalId(id) + ".pcm.part");
        try
        {
            Directory.CreateDirectory(directory);
            // CreateNew fails with IOException if the .part file already exists. That is reported
            // as StorageUnavailable instead of overwriting audio. FileShare.Read lets readers open
            // the file while it is being written.
            var stream = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.Read,
                Options = FileOptions.WriteThrough | FileOptions.Asynchronous
            });
            var writer = new ActiveAudioWriter(admission.Identity, path, stream);
            // A concurrent BeginAsync for the same record can win the map slot. The loser closes
            // and deletes only the file it created.
            if (!_audioWriters.TryAdd(id, writer))
            {
                await stream.DisposeAsync().ConfigureAwait(false);
                File.Delete(path);
                return HistoryAudioStartResult.NotAdmitted;
            }
            return HistoryAudioStartResult.Started;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ReportRuntimeAudioStorageFailure(exception);
            return HistoryAudioStartResult.StorageUnavailable;
        }
    }

    public async ValueTask<HistoryAudioAppendResult> AppendAsync(HistoryPcmChunk chunk, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(chunk);
        // No writer, or a writer whose identity differs, means recording was never started or was
        // already closed.
        if (!_audioWriters.TryGetValue(chunk.Identity.RecordId.Value, out var writer) || writer.Identity != chunk.Identity)
            return new(null, HistoryAudioUnavailableReason.RecordingInterrupted);
        // The per-writer gate serialises appends with each other and with completion or close. A
        // cancelled wait throws before the try, so Release is never reached without a matching
        // wait.
        await writer.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Once a writer has failed, the failure sticks. Every later append reports it without
            // writing.
            if (writer.Failure is not null) return new(null, writer.Failure);
            // A chunk is accepted only if it is non-empty, has an even byte count (whole 16-bit
            // samples), has no gap, and carries exactly the next sequence number. Otherwise the
            // stream is marked CaptureFailed for good.
            if (chunk.GapBefore || chunk.ChunkSequence != writer.LastChunkSequence + 1 || chunk.Pcm16.IsEmpty || chunk.Pcm16.Length % 2 != 0)
            {
                writer.Failure = HistoryAudioUnavailableReason.CaptureFailed;
                return new(null, writer.Failure);
            }
            await writer.Stream.WriteAsync(chunk.Pcm16, cancellationToken).ConfigureAwait(false);
            writer.Length += chunk.Pcm16.Length;
            writer.LastChunkSequence = chunk.ChunkSequence;
            if (writer.Length >= MinimumAudioLength &&
                (writer.LastCheckpointLength == 0 || writer.Length - writer.LastCheckpointLength >= DurableCheckpointInterval))
            {
                // Bytes are forced to disk before the checkpoint is returned, so a reported length
                // is already durable.
                writer.Stream.Flush(flushToDisk: true);
                writer.LastCheckpointLength = writer.Length;
                return new(new HistoryAudioCheckpoint(chunk.Identity, PartRelativePath(chunk.Identity.RecordId.Value),
                    HistoryAudioFormat.PcmS16Le16000Mono, writer.Length, writer.LastChunkSequence), null);
            }
            return new(null, null);
        }
        catch (IOException exception)
        {
            ReportRuntimeAudioStorageFailure(exception);
            // An I/O error also sticks, so later chunks cannot write after a partial write.
            writer.Failure = HistoryAudioUnavailableReason.RecordingInterrupted;
            return new(null, writer.Failure);
        }
        finally { writer.Gate.Release(); }
    }

    public async ValueTask<HistoryAudioCompleteResult> CompleteAsync(HistoryPcmEnd end, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(end);
        // Removing the writer first stops new appends from finding it. The gate wait then lets any
        // append already in flight finish.
        if (!_audioWriters.TryRemove(end.Identity.RecordId.Value, out var writer) || writer.Identity != end.Identity)
            return new(UnavailableFinalization(end.Identity, HistoryAudioUnavailableReason.Abandoned, null));
        await writer.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var failure = writer.Failure;
            // Failures are ranked. An earlier writer failure wins, then a gap or sequence mismatch
            // at the end, then audio that is too short.
            if (failure is null && (end.GapObserved || end.LastChunkSequence != writer.LastChunkSequence)) failure = HistoryAudioUnavailableReason.CaptureFailed;
            if (failure is null && writer.Length < MinimumAudioLength) failure = HistoryAudioUnavailableReason.TooShort;
            if (failure is not null)
            {
                await writer.Stream.DisposeAsync().ConfigureAwait(false);
                // On failure the .part file is kept on disk, and its relative path is returned
                // with the unavailable result.
                return new(UnavailableFinalization(end.Identity, failure.Value, PartRelativePath(end.Identity.RecordId.Value)));
            }
            writer.Stream.Flush(flushToDisk: true);
            await writer.Stream.DisposeAsync().ConfigureAwait(false);
            byte[] hash;
            // The SHA-256 hash covers the whole flushed file and is taken before the rename. The
            // Ready result therefore describes exactly the bytes that are moved.
            await using (var read = new FileStream(writer.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 81_920, FileOptions.Asynchronous | FileOptions.SequentialScan))
                hash = await SHA256.HashDataAsync(read, cancellationToken).ConfigureAwait(false);
            var final = Path.Combine(Path.GetDirectoryName(writer.Path) ?? throw new IOException("The audio writer path has no directory."), CanonicalId(end.Identity.RecordId.Value) + ".pcm");
            // File.Move throws IOException if the .pcm file already exists. The catch below
            // reports that as FreeSpaceLow.
            File.Move(writer.Path, final);
            return new(new HistoryAudioFinalization(end.Identity, HistoryAudioState.Ready, ReadyRelativePath(end.Identity.RecordId.Value),
                HistoryAudioFormat.PcmS16Le16000Mono, writer.Length, writer.LastChunkSequence, hash, null));
        }
        catch (IOException exception)
        {
            ReportRuntimeAudioStorageFailure(exception);
            await writer.Stream.DisposeAsync().ConfigureAwait(false);
            return new(UnavailableFinalization(end.Identity, HistoryAudioUnavailableReason.FreeSpaceLow, PartRelativePath(end.Identity.RecordId.Value)));
        }
        finally
        {
            writer.Gate.Release();
            // The gate is disposed here because the writer has left the map and must not be used
            // again.
            writer.Gate.Dispose();
        }
    }

    async ValueTask IHistoryAudioStore.AbandonAsync(HistoryOperationIdentity identity, HistoryAudioUnavailableReason reason, CancellationToken cancellationToken)
    {
        // The reason is ignored. The writer is closed, and any .part file is left on disk.
        await CloseActiveAudioWriterAsync(identity, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask CloseActiveAudioWriterAsync(HistoryOperationIdentity identity, CancellationToken cancellationToken)
    {
        // If no writer is active, this does nothing, so repeated abandon calls are harmless.
        if (!_audioWriters.TryRemove(identity.RecordId.Value, out var writer)) return;
        // Waiting on the gate lets an in-flight append finish before the stream is disposed
        // underneath it.
        await writer.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await writer.Stream.DisposeAsync().ConfigureAwait(false); }
        finally
        {
            writer.Gate.Release();
            writer.Gate.Dispose();
        }
    }

    public async ValueTask<HistoryFactWriteResult> RecordAudioCheckpointAsync(HistoryAudioCheckpoint checkpoint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        if (!TryGetAdmission(checkpoint.Identity, out var admitted)) return HistoryFactWriteResult.RejectedInvalidOperation;
        return await RecordCheckpointCoreAsync(checkpoint, admitted, cancellationToken).ConfigureAwait(false);
    }
    public async ValueTask<HistoryFactWriteResult> RecordAudioFinalizationAsync(HistoryAudioFinalization finalization, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(finalization);
        if (!TryGetAdmission(finalization.Identity, out var admitted)) return HistoryFactWriteResult.RejectedInvalidOperation;
        // A refusal means a different finalization is already stored for this record. An identical
        // one sets duplicate instead.
        if (!TryStoreCanonical(_pendingFinalizations, finalization.Identity.RecordId.Value, finalization, out var duplicate))
            return HistoryFactWriteResult.RejectedConflict;
        var persisted = await PersistFinalizationIfRecordExistsAsync(finalization, cancellationToken).ConfigureAwait(false);
        // Storing the finalization may be the last fact the terminal write was waiting for, so a
        // terminal persist is attempted every time.
        var terminalResult = await TryPersistTerminalAsync(finalization.Identity.RecordId.Value, cancellationToken).ConfigureAwait(false);
        return MergeFactResults(persisted, terminalResult, duplicate);
    }
    public async ValueTask<HistoryFactWriteResult> RecordAttemptTerminalAsync(HistoryAttemptTerminal terminal, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(terminal);
        if (!TryGetAdmission(terminal.Identity, out var admitted)) return HistoryFactWriteResult.RejectedInvalidOperation;
        if (!TryStoreCanonical(_pendingTerminals, terminal.Identity.RecordId.Value, terminal, out var duplicate)) return HistoryFactWriteResult.RejectedConflict;
        var result = await TryPersistTerminalAsync(terminal.Identity.RecordId.Value, cancellationToken).ConfigureAwait(false);
        // A repeat of a stored terminal that persists reports AlreadyPersisted, so the caller can
        // tell it is a retry.
        return duplicate && result == HistoryFactWriteResult.Persisted ? HistoryFactWriteResult.AlreadyPersisted : result;
    }
    public ValueTask<HistoryFactWriteResult> RecordAttemptClosureAsync(HistoryAttemptClosure closure, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(closure);
        // Closure is not stored. Only the admission is checked.
        return ValueTask.FromResult(TryGetAdmission(closure.Identity, out _) ? HistoryFactWriteResult.Persisted : HistoryFactWriteResult.RejectedInvalidOperation);
    }
    public async ValueTask<HistoryFactWriteResult> RegisterDeliveryPendingAsync(HistoryDeliveryPending pending, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pending);
        if (!TryGetAdmission(pending.Metadata.Operation, out var admitted)) return HistoryFactWriteResult.RejectedInvalidOperation;
        var id = pending.Metadata.Operation.RecordId.Value;
        // Pending and result metadata for one delivery must match. A mismatch marks the record in
        // _conflictedDeliveries (used as a set, value 0) and rejects it.
        if (_deliveryResults.TryGetValue(id, out var result) && result.Metadata != pending.Metadata)
        {
            _conflictedDeliveries[id] = 0;
            return HistoryFactWriteResult.RejectedConflict;
        }
        if (!TryStoreCanonical(_pendingDeliveries, id, pending, out var duplicate)) { _conflictedDeliveries[id] = 0; return HistoryFactWriteResult.RejectedConflict; }
        var terminalResult = await TryPersistTerminalAsync(pending.Metadata.Operation.RecordId.Value, cancellationToken).ConfigureAwait(false);
        return duplicate && terminalResult == HistoryFactWriteResult.Persisted ? HistoryFactWriteResult.AlreadyPersisted : terminalResult;
    }
    public async ValueTask<HistoryFactWriteResult> RecordDeliveryResultAsync(HistoryDeliveryResultEnvelope result, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (!TryGetAdmission(result.Metadata.Operation, out var admitted)) return HistoryFactWriteResult.RejectedInvalidOperation;
        var id = result.Metadata.Operation.RecordId.Value;
        // This mirrors the check in RegisterDeliveryPendingAsync, so the rejection holds whichever
        // of the two arrives first.
        if (_pendingDeliveries.TryGetValue(id, out var pending) && pending.Metadata != result.Metadata)
        {
            _conflictedDeliveries[id] = 0;
            return HistoryFactWriteResult.RejectedConflict;
        }
        if (!TryStoreCanonical(_deliveryResults, id, result, out var duplicate)) { _conflictedDeliveries[id] = 0; return HistoryFactWriteResult.RejectedConflict; }
        var terminalResult = await TryPersistTerminalAsync(result.Metadata.Operation.RecordId.Value, cancellationToken).ConfigureAwait(false);
        return duplicate && terminalResult == HistoryFactWriteResult.Persisted ? HistoryFactWriteResult.AlreadyPersisted : terminalResult;
    }
    public ValueTask<HistoryFactWriteResult> CloseDeliveryObservationAsync(HistoryDeliveryClosure closure, CancellationToken cancellationToken)
        => ValueTask.FromResult(TryGetAdmission(closure.Metadata.Operation, out _) ? HistoryFactWriteResult.Persisted : HistoryFactWriteResult.RejectedInvalidOperation);
    public ValueTask<HistoryFactWriteResult> ExpireDeliveryObservationAsync(HistoryDeliveryMetadata metadata, CancellationToken cancellationToken)
        => new(ExpireDeliveryCoreAsync(metadata, cancellationToken));
    public async ValueTask<HistoryFactWriteResult> AbandonOperationAsync(HistoryOperationIdentity identity, HistoryOperationAbandonReason reason, CancellationToken cancellationToken)
    {
        if (!TryGetAdmission(identity, out var admitted)) return HistoryFactWriteResult.RejectedInvalidOperation;
        // Forgetting skips the deletion write and returns Persisted without a further status
        // check.
        if (reason == HistoryOperationAbandonReason.ForgetRequested) { await ForgetAdmittedOperationAsync(identity).ConfigureAwait(false); return HistoryFactWriteResult.Persisted; }
        if (reason != HistoryOperationAbandonReason.Timeout) return HistoryFactWriteResult.RejectedInvalidOperation;
        // Audio capture is stopped and read leases are revoked before the deletion target is
        // written, so no new bytes or reads race the deletion.
        await CloseActiveAudioWriterAsync(identity, cancellationToken).ConfigureAwait(false);
        RevokeAudioReadLeases(identity.RecordId.Value, null);
        // The fence keeps audio-read commits out while the deletion target is being upserted.
        await _audioReadCommitFence.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The deletion target carries the owner generation, creation time and admission
            // sequence. This lets later maintenance find the record by its watermark.
            var recorded = await EnqueueWriteAsync(HistoryWriterPriority.P0Lifecycle, async (connection, token) =>
            {
                await using var transaction = connection.BeginTransaction();
                await UpsertActiveDeletionTargetAsync(connection, transaction, new(identity.RecordId.Value, identity.OwnerGeneration, identity.UserId,
                    admitted.Admission.CreatedAtUtc, admitted.AdmissionSequence), _timeProvider.GetUtcNow(), token).ConfigureAwait(false);
                await transaction.CommitAsync(token).ConfigureAwait(false);
                return true;
            }, cancellationToken).ConfigureAwait(false);
            // If the write is refused, the in-memory state is kept, so the caller can retry with
            // the same admission.
            if (!recorded) return HistoryFactWriteResult.RejectedConflict;
        }
        finally { _audioReadCommitFence.Release(); }
        // In-memory facts are dropped only after the commit, so a failed write never loses them.
        _pendingFinalizations.TryRemove(identity.RecordId.Value, out _); _pendingTerminals.TryRemove(identity.RecordId.Value, out _);
        _pendingDeliveries.TryRemove(identity.RecordId.Value, out _); _deliveryResults.TryRemove(identity.RecordId.Value, out _);
        _conflictedDeliveries.TryRemove(identity.RecordId.Value, out _); _admittedOperations.TryRemove(identity.RecordId.Value, out _);
        // Maintenance is signalled so that the queued deletion target gets processed.
        SignalMaintenanceRequested();
        return HistoryFactWriteResult.Persisted;
    }
    async ValueTask<HistoryFactWriteResult> IHistoryRepository.AbandonAsync(HistoryOperationIdentity identity, HistoryAudioUnavailableReason reason,
        CancellationToken cancellationToken)
    {
        var result = await AbandonRepositoryCoreAsync(identity, reason, cancellationToken).ConfigureAwait(false);
        return result;
    }
    private async ValueTask<HistoryFactWriteResult> AbandonRepositoryCoreAsync(HistoryOperationIdentity identity,
        HistoryAudioUnavailableReason reason, CancellationToken cancellationToken)
    {
        // Unlike Timeout abandonment, this path writes nothing to the database. It closes the
        // audio writer, clears all six per-record maps, and always reports Persisted.
        await ((IHistoryAudioStore)this).AbandonAsync(identity, reason, cancellationToken).ConfigureAwait(false);
        _pendingFinalizations.TryRemove(identity.RecordId.Value, out _); _pendingTerminals.TryRemove(identity.RecordId.Value, out _);
        _pendingDeliveries.TryRemove(identity.RecordId.Value, out _); _deliveryResults.TryRemove(identity.RecordId.Value, out _);
        _conflictedDeliveries.TryRemove(identity.RecordId.Value, out _); _admittedOperations.TryRemove(identity.RecordId.Value, out _);
        return HistoryFactWriteResult.Persisted;
    }
    public async Task<HistoryPageResult> GetPageAsync(HistoryPageRequest request, CancellationToken cancellationToken)
    {
        // The public cursor value is passed through as a raw string. A missing cursor becomes
        // null, which asks for the first page.
        var result = await GetPageAsync(new HistoryStoragePageRequest(
            request.Account.UserId,
            request.Account.Generation,
            request.Query,
            request.PageSize,
            request.Cursor?.Value), cancellationToken).ConfigureAwait(false);
        return MapPageResult(result);
    }
    public async Task<HistoryDetailResult> GetDetailAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken)
        => await ReadDetailAsync(account, target.RecordId, target.ExpectedRowVersion, cancellationToken).ConfigureAwait(false);
    public Task<HistoryDetailResult> GetDetailByIdAsync(HistoryAccountScope account, HistoryRecordId recordId, CancellationToken cancellationToken)
        => ReadDetailAsync(account, recordId, expectedRowVersion: null, cancellationToken);
    public async Task<HistoryRetentionResult> GetRetentionPolicyAsync(HistoryAccountScope account, CancellationToken cancellationToken)
    {
        var policy = await GetAccountPolicyAsync(account.UserId, cancellationToken).ConfigureAwait(false);
        // A missing account is created only when storage is Normal. In ReadOnly or Unavailable
        // states, the read falls through to the unavailable result.
        if (policy is null && Capability == HistoryStorageCapability.Normal)
            policy = await EnsureAccountAsync(account.UserId, null, cancellationToken).ConfigureAwait(false);
        // A policy that is still null is reported with the current unavailability mapping, without
        // a policy or generation.
        return policy is null
            ? new(MapUnavailableReadResult(), null, null)
            : new(HistoryReadResultKind.Found, MapPolicy(policy.RetentionPolicy), policy.PolicyGeneration);
    }
}
