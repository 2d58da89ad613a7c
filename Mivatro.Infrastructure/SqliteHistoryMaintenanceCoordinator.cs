using System.Security.Cryptography;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>
/// Background upkeep of the history store: recovers recordings left unfinished by a crash, deletes
/// the files of due deletion jobs, applies retention sweeps and queues orphaned recording files. A
/// pass runs when the store asks for maintenance and at least every interval; only the instance that
/// claims the store's maintenance ownership runs passes.
/// </summary>
public sealed class SqliteHistoryMaintenanceCoordinator : IHistoryLifecycle, IAsyncDisposable
{
    private static readonly TimeSpan PassInterval = TimeSpan.FromMinutes(5);

    private readonly SqliteHistoryStore _store;
    private readonly TimeProvider _timeProvider;
    private readonly IHistoryIngressControl? _ingressControl;
    private readonly SqliteHistoryMaintenanceOptions _options;
    /// <summary>
    /// Its count never exceeds 1, so wakes raised while a pass runs collapse into one further pass.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly bool _owner;
    private readonly Task _loop;
    /// <summary>
    /// Never reset, so once the per-process cap is reached no more orphans are registered until
    /// restart.
    /// </summary>
    private int _orphanFilesSeen;

    public SqliteHistoryMaintenanceCoordinator(
        SqliteHistoryStore store,
        TimeProvider timeProvider,
        IHistoryIngressControl? ingressControl = null,
        SqliteHistoryMaintenanceOptions? options = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _ingressControl = ingressControl;
        _options = options ?? new SqliteHistoryMaintenanceOptions();
        // Only the instance that claims ownership runs passes; a non-owner has a completed loop
        // and never subscribes to wake requests.
        _owner = store.TryClaimMaintenanceOwner();
        if (!_owner)
        {
            _loop = Task.CompletedTask;
            return;
        }
        _store.MaintenanceRequested += Wake;
        _loop = Task.Run(RunLoopAsync);
    }

    private void Wake()
    {
        // A wake while one is already pending is dropped; the pending one covers it.
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task RunLoopAsync()
    {
        var token = _stop.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                await RunPassAsync(token).ConfigureAwait(false);
                // Waits for a wake or for PassInterval, whichever comes first; a pass runs either
                // way.
                await _wake.WaitAsync(PassInterval, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // A failed pass is retried on the next wake or interval.
                try { await Task.Delay(PassInterval, _timeProvider, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>One maintenance pass; storage that cannot be written is left alone.</summary>
    internal async Task RunPassAsync(CancellationToken cancellationToken)
    {
        // Checked only at the start of a pass.
        if (_store.Capability != HistoryStorageCapability.Available) return;
        var now = _timeProvider.GetUtcNow();
        // Unfinished recordings are settled before retention and deletion jobs act on them.
        await RecoverAsync(now, cancellationToken).ConfigureAwait(false);
        // Each step handles at most MaxItemsPerSlice items; the rest wait for a later pass.
        await _store.ScheduleDueRetentionSweepsAsync(now, _options.MaxItemsPerSlice, cancellationToken).ConfigureAwait(false);
        foreach (var jobKey in await _store.GetDueRetentionSweepKeysAsync(now, _options.MaxItemsPerSlice, cancellationToken).ConfigureAwait(false))
            await _store.ExpandRetentionSweepAsync(jobKey, _options.MaxItemsPerSlice, now, cancellationToken).ConfigureAwait(false);
        await DeleteDueFilesAsync(now, cancellationToken).ConfigureAwait(false);
        // The orphan scan runs after deletions, so files just deleted are not found again.
        await RegisterOrphansAsync(now, cancellationToken).ConfigureAwait(false);
        // The checkpoint comes last, after every write of the pass.
        await _store.CheckpointWalAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A recording whose file holds exactly its verified bytes is completed; any other is marked unavailable.</summary>
    private async Task RecoverAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        foreach (var candidate in await _store.GetRecoveryCandidatesAsync(_options.MaxItemsPerSlice, cancellationToken).ConfigureAwait(false))
        {
            // Recordings still being written are left for a later pass.
            if (_store.IsAudioWriterActive(candidate.AttemptId)) continue;
            var part = FullPath(SqliteHistoryStore.PartRelativePath(candidate.AttemptId));
            var ready = FullPath(SqliteHistoryStore.ReadyRelativePath(candidate.AttemptId));
            byte[]? hash = null;
            try
            {
                // Recovery needs a verified length of at least MinimumReadyAudioBytes and a .part
                // file at least that long; otherwise the recording is marked unavailable.
                if (candidate.VerifiedByteLength is >= HistoryStateMachine.MinimumReadyAudioBytes and var length && File.Exists(part) && new FileInfo(part).Length >= length)
                {
                    await using (var stream = new FileStream(part, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        // Bytes written after the last durable checkpoint were never confirmed, so they are cut off.
                        stream.SetLength(length);
                        // The stream is still at its start, so the hash covers exactly the kept
                        // length.
                        hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
                    }
                    // The file becomes ready only after it has been hashed.
                    File.Move(part, ready, overwrite: true);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A failure at any step, including the rename, marks the recording unavailable.
                hash = null;
            }
            if (hash is not null)
                await _store.CommitRecoveredReadyAsync(candidate, hash, now, cancellationToken).ConfigureAwait(false);
            else
                await _store.CommitRecoveryInvalidAsync(candidate, HistoryStorageAudioUnavailableReason.InterruptedInvalid, now, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task DeleteDueFilesAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        foreach (var job in await _store.GetDueDeletionJobsAsync(now, _options.MaxItemsPerSlice, cancellationToken).ConfigureAwait(false))
        {
            // A job with no target attempt is skipped and stays due.
            if (job.TargetAttemptId is not { } attemptId) continue;
            // An orphan job is checked again so a file referenced since registration is not
            // deleted; the job itself is not counted as a reference.
            if (job.Scope == HistoryStorageDeletionScope.OrphanAudio
                && !await _store.IsUnreferencedAudioAsync(attemptId, allowExistingOrphanJob: true, cancellationToken).ConfigureAwait(false))
                continue;
            if (await _store.GetDeletionTargetAsync(job, cancellationToken).ConfigureAwait(false) is null) continue;
            HistoryStorageDeletionFailureCode? failure = null;
            // Both the ready and the part file are deleted; a missing file does not make
            // File.Delete throw, so it counts as gone.
            foreach (var relativePath in new[] { SqliteHistoryStore.ReadyRelativePath(attemptId), SqliteHistoryStore.PartRelativePath(attemptId) })
            {
                try { File.Delete(FullPath(relativePath)); }
                catch (UnauthorizedAccessException) { failure = HistoryStorageDeletionFailureCode.AccessDenied; }
                catch (IOException) { failure ??= HistoryStorageDeletionFailureCode.IoFailure; }
            }
            if (failure is { } code)
            {
                // The job's row version is passed so a job changed since it was read is not
                // updated.
                await _store.RecordDeletionFailureAsync(job.JobKey, job.RowVersion, code, now, cancellationToken).ConfigureAwait(false);
                continue;
            }
            var completed = await _store.CompleteDeletionAsync(job.JobKey, job.RowVersion, fileAbsent: true, now, cancellationToken).ConfigureAwait(false);
            // The local deletion completes only when the store applied the completion of a
            // record-and-audio job.
            if (completed.Kind == HistoryStorageWriteResultKind.Applied && job.Scope == HistoryStorageDeletionScope.RecordAndAudio)
                _store.CompleteLocalDeletion(attemptId);
        }
    }

    /// <summary>Recording files no record, audio row or job refers to are queued for deletion after the grace period.</summary>
    private async Task RegisterOrphansAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var directory = Path.Combine(Path.GetDirectoryName(_store.DatabasePath) ?? string.Empty, "Recordings");
        if (!Directory.Exists(directory)) return;
        // Records with pending do-not-save suppressions are still in flight, so their files are
        // skipped.
        var inFlight = (_ingressControl?.GetPendingDoNotSaveSuppressions() ?? [])
            .SelectMany(suppression => suppression.ActiveTargets)
            .Select(target => target.Identity.RecordId.Value)
            .ToHashSet();
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            // Only files actually registered count toward the per-process cap.
            if (_orphanFilesSeen >= _options.MaxOrphanFilesPerProcess) return;
            var name = Path.GetFileName(file);
            // Only names of the form id.pcm.part or id.pcm are considered, and the id must be a
            // hyphenated GUID.
            var id = name.EndsWith(".pcm.part", StringComparison.Ordinal) ? name[..^".pcm.part".Length]
                : name.EndsWith(".pcm", StringComparison.Ordinal) ? name[..^".pcm".Length] : null;
            if (id is null || !Guid.TryParseExact(id, "D", out var attemptId) || inFlight.Contains(attemptId)) continue;
            if (!await _store.IsUnreferencedAudioAsync(attemptId, allowExistingOrphanJob: false, cancellationToken).ConfigureAwait(false)) continue;
            // The file is only queued here; it is deleted after the grace period if still
            // unreferenced.
            if (await _store.RegisterOrphanAudioAsync(attemptId, now, _options.EffectiveOrphanGracePeriod, cancellationToken).ConfigureAwait(false))
                _orphanFilesSeen++;
        }
    }

    private string FullPath(string relativePath) =>
        Path.Combine(Path.GetDirectoryName(_store.DatabasePath) ?? string.Empty, relativePath);

    /// <summary>Stops passes and waits for a running one to end.</summary>
    public async Task QuiesceAsync(CancellationToken cancellationToken = default)
    {
        // Stopping is one-way; a quiesced coordinator runs no further passes.
        if (!_stop.IsCancellationRequested) await _stop.CancelAsync().ConfigureAwait(false);
        try { await _loop.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
    }

    public async Task CleanupAsync(CancellationToken cancellationToken = default)
    {
        await QuiesceAsync(cancellationToken).ConfigureAwait(false);
        // A non-owner never subscribed or claimed ownership, so there is nothing to release.
        if (!_owner) return;
        _store.MaintenanceRequested -= Wake;
        _store.ReleaseMaintenanceOwner();
    }

    public async ValueTask DisposeAsync()
    {
        await CleanupAsync().ConfigureAwait(false);
        _stop.Dispose();
    }
}
