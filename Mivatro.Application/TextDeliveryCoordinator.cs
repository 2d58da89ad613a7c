/*
 * Delivers finalized voice text by capturing a target, pasting through a temporary clipboard
 * lease, checking the paste, and copying the canonical text to the clipboard when the target path
 * cannot be used. TryPublish validates each commit, keys it with an HMAC fingerprint over a random
 * per-instance key to tell duplicates from conflicts, and hands it through a one-slot channel to a
 * single background worker, which runs one Operation at a time. CopyToClipboardFallbackAsync runs
 * a copy-only path outside the worker and allows one FallbackFlight at a time, which identical
 * callers join. Both paths share, under _sync, the last accepted identity, the last fingerprint
 * and result, and the highest accepted delivery generation, and settle through FanOut or
 * FanOutAbandoned to the presentation, observer, reporter, diagnostics and learning sinks.
 * Quiesce, cleanup and dispose first close side-effect admission, then wait for the active
 * operation and fallback before platform cleanup.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace Mivatro.Application;

/// <summary>
/// Public members may be called from any thread: shared fields are read and written under _sync,
/// while platform calls and sink notifications run outside the lock.
/// </summary>
public sealed class TextDeliveryCoordinator : IVoiceFinalTextPublisher, IVoiceFinalTextClipboardFallback, ITextDeliveryLifecycle, ITextDeliveryRootLifecycle, IAsyncDisposable
{
    private readonly ITextDeliveryPlatform _platform;
    private readonly IVoiceDeliveryPresentationSink _presentation;
    private readonly ITextDeliveryResultReporter _resultReporter;
    private readonly ITextDeliveryResultObserver _resultObserver;
    private readonly ITextDeliveryLearningAdmissionSink _learningAdmissionSink;
    private readonly ITextDeliveryDiagnostics _diagnostics;
    private readonly TextDeliveryOptions _options;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Holds at most one operation. TryPublish writes with TryWrite only while no operation is
    /// active, so a write is never left waiting; DisposeAsync completes the writer, which ends the
    /// worker loop.
    /// </summary>
    private readonly Channel<Operation> _operations;
    /// <summary>
    /// Single reader of the channel, started in the constructor and awaited by DisposeCoreAsync
    /// once the writer is completed.
    /// </summary>
    private readonly Task _worker;
    private readonly object _sync = new();
    /// <summary>
    /// Cancelled only during disposal; it limits ReleaseOperationAsync and is linked into the
    /// post-deadline recovery copy.
    /// </summary>
    private readonly CancellationTokenSource _disposeCancellation = new();
    /// <summary>
    /// Shared by every operation and cancelled once by CloseSideEffectAdmission; it is never
    /// replaced, so side effects stay blocked after the first quiesce, cleanup or dispose.
    /// </summary>
    private readonly CancellationTokenSource _sideEffectLifetime = new();
    /// <summary>
    /// Per-instance HMAC key, so fingerprints can only be compared within this coordinator; it is
    /// zeroed at the end of disposal.
    /// </summary>
    private readonly byte[] _commitFingerprintKey = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// The operation between acceptance and the worker's finally block; while it is set, TryPublish
    /// accepts nothing new.
    /// </summary>
    private Operation? _active;
    /// <summary>
    /// Identity claimed most recently by TryPublish or the clipboard fallback; a repeat of it is
    /// checked against _lastCommitFingerprint rather than the generation order.
    /// </summary>
    private TextDeliveryIdentity? _lastAcceptedIdentity;
    /// <summary>
    /// Cleared while an operation owns its fingerprint and set again when that operation settles,
    /// so duplicate checks for a settled identity can compare payloads. The clipboard fallback and
    /// the quiescing empty path set it right away.
    /// </summary>
    private byte[]? _lastCommitFingerprint;
    private TextDeliveryResult? _lastResult;
    /// <summary>
    /// Rises with each admission; a commit whose delivery generation is at or below it is rejected
    /// as stale. Example: after generation 7 is accepted, a new identity carrying generation 7 or 5
    /// is refused.
    /// </summary>
    private long _highestDeliveryGeneration;
    private long _mainGeneration;
    private bool _mainActive;
    /// <summary>
    /// Volatile because CanPerformSideEffect reads it outside the lock while the worker runs.
    /// </summary>
    private volatile bool _quiescing;
    /// <summary>
    /// Set only when admission is closed with platformQuiescing true; unlike _quiescing, it also
    /// refuses new clipboard fallback flights.
    /// </summary>
    private bool _platformQuiescing;
    private bool _disposed;
    /// <summary>
    /// These three tasks are created once and shared, so repeated QuiesceAsync, CleanupAsync or
    /// DisposeAsync calls await the same work.
    /// </summary>
    private Task? _cleanupTask;
    private Task? _disposeTask;
    private Task? _quiesceTask;
    /// <summary>
    /// The single clipboard fallback in progress; a second caller either joins it with an identical
    /// commit or is rejected.
    /// </summary>
    private FallbackFlight? _fallbackFlight;
    /// <summary>
    /// Replaced by each SetMainState change; each operation keeps the token that was current when
    /// it was accepted.
    /// </summary>
    private CancellationTokenSource _mainLifetime = new();

    public TextDeliveryCoordinator(
        ITextDeliveryPlatform platform,
        IVoiceDeliveryPresentationSink presentation,
        ITextDeliveryResultReporter resultReporter,
        ITextDeliveryResultObserver resultObserver,
        TextDeliveryOptions options,
        TimeProvider timeProvider,
        ITextDeliveryLearningAdmissionSink? learningAdmissionSink = null,
        ITextDeliveryDiagnostics? diagnostics = null)
    {
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
        _presentation = presentation ?? throw new ArgumentNullException(nameof(presentation));
        _resultReporter = resultReporter ?? throw new ArgumentNullException(nameof(resultReporter));
        _resultObserver = resultObserver ?? throw new ArgumentNullException(nameof(resultObserver));
        _learningAdmissionSink = learningAdmissionSink ?? new NullTextDeliveryLearningAdmissionSink();
        _diagnostics = diagnostics ?? new NullTextDeliveryDiagnostics();
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        // Starts cancelled, so any commit accepted before SetMainState reports an active main
        // state gets a cancelled token and MainWasActive false. Its worker result is then
        // CopyFailed without a copy, which normalization turns into an abandoned settlement.
        _mainLifetime.Cancel();
        // Capacity one with a single reader matches the one-active-operation rule. Turning off
        // synchronous continuations keeps TryWrite, which is called under _sync, from running the
        // worker inline while the lock is held.
        _operations = Channel.CreateBounded<Operation>(new BoundedChannelOptions(1)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false
        });
        // Task.Run starts the loop on the thread pool rather than on the constructing thread.
        _worker = Task.Run(RunWorkerAsync);
    }

    public TextDeliveryResult? LastResult
    {
        get
        {
            // Read under the lock because the worker and the fallback path write the result from
            // other threads.
            lock (_sync)
            {
                return _lastResult;
            }
        }
    }

    /// <summary>
    /// Returns true when the commit is accepted or is an exact duplicate of the active or last
    /// accepted commit. It returns false for invalid, stale, conflicting or quiescing non-empty
    /// commits, after disposal, and when the channel refuses the write. Sinks are notified only
    /// after the lock is released.
    /// </summary>
    public bool TryPublish(VoiceFinalTextCommit commit)
    {
        ArgumentNullException.ThrowIfNull(commit);
        // Validation needs no shared state, so it runs before the lock is taken; an invalid commit
        // is refused without touching any field.
        if (!TryValidateCommit(commit, out var identity))
        {
            return false;
        }

        // These locals carry decisions out of the lock, so sink callbacks never run while _sync is
        // held.
        TextDeliveryResult? emptyResult = null;
        Operation? accepted = null;
        TextDeliveryObservationMetadata observationMetadata = default;
        lock (_sync)
        {
            if (_disposed)
            {
                return false;
            }

            // The fingerprint must be zeroed on every rejection below, or else handed to the new
            // Operation, which then owns the buffer.
            var fingerprint = ComputeCommitFingerprint(commit);
            var active = _active;
            if (active is not null)
            {
                // A same-identity commit counts as a duplicate if its payload matches the active
                // operation's fingerprint or the last stored one; a different identity or payload
                // is refused while an operation is running.
                var duplicate = active.Identity == identity &&
                    (active.MatchesFingerprint(fingerprint) ||
                     (_lastCommitFingerprint is not null &&
                      CryptographicOperations.FixedTimeEquals(_lastCommitFingerprint, fingerprint)));
                CryptographicOperations.ZeroMemory(fingerprint);
                return duplicate;
            }

            // Repeats the last settled identity: true only when the stored fingerprint matches. If
            // no fingerprint is stored for it, the repeat is refused.
            if (_lastAcceptedIdentity is { } lastIdentity && lastIdentity == identity)
            {
                var duplicate = _lastCommitFingerprint is not null &&
                    CryptographicOperations.FixedTimeEquals(_lastCommitFingerprint, fingerprint);
                CryptographicOperations.ZeroMemory(fingerprint);
                return duplicate;
            }

            // Checked after the duplicate tests, so an exact repeat of the last identity is still
            // answered true even though its generation is no longer higher.
            if (identity.DeliveryGeneration <= _highestDeliveryGeneration)
            {
                CryptographicOperations.ZeroMemory(fingerprint);
                return false;
            }

            var acceptedAt = _timeProvider.GetTimestamp();
            // The target steps must finish before the reserve is reached, leaving
            // PermanentCopyReserve for the clipboard copy. Example with a timestamp frequency of
            // 10,000,000, a 10 s timeout and a 2 s reserve: the target deadline is acceptedAt +
            // 80,000,000 and the operation deadline is acceptedAt + 100,000,000.
            var targetDeadline = AddTimestamp(acceptedAt, _options.OperationTimeout - _options.PermanentCopyReserve);
            var operationDeadline = AddTimestamp(acceptedAt, _options.OperationTimeout);
            observationMetadata = new(
                identity,
                _timeProvider.GetUtcNow(),
                operationDeadline,
                _timeProvider.TimestampFrequency);
            var context = new TextDeliveryOperationContext(
                identity,
                commit.AccountBinding,
                _mainGeneration,
                commit.Envelope.FinalText,
                commit.Envelope.Source,
                acceptedAt,
                targetDeadline,
                operationDeadline,
                _timeProvider.TimestampFrequency);
            // An empty transcript causes no side effects, so it is the only kind of commit still
            // accepted while quiescing.
            var empty = commit.Envelope.Source == VoiceFinalTextSource.EmptyTranscript &&
                commit.Envelope.FinalText.Length == 0;
            if (_quiescing && !empty)
            {
                CryptographicOperations.ZeroMemory(fingerprint);
                return false;
            }

            // While quiescing, an empty transcript is settled right here without the worker: its
            // identity, generation, fingerprint copy and EmptyTranscript result are recorded at
            // once and fanned out after the lock.
            if (_quiescing)
            {
                if (_lastCommitFingerprint is not null)
                {
                    CryptographicOperations.ZeroMemory(_lastCommitFingerprint);
                }
                _lastCommitFingerprint = fingerprint.ToArray();
                _highestDeliveryGeneration = identity.DeliveryGeneration;
                _lastAcceptedIdentity = identity;
                emptyResult = new TextDeliveryResult(identity, TextDeliveryOutcomeKind.EmptyTranscript, TextDeliveryFailureReason.None);
                _lastResult = emptyResult;
            }
            else
            {
                // Captures the current main flag and main lifetime token, so a later SetMainState
                // cancels this operation's side effects through the previous token. The operation
                // takes ownership of the fingerprint buffer.
                var operation = new Operation(commit, context, observationMetadata, _mainActive, _mainLifetime.Token, _sideEffectLifetime.Token, _timeProvider, _options.OperationTimeout, fingerprint);
                _active = operation;
                accepted = operation;
                // A refused write rolls back _active and disposes the operation, which zeroes the
                // fingerprint it now owns, and admission state is left unchanged.
                if (!_operations.Writer.TryWrite(operation))
                {
                    _active = null;
                    accepted = null;
                    operation.Dispose();
                    return false;
                }
                // The previous identity's fingerprint is discarded because the active operation
                // now carries the fingerprint for duplicate checks until it settles.
                if (_lastCommitFingerprint is not null)
                {
                    CryptographicOperations.ZeroMemory(_lastCommitFingerprint);
                    _lastCommitFingerprint = null;
                }
                _highestDeliveryGeneration = identity.DeliveryGeneration;
                _lastAcceptedIdentity = identity;
            }
        }

        // Pending registration happens before the worker may begin, because the worker first
        // awaits ReleasePendingRegistration below.
        TryExternal(() => _presentation.RegisterPendingDelivery(ToVoiceDeliveryResult(identity)));
        TryExternal(() => _resultObserver.TryRegisterPending(observationMetadata));
        TryExternal(() => _diagnostics.Record(new(
            identity.DeliveryGeneration,
            "accepted",
            _mainActive ? "main-active" : "main-inactive",
            Identity: identity)));
        // The learning sink is told a delivery is starting only for queued, non-empty text; empty
        // transcripts settled during quiescing are skipped.
        if (accepted is not null && commit.Envelope.FinalText.Length > 0)
        {
            TryExternal(() => _learningAdmissionSink.OnDeliveryStarting(identity));
        }
        // Lets the worker proceed only after the pending registrations above, so a result is never
        // fanned out before its pending entry exists.
        accepted?.ReleasePendingRegistration();
        // Only the quiescing empty-transcript path sets this, and its settlement does not go
        // through the worker.
        if (emptyResult is not null)
        {
            FanOut(emptyResult, observationMetadata);
        }

        return true;
    }

    /// <summary>
    /// Copy-only delivery for a commit that could not go through TryPublish. It throws for invalid,
    /// stale, conflicting or closed commits. It joins an identical flight in progress, replays a
    /// settled result for the same identity and payload, or starts a new flight that claims the
    /// identity.
    /// </summary>
    public async Task<TextDeliveryResult> CopyToClipboardFallbackAsync(
        VoiceFinalTextCommit commit,
        TextDeliveryFailureReason admissionFailure,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(commit);
        if (!TryValidateCommit(commit, out var identity))
        {
            throw new ArgumentException("The final-text commit is invalid.", nameof(commit));
        }

        var fingerprint = ComputeCommitFingerprint(commit);
        FallbackFlight? flight = null;
        Task<TextDeliveryResult?>? join = null;
        TextDeliveryResult? replay = null;
        Exception? rejection = null;
        TextDeliveryObservationMetadata metadata = default;
        var ownsMetadata = false;
        lock (_sync)
        {
            // An identical flight is joined rather than run twice. Any other flight holds the
            // clipboard side effect, so a different commit is refused.
            if (_fallbackFlight is not null)
            {
                if (_fallbackFlight.Identity == identity && CryptographicOperations.FixedTimeEquals(_fallbackFlight.Fingerprint, fingerprint))
                {
                    join = _fallbackFlight.Completion.Task;
                }
                else
                {
                    rejection = new InvalidOperationException("Another clipboard fallback still owns the delivery side effect.");
                }
            }
            else if (_lastAcceptedIdentity is { } lastIdentity && lastIdentity == identity && _lastResult is { } lastResult && lastResult.Identity == identity)
            {
                if (_lastCommitFingerprint is not null &&
                    CryptographicOperations.FixedTimeEquals(_lastCommitFingerprint, fingerprint))
                {
                    replay = lastResult;
                }
                else
                {
                    rejection = new InvalidOperationException("A conflicting payload reused a terminal delivery identity.");
                }
            }
            else if (identity.DeliveryGeneration <= _highestDeliveryGeneration)
            {
                rejection = new InvalidOperationException("The clipboard fallback delivery generation is stale.");
            }
            else
            {
                // The fallback has no target step, so the target deadline and the operation
                // deadline are the same instant.
                var acceptedAt = _timeProvider.GetTimestamp();
                var deadline = AddTimestamp(acceptedAt, _options.OperationTimeout);
                metadata = new(identity, _timeProvider.GetUtcNow(), deadline, _timeProvider.TimestampFrequency);
                var context = new TextDeliveryOperationContext(
                    identity,
                    commit.AccountBinding,
                    _mainGeneration,
                    commit.Envelope.FinalText,
                    commit.Envelope.Source,
                    acceptedAt,
                    deadline,
                    deadline,
                    _timeProvider.TimestampFrequency);
                // Each lifetime is checked before the identity is claimed, so a refused fallback
                // leaves the last identity, fingerprint and generation untouched.
                if (_disposed ||
                    _platformQuiescing ||
                    commit.AccountBinding.LifetimeCancellation.IsCancellationRequested ||
                    commit.RuntimePolicyLifetimeCancellation.IsCancellationRequested ||
                    commit.UserCancellation.IsCancellationRequested)
                {
                    rejection = new OperationCanceledException("The final-text ownership lifetime ended before clipboard fallback admission.");
                }
                else
                {
                    // Claiming the identity clears _lastResult, so a concurrent replay check fails
                    // until this flight stores its own result.
                    if (_lastCommitFingerprint is not null)
                    {
                        CryptographicOperations.ZeroMemory(_lastCommitFingerprint);
                    }

                    _lastCommitFingerprint = fingerprint.ToArray();
                    _lastAcceptedIdentity = identity;
                    _lastResult = null;
                    _highestDeliveryGeneration = identity.DeliveryGeneration;
                    // Combines the caller's token with the commit's three lifetimes; the flight
                    // owns this source and the finally block disposes it.
                    var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken,
                        commit.AccountBinding.LifetimeCancellation,
                        commit.RuntimePolicyLifetimeCancellation,
                        commit.UserCancellation);
                    // The flight gets its own copy of the fingerprint, because the local buffer is
                    // zeroed as soon as the lock is released.
                    flight = new FallbackFlight(commit, identity, fingerprint.ToArray(), context, metadata, cancellation);
                    _fallbackFlight = flight;
                    ownsMetadata = true;
                }
            }
        }

        // Zeroed on every path, including rejection and join, before anything is thrown or
        // awaited.
        CryptographicOperations.ZeroMemory(fingerprint);
        if (rejection is not null)
        {
            throw rejection;
        }
        if (join is not null)
        {
            // Joiners receive the owner's result; a null result, meaning the flight was abandoned,
            // becomes an OperationCanceledException for them as well.
            return await join.ConfigureAwait(false) ?? throw new OperationCanceledException("Clipboard fallback ended without a clipboard result.");
        }
        // With no flight, no join and no rejection, the branch taken was the replay of a settled
        // result.
        if (flight is null)
        {
            if (ownsMetadata)
            {
                TryExternal(() => _presentation.RegisterPendingDelivery(ToVoiceDeliveryResult(identity)));
                TryExternal(() => _resultObserver.TryRegisterPending(metadata));
                TryExternal(() => _diagnostics.Record(new(
                    identity.DeliveryGeneration,
                    "publish-admission",
                    "failed",
                    admissionFailure.ToString(),
                    Identity: identity)));
                if (replay is not null)
                {
                    lock (_sync)
                    {
                        _lastResult = replay;
                    }

                    FanOut(replay, metadata);
                }
            }

            return replay ?? throw new InvalidOperationException("Clipboard fallback admission did not produce a flight or a replay result.");
        }

        // The admissionFailure given by the caller is recorded only as a diagnostic; it does not
        // change the clipboard result.
        TryExternal(() => _presentation.RegisterPendingDelivery(ToVoiceDeliveryResult(identity)));
        TryExternal(() => _resultObserver.TryRegisterPending(metadata));
        TryExternal(() => _diagnostics.Record(new(
            identity.DeliveryGeneration,
            "publish-admission",
            "failed",
            admissionFailure.ToString(),
            Identity: identity)));
        TextDeliveryResult? result = null;
        try
        {
            // A null result means the copy was cancelled or timed out and is reported as abandoned
            // rather than as a failure.
            result = await ExecuteClipboardFallbackAsync(flight).ConfigureAwait(false);
            lock (_sync)
            {
                // Stored even when null, so an abandoned flight leaves no result to replay for its
                // identity.
                _lastResult = result;
            }
            if (result is not null)
            {
                FanOut(result, metadata);
            }
            else
            {
                FanOutAbandoned(identity, metadata, flight.AbandonedFailure);
            }
        }
        finally
        {
            lock (_sync)
            {
                // Frees the slot only if this flight still holds it, then completes the flight so
                // that CleanupCoreAsync and joiners can continue.
                if (ReferenceEquals(_fallbackFlight, flight))
                {
                    _fallbackFlight = null;
                }
            }

            flight.Cancellation.Dispose();
            CryptographicOperations.ZeroMemory(flight.Fingerprint);
            // TrySetResult runs last, after the flight's token source is disposed and its
            // fingerprint zeroed; continuations run asynchronously, so joiners do not resume
            // inside this finally block.
            flight.Completion.TrySetResult(result);
        }

        return result ?? throw new OperationCanceledException("Clipboard fallback ended without a clipboard result.");
    }

    /// <summary>
    /// Returns EmptyTranscript for an empty transcript without calling the platform, and null when
    /// the copy was cancelled or abandoned. Any other copy failure, whether false or an exception,
    /// becomes CopyFailed with ClipboardUnavailable.
    /// </summary>
    private async Task<TextDeliveryResult?> ExecuteClipboardFallbackAsync(FallbackFlight flight)
    {
        if (flight.Commit.Envelope.Source == VoiceFinalTextSource.EmptyTranscript &&
            flight.Commit.Envelope.FinalText.Length == 0)
        {
            return new TextDeliveryResult(
                flight.Identity,
                TextDeliveryOutcomeKind.EmptyTranscript,
                TextDeliveryFailureReason.None);
        }

        if (flight.Cancellation.IsCancellationRequested)
        {
            return null;
        }

        var copied = false;
        var cancelled = false;
        try
        {
            var copyTask = _platform.CopyCanonicalTextAsync(flight.Context, flight.Cancellation.Token);
            // The timer counts a full OperationTimeout from this point rather than from admission,
            // and is driven by the injected TimeProvider.
            var deadlineTask = Task.Delay(_options.OperationTimeout, _timeProvider);
            if (await Task.WhenAny(copyTask, deadlineTask).ConfigureAwait(false) == copyTask)
            {
                copied = await copyTask.ConfigureAwait(false);
            }
            else
            {
                // On timeout the reason is recorded and the token cancelled, and the copy is still
                // awaited so that the platform has stopped before the flight ends. If the copy
                // then returns true, the result is still CopiedToClipboard.
                flight.AbandonedFailure = TextDeliveryFailureReason.DeadlineExceeded;
                flight.Cancellation.Cancel();
                TryExternal(() => _diagnostics.Record(new(
                    flight.Identity.DeliveryGeneration,
                    "copy-fallback",
                    "timed-out",
                    TextDeliveryFailureReason.DeadlineExceeded.ToString(),
                    Identity: flight.Identity)));
                copied = await copyTask.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
            TryExternal(() => _diagnostics.Record(new(
                flight.Identity.DeliveryGeneration,
                "copy-fallback",
                "cancelled",
                flight.AbandonedFailure.ToString(),
                Identity: flight.Identity)));
        }
        catch (Exception exception)
        {
            TryExternal(() => _diagnostics.Record(new(
                flight.Identity.DeliveryGeneration,
                "copy-fallback",
                "failed",
                exception.GetType().Name,
                Identity: flight.Identity)));
        }

        // Example: the copy throws a non-cancellation exception with no token cancelled, so copied
        // is false and cancelled is false, and the result is CopyFailed. If the token was
        // cancelled instead, the result is null.
        if (!copied && (cancelled || flight.Cancellation.IsCancellationRequested))
        {
            return null;
        }

        return copied
            ? new TextDeliveryResult(flight.Identity, TextDeliveryOutcomeKind.CopiedToClipboard, TextDeliveryFailureReason.None)
            : new TextDeliveryResult(flight.Identity, TextDeliveryOutcomeKind.CopyFailed, TextDeliveryFailureReason.ClipboardUnavailable);
    }

    /// <summary>
    /// Ignores a repeat of the current state and any call after disposal. Otherwise it swaps in a
    /// fresh lifetime source, so every operation accepted under the old state loses side-effect
    /// permission, even when the generation changes and the main state stays active.
    /// </summary>
    public void SetMainState(bool active, long mainGeneration)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(mainGeneration);
        CancellationTokenSource previous;
        CancellationTokenSource next;
        lock (_sync)
        {
            if (_disposed || (_mainActive == active && _mainGeneration == mainGeneration))
            {
                return;
            }

            previous = _mainLifetime;
            next = new CancellationTokenSource();
            _mainLifetime = next;
            _mainActive = active;
            _mainGeneration = mainGeneration;
        }
        // While main is inactive the new token starts cancelled, matching the cancelled initial
        // source set in the constructor.
        if (!active)
        {
            next.Cancel();
        }
        // Cancelled outside the lock, so cancellation callbacks registered on the old token never
        // run while _sync is held.
        previous.Cancel();
        previous.Dispose();
    }

    /// <summary>
    /// Closes side-effect admission even when the token is already cancelled, but only a live token
    /// also sets _platformQuiescing. The token then cancels just this caller's wait; the shared
    /// quiesce task keeps running.
    /// </summary>
    public Task QuiesceAsync(CancellationToken cancellationToken = default)
    {
        CloseSideEffectAdmission(!cancellationToken.IsCancellationRequested);
        cancellationToken.ThrowIfCancellationRequested();
        Task task;
        lock (_sync)
        {
            task = _quiesceTask ??= QuiesceCoreAsync();
        }

        return task.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Same admission rule as QuiesceAsync; the shared cleanup task quiesces first, then waits for
    /// the active operation and any fallback before platform cleanup.
    /// </summary>
    public Task CleanupAsync(CancellationToken cancellationToken = default)
    {
        CloseSideEffectAdmission(!cancellationToken.IsCancellationRequested);
        cancellationToken.ThrowIfCancellationRequested();
        Task task;
        lock (_sync)
        {
            task = _cleanupTask ??= CleanupCoreAsync();
        }

        return task.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Idempotent: the first call marks disposal and completes the writer under the lock, so no
    /// later TryPublish can queue work, and every caller gets the same task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Task task;
        lock (_sync)
        {
            if (_disposeTask is null)
            {
                _disposed = true;
                _operations.Writer.TryComplete();
                _disposeTask = DisposeCoreAsync();
            }

            task = _disposeTask;
        }

        return new ValueTask(task);
    }

    private async Task DisposeCoreAsync()
    {
        // Yields so that the rest of disposal runs after DisposeAsync has released _sync instead
        // of running inline under it.
        await Task.Yield();
        Exception? disposeFailure = null;
        try
        {
            // Closing admission with platformQuiescing true also blocks new clipboard fallback
            // flights; a failure is kept and rethrown after cleanup.
            CloseSideEffectAdmission(platformQuiescing: true);
        }
        catch (Exception exception)
        {
            disposeFailure = exception;
        }

        Task cleanupTask;
        lock (_sync)
        {
            cleanupTask = _cleanupTask ??= CleanupCoreAsync();
        }

        try
        {
            // Cancelling this stops a running ReleaseOperationAsync or recovery copy, so the
            // worker can finish and drain.
            _disposeCancellation.Cancel();
        }
        catch (Exception exception)
        {
            disposeFailure = disposeFailure is null
                ? exception
                : new AggregateException(disposeFailure, exception);
        }

        Exception? cleanupFailure = null;
        try
        {
            // The worker ends once the completed channel is drained, which happens only after the
            // current operation's finally block has run.
            await _worker.ConfigureAwait(false);
            try
            {
                await cleanupTask.ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                cleanupFailure = exception;
            }
        }
        finally
        {
            // Runs even when the worker fails: the lifetimes are disposed and retained identity,
            // result and fingerprint state cleared, and the HMAC key is zeroed last.
            _disposeCancellation.Dispose();
            _sideEffectLifetime.Dispose();
            _mainLifetime.Dispose();
            lock (_sync)
            {
                if (_lastCommitFingerprint is not null)
                {
                    CryptographicOperations.ZeroMemory(_lastCommitFingerprint);
                    _lastCommitFingerprint = null;
                }

                _active = null;
                _lastAcceptedIdentity = null;
                _lastResult = null;
                _highestDeliveryGeneration = 0;
            }

            CryptographicOperations.ZeroMemory(_commitFingerprintKey);
        }

        // When both disposal steps and cleanup failed, both exceptions are thrown together;
        // otherwise the single failure is rethrown.
        if (disposeFailure is not null && cleanupFailure is not null)
        {
            throw new AggregateException(disposeFailure, cleanupFailure);
        }

        if (cleanupFailure is not null)
        {
            throw cleanupFailure;
        }

        if (disposeFailure is not null)
        {
            throw disposeFailure;
        }
    }

    /// <summary>
    /// Settles each queued operation in order: run it under a deadline watch, normalize the result,
    /// collect learning evidence, release platform resources, add telemetry, then settle it exactly
    /// once and notify the sinks.
    /// </summary>
    private async Task RunWorkerAsync()
    {
        await foreach (var operation in _operations.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            TextDeliveryResult? result = null;
            TextDeliveryFailureReason failure = TextDeliveryFailureReason.None;
            try
            {
                try
                {
                    // Waits until TryPublish has registered the pending delivery with the sinks.
                    await operation.PendingRegistration.ConfigureAwait(false);
                    var operationTask = RunOperationAsync(operation);
                    var deadline = Task.Delay(operation.RemainingTime, _timeProvider);
                    // The deadline only adds a diagnostic; the operation is still awaited, so the
                    // platform has finished before the next operation can start.
                    if (await Task.WhenAny(operationTask, deadline).ConfigureAwait(false) != operationTask)
                    {
                        RecordDiagnostic(operation, "operation-timeout", "awaiting-platform-convergence", TextDeliveryFailureReason.DeadlineExceeded.ToString());
                    }
                    result = await operationTask.ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Any exception becomes CopyFailed with UnexpectedFailure, which normalization
                    // below may still turn into an unverified dispatch, a recovery copy or an
                    // abandoned result.
                    result = FailureResult(operation, TextDeliveryFailureReason.UnexpectedFailure);
                }
                result = await NormalizeTerminalResultAsync(operation, result).ConfigureAwait(false);
                if (result is null)
                {
                    // Every abandoned worker settlement is reported as InvalidLifecycle, because a
                    // deadline reason is mapped to it as well.
                    failure = LifecycleOrDeadlineFailure(operation);
                    if (failure == TextDeliveryFailureReason.DeadlineExceeded)
                    {
                        failure = TextDeliveryFailureReason.InvalidLifecycle;
                    }
                }
                if (result?.Outcome == TextDeliveryOutcomeKind.InsertedConfirmed)
                {
                    // Evidence is taken only for a confirmed insertion, and before the release
                    // call, so that CreateLearningAdmission can use it.
                    TryExternal(() => operation.LearningEvidence = _platform.TakeLearningEvidence(operation.Identity));
                }
                // Release happens before settlement and its failures are swallowed, so cleanup
                // problems never change the reported result.
                await TryReleaseOperationAsync(operation).ConfigureAwait(false);
                if (result is not null)
                {
                    // Example: a confirmed insertion of 12 characters becomes telemetry with
                    // attempted and succeeded both true, evidence "target_validation" and inserted
                    // length 12; a clipboard copy gives "clipboard_copy" and no length.
                    result = result with
                    {
                        Telemetry = new TextDeliveryTelemetry(
                            operation.TargetWriteIssued,
                            result.Outcome == TextDeliveryOutcomeKind.InsertedConfirmed,
                            result.Outcome switch
                            {
                                TextDeliveryOutcomeKind.InsertedConfirmed => "target_validation",
                                TextDeliveryOutcomeKind.DispatchedUnverified => "input_dispatched",
                                TextDeliveryOutcomeKind.CopiedToClipboard => "clipboard_copy",
                                _ => "none"
                            },
                            result.Failure,
                            result.Outcome == TextDeliveryOutcomeKind.InsertedConfirmed ? operation.ObservedInsertionLength : null)
                        {
                            VerificationSource = operation.VerificationSource,
                            TargetStrength = operation.TargetStrength
                        }
                    };
                }
                // CommitTerminal and CommitAbandoned return false if the operation is no longer
                // active or already settled, so sinks hear about each operation at most once.
                if (result is not null && CommitTerminal(operation, result))
                {
                    FanOut(
                        result,
                        operation.ObservationMetadata,
                        operation.CreateLearningAdmission(result));
                }
                else if (result is null && CommitAbandoned(operation))
                {
                    FanOutAbandoned(operation, failure);
                }
            }
            finally
            {
                lock (_sync)
                {
                    // Disposed under the lock, so duplicate checks in TryPublish never see a
                    // half-disposed active operation; Complete runs after the lock to wake
                    // CleanupCoreAsync.
                    operation.Dispose();
                    if (ReferenceEquals(_active, operation))
                    {
                        _active = null;
                    }
                }

                operation.Complete();
            }
        }
    }

    /// <summary>
    /// The target path: capture, boundary resolution, temporary clipboard preparation, paste, then
    /// an optional clipboard restore. Every step that fails or is refused falls back to CopyAsync
    /// with a reason. Confirmed and unverified pastes are returned as they are.
    /// </summary>
    private async Task<TextDeliveryResult?> RunOperationAsync(Operation operation)
    {
        if (operation.Commit.Envelope.Source == VoiceFinalTextSource.EmptyTranscript &&
            operation.Commit.Envelope.FinalText.Length == 0)
        {
            return new TextDeliveryResult(operation.Identity, TextDeliveryOutcomeKind.EmptyTranscript, TextDeliveryFailureReason.None);
        }

        // A refused lifecycle check yields CopyFailed without a copy; normalization later decides
        // whether a recovery copy or abandonment follows.
        if (!CanPerformSideEffect(operation))
        {
            return FailureResult(operation, LifecycleOrDeadlineFailure(operation));
        }

        // Example with a 10 s timeout and a 2 s reserve: 1.5 s left is not more than the reserve,
        // so the target steps are skipped and the canonical text is copied with DeadlineExceeded
        // as the reason.
        if (!HasTargetTime(operation))
        {
            return await CopyAsync(operation, TextDeliveryFailureReason.DeadlineExceeded).ConfigureAwait(false);
        }

        TextDeliveryTargetCaptureResult capture;
        try
        {
            // Uses TargetCancellation, which also fires at the target deadline, so capture cannot
            // eat into the copy reserve.
            capture = await _platform.CaptureTargetAsync(operation.Context, operation.TargetCancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return await CopyAsync(operation, LifecycleOrDeadlineFailure(operation)).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return await CopyAsync(operation, TextDeliveryFailureReason.TargetUnavailable).ConfigureAwait(false);
        }

        RecordDiagnostic(operation, "target-capture", capture.Kind.ToString(), capture.Reason);

        // The platform reporting copy-only is not a failure, so the copy carries reason None.
        if (capture.Kind == TextDeliveryTargetCaptureKind.CopyOnly)
        {
            return await CopyAsync(operation, TextDeliveryFailureReason.None).ConfigureAwait(false);
        }

        if (capture.Kind != TextDeliveryTargetCaptureKind.PasteCandidate ||
            capture.Target is not { PasteAllowed: true } target)
        {
            return await CopyAsync(operation, TextDeliveryFailureReason.TargetUnavailable).ConfigureAwait(false);
        }

        // The resolver may change the text to fit the target's boundary evidence; the result is
        // stored in the context and becomes the expected clipboard payload below.
        var boundary = new VoiceInsertionBoundaryResolver()
            .Resolve(operation.Context.CanonicalText, target.BoundaryEvidence);
        operation.SetDeliveryText(boundary.DeliveryText);
        // Kept as the target proof; CreateLearningAdmission needs a non-empty value.
        operation.TargetProof = target.Handle;

        // Rechecked because capture and boundary resolution took time.
        if (!CanStartTargetStep(operation))
        {
            return await CopyAsync(operation, LifecycleOrDeadlineFailure(operation)).ConfigureAwait(false);
        }

        TextDeliveryClipboardPreparationResult prepared;
        try
        {
            prepared = await _platform.PrepareTemporaryClipboardAsync(operation.Context, target, operation.TargetCancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return await CopyAsync(operation, LifecycleOrDeadlineFailure(operation)).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return await CopyAsync(operation, TextDeliveryFailureReason.ClipboardUnavailable).ConfigureAwait(false);
        }

        if (prepared.Kind != TextDeliveryClipboardPreparationKind.Lease || prepared.Lease is not { } clipboard)
        {
            return await CopyAsync(operation, TextDeliveryFailureReason.ClipboardUnavailable).ConfigureAwait(false);
        }

        // The lease must carry exactly the text to be delivered (ordinal comparison); a mismatch
        // falls back to the canonical copy instead of pasting.
        var expectedClipboard = operation.Context.DeliveryText ?? operation.Context.CanonicalText;
        if (!string.Equals(clipboard.PasteText, expectedClipboard, StringComparison.Ordinal))
        {
            RecordDiagnostic(operation, "clipboard-prepare", "failed", "payload-mismatch");
            return await CopyAsync(operation, TextDeliveryFailureReason.ClipboardUnavailable).ConfigureAwait(false);
        }

        TextDeliveryResult paste;
        try
        {
            paste = await RunPreparedPasteAsync(operation, target, clipboard).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            paste = FailureResult(operation, LifecycleOrDeadlineFailure(operation));
        }
        catch (Exception)
        {
            paste = FailureResult(operation, TextDeliveryFailureReason.UnexpectedFailure);
        }

        if (paste.Outcome is TextDeliveryOutcomeKind.InsertedConfirmed or TextDeliveryOutcomeKind.DispatchedUnverified)
        {
            // The clipboard is restored only after a confirmed insertion with a restorable lease,
            // a lifecycle that still allows side effects and time left. An unverified dispatch
            // leaves the pasted text on the clipboard.
            if (paste.Outcome == TextDeliveryOutcomeKind.InsertedConfirmed &&
                operation.RestoreClipboardAllowed &&
                clipboard.CanRestore &&
                CanPerformSideEffect(operation) &&
                operation.RemainingTime > TimeSpan.Zero)
            {
                await TryRestoreClipboardAsync(operation, clipboard).ConfigureAwait(false);
            }
            else if (paste.Outcome == TextDeliveryOutcomeKind.DispatchedUnverified && clipboard.CanRestore)
            {
                RecordDiagnostic(operation, "clipboard-restore", "skipped", "paste-consumption-unconfirmed");
            }

            return paste;
        }

        // Any other paste result still tries the canonical copy, keeping the paste's failure as
        // the recorded reason.
        return await CopyAsync(operation, paste.Failure).ConfigureAwait(false);
    }

    /// <summary>
    /// CommitTerminal refuses CopyFailed without an attempted canonical copy, so such results are
    /// rewritten here. A target write already issued makes it DispatchedUnverified, a live
    /// lifecycle gets a recovery copy in the reserve window, and otherwise the result is null,
    /// meaning abandoned.
    /// </summary>
    private async Task<TextDeliveryResult?> NormalizeTerminalResultAsync(Operation operation, TextDeliveryResult result)
    {
        if (result.Outcome != TextDeliveryOutcomeKind.CopyFailed || operation.CanonicalCopyIssued)
        {
            return result;
        }

        // Cancellation can race after the paste input has been issued. The
        // target may already hold the text, so the result is reported as
        // dispatched but unverified.
        if (operation.TargetWriteIssued)
        {
            return new TextDeliveryResult(
                operation.Identity,
                TextDeliveryOutcomeKind.DispatchedUnverified,
                TextDeliveryFailureReason.PostValidationUnconfirmed);
        }

        // The deadline is not checked here, so an operation stopped only by its deadline can still
        // get the reserve-window copy.
        if (!CanAttemptRecoveryCopy(operation))
        {
            return null;
        }

        return await CopyAfterDeadlineAsync(operation, result.Failure).ConfigureAwait(false);
    }
    /// <summary>
    /// Runs the gate, revalidation, a single paste input, then post-paste checks. Confirmation
    /// requires both that the target still matches and that the platform's evidence reports
    /// Confirmed; anything less after dispatch is DispatchedUnverified.
    /// </summary>
    private async Task<TextDeliveryResult> RunPreparedPasteAsync(
        Operation operation,
        TextDeliveryTargetSnapshot target,
        TextDeliveryClipboardLease clipboard)
    {
        // Cleared at the start, so a paste that fails or throws never permits a clipboard restore;
        // only a confirmed paste sets it again.
        operation.RestoreClipboardAllowed = false;
        if (!CanStartTargetStep(operation))
        {
            return FailureResult(operation, LifecycleOrDeadlineFailure(operation));
        }

        var gate = await _platform.WaitForPasteGateAsync(operation.Context, _options.ModifierWait, operation.TargetCancellation).ConfigureAwait(false);
        RecordDiagnostic(operation, "paste-gate", gate.ToString());
        if (gate != TextDeliveryPasteGateResult.Ready)
        {
            return FailureResult(operation, TextDeliveryFailureReason.PasteGateBlocked);
        }

        if (!CanStartTargetStep(operation))
        {
            return FailureResult(operation, LifecycleOrDeadlineFailure(operation));
        }

        // Without boundary evidence the document is revalidated as well as the target; with
        // evidence, checking the target is enough.
        var revalidation = target.BoundaryEvidence is null
            ? TextDeliveryRevalidationMode.TargetAndDocument
            : TextDeliveryRevalidationMode.TargetOnly;
        var revalidated = await _platform.RevalidateTargetAsync(operation.Context, target, operation.TargetCancellation, revalidation).ConfigureAwait(false);
        RecordDiagnostic(operation, "paste-revalidate", revalidated ? "matched" : "rejected");
        if (!revalidated)
        {
            return FailureResult(operation, TextDeliveryFailureReason.TargetChanged);
        }

        // A target write is issued at most once per operation. From this point
        // a failure is not proof that the target was left unchanged.
        if (operation.TargetWriteIssued)
        {
            return FailureResult(operation, TextDeliveryFailureReason.InputRejected);
        }

        // Set before the input is issued, so a later failure or cancellation is treated as
        // possibly written and is never reported as a plain copy failure.
        operation.TargetWriteIssued = true;
        operation.TargetStrength = target.Strength;
        var input = await _platform.IssuePasteAsync(operation.Context, target, clipboard, operation.TargetCancellation).ConfigureAwait(false);
        RecordDiagnostic(operation, "paste-input", input.ToString());
        // A non-dispatched input yields InputRejected; the caller then tries the canonical copy.
        if (input != TextDeliveryInputResult.Dispatched)
        {
            return FailureResult(operation, TextDeliveryFailureReason.InputRejected);
        }

        // A failed or thrown post-paste target check counts as not matching, which rules out
        // confirmation but does not fail the paste.
        var targetStillMatches = false;
        try
        {
            targetStillMatches = await _platform.RevalidateTargetAsync(
                operation.Context,
                target,
                operation.TargetCancellation,
                TextDeliveryRevalidationMode.TargetOnly).ConfigureAwait(false);
            RecordDiagnostic(operation, "paste-post-target", targetStillMatches ? "matched" : "changed");
        }
        catch (Exception exception)
        {
            RecordDiagnostic(operation, "paste-post-target", "unavailable", exception.GetType().Name);
        }

        // The default evidence stands when validation throws or is cancelled, so the outcome
        // becomes DispatchedUnverified rather than an error.
        var validationEvidence = new TextDeliveryPostValidationEvidence(
            TextDeliveryPostValidationResult.InvalidTarget,
            "unavailable",
            "not-run");
        try
        {
            validationEvidence = await _platform.ValidatePasteEvidenceAsync(
                operation.Context,
                target,
                clipboard,
                operation.TargetCancellation).ConfigureAwait(false);
            RecordDiagnostic(operation, "paste-validation", validationEvidence.Result.ToString(),
                $"method={validationEvidence.Method}|reason={validationEvidence.Reason}|" +
                $"observed-text-length={validationEvidence.ObservedTextLength?.ToString() ?? "unknown"}|" +
                $"observed-insertion-length={validationEvidence.ObservedInsertionLength?.ToString() ?? "unknown"}|" +
                $"selection={validationEvidence.ObservedSelectionLocation?.ToString() ?? "unknown"}/" +
                $"{validationEvidence.ObservedSelectionLength?.ToString() ?? "unknown"}|" +
                $"caret={validationEvidence.ObservedCaretLocation?.ToString() ?? "unknown"}|" +
                $"timed-out={validationEvidence.TimedOut.ToString().ToLowerInvariant()}");
        }
        catch (OperationCanceledException)
        {
            RecordDiagnostic(operation, "paste-validation", "unavailable", "cancelled");
        }
        catch (Exception exception)
        {
            RecordDiagnostic(operation, "paste-validation", "unavailable", exception.GetType().Name);
        }

        var confirmed = targetStillMatches && validationEvidence.Result == TextDeliveryPostValidationResult.Confirmed;
        operation.RestoreClipboardAllowed = confirmed;
        // Only the listed method names are passed on to telemetry; any other value becomes null.
        operation.VerificationSource = validationEvidence.Method is
            "uia-post-insertion-input-fence" or "uia-text-range-delta" or "uia-poll" or "legacy" or "unavailable"
                ? validationEvidence.Method
                : null;
        if (confirmed)
        {
            // The observed length is kept only for confirmed insertions, matching the telemetry in
            // the worker.
            operation.ObservedInsertionLength = validationEvidence.ObservedInsertionLength;
        }
        return new TextDeliveryResult(
            operation.Identity,
            confirmed ? TextDeliveryOutcomeKind.InsertedConfirmed : TextDeliveryOutcomeKind.DispatchedUnverified,
            confirmed ? TextDeliveryFailureReason.None : TextDeliveryFailureReason.PostValidationUnconfirmed);
    }

    /// <summary>
    /// Copies the canonical text with the operation's full-deadline token. It is refused when side
    /// effects are closed or no time is left, and every copy failure, cancellation or exception is
    /// reported as ClipboardUnavailable.
    /// </summary>
    private async Task<TextDeliveryResult> CopyAsync(
        Operation operation,
        TextDeliveryFailureReason fallbackFailure)
    {
        if (!CanPerformSideEffect(operation))
        {
            var reason = LifecycleOrDeadlineFailure(operation);
            RecordDiagnostic(operation, "copy-fallback", "blocked", reason.ToString());
            return FailureResult(operation, reason);
        }

        if (operation.RemainingTime <= TimeSpan.Zero)
        {
            RecordDiagnostic(operation, "copy-fallback", "blocked", TextDeliveryFailureReason.DeadlineExceeded.ToString());
            return FailureResult(operation, TextDeliveryFailureReason.DeadlineExceeded);
        }

        try
        {
            // Set before the platform call, so a CopyFailed result from here passes
            // CommitTerminal's requirement of an attempted canonical write.
            operation.CanonicalCopyIssued = true;
            RecordDiagnostic(operation, "copy-platform", "started", _platform.GetType().Name);
            var copied = await _platform.CopyCanonicalTextAsync(operation.Context, operation.Cancellation).ConfigureAwait(false);
            // On success the diagnostic keeps the reason that led to the copy, or none when the
            // copy was the planned path.
            RecordDiagnostic(operation, "copy-fallback", copied ? "success" : "failed", copied ? fallbackFailure == TextDeliveryFailureReason.None ? null : fallbackFailure.ToString() : TextDeliveryFailureReason.ClipboardUnavailable.ToString());
            return copied
                ? new TextDeliveryResult(operation.Identity, TextDeliveryOutcomeKind.CopiedToClipboard, TextDeliveryFailureReason.None)
                : FailureResult(operation, TextDeliveryFailureReason.ClipboardUnavailable);
        }
        catch (OperationCanceledException)
        {
            RecordDiagnostic(operation, "copy-fallback", "cancelled", TextDeliveryFailureReason.ClipboardUnavailable.ToString());
            return FailureResult(operation, TextDeliveryFailureReason.ClipboardUnavailable);
        }
        catch (Exception)
        {
            RecordDiagnostic(operation, "copy-fallback", "failed", TextDeliveryFailureReason.ClipboardUnavailable.ToString());
            return FailureResult(operation, TextDeliveryFailureReason.ClipboardUnavailable);
        }
    }

    /// <summary>
    /// A last copy after the operation's deadline, with a fresh window of PermanentCopyReserve from
    /// now. Example: with a 2 s reserve the context deadline is moved to now plus 2 s and a 2 s
    /// timer cancels the copy.
    /// </summary>
    private async Task<TextDeliveryResult> CopyAfterDeadlineAsync(Operation operation, TextDeliveryFailureReason fallbackFailure)
    {
        var reserveDeadline = AddTimestamp(_timeProvider.GetTimestamp(), _options.PermanentCopyReserve);
        var recoveryContext = operation.Context with
        {
            DeadlineTimestamp = reserveDeadline
        };
        using var recoveryDeadline = new CancellationTokenSource(_options.PermanentCopyReserve, _timeProvider);
        // Links every lifetime except the operation deadline, which has already passed, and adds
        // the disposal token and the reserve timer.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            operation.MainLifetime,
            operation.SideEffectLifetime,
            operation.Commit.AccountBinding.LifetimeCancellation,
            operation.Commit.RuntimePolicyLifetimeCancellation,
            operation.Commit.UserCancellation,
            _disposeCancellation.Token,
            recoveryDeadline.Token);
        operation.CanonicalCopyIssued = true;
        try
        {
            RecordDiagnostic(operation, "copy-recovery", "started", fallbackFailure.ToString());
            var copied = await _platform.CopyCanonicalTextAsync(recoveryContext, cancellation.Token).ConfigureAwait(false);
            RecordDiagnostic(operation, "copy-recovery", copied ? "success" : "failed", copied ? fallbackFailure.ToString() : TextDeliveryFailureReason.ClipboardUnavailable.ToString());
            return copied
                ? new TextDeliveryResult(operation.Identity, TextDeliveryOutcomeKind.CopiedToClipboard, TextDeliveryFailureReason.None)
                : FailureResult(operation, TextDeliveryFailureReason.ClipboardUnavailable);
        }
        catch (Exception exception)
        {
            RecordDiagnostic(operation, "copy-recovery", "failed", exception.GetType().Name);
            return FailureResult(operation, TextDeliveryFailureReason.ClipboardUnavailable);
        }
    }

    private void RecordDiagnostic(
        Operation operation,
        string stage,
        string result,
        string? reason = null)
    {
        // Elapsed time is measured from the wall-clock acceptance time kept in the observation
        // metadata.
        TryExternal(() => _diagnostics.Record(new(
            operation.Identity.DeliveryGeneration,
            stage,
            result,
            reason,
            Identity: operation.Identity,
            ElapsedMilliseconds: ElapsedMilliseconds(operation.ObservationMetadata))));
    }

    /// <summary>
    /// A failed or thrown restore is only recorded; the delivery result it follows stays as it is.
    /// </summary>
    private async Task TryRestoreClipboardAsync(Operation operation, TextDeliveryClipboardLease clipboard)
    {
        try
        {
            if (!await _platform.RestoreClipboardAsync(operation.Context, clipboard, operation.Cancellation).ConfigureAwait(false))
            {
                RecordDiagnostic(operation, "clipboard-restore", "failed");
            }
        }
        catch (Exception exception)
        {
            RecordDiagnostic(operation, "clipboard-restore", "failed", exception.GetType().Name);
        }
    }

    private async Task TryReleaseOperationAsync(Operation operation)
    {
        try
        {
            // Uses only the disposal token, so release is not cut short by the operation's own
            // lifetimes, which have often ended by now.
            await _platform.ReleaseOperationAsync(operation.Context, _disposeCancellation.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Source release is cleanup only. It never changes the settlement
            // result and cannot retain the serialized delivery channel.
        }
    }

    /// <summary>
    /// Settles the operation once if it is still active. The fingerprint moves to
    /// _lastCommitFingerprint only if this identity is still the last accepted; if a fallback has
    /// since claimed a newer one, the buffer is zeroed.
    /// </summary>
    private bool CommitTerminal(Operation operation, TextDeliveryResult result)
    {
        lock (_sync)
        {
            if (!ReferenceEquals(_active, operation) || operation.TerminalCommitted)
            {
                return false;
            }

            // Keeps the rule that CopyFailed means a clipboard write was attempted;
            // NormalizeTerminalResultAsync is what makes the worker's results meet it.
            if (result.Outcome == TextDeliveryOutcomeKind.CopyFailed && !operation.CanonicalCopyIssued)
            {
                throw new InvalidOperationException("CopyFailed requires an attempted canonical clipboard write.");
            }

            operation.TerminalCommitted = true;
            operation.Result = result;
            var fingerprint = operation.DetachFingerprint();
            if (_lastAcceptedIdentity is { } lastIdentity && lastIdentity == operation.Identity)
            {
                _lastResult = result;
                _lastCommitFingerprint = fingerprint;
            }
            else
            {
                CryptographicOperations.ZeroMemory(fingerprint);
            }
            return true;
        }
    }

    /// <summary>
    /// Like CommitTerminal but leaves _lastResult unset, so a settled duplicate can still be
    /// recognized by fingerprint while nothing is left to replay.
    /// </summary>
    private bool CommitAbandoned(Operation operation)
    {
        lock (_sync)
        {
            if (!ReferenceEquals(_active, operation) || operation.TerminalCommitted)
            {
                return false;
            }

            operation.TerminalCommitted = true;
            var fingerprint = operation.DetachFingerprint();
            if (_lastAcceptedIdentity is { } lastIdentity && lastIdentity == operation.Identity)
            {
                _lastCommitFingerprint = fingerprint;
            }
            else
            {
                CryptographicOperations.ZeroMemory(fingerprint);
            }
            return true;
        }
    }

    private void FanOutAbandoned(Operation operation, TextDeliveryFailureReason failure)
    {
        FanOutAbandoned(operation.Identity, operation.ObservationMetadata, failure);
    }

    /// <summary>
    /// Reports an abandoned delivery as an internal failure to the presentation, closes the
    /// observer entry and reports the failure reason; each call is isolated by TryExternal.
    /// </summary>
    private void FanOutAbandoned(
        TextDeliveryIdentity identity,
        TextDeliveryObservationMetadata observationMetadata,
        TextDeliveryFailureReason failure)
    {
        TryExternal(() => _diagnostics.Record(new(
            identity.DeliveryGeneration,
            "completed",
            "abandoned",
            failure.ToString(),
            Identity: identity,
            ElapsedMilliseconds: ElapsedMilliseconds(observationMetadata))));
        TryExternal(() => _presentation.PublishDeliveryOutcome(new(
            ToVoiceDeliveryResult(identity),
            VoiceDeliveryPresentationOutcome.InternalFailure)));
        TryExternal(() => _resultObserver.TryClose(observationMetadata));
        TryExternal(() => _resultReporter.TryReportAbandoned(identity, failure));
    }

    /// <summary>
    /// Offers learning data only for confirmed insertions with an admission and records whether the
    /// offer was accepted. It then notifies diagnostics, presentation, the observer and, last, the
    /// reporter.
    /// </summary>
    private void FanOut(
        TextDeliveryResult result,
        TextDeliveryObservationMetadata observationMetadata,
        TextDeliveryLearningAdmission? learningAdmission = null)
    {
        var observationAccepted = false;
        if (learningAdmission is not null && result.Outcome == TextDeliveryOutcomeKind.InsertedConfirmed)
        {
            TryExternal(() => observationAccepted = _learningAdmissionSink.TryOffer(learningAdmission));
        }

        result = result with
        {
            Telemetry = (result.Telemetry ?? new TextDeliveryTelemetry(
                AutomaticInsertionAttempted: false,
                AutomaticInsertionSucceeded: false,
                EvidenceSource: "none",
                Failure: result.Failure,
                InsertedLength: null))
                with
            {
                ObservationAccepted = observationAccepted
            }
        };
        TryExternal(() => _diagnostics.Record(new(
            result.Identity.DeliveryGeneration,
            "completed",
            result.Outcome.ToString(),
            result.Failure == TextDeliveryFailureReason.None ? null : result.Failure.ToString(),
            Identity: result.Identity,
            ElapsedMilliseconds: ElapsedMilliseconds(observationMetadata))));
        TryExternal(() => _presentation.PublishDeliveryOutcome(new(
            ToVoiceDeliveryResult(result.Identity),
            ProjectPresentationOutcome(result.Outcome))));
        try
        {
            TryExternal(() => _resultObserver.TryObserve(new(
                observationMetadata,
                result.Outcome,
                result.Failure)));
        }
        finally
        {
            // The observer entry is closed after the observe call so that each pending
            // registration is matched by a close.
            TryExternal(() => _resultObserver.TryClose(observationMetadata));
        }

        TryExternal(() => _resultReporter.TryReport(result));
    }

    /// <summary>
    /// Example: 1234.6 ms rounds to 1235; a negative difference from a wall clock that moved back
    /// is clamped to 0, and a non-finite value gives null.
    /// </summary>
    private long? ElapsedMilliseconds(TextDeliveryObservationMetadata metadata)
    {
        var elapsed = (_timeProvider.GetUtcNow() - metadata.AcceptedAtUtc).TotalMilliseconds;
        return double.IsFinite(elapsed)
            ? Math.Max(0L, (long)Math.Round(elapsed))
            : null;
    }

    private static VoiceDeliveryResult ToVoiceDeliveryResult(TextDeliveryIdentity identity)
    {
        return new VoiceDeliveryResult(
            identity.AttemptId,
            identity.OwnerGeneration,
            identity.DeliveryGeneration);
    }

    private static VoiceDeliveryPresentationOutcome ProjectPresentationOutcome(
        TextDeliveryOutcomeKind outcome)
    {
        // An unknown outcome throws here; since the callers call this inside TryExternal, that
        // only skips the presentation update.
        return outcome switch
        {
            TextDeliveryOutcomeKind.InsertedConfirmed => VoiceDeliveryPresentationOutcome.InsertedConfirmed,
            TextDeliveryOutcomeKind.DispatchedUnverified => VoiceDeliveryPresentationOutcome.DispatchedUnverified,
            TextDeliveryOutcomeKind.CopiedToClipboard => VoiceDeliveryPresentationOutcome.CopiedToClipboard,
            TextDeliveryOutcomeKind.CopyFailed => VoiceDeliveryPresentationOutcome.CopyFailed,
            TextDeliveryOutcomeKind.EmptyTranscript => VoiceDeliveryPresentationOutcome.EmptyTranscript,
            _ => throw new ArgumentOutOfRangeException(nameof(outcome))
        };
    }

    /// <summary>
    /// Every lifetime must still be live and main must have been active at acceptance; _quiescing
    /// is read without the lock because it is volatile.
    /// </summary>
    private bool CanPerformSideEffect(Operation operation)
    {
        return !_quiescing &&
               operation.MainWasActive &&
               !operation.MainLifetime.IsCancellationRequested &&
               !operation.Commit.AccountBinding.LifetimeCancellation.IsCancellationRequested &&
               !operation.Commit.RuntimePolicyLifetimeCancellation.IsCancellationRequested &&
               !operation.Commit.UserCancellation.IsCancellationRequested &&
               !operation.SideEffectLifetime.IsCancellationRequested &&
               !operation.DeadlineCancellation.IsCancellationRequested;
    }

    /// <summary>
    /// The same checks as CanPerformSideEffect except the operation deadline, which the recovery
    /// copy replaces with its own reserve window.
    /// </summary>
    private bool CanAttemptRecoveryCopy(Operation operation)
    {
        return !_quiescing &&
               operation.MainWasActive &&
               !operation.MainLifetime.IsCancellationRequested &&
               !operation.Commit.AccountBinding.LifetimeCancellation.IsCancellationRequested &&
               !operation.Commit.RuntimePolicyLifetimeCancellation.IsCancellationRequested &&
               !operation.Commit.UserCancellation.IsCancellationRequested &&
               !operation.SideEffectLifetime.IsCancellationRequested;
    }

    private bool HasTargetTime(Operation operation)
    {
        // Example: with a 2 s reserve, 2.5 s remaining allows target steps and exactly 2 s does
        // not.
        return operation.RemainingTime > _options.PermanentCopyReserve;
    }

    private bool CanStartTargetStep(Operation operation)
    {
        return CanPerformSideEffect(operation) &&
               !operation.TargetDeadlineCancellation.IsCancellationRequested &&
               HasTargetTime(operation);
    }

    private TextDeliveryFailureReason LifecycleOrDeadlineFailure(Operation operation)
    {
        // Any sign of an expired deadline gives DeadlineExceeded; any other stop counts as a
        // lifecycle failure.
        return operation.RemainingTime <= TimeSpan.Zero ||
               operation.DeadlineCancellation.IsCancellationRequested ||
               operation.TargetDeadlineCancellation.IsCancellationRequested
            ? TextDeliveryFailureReason.DeadlineExceeded
            : TextDeliveryFailureReason.InvalidLifecycle;
    }

    /// <summary>
    /// Every failure uses CopyFailed as its outcome, which is why normalization must check whether
    /// a copy was actually attempted.
    /// </summary>
    private static TextDeliveryResult FailureResult(Operation operation, TextDeliveryFailureReason reason)
    {
        return new TextDeliveryResult(operation.Identity, TextDeliveryOutcomeKind.CopyFailed, reason);
    }

    private bool TryValidateCommit(VoiceFinalTextCommit commit, out TextDeliveryIdentity identity)
    {
        identity = default;
        // Requires all parts of the commit, cancelable lifetime tokens, matching attempt and owner
        // generation between envelope and barrier, positive generations, and no text on an
        // empty-transcript source.
        if (commit.Envelope is null ||
            commit.DeliveryBarrier is null ||
            commit.AccountBinding is null ||
            !commit.AccountBinding.LifetimeCancellation.CanBeCanceled ||
            !commit.RuntimePolicyLifetimeCancellation.CanBeCanceled ||
            commit.Envelope.AttemptId != commit.DeliveryBarrier.AttemptId ||
            commit.Envelope.OwnerGeneration != commit.DeliveryBarrier.OwnerGeneration ||
            commit.Envelope.OwnerGeneration <= 0 ||
            commit.DeliveryBarrier.DeliveryGeneration <= 0 ||
            (commit.Envelope.Source == VoiceFinalTextSource.EmptyTranscript && commit.Envelope.FinalText.Length != 0))
        {
            return false;
        }

        identity = TextDeliveryIdentity.From(commit.DeliveryBarrier);
        return true;
    }

    private long AddTimestamp(long timestamp, TimeSpan duration)
    {
        // Example: 2.5 s at a frequency of 10,000,000 gives 25,000,000 ticks; Ceiling rounds
        // fractions up and checked arithmetic throws OverflowException instead of wrapping. A
        // negative duration moves the result before the given timestamp.
        var ticks = duration.TotalSeconds * _timeProvider.TimestampFrequency;
        return checked(timestamp + (long)Math.Ceiling(ticks));
    }

    /// <summary>
    /// Sets _quiescing for good and cancels the shared side-effect token on the first call only,
    /// outside the lock; _platformQuiescing can only become true, never false again.
    /// </summary>
    private void CloseSideEffectAdmission(bool platformQuiescing)
    {
        var cancel = false;
        lock (_sync)
        {
            cancel = !_quiescing;
            _quiescing = true;
            _platformQuiescing |= platformQuiescing;
        }

        if (cancel)
        {
            _sideEffectLifetime.Cancel();
        }
    }

    private Task QuiesceCoreAsync()
    {
        // Uses no caller token, because the task is shared and cached; callers limit only their
        // own wait.
        return _platform.QuiesceAsync(CancellationToken.None);
    }

    private async Task CleanupCoreAsync()
    {
        // Yields so the body does not run under the _sync lock held by the caller that created
        // this task.
        await Task.Yield();
        Task quiesce;
        lock (_sync)
        {
            // Reuses a quiesce already started by QuiesceAsync, so the platform quiesces once.
            quiesce = _quiesceTask ??= QuiesceCoreAsync();
        }

        await quiesce.ConfigureAwait(false);
        Task? activeCompletion;
        lock (_sync)
        {
            // Admission is already closed by now, so waiting for the current operation and then
            // the current fallback leaves no platform work running when cleanup starts.
            activeCompletion = _active?.Completion;
        }

        if (activeCompletion is not null)
        {
            await activeCompletion.ConfigureAwait(false);
        }
        Task? fallbackCompletion;
        lock (_sync)
        {
            fallbackCompletion = _fallbackFlight?.Completion.Task;
        }

        if (fallbackCompletion is not null)
        {
            await fallbackCompletion.ConfigureAwait(false);
        }
        await _platform.CleanupAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Produces a 32-byte HMAC-SHA256 over the identity, account epoch, hash codes of the three
    /// lifetime tokens, both source enums, the user id and the final text. The same payload with
    /// different tokens or text therefore gets a different fingerprint. Numbers are written as
    /// fixed 8-byte little-endian values in a fixed order.
    /// </summary>
    private byte[] ComputeCommitFingerprint(VoiceFinalTextCommit commit)
    {
        using var hash = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, _commitFingerprintKey);
        Span<byte> value = stackalloc byte[8];
        Span<byte> guid = stackalloc byte[16];
        // The attempt id is written into a 16-byte stack buffer before hashing.
        commit.Envelope.AttemptId.Value.TryWriteBytes(guid);
        hash.AppendData(guid);
        BinaryPrimitives.WriteInt64LittleEndian(value, commit.Envelope.OwnerGeneration);
        hash.AppendData(value);
        BinaryPrimitives.WriteInt64LittleEndian(value, commit.DeliveryBarrier.DeliveryGeneration);
        hash.AppendData(value);
        BinaryPrimitives.WriteInt64LittleEndian(value, commit.AccountBinding.AccountEpoch);
        hash.AppendData(value);
        BinaryPrimitives.WriteInt64LittleEndian(value, commit.AccountBinding.LifetimeCancellation.GetHashCode());
        hash.AppendData(value);
        BinaryPrimitives.WriteInt64LittleEndian(value, commit.RuntimePolicyLifetimeCancellation.GetHashCode());
        hash.AppendData(value);
        BinaryPrimitives.WriteInt64LittleEndian(value, commit.UserCancellation.GetHashCode());
        hash.AppendData(value);
        // Enum values are widened to 64 bits so every numeric field takes the same 8 bytes.
        BinaryPrimitives.WriteInt64LittleEndian(value, (int)commit.Envelope.Source);
        hash.AppendData(value);
        BinaryPrimitives.WriteInt64LittleEndian(value, (int)commit.Envelope.LearningSource);
        hash.AppendData(value);
        AppendSensitiveText(hash, commit.AccountBinding.UserId);
        AppendSensitiveText(hash, commit.Envelope.FinalText);
        return hash.GetHashAndReset();
    }

    private static void AppendSensitiveText(IncrementalHash hash, string value)
    {
        // The UTF-8 copy of the text is zeroed after hashing, even when hashing throws.
        var encoded = Encoding.UTF8.GetBytes(value);
        try
        {
            hash.AppendData(encoded);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encoded);
        }
    }

    /// <summary>
    /// Swallows all exceptions, so no sink or platform callback can prevent settlement, cleanup or
    /// the remaining notifications.
    /// </summary>
    private static void TryExternal(Action callback)
    {
        try
        {
            callback();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// State of one clipboard fallback, shared with callers that join it. Completion runs
    /// continuations asynchronously, so joiners never resume inside the owner's finally block.
    /// </summary>
    private sealed class FallbackFlight(
        VoiceFinalTextCommit commit,
        TextDeliveryIdentity identity,
        byte[] fingerprint,
        TextDeliveryOperationContext context,
        TextDeliveryObservationMetadata metadata,
        CancellationTokenSource cancellation)
    {
        public VoiceFinalTextCommit Commit { get; } = commit;
        public TextDeliveryIdentity Identity { get; } = identity;
        public byte[] Fingerprint { get; } = fingerprint;
        public TextDeliveryOperationContext Context { get; } = context;
        public TextDeliveryObservationMetadata Metadata { get; } = metadata;
        public CancellationTokenSource Cancellation { get; } = cancellation;
        public TaskCompletionSource<TextDeliveryResult?> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Stays InvalidLifecycle unless the copy times out, in which case
        /// ExecuteClipboardFallbackAsync sets DeadlineExceeded.
        /// </summary>
        public TextDeliveryFailureReason AbandonedFailure { get; set; } =
            TextDeliveryFailureReason.InvalidLifecycle;
    }

    /// <summary>
    /// Owns one accepted commit until disposed: its context, fingerprint and deadline and
    /// cancellation sources. It also tracks the per-attempt flags that normalization, commit and
    /// telemetry read.
    /// </summary>
    private sealed class Operation : IDisposable
    {
        private readonly CancellationTokenSource _deadline;
        private readonly CancellationTokenSource _linked;
        private readonly CancellationTokenSource _targetDeadline;
        private readonly CancellationTokenSource _targetLinked;
        private readonly TimeProvider _timeProvider;
        private VoiceFinalTextCommit? _commit;
        private TextDeliveryOperationContext? _context;
        private byte[]? _fingerprint;
        private readonly TaskCompletionSource _pendingRegistration = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Operation(
            VoiceFinalTextCommit commit,
            TextDeliveryOperationContext context,
            TextDeliveryObservationMetadata observationMetadata,
            bool mainWasActive,
            CancellationToken mainLifetime,
            CancellationToken sideEffectLifetime,
            TimeProvider timeProvider,
            TimeSpan timeout,
            byte[] fingerprint)
        {
            _commit = commit;
            _context = context;
            ObservationMetadata = observationMetadata;
            MainWasActive = mainWasActive;
            MainLifetime = mainLifetime;
            SideEffectLifetime = sideEffectLifetime;
            _timeProvider = timeProvider;
            _fingerprint = fingerprint;
            // The full deadline timer starts at construction and fires after the whole operation
            // timeout.
            _deadline = new CancellationTokenSource(timeout, timeProvider);
            // The target timer spans the context's target deadline minus its start. Example:
            // 80,000,000 ticks at 10,000,000 per second gives 8 s.
            _targetDeadline = new CancellationTokenSource(
                TimeSpan.FromSeconds(
                    (context.TargetDeadlineTimestamp - context.StartedTimestamp) /
                    (double)context.TimestampFrequency),
                timeProvider);
            // One token for all reasons to stop side effects: main state, quiescing, account,
            // runtime policy, user and the operation deadline.
            _linked = CancellationTokenSource.CreateLinkedTokenSource(
                mainLifetime,
                sideEffectLifetime,
                commit.AccountBinding.LifetimeCancellation,
                commit.RuntimePolicyLifetimeCancellation,
                commit.UserCancellation,
                _deadline.Token);
            // Adds the earlier target deadline on top of the full operation token; the target
            // steps use it.
            _targetLinked = CancellationTokenSource.CreateLinkedTokenSource(_linked.Token, _targetDeadline.Token);
        }

        /// <summary>
        /// Both throw after Dispose, so use of a settled operation fails visibly instead of reading
        /// stale data.
        /// </summary>
        public VoiceFinalTextCommit Commit => _commit ?? throw new ObjectDisposedException(nameof(Operation));
        public TextDeliveryOperationContext Context => _context ?? throw new ObjectDisposedException(nameof(Operation));

        public void SetDeliveryText(string deliveryText)
        {
            ArgumentNullException.ThrowIfNull(deliveryText);
            // The context is rebuilt with the resolved text, so later steps and the learning
            // admission deliver the adjusted text.
            _context = Context with { DeliveryText = deliveryText };
        }
        public CancellationToken Cancellation => _linked.Token;
        public CancellationToken DeadlineCancellation => _deadline.Token;
        public Task Completion => CompletionSource.Task;
        public TextDeliveryIdentity Identity => Context.Identity;
        public CancellationToken MainLifetime { get; }
        public bool MainWasActive { get; }
        public TextDeliveryObservationMetadata ObservationMetadata { get; }
        public TaskCompletionSource CompletionSource { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task PendingRegistration => _pendingRegistration.Task;
        /// <summary>
        /// Example: with a 10 s limit and 3.2 s elapsed, 6.8 s remain. It is computed from the
        /// context each time and never goes below zero, so the recovery context's moved deadline
        /// does not affect it.
        /// </summary>
        public TimeSpan RemainingTime
        {
            get
            {
                var elapsed = _timeProvider.GetElapsedTime(Context.StartedTimestamp, _timeProvider.GetTimestamp());
                var limit = TimeSpan.FromSeconds(
                    (Context.DeadlineTimestamp - Context.StartedTimestamp) / (double)Context.TimestampFrequency);
                var remaining = limit - elapsed;
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }
        }
        public TextDeliveryResult? Result { get; set; }
        public bool CanonicalCopyIssued { get; set; }
        public CancellationToken SideEffectLifetime { get; }
        public CancellationToken TargetCancellation => _targetLinked.Token;
        public CancellationToken TargetDeadlineCancellation => _targetDeadline.Token;
        public bool TargetWriteIssued { get; set; }
        public string? VerificationSource { get; set; }
        public int? ObservedInsertionLength { get; set; }
        public TextDeliveryTargetStrength? TargetStrength { get; set; }
        public bool TerminalCommitted { get; set; }
        public bool RestoreClipboardAllowed { get; set; }
        public Guid TargetProof { get; set; }
        public DictionaryLearningDeliveryEvidence? LearningEvidence { get; set; }
        /// <summary>
        /// An admission is created only for a confirmed insertion that has a target proof and
        /// learning evidence; otherwise null, and FanOut offers nothing.
        /// </summary>
        public TextDeliveryLearningAdmission? CreateLearningAdmission(TextDeliveryResult result)
        {
            return result.Outcome == TextDeliveryOutcomeKind.InsertedConfirmed &&
                TargetProof != Guid.Empty &&
                LearningEvidence is not null
                    ? new TextDeliveryLearningAdmission(
                        Context.Identity, Commit.AccountBinding,
                        Context.DeliveryText ?? Context.CanonicalText, TargetProof, LearningEvidence,
                        Commit.Envelope.LearningSource)
                    {
                        VoiceSessionId = Commit.DeliveryBarrier.SessionId
                    }
                    : null;
        }

        /// <summary>
        /// Transfers ownership of the buffer to the caller and leaves null behind, so Dispose will
        /// not zero it and a second call throws.
        /// </summary>
        public byte[] DetachFingerprint()
        {
            var fingerprint = _fingerprint ?? throw new InvalidOperationException();
            _fingerprint = null;
            return fingerprint;
        }
        public void Complete()
        {
            CompletionSource.TrySetResult();
        }

        public void ReleasePendingRegistration()
        {
            _pendingRegistration.TrySetResult();
        }
        /// <summary>
        /// Returns false once the fingerprint has been detached.
        /// </summary>
        public bool MatchesFingerprint(ReadOnlySpan<byte> fingerprint)
        {
            return _fingerprint is { } value && CryptographicOperations.FixedTimeEquals(value, fingerprint);
        }

        /// <summary>
        /// Zeroes the fingerprint if it is still owned, drops the commit, context and evidence, and
        /// disposes the linked sources before the timers they depend on.
        /// </summary>
        public void Dispose()
        {
            if (_fingerprint is not null)
            {
                CryptographicOperations.ZeroMemory(_fingerprint);
            }
            _commit = null;
            LearningEvidence = null;
            _context = null;
            _targetLinked.Dispose();
            _linked.Dispose();
            _targetDeadline.Dispose();
            _deadline.Dispose();
        }
    }
}
