/*
 * Exports one stored PCM recording from the signed-in account's history as a WAV file at a path
 * the user picks. ExportAsync registers each call in a shared active count and idle completion,
 * then RunTrackedExportAsync runs ExecuteExportAsync. That method reads the record detail, takes
 * an audio read lease and checks it against the caller's target, then asks the dialog for a
 * destination. It streams the audio into a temporary file beside the destination behind a 44-byte
 * header while hashing it, and publishes under a commit permit by replace or move. QuiesceAsync,
 * CleanupAsync and DisposeAsync share _lifecycleSync, the count and _idleCompletion to refuse new
 * exports and wait for running ones, while most failures come back as HistoryCommandStatus values
 * rather than exceptions.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.IO;
using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>Exports one active-account PCM snapshot to single-user WAV.</summary>
internal sealed class WindowsHistoryWavExportCoordinator :
    IHistoryWavExportCoordinator,
    IHistoryLifecycle,
    IAsyncDisposable {
    /// <summary>
    /// Size of a RIFF/WAVE header with a 16-byte fmt chunk followed directly by the data chunk
    /// header, as laid out by CreatePcm16WavHeader.
    /// </summary>
    private const int WavHeaderLength = 44;
    /// <summary>
    /// Serves both as the copy chunk size in WriteVerifiedWavAsync and as the FileStream buffer
    /// size for the temporary and inspected files.
    /// </summary>
    private const int StreamBufferLength = 64 * 1024;
    /// <summary>
    /// RIFF chunk size is 36 + data length and must fit in a uint. For example, a data length of
    /// uint.MaxValue - 36 gives a chunk size of exactly uint.MaxValue; anything larger is rejected
    /// as ExportTooLarge before the dialog opens.
    /// </summary>
    private const long MaximumPcmByteLength = uint.MaxValue - 36L;
    private readonly IHistoryRepository _repository;
    private readonly IHistoryAudioStore _audioStore;
    private readonly IAuthenticationSessionService _authentication;
    private readonly IHistoryWavSaveFileDialog _saveFileDialog;
    /// <summary>
    /// Full path. Source audio must resolve inside it (IsManagedSourcePath) and the chosen
    /// destination must resolve outside it.
    /// </summary>
    private readonly string _managedHistoryRoot;
    /// <summary>
    /// Guards _idleCompletion, _activeExportCount, _quiescing and _disposed; none of them is read
    /// or written outside this lock.
    /// </summary>
    private readonly object _lifecycleSync = new();
    /// <summary>
    /// Linked into every export's token and cancelled by QuiesceAsync or DisposeAsync, so running
    /// exports stop at their next cancellation check.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Non-null only while _activeExportCount is above zero: created when the count goes from 0 to
    /// 1 and completed and cleared when it returns to 0.
    /// </summary>
    private TaskCompletionSource? _idleCompletion;
    private int _activeExportCount;
    /// <summary>
    /// Never cleared once set, so after the first quiesce every later ExportAsync returns Shutdown.
    /// </summary>
    private bool _quiescing;
    private bool _disposed;

    internal WindowsHistoryWavExportCoordinator(
        IHistoryRepository repository,
        IHistoryAudioStore audioStore,
        IAuthenticationSessionService authentication,
        IHistoryWavSaveFileDialog saveFileDialog,
        string managedHistoryRoot) {
        _repository = repository ??
            throw new ArgumentNullException(nameof(repository));
        _audioStore = audioStore ??
            throw new ArgumentNullException(nameof(audioStore));
        _authentication = authentication ??
            throw new ArgumentNullException(nameof(authentication));
        _saveFileDialog = saveFileDialog ??
            throw new ArgumentNullException(nameof(saveFileDialog));
        // The root must be non-blank and absolute; a relative root would make the inside/outside
        // checks depend on the process's current directory.
        ArgumentException.ThrowIfNullOrWhiteSpace(managedHistoryRoot);
        if (!Path.IsPathFullyQualified(managedHistoryRoot)) {
            throw new ArgumentException(
                "The managed History root must be an absolute path.",
                nameof(managedHistoryRoot));
        }

        // Normalized once here, so every IsPathWithin comparison works on full paths in the same
        // form.
        _managedHistoryRoot = Path.GetFullPath(managedHistoryRoot);
    }

    public Task<HistoryCommandResult> ExportAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken) {
        // Checked before registration, so an already cancelled call throws and never changes the
        // active count.
        cancellationToken.ThrowIfCancellationRequested();
        lock (_lifecycleSync) {
            if (_disposed || _quiescing) {
                // Refusal is reported as a completed Shutdown result instead of an exception.
                return Task.FromResult(Result(HistoryCommandStatus.Shutdown));
            }

            // With two overlapping exports the first raises the count to 1 and creates the
            // completion source, and the second raises it to 2 and shares it.
            // RunContinuationsAsynchronously keeps waiters from running inline when the last
            // export completes it.
            if (++_activeExportCount == 1) {
                _idleCompletion = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        // The count raised above is lowered only in the finally block of RunTrackedExportAsync, so
        // every registered call is paired with exactly one decrement.
        return RunTrackedExportAsync(account, target, cancellationToken);
    }

    public Task QuiesceAsync(CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        bool cancelActiveOperation;
        lock (_lifecycleSync) {
            // Only the first call cancels _shutdown; later calls find _quiescing already set and
            // do nothing. No waiting happens here; CleanupAsync does that.
            cancelActiveOperation = !_quiescing;
            _quiescing = true;
        }

        if (cancelActiveOperation) {
            // Cancelled outside the lock because Cancel runs registered token callbacks
            // synchronously on this thread.
            _shutdown.Cancel();
        }

        return Task.CompletedTask;
    }

    public async Task CleanupAsync(CancellationToken cancellationToken = default) {
        await QuiesceAsync(cancellationToken).ConfigureAwait(false);
        Task idleTask;
        lock (_lifecycleSync) {
            // Read under the lock after _quiescing is set, so no new export can raise the count
            // afterwards and the task taken here is the last idle task.
            idleTask = _activeExportCount == 0
                ? Task.CompletedTask
                : _idleCompletion!.Task;
        }

        // The caller's token only abandons this wait; running exports keep going until _shutdown
        // cancellation reaches them.
        await idleTask.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync() {
        Task idleTask;
        lock (_lifecycleSync) {
            // A second DisposeAsync returns at once, so _shutdown is disposed only once.
            if (_disposed) {
                return;
            }

            _disposed = true;
            _quiescing = true;
            idleTask = _activeExportCount == 0
                ? Task.CompletedTask
                : _idleCompletion!.Task;
        }

        // Cancel first, then wait without a time limit for running exports, and dispose _shutdown
        // only after no export still has a linked token source built on it.
        _shutdown.Cancel();
        await idleTask.ConfigureAwait(false);
        _shutdown.Dispose();
    }

    private async Task<HistoryCommandResult> RunTrackedExportAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken) {
        try {
            return await ExecuteExportAsync(
                account,
                target,
                cancellationToken).ConfigureAwait(false);
        }
        finally {
            // Runs even when ExecuteExportAsync throws, for example the ArgumentException from
            // NormalizeDestination, so the count cannot stay raised.
            TaskCompletionSource? idleCompletion = null;
            lock (_lifecycleSync) {
                if (--_activeExportCount == 0) {
                    idleCompletion = _idleCompletion;
                    _idleCompletion = null;
                }
            }

            // Completed outside the lock; a CleanupAsync or DisposeAsync waiter then resumes on
            // another thread.
            idleCompletion?.TrySetResult();
        }
    }

    private async Task<HistoryCommandResult> ExecuteExportAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        CancellationToken cancellationToken) {
        // Early account check: a signed-out or switched account returns AccountChanged before any
        // repository call.
        var matchingAccount = GetMatchingAccount(account);
        if (matchingAccount is null) {
            return Result(HistoryCommandStatus.AccountChanged);
        }

        // Combines the caller's cancel, the account binding's lifetime and shutdown.
        // CancellationStatus later works out which source fired.
        using var combinedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            matchingAccount.LifetimeCancellation,
            _shutdown.Token);
        // Declared outside the try so the outer finally can delete a leftover temporary file and
        // dispose the lease on every exit.
        IHistoryAudioReadLease? lease = null;
        string? temporaryPath = null;
        try {
            var detail = await _repository.GetDetailAsync(
                account,
                target,
                combinedCancellation.Token).ConfigureAwait(false);
            // The detail acts only as a gate here; none of its content is used later in the
            // export.
            if (detail.Kind != HistoryReadResultKind.Success || detail.Detail is null) {
                return Result(MapDetailStatus(detail.Kind));
            }

            var leaseResult = await _repository.AcquireAudioReadLeaseAsync(
                account,
                target,
                HistoryAudioReadPurpose.UserExport,
                combinedCancellation.Token).ConfigureAwait(false);
            if (leaseResult.Status != HistoryAudioReadLeaseStatus.Success ||
                leaseResult.Lease is null) {
                return Result(MapLeaseStatus(leaseResult.Status));
            }

            lease = leaseResult.Lease;
            var audio = lease.Audio;
            // Adds lease revocation for the dialog, file I/O and publish steps.
            // MarkAudioUnavailableAsync calls keep the narrower combinedCancellation, so a revoked
            // lease does not cancel marking.
            using var operationCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(
                    combinedCancellation.Token,
                    lease.Revocation);
            var operationToken = operationCancellation.Token;
            // The lease must match the caller's exact account, purpose, record and row version. A
            // record edited since the caller read it gives RecordChanged instead of exporting different
            // audio.
            if (lease.Account != account ||
                lease.Purpose != HistoryAudioReadPurpose.UserExport ||
                audio.RecordId != target.RecordId ||
                audio.RecordRowVersion != target.ExpectedRowVersion) {
                return Result(HistoryCommandStatus.RecordChanged);
            }
            // A wrong format, or a relative path that resolves outside the managed root, is
            // recorded against the lease as ContainerInvalid.
            if (audio.Format != HistoryAudioFormat.PcmS16Le16000MonoV1 ||
                !IsManagedSourcePath(audio.RelativePath)) {
                return await MarkAudioUnavailableAsync(
                    lease,
                    HistoryAudioUnavailableReason.ContainerInvalid,
                    combinedCancellation.Token).ConfigureAwait(false);
            }
            // Checked before the dialog so the user is never asked for a destination that
            // CreatePcm16WavHeader could not describe.
            if (audio.VerifiedByteLength > MaximumPcmByteLength) {
                return Result(HistoryCommandStatus.ExportTooLarge);
            }

            // For example, a source path of "rec/clip-download.pcm" suggests "clip.wav".
            var suggestedFileName = SuggestedFileName(audio.RelativePath);
            var selectedDestination =
                await _saveFileDialog.SelectDestinationAsync(
                    suggestedFileName,
                    operationToken).ConfigureAwait(false);
            if (selectedDestination is null) {
                return Result(HistoryCommandStatus.Cancelled);
            }

            // The dialog can wait on the user for a long time, so cancellation and the account are
            // checked again afterwards.
            operationToken.ThrowIfCancellationRequested();
            if (GetMatchingAccount(account) is null) {
                return Result(HistoryCommandStatus.AccountChanged);
            }

            var destinationPath = NormalizeDestination(selectedDestination);
            // The destination may not lie inside the managed History store. It reports Rejected
            // without explaining the refusal.
            if (IsPathWithin(_managedHistoryRoot, destinationPath)) {
                return Result(HistoryCommandStatus.Rejected);
            }

            // NormalizeDestination has already required a file name. This IOException, like other
            // I/O failures, is caught below and reported as Unavailable.
            var directory = Path.GetDirectoryName(destinationPath);
            if (directory is null) {
                throw new IOException("The WAV destination has no parent directory.");
            }

            // Hashes the existing destination before any writing; it is compared with a second
            // snapshot just before publishing to detect another writer.
            var destinationBefore = await CaptureDestinationSnapshotAsync(
                destinationPath,
                operationToken).ConfigureAwait(false);
            var audioReader = await _audioStore.OpenReadAsync(
                audio,
                operationToken).ConfigureAwait(false);
            if (audioReader.Status is not HistoryAudioOpenReadStatus.Success ||
                audioReader.Reader is null) {
                // A store that cannot be reached is recorded against the lease as
                // StoreUnavailable.
                if (audioReader.Status is HistoryAudioOpenReadStatus.Unavailable) {
                    return await MarkAudioUnavailableAsync(
                        lease,
                        HistoryAudioUnavailableReason.StoreUnavailable,
                        combinedCancellation.Token).ConfigureAwait(false);
                }

                // A rejected open, or a Success status with no reader, is recorded against the
                // lease as ContainerInvalid.
                if (audioReader.Status is HistoryAudioOpenReadStatus.Rejected ||
                    audioReader.Status is HistoryAudioOpenReadStatus.Success) {
                    return await MarkAudioUnavailableAsync(
                        lease,
                        HistoryAudioUnavailableReason.ContainerInvalid,
                        combinedCancellation.Token).ConfigureAwait(false);
                }

                // Any remaining status goes through MapOpenStatus, which gives RecordChanged for
                // every status that reaches it.
                return Result(MapOpenStatus(audioReader.Status));
            }

            // Placed in the destination's own directory so the final Replace or Move stays on one
            // volume. A destination of C:\Out\take.wav gives a name such as C:\Out\.take.wav.<32
            // hex digits>.tmp.
            temporaryPath = Path.Combine(
                directory,
                $".{Path.GetFileName(destinationPath)}.{Guid.NewGuid():N}.tmp");
            try {
                // Both streams are disposed before the publish step, so the temporary file is
                // closed when it is renamed.
                await using (var oggReader = audioReader.Reader)
                await using (var wavOutput = OpenTemporaryFile(temporaryPath)) {
                    await WriteVerifiedWavAsync(
                        wavOutput,
                        oggReader,
                        audio,
                        operationToken).ConfigureAwait(false);
                    // FlushAsync pushes buffered bytes to the OS; Flush(flushToDisk: true) then
                    // asks the OS to write them to the storage device before the file is renamed
                    // into place.
                    await wavOutput.FlushAsync(operationToken).ConfigureAwait(false);
                    wavOutput.Flush(flushToDisk: true);
                }
            }
            catch (WavIntegrityException exception) {
                return await MarkAudioUnavailableAsync(
                    lease,
                    exception.Reason,
                    combinedCancellation.Token).ConfigureAwait(false);
            }

            // Writing can take long, so cancellation and the account are checked again before the
            // permit is requested.
            operationToken.ThrowIfCancellationRequested();
            if (GetMatchingAccount(account) is null) {
                return Result(HistoryCommandStatus.AccountChanged);
            }

            // The commit permit is requested only after the WAV is fully written and is held just
            // for the final checks and the publish.
            var permit = await lease.AcquireCommitPermitAsync(
                operationToken).ConfigureAwait(false);
            if (permit.Status != HistoryAudioReadCommitPermitStatus.Success ||
                permit.Permit is null) {
                return Result(MapPermitStatus(permit.Status));
            }

            HistoryCommandResult publishResult;
            try {
                operationToken.ThrowIfCancellationRequested();
                if (GetMatchingAccount(account) is null) {
                    publishResult = Result(HistoryCommandStatus.AccountChanged);
                    return publishResult;
                }

                var destinationBeforePublish =
                    await CaptureDestinationSnapshotAsync(
                        destinationPath,
                        operationToken).ConfigureAwait(false);
                // Matches compares existence and, for an existing file, length, last write time
                // and content hash. Any difference returns Unavailable and leaves the
                // destination untouched.
                if (!destinationBefore.Matches(destinationBeforePublish)) {
                    publishResult = Result(HistoryCommandStatus.Unavailable);
                }
                else {
                    PublishAtomically(
                        temporaryPath,
                        destinationPath,
                        destinationBefore.Exists);
                    // The temporary file is now the destination, so the outer finally must not try
                    // to delete it.
                    temporaryPath = null;
                    publishResult = Result(HistoryCommandStatus.Completed);
                }
            }
            finally {
                // The permit is released on every path, including the early AccountChanged return,
                // before the lease is disposed in the outer finally.
                await permit.Permit.DisposeAsync();
            }

            return publishResult;
        }
        catch (OperationCanceledException) {
            // Covers cancellation from any linked source, including a cancel thrown by the dialog
            // or I/O calls.
            return Result(CancellationStatus(account, lease, cancellationToken));
        }
        catch (Exception exception) when (exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is System.Security.SecurityException) {
            // I/O, access and security failures become Unavailable; the outer finally still
            // deletes the temporary file and disposes the lease.
            return Result(HistoryCommandStatus.Unavailable);
        }
        finally {
            if (temporaryPath is not null) {
                // TryDelete ignores I/O errors, so a failed cleanup never replaces the result
                // already chosen.
                TryDelete(temporaryPath);
            }

            if (lease is not null) {
                // The lease is disposed last, after the temporary file is gone.
                await lease.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Only the listed repository statuses are passed through. Every other status, including
    /// success, reports Unavailable, because the export itself did not produce a file.
    /// </summary>
    private async Task<HistoryCommandResult> MarkAudioUnavailableAsync(
        IHistoryAudioReadLease lease,
        HistoryAudioUnavailableReason reason,
        CancellationToken cancellationToken) {
        // Passes the lease id rather than the target, with the caller's combined token.
        var marked = await _repository.MarkAudioUnavailableAsync(
            lease.LeaseId,
            reason,
            cancellationToken).ConfigureAwait(false);
        return marked.Status switch {
            HistoryCommandStatus.ReadOnly => marked,
            HistoryCommandStatus.AccountChanged => marked,
            HistoryCommandStatus.RecordChanged => marked,
            HistoryCommandStatus.Shutdown => marked,
            _ => Result(HistoryCommandStatus.Unavailable)
        };
    }

    private static async Task WriteVerifiedWavAsync(
        FileStream output,
        IHistoryAudioReader reader,
        HistoryAudioReadDescriptor audio,
        CancellationToken cancellationToken) {
        // The declared length comes from the descriptor, not from the reader, so the header is
        // written before any audio is read.
        var header = CreatePcm16WavHeader(audio.VerifiedByteLength);
        await output.WriteAsync(header, cancellationToken).ConfigureAwait(false);

        var buffer = new byte[StreamBufferLength];
        var remainingBytes = audio.VerifiedByteLength;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        while (remainingBytes > 0) {
            // Each read asks for at most 64 KiB. For 100,000 verified bytes and full reads, that
            // is 65,536 bytes and then 34,464.
            var count = (int)Math.Min(buffer.Length, remainingBytes);
            var read = await reader.ReadAsync(
                buffer.AsMemory(0, count),
                cancellationToken).ConfigureAwait(false);
            // Zero bytes before the verified length is reached means the source is shorter than
            // recorded.
            if (read == 0) {
                throw new WavIntegrityException(
                    HistoryAudioUnavailableReason.TerminalReadFailure);
            }

            // Only the PCM bytes are hashed, never the header, so the digest can be compared with
            // ContentSha256.
            hash.AppendData(buffer, offset: 0, count: read);
            await output.WriteAsync(
                buffer.AsMemory(0, read),
                cancellationToken).ConfigureAwait(false);
            remainingBytes -= read;
        }

        // One more read must return zero; a source longer than the verified length fails the same
        // way as a short one.
        var extraByte = await reader.ReadAsync(
            buffer.AsMemory(0, 1),
            cancellationToken).ConfigureAwait(false);
        if (extraByte != 0) {
            throw new WavIntegrityException(
                HistoryAudioUnavailableReason.TerminalReadFailure);
        }
        // The temporary file already holds all the data at this point; on mismatch the caller
        // marks the audio and the outer finally deletes the file.
        if (!CryptographicOperations.FixedTimeEquals(
            hash.GetHashAndReset(),
            audio.ContentSha256.Span)) {
            throw new WavIntegrityException(
                HistoryAudioUnavailableReason.HashMismatch);
        }
    }

    /// <summary>
    /// Builds a PCM, mono, 16,000 Hz, 16-bit header: fmt size 16, format 1, 1 channel, block align
    /// 2, bits 16. For 32,000 PCM bytes the RIFF size is 32,036 and the data size is 32,000.
    /// </summary>
    private static byte[] CreatePcm16WavHeader(long pcmByteLength) {
        var header = new byte[WavHeaderLength];
        "RIFF"u8.CopyTo(header);
        // The checked cast throws OverflowException beyond uint.MaxValue; ExecuteExportAsync's
        // MaximumPcmByteLength check keeps callers below that.
        BinaryPrimitives.WriteUInt32LittleEndian(
            header.AsSpan(4),
            checked((uint)(36L + pcmByteLength)));
        "WAVE"u8.CopyTo(header.AsSpan(8));
        "fmt "u8.CopyTo(header.AsSpan(12));
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(22), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(24), 16_000);
        // The byte-rate field takes VoiceAttemptOptions.CanonicalAudioBytesPerSecond as given
        // rather than computing it from sample rate and block align.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(28), VoiceAttemptOptions.CanonicalAudioBytesPerSecond);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(32), 2);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(34), 16);
        "data"u8.CopyTo(header.AsSpan(36));
        BinaryPrimitives.WriteUInt32LittleEndian(
            header.AsSpan(40),
            checked((uint)pcmByteLength));
        return header;
    }

    /// <summary>
    /// CreateNew fails with IOException if the name already exists instead of overwriting it, and
    /// FileShare.None keeps other openers out while writing.
    /// </summary>
    private static FileStream OpenTemporaryFile(string path) => new(
        path,
        new FileStreamOptions {
            Access = FileAccess.Write,
            BufferSize = StreamBufferLength,
            Mode = FileMode.CreateNew,
            Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
            Share = FileShare.None
        });

    /// <summary>
    /// Reads and hashes the whole existing file. A change in length or last write time during
    /// hashing throws IOException, which ExecuteExportAsync reports as Unavailable.
    /// </summary>
    private static async Task<DestinationSnapshot> CaptureDestinationSnapshotAsync(
        string path,
        CancellationToken cancellationToken) {
        try {
            await using var stream = new FileStream(
                path,
                new FileStreamOptions {
                    Access = FileAccess.Read,
                    BufferSize = StreamBufferLength,
                    Mode = FileMode.Open,
                    Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
                    Share = FileShare.Read
                });
            var lengthBefore = stream.Length;
            var lastWriteBefore = File.GetLastWriteTimeUtc(path);
            var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            if (stream.Length != lengthBefore ||
                File.GetLastWriteTimeUtc(path) != lastWriteBefore) {
                throw new IOException("The WAV destination changed while it was inspected.");
            }

            return new DestinationSnapshot(
                Exists: true,
                Length: lengthBefore,
                LastWriteUtc: lastWriteBefore,
                ContentHash: hash);
        }
        catch (FileNotFoundException) {
            // Only a missing file counts as absent; a missing directory throws
            // DirectoryNotFoundException, an IOException that the caller reports as Unavailable.
            return DestinationSnapshot.Missing;
        }
    }

    /// <summary>
    /// An existing destination is swapped in with File.Replace and no backup is kept. Otherwise
    /// Move uses overwrite: false, so a file created after the last snapshot makes the move throw
    /// instead of being overwritten.
    /// </summary>
    private static void PublishAtomically(
        string temporaryPath,
        string destinationPath,
        bool destinationExisted) {
        if (destinationExisted) {
            File.Replace(temporaryPath, destinationPath, destinationBackupFileName: null);
        }
        else {
            File.Move(temporaryPath, destinationPath, overwrite: false);
        }
    }

    /// <summary>
    /// Rejects relative paths and paths ending in a separator with IOException, which becomes
    /// Unavailable. A blank path throws ArgumentException, which ExecuteExportAsync does not catch.
    /// </summary>
    private static string NormalizeDestination(string path) {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!Path.IsPathFullyQualified(path) || string.IsNullOrEmpty(Path.GetFileName(path))) {
            throw new IOException("The WAV destination must be an absolute file path.");
        }

        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Path.Combine returns relativePath itself when it is rooted, so an absolute path outside the
    /// root fails the check, as does "..\other\a.pcm". Malformed paths return false instead of
    /// throwing.
    /// </summary>
    private bool IsManagedSourcePath(string relativePath) {
        try {
            var combined = Path.GetFullPath(Path.Combine(_managedHistoryRoot, relativePath));
            return IsPathWithin(_managedHistoryRoot, combined);
        }
        catch (Exception exception) when (exception is ArgumentException ||
            exception is IOException ||
            exception is NotSupportedException) {
            return false;
        }
    }

    /// <summary>
    /// With root C:\H, the candidate C:\H gives "." and C:\H\a\b gives "a\b", both inside. C:\Other
    /// gives "..\Other" and D:\x comes back fully qualified, both outside.
    /// </summary>
    private static bool IsPathWithin(string rootPath, string candidatePath) {
        var relative = Path.GetRelativePath(rootPath, candidatePath);
        return relative is "." ||
            (!Path.IsPathFullyQualified(relative) &&
            relative is not ".." &&
            !relative.StartsWith(
                $"..{Path.DirectorySeparatorChar}",
                StringComparison.Ordinal) &&
            !relative.StartsWith(
                $"..{Path.AltDirectorySeparatorChar}",
                StringComparison.Ordinal));
    }

    /// <summary>
    /// Every "-download" occurrence and every character invalid in file names is removed, then the
    /// name is trimmed.
    /// </summary>
    private static string SuggestedFileName(string relativePath) {
        var baseName = Path
            .GetFileNameWithoutExtension(relativePath)
            .Replace("-download", string.Empty, StringComparison.Ordinal);
        foreach (var invalidCharacter in Path.GetInvalidFileNameChars()) {
            baseName = baseName.Replace(
                invalidCharacter.ToString(),
                string.Empty,
                StringComparison.Ordinal);
        }

        baseName = baseName.Trim();
        // An empty result falls back to a fixed default name.
        return string.IsNullOrEmpty(baseName) ? "Mivatro Recording.wav" : baseName + ".wav";
    }

    /// <summary>
    /// Both the session snapshot's epoch and the authenticated account's epoch must equal the
    /// scope's generation, and user ids must match ordinally; any mismatch or signed-out state
    /// gives null.
    /// </summary>
    private AuthenticationAccountBinding? GetMatchingAccount(HistoryAccountScope account) {
        var snapshot = _authentication.CurrentAccount;
        var authenticated = snapshot.AuthenticatedAccount;
        if (authenticated is null ||
            snapshot.AccountEpoch != account.Generation ||
            authenticated.AccountEpoch != account.Generation ||
            !StringComparer.Ordinal.Equals(authenticated.UserId, account.UserId)) {
            return null;
        }

        return authenticated;
    }

    /// <summary>
    /// Causes are checked in priority order: shutdown, then account change, then lease revocation,
    /// then the caller's own cancel. A cancellation with none of these set is reported as
    /// Unavailable.
    /// </summary>
    private HistoryCommandStatus CancellationStatus(
        HistoryAccountScope account,
        IHistoryAudioReadLease? lease,
        CancellationToken callerCancellation) {
        if (_shutdown.IsCancellationRequested) {
            return HistoryCommandStatus.Shutdown;
        }
        if (GetMatchingAccount(account) is null) {
            return HistoryCommandStatus.AccountChanged;
        }
        if (lease?.Revocation.IsCancellationRequested == true) {
            return HistoryCommandStatus.RecordChanged;
        }

        return callerCancellation.IsCancellationRequested
            ? HistoryCommandStatus.Cancelled
            : HistoryCommandStatus.Unavailable;
    }

    /// <summary>
    /// Detail kinds other than the three listed, for example any not-found kind, map to Rejected.
    /// </summary>
    private static HistoryCommandStatus MapDetailStatus(HistoryReadResultKind status) =>
        status switch {
            HistoryReadResultKind.ReadOnly =>
                HistoryCommandStatus.ReadOnly,
            HistoryReadResultKind.AccountChanged => HistoryCommandStatus.AccountChanged,
            HistoryReadResultKind.Unavailable =>
                HistoryCommandStatus.Unavailable,
            _ => HistoryCommandStatus.Rejected
        };

    private static HistoryCommandStatus MapLeaseStatus(
        HistoryAudioReadLeaseStatus status) =>
        status switch {
            HistoryAudioReadLeaseStatus.ReadOnly =>
                HistoryCommandStatus.ReadOnly,
            HistoryAudioReadLeaseStatus.AccountChanged => HistoryCommandStatus.AccountChanged,
            HistoryAudioReadLeaseStatus.Unavailable =>
                HistoryCommandStatus.Unavailable,
            _ => HistoryCommandStatus.Rejected
        };

    /// <summary>
    /// Reached only for statuses other than Success, Unavailable and Rejected, so in practice it
    /// returns RecordChanged.
    /// </summary>
    private static HistoryCommandStatus MapOpenStatus(
        HistoryAudioOpenReadStatus status) =>
        status switch {
            HistoryAudioOpenReadStatus.Unavailable => HistoryCommandStatus.Unavailable,
            _ => HistoryCommandStatus.RecordChanged
        };

    /// <summary>
    /// Any permit status not listed, such as a revoked lease, maps to RecordChanged.
    /// </summary>
    private static HistoryCommandStatus MapPermitStatus(
        HistoryAudioReadCommitPermitStatus status) =>
        status switch {
            HistoryAudioReadCommitPermitStatus.AccountChanged => HistoryCommandStatus.AccountChanged,
            HistoryAudioReadCommitPermitStatus.ReadOnly =>
                HistoryCommandStatus.ReadOnly,
            HistoryAudioReadCommitPermitStatus.Unavailable =>
                HistoryCommandStatus.Unavailable,
            _ => HistoryCommandStatus.RecordChanged
        };

    private static HistoryCommandResult Result(HistoryCommandStatus status) =>
        new(status);

    /// <summary>
    /// File.Delete does not throw for a file that is already gone, and I/O, access and security
    /// errors are swallowed so cleanup never masks the export result.
    /// </summary>
    private static void TryDelete(string path) {
        try {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is System.Security.SecurityException) {
        }
    }

    /// <summary>
    /// Carries the reason out of WriteVerifiedWavAsync to the catch in ExecuteExportAsync, which
    /// records it against the lease.
    /// </summary>
    private sealed class WavIntegrityException(HistoryAudioUnavailableReason reason)
        : Exception {
        internal HistoryAudioUnavailableReason Reason { get; } = reason;
    }

    /// <summary>
    /// Captures existence, length, last write time and SHA-256 of the destination for the
    /// before/after comparison in ExecuteExportAsync.
    /// </summary>
    private sealed record DestinationSnapshot(
        bool Exists,
        long Length,
        DateTime LastWriteUtc,
        byte[] ContentHash) {
        /// <summary>
        /// Its other fields are ignored by Matches, because an absent snapshot is compared on
        /// Exists alone.
        /// </summary>
        internal static DestinationSnapshot Missing { get; } = new(
            Exists: false,
            Length: 0,
            LastWriteUtc: default,
            ContentHash: Array.Empty<byte>());

        /// <summary>
        /// Two absent snapshots match, and an absent snapshot never matches an existing one; two
        /// existing snapshots are compared field by field.
        /// </summary>
        internal bool Matches(DestinationSnapshot other) => Exists == other.Exists &&
            (!Exists ||
                (Length == other.Length &&
                    LastWriteUtc == other.LastWriteUtc &&
                    CryptographicOperations.FixedTimeEquals(
                        ContentHash,
                        other.ContentHash)));
    }
}
