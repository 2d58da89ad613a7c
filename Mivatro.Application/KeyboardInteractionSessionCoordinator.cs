using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;
using System.Threading.Channels;

namespace Mivatro.Application;

/// <summary>
///     Coordinates reusable keyboard sessions without depending on Windows or WPF APIs.
/// </summary>
/// <remarks>
///     The coordinator owns only the active worker reservation. Callers retain the immutable
///     <see cref="KeyboardSessionHandle" /> from <see cref="KeyboardSessionStarted" /> and pass that
///     handle to the response sink. Terminal completions release ownership synchronously while holding
///     the coordinator lock, so a queued replacement begin cannot observe terminal handle aliasing.
///     No lifecycle method awaits listener I/O or continuations while holding the lock.
/// </remarks>
public sealed class KeyboardInteractionSessionCoordinator : IKeyboardInteractionSessionService,
    IKeyboardInteractionSessionSink, IKeyboardConfigurationActions
{
    /// <summary>
    ///     Maximum number of keyboard progress messages retained for one response envelope.
    /// </summary>
    public const int ProgressQueueCapacity = 256;

    private readonly KeyboardCapabilityCoordinator _capabilities;
    private readonly IKeyboardConfigurationStore _configurationStore;
    private readonly object _sync = new();
    private readonly SemaphoreSlim _beginMutation = new(1, 1);
    private readonly SemaphoreSlim _configurationMutation = new(1, 1);
    private readonly Dictionary<Guid, SessionState> _sessions = [];
    private SessionState? _active;
    private bool _beginDemandPending;
    private long _nextGeneration;
    private Func<CancellationToken, Task<bool>>? _ensureListenerAvailable;
    private Func<CancellationToken, Task>? _reconcileDemand;

    /// <summary>
    ///     Initializes a new coordinator.
    /// </summary>
    /// <param name="capabilities">The authoritative capability coordinator.</param>
    /// <param name="configurationStore">The atomic keyboard configuration store.</param>
    public KeyboardInteractionSessionCoordinator(
        KeyboardCapabilityCoordinator capabilities,
        IKeyboardConfigurationStore configurationStore)
    {
        _capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        _configurationStore = configurationStore ?? throw new ArgumentNullException(nameof(configurationStore));
    }

    /// <summary>
    ///     Begins an onboarding test session.
    /// </summary>
    /// <param name="request">The onboarding test request.</param>
    /// <param name="cancellationToken">The caller cancellation token.</param>
    /// <returns>The synchronous-success or busy result.</returns>
    public Task<BeginKeyboardSessionResult> BeginOnboardingTestAsync(
        OnboardingTestRequest request,
        CancellationToken cancellationToken)
    {
        return BeginAsync(request, cancellationToken);
    }

    /// <summary>
    ///     Begins an onboarding shortcut-capture session.
    /// </summary>
    /// <param name="request">The onboarding capture request.</param>
    /// <param name="cancellationToken">The caller cancellation token.</param>
    /// <returns>The synchronous-success or busy result.</returns>
    public Task<BeginKeyboardSessionResult> BeginOnboardingCaptureAsync(
        OnboardingCaptureRequest request,
        CancellationToken cancellationToken)
    {
        return BeginAsync(request, cancellationToken);
    }

    /// <summary>
    ///     Begins an isolated Voice shortcut-capture session.
    /// </summary>
    /// <param name="request">The Voice binding capture request.</param>
    /// <param name="cancellationToken">The caller cancellation token.</param>
    /// <returns>The synchronous-success or busy result.</returns>
    public Task<BeginKeyboardSessionResult> BeginVoiceShortcutCaptureAsync(
        VoiceShortcutCaptureRequest request,
        CancellationToken cancellationToken)
    {
        return BeginAsync(request, cancellationToken);
    }

    internal void ConnectListenerDemand(
        Func<CancellationToken, Task<bool>> ensureListenerAvailable,
        Func<CancellationToken, Task> reconcileDemand)
    {
        ArgumentNullException.ThrowIfNull(ensureListenerAvailable);
        ArgumentNullException.ThrowIfNull(reconcileDemand);

        lock (_sync)
        {
            // The demand controller can be connected only once. A second connection throws instead
            // of silently replacing the callbacks.
            if (_ensureListenerAvailable is not null)
            {
                throw new InvalidOperationException(
                    "The keyboard listener demand controller is already connected.");
            }

            _ensureListenerAvailable = ensureListenerAvailable;
            _reconcileDemand = reconcileDemand;
        }
    }

    /// <summary>
    ///     Atomically cancels the presented session and starts an equivalent replacement.
    /// </summary>
    /// <param name="currentHandle">The handle being replaced by the View.</param>
    /// <param name="replacementRequest">The replacement request.</param>
    /// <returns>The synchronous-success, unavailable, busy, or invalid result.</returns>
    public BeginKeyboardSessionResult ReplaceSession(
        KeyboardSessionHandle currentHandle,
        KeyboardInteractionRequest replacementRequest)
    {
        ArgumentNullException.ThrowIfNull(replacementRequest);

        lock (_sync)
        {
            if (_active is null || _active.Handle != currentHandle)
            {
                return new KeyboardSessionInvalidRequest();
            }

            // A committed onboarding capture may only be followed by the onboarding test that
            // verifies the new shortcut.
            if (_active.Phase is KeyboardSessionPhase.CommittedAwaitingReplace &&
                replacementRequest is not OnboardingTestRequest)
            {
                return new KeyboardSessionInvalidRequest();
            }

            if (!IsValidRequest(replacementRequest))
            {
                return new KeyboardSessionInvalidRequest();
            }

            // While a commit is in flight, the outcome of the current session is undecided, so it
            // cannot be swapped out.
            if (_active.CommitInProgress)
            {
                return new KeyboardSessionInvalidRequest();
            }

            var capability = _capabilities.Current;
            // If the keyboard revision moved since the capture committed, the committed shortcut
            // is no longer the one a test would check, so the reservation is dropped instead of
            // replaced.
            if (_active.Phase is KeyboardSessionPhase.CommittedAwaitingReplace &&
                !CommittedRevisionMatchesCurrentConfiguration(_active, capability))
            {
                ReleaseOwnershipLocked(_active);
                return new KeyboardSessionInvalidRequest();
            }

            var replacementFailure = GetSessionCreationFailure(capability, replacementRequest, false);
            if (replacementFailure is not null)
            {
                return replacementFailure;
            }

            // A CommittedAwaitingReplace session already holds its KeyboardCaptureCommitted
            // result, so only still-running sessions get a Replaced completion.
            if (_active.Phase is not KeyboardSessionPhase.CommittedAwaitingReplace)
            {
                // Ownership is not released here because the replacement takes the slot directly
                // under the same lock. Releasing would reset the UI mode and queue a second
                // reconcile in between.
                CompleteLocked(
                    _active,
                    new KeyboardSessionInvalidated(KeyboardSessionInvalidationReason.Replaced),
                    false);
            }

            // Clearing _active by hand is required because the completion above did not release
            // it. The committed branch never went through CompleteLocked at all.
            _active.Progress.Writer.TryComplete();
            _active = null;

            // The replacement skips the CanStart check that BeginAsync applies, but still fails on
            // a missing configuration or an engine that is not available.
            var result = CreateSessionLocked(replacementRequest, false, capability);
            QueueDemandReconcile();

            return result;
        }
    }

    /// <summary>
    ///     Atomically releases ownership of the presented active session.
    /// </summary>
    /// <param name="handle">The handle being cancelled by the View.</param>
    /// <param name="reason">The cancellation reason.</param>
    /// <returns>Whether the presented session owned the reservation and was released.</returns>
    public bool CancelSession(
        KeyboardSessionHandle handle,
        KeyboardSessionCancellationReason reason = KeyboardSessionCancellationReason.UserRequested)
    {
        lock (_sync)
        {
            if (_active is null || _active.Handle != handle)
            {
                return false;
            }

            // A session that already has its terminal result, such as a committed capture awaiting
            // replacement, keeps that result. Cancelling only gives up the reservation.
            if (_active.Completion.Task.IsCompleted)
            {
                ReleaseOwnershipLocked(_active);
            }
            else
            {
                var completion = new KeyboardSessionCancelled(reason);

                // During a commit, the cancellation is parked and applied by the commit path after
                // the store answers.
                if (!DeferCompletionWhileCommitInProgressLocked(_active, completion))
                {
                    CompleteLocked(
                        _active,
                        completion,
                        true);
                }
            }

            return true;
        }
    }

    /// <summary>
    ///     Returns an immutable copy of the authoritative terminal snapshot for a handle.
    /// </summary>
    /// <param name="handle">The session handle.</param>
    /// <returns>The terminal snapshot, or <see langword="null" /> when the handle is unknown.</returns>
    public KeyboardInteractionSessionSnapshot? GetSessionSnapshot(KeyboardSessionHandle handle)
    {
        lock (_sync)
        {
            // _sessions keeps every session ever created, so snapshots of released sessions stay
            // readable. The full handle must match, not just the id.
            if (!_sessions.TryGetValue(handle.SessionId, out var state) || state.Handle != handle)
            {
                return null;
            }

            // Only a successful completion yields a terminal value. Sessions still running report
            // their phase with a null terminal.
            var terminal = state.Completion.Task.IsCompletedSuccessfully
                ? state.Completion.Task.Result
                : null;

            return new KeyboardInteractionSessionSnapshot(handle, state.Phase, terminal);
        }
    }

    /// <summary>
    ///     Attempts to enqueue bounded progress for the presented active, non-terminal session.
    /// </summary>
    /// <param name="handle">The handle of the presented active session.</param>
    /// <param name="progress">The progress envelope.</param>
    /// <returns>
    ///     Whether the active, non-terminal session accepted the progress. Terminal or queue-overflow
    ///     publications return <see langword="false" /> and leave the terminal snapshot intact.
    /// </returns>
    public bool TryPublishProgress(KeyboardSessionHandle handle, KeyboardSessionProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);

        lock (_sync)
        {
            // Progress is refused once a terminal result exists or a commit is running, so nothing
            // is written after Completion is set.
            if (_active is null
                || _active.Handle != handle
                || _active.Phase is KeyboardSessionPhase.CommittedAwaitingReplace
                || _active.Completion.Task.IsCompleted
                || _active.CommitInProgress)
            {
                return false;
            }

            // The bounded channel is never waited on. TryWrite returns false once
            // ProgressQueueCapacity unread messages are queued, and that overflow fails the
            // session rather than silently dropping progress.
            if (!_active.Progress.Writer.TryWrite(progress))
            {
                CompleteLocked(
                    _active,
                    new KeyboardSessionFailed(UiSessionFailureCode.QueueOverflow),
                    true);

                return false;
            }

            // The first accepted progress message moves the session out of its initial phase.
            _active.Phase = KeyboardSessionPhase.Active;
            return true;
        }
    }

    /// <summary>
    ///     Completes the active onboarding test with the observed authenticated gesture.
    /// </summary>
    /// <param name="handle">The handle of the test being accepted.</param>
    /// <param name="gestureId">The opaque, validated TapAudit gesture identifier.</param>
    /// <returns>Whether the presented onboarding test owned the reservation and completed.</returns>
    public bool CompleteTest(KeyboardSessionHandle handle, Guid gestureId)
    {
        // An empty gesture id is rejected before taking the lock.
        if (gestureId == Guid.Empty)
        {
            return false;
        }

        lock (_sync)
        {
            if (_active is null
                || _active.Handle != handle
                || handle.Mode != KeyboardInteractionMode.OnboardingTest
                || _active.Completion.Task.IsCompleted
                || _capabilities.Current.Configuration.TrustedBindingSet?.KeyboardRevision !=
                handle.StartingKeyboardRevision)
            {
                return false;
            }

            CompleteLocked(
                _active,
                new KeyboardTestPassed(handle.StartingKeyboardRevision, gestureId),
                true);
            return true;
        }
    }

    /// <summary>
    ///     Commits a capture candidate only when the presented active capture session still owns the
    ///     session and the supplied starting document revision still matches the coordinator snapshot.
    /// </summary>
    /// <param name="handle">The capture session handle.</param>
    /// <param name="candidate">The candidate binding.</param>
    /// <param name="cancellationToken">The commit cancellation token.</param>
    /// <returns>
    ///     Whether the coordinator still owned and resolved the active capture session. Candidate
    ///     rejection publishes a progress envelope and keeps the session active.
    /// </returns>
    public async Task<bool> CommitCaptureCandidateAsync(
        KeyboardSessionHandle handle,
        ShortcutBinding candidate,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        SessionState state;
        ShortcutBindingSet proposed;

        lock (_sync)
        {
            if (_active is null
                || _active.Handle != handle
                || handle.Mode is not (KeyboardInteractionMode.OnboardingCapture
                    or KeyboardInteractionMode.VoiceShortcutCapture)
                || _active.Completion.Task.IsCompleted
                || _active.CommitInProgress)
            {
                return false;
            }

            state = _active;

            try
            {
                // The proposed set keeps the frozen trigger mode and bumps the frozen keyboard
                // revision by one. For example, revision 7 proposes 8.
                proposed = CreateProposedBindingSet(state, candidate);
            }
            catch (ArgumentException)
            {
                var rejectionCode = ShortcutBindingValidator.Validate(candidate).RejectionCode.GetValueOrDefault();

                state.Progress.Writer.TryWrite(new KeyboardSessionProgress(
                    KeyboardSessionProgressKind.CandidateRejected,
                    candidate,
                    rejectionCode));

                // True means the coordinator still owned the session, not that anything was
                // committed.
                return true;
            }

            // From here until the store answers, progress, replacement and a second commit are
            // refused. Cancel, invalidate and fail calls are parked in PendingCompletion rather
            // than completing the session under the commit.
            state.CommitInProgress = true;
        }

        // CommitInProgress is already set, so this wait ignores the caller token. If it threw
        // here, before the try block, the flag would never clear and the session would reject all
        // progress and defer every completion for good.
        using var configurationMutation = await AcquireConfigurationMutationAsync(CancellationToken.None)
            .ConfigureAwait(false);

        KeyboardConfigurationCommitResult commitResult;

        try
        {
            commitResult = await _configurationStore
                .CommitAsync(proposed, handle.StartingDocumentRevision, cancellationToken)
                .ConfigureAwait(false);

            // A browsable capture starts from the live configuration. If a concurrent settings, preview, or
            // replacement mutation advanced that configuration after the UI prepared its visible shortcut, retry
            // once against the authoritative state when the frozen keyboard revision is still intact. This preserves
            // the normal stale-revision guard for the first commit, while avoiding a false spacebar revert in
            // the browsable Voice flow.
            if (commitResult.Kind is KeyboardConfigurationCommitKind.StaleRevision &&
                state.Request is OnboardingCaptureRequest or VoiceShortcutCaptureRequest &&
                commitResult.Configuration.DocumentRevision is { } latestDocumentRevision &&
                commitResult.Configuration.TrustedBindingSet?.KeyboardRevision ==
                state.FrozenBindingSnapshot.KeyboardRevision)
            {
                // The single retry reuses the same proposed set against the latest document
                // revision. A second stale answer falls through to the conflict failure below.
                commitResult = await _configurationStore
                    .CommitAsync(proposed, latestDocumentRevision, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            lock (_sync)
            {
                FinishInterruptedCommitLocked(
                    state,
                    new KeyboardSessionCancelled(KeyboardSessionCancellationReason.CallerCancelled));
            }

            throw;
        }
        catch
        {
            lock (_sync)
            {
                FinishInterruptedCommitLocked(state, fallbackCompletion: null);
            }

            throw;
        }

        lock (_sync)
        {
            state.CommitInProgress = false;

            // The lock was dropped across the store calls, so the session may have been replaced
            // or released meanwhile. A stale state must not publish or complete anything.
            if (!ReferenceEquals(_active, state) || state.Handle != handle || state.Completion.Task.IsCompleted)
            {
                return false;
            }

            if (commitResult.Kind is KeyboardConfigurationCommitKind.Committed &&
                commitResult.Configuration.TrustedBindingSet is { } committedSnapshot &&
                commitResult.Configuration.DocumentRevision is { } committedDocumentRevision)
            {
                // Read before clearing, because a parked completion decides whether the committed
                // capture keeps ownership below.
                var deferredCompletion = state.PendingCompletion is not null;
                state.PendingCompletion = null;
                // The committed configuration is published before the session completes, so
                // anything observing the completion sees the new binding set.
                _capabilities.SetConfigurationState(commitResult.Configuration);

                var publishedResult = new KeyboardCaptureCommitted(
                    committedSnapshot,
                    committedDocumentRevision,
                    committedSnapshot.KeyboardRevision,
                    commitResult.ApplyResult);
                // An onboarding capture that committed without a parked cancel or invalidation
                // keeps the reservation. The completion task carries the commit, and the session
                // waits in CommittedAwaitingReplace for the test replacement. A parked completion
                // instead releases at once, and its own result is dropped in favour of the commit.
                var deferTerminalUntilReplaceOrCancel = handle.Mode == KeyboardInteractionMode.OnboardingCapture &&
                                                        !deferredCompletion;

                CompleteLocked(state, publishedResult, !deferTerminalUntilReplaceOrCancel);

                if (deferTerminalUntilReplaceOrCancel)
                {
                    state.Phase = KeyboardSessionPhase.CommittedAwaitingReplace;
                }

                return true;
            }

            if (commitResult.Kind is KeyboardConfigurationCommitKind.StaleRevision)
            {
                // A stale result still carries the newer authoritative configuration. It is
                // published only if its document revision is not older than the current one.
                PublishConfigurationIfNewerLocked(commitResult.Configuration);
            }

            // After a failed or stale commit, a completion parked during the commit wins over the
            // store's failure code. Only one terminal result is ever set.
            if (CompletePendingCompletionLocked(state))
            {
                return true;
            }

            switch (commitResult.Kind)
            {
                case KeyboardConfigurationCommitKind.StaleRevision:
                    CompleteLocked(
                        state,
                        new KeyboardSessionFailed(UiSessionFailureCode.SettingsRevisionConflict),
                        true);
                    break;

                case KeyboardConfigurationCommitKind.WriteFailed:
                    CompleteLocked(
                        state,
                        new KeyboardSessionFailed(
                            UiSessionFailureCode.SettingsWriteFailed,
                            commitResult.WriteFailure),
                        true);
                    break;

                default:
                    CompleteLocked(
                        state,
                        new KeyboardSessionFailed(UiSessionFailureCode.SettingsRevisionConflict),
                        true);
                    break;
            }

            return true;
        }
    }

    /// <summary>
    ///     Atomically invalidates the presented active session when it still owns the reservation.
    /// </summary>
    /// <param name="handle">The active session handle.</param>
    /// <param name="reason">The invalidation reason.</param>
    /// <returns>Whether the presented session still owned the reservation and was invalidated.</returns>
    public bool InvalidateSession(KeyboardSessionHandle handle, KeyboardSessionInvalidationReason reason)
    {
        lock (_sync)
        {
            if (_active is null || _active.Handle != handle)
            {
                return false;
            }

            if (_active.Completion.Task.IsCompleted)
            {
                ReleaseOwnershipLocked(_active);
            }
            else
            {
                var completion = new KeyboardSessionInvalidated(reason);

                // Parked completions are still reported as accepted, because the commit path
                // applies them.
                if (DeferCompletionWhileCommitInProgressLocked(_active, completion))
                {
                    return true;
                }

                CompleteLocked(
                    _active,
                    completion,
                    true);
            }

            return true;
        }
    }

    /// <summary>
    ///     Atomically invalidates whichever session currently owns the reservation.
    /// </summary>
    public void InvalidateActive(KeyboardSessionInvalidationReason reason)
    {
        lock (_sync)
        {
            if (_active is null)
            {
                return;
            }

            if (_active.Completion.Task.IsCompleted)
            {
                ReleaseOwnershipLocked(_active);
                return;
            }

            var completion = new KeyboardSessionInvalidated(reason);

            if (DeferCompletionWhileCommitInProgressLocked(_active, completion))
            {
                return;
            }

            CompleteLocked(
                _active,
                completion,
                true);
        }
    }

    /// <summary>
    ///     Atomically fails the presented active session when it still owns the reservation.
    /// </summary>
    /// <param name="handle">The active session handle.</param>
    /// <param name="failure">The failure category.</param>
    /// <param name="settingsFailure">The optional settings-write category.</param>
    /// <returns>Whether the presented session still owned the reservation and was failed.</returns>
    public bool FailSession(
        KeyboardSessionHandle handle,
        UiSessionFailureCode failure,
        SettingsWriteFailureCode? settingsFailure = null)
    {
        lock (_sync)
        {
            // Unlike cancel and invalidate, failing an already terminal session returns false and
            // keeps the reservation.
            if (_active is null || _active.Handle != handle || _active.Completion.Task.IsCompleted)
            {
                return false;
            }

            var completion = new KeyboardSessionFailed(failure, settingsFailure);

            if (DeferCompletionWhileCommitInProgressLocked(_active, completion))
            {
                return true;
            }

            CompleteLocked(
                _active,
                completion,
                true);
            return true;
        }
    }

    /// <summary>
    ///     Gets the active session handle, or <see langword="null" /> when idle.
    /// </summary>
    public KeyboardSessionHandle? ActiveHandle
    {
        get
        {
            lock (_sync)
            {
                return _active?.Handle;
            }
        }
    }

    internal bool HasListenerDemand
    {
        get
        {
            lock (_sync)
            {
                // A begin that is between reserving and creating its session counts as demand, so
                // the listener is not reconciled away while it is being started.
                return _beginDemandPending || _active is not null;
            }
        }
    }

    internal bool InvalidateActiveIfKeyboardRevisionChanged()
    {
        lock (_sync)
        {
            if (_active is null)
            {
                return false;
            }

            // For a committed capture awaiting replacement, the session is compared against its
            // committed revision, not its starting one. For example, a capture that started at 4
            // and committed 5 stays valid while the current revision is 5.
            var currentRevision = _capabilities.Current.Configuration.TrustedBindingSet?.KeyboardRevision;
            var sessionRevision = _active.Phase is KeyboardSessionPhase.CommittedAwaitingReplace &&
                                  _active.Completion.Task.IsCompletedSuccessfully &&
                                  _active.Completion.Task.Result is KeyboardCaptureCommitted committed
                ? committed.KeyboardRevision
                : _active.Handle.StartingKeyboardRevision;

            if (currentRevision == sessionRevision)
            {
                return false;
            }

            // Already terminal sessions just drop ownership so their result is kept. Unlike the
            // handle-based calls, this path does not check CommitInProgress.
            if (_active.Completion.Task.IsCompleted)
            {
                ReleaseOwnershipLocked(_active);
            }
            else
            {
                CompleteLocked(
                    _active,
                    new KeyboardSessionInvalidated(KeyboardSessionInvalidationReason.KeyboardRevisionChanged),
                    true);
            }

            return true;
        }
    }

    /// <summary>
    ///     Replaces all keyboard bindings with defaults through the atomic store.
    /// </summary>
    /// <param name="expectedDocumentRevision">The current authoritative document revision.</param>
    /// <param name="cancellationToken">The reset cancellation token.</param>
    public async Task<KeyboardConfigurationCommitResult> ResetKeyboardToDefaultsAsync(
        long expectedDocumentRevision,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(expectedDocumentRevision);

        using var configurationMutation = await AcquireConfigurationMutationAsync(cancellationToken)
            .ConfigureAwait(false);

        var result = await _configurationStore
            .ResetToDefaultsAsync(expectedDocumentRevision, cancellationToken)
            .ConfigureAwait(false);

        if (result.Kind == KeyboardConfigurationCommitKind.Committed)
        {
            lock (_sync)
            {
                _capabilities.SetConfigurationState(result.Configuration);
            }
        }

        return result;
    }

    /// <summary>
    ///     Updates the Voice keyboard trigger mode through the atomic configuration coordinator.
    /// </summary>
    /// <remarks>
    ///     Settings can project the current configuration before an active keyboard session commits a
    ///     binding-only change. In that stale case, retry once atomically against the authoritative
    ///     current configuration with the requested trigger mode.
    /// </remarks>
    /// <param name="triggerMode">The trigger mode to persist.</param>
    /// <param name="expectedDocumentRevision">The current authoritative document revision.</param>
    /// <param name="cancellationToken">The update cancellation token.</param>
    public async Task<KeyboardConfigurationCommitResult> UpdateVoiceShortcutTriggerModeAsync(
        VoiceShortcutTriggerMode triggerMode,
        long expectedDocumentRevision,
        CancellationToken cancellationToken)
    {
        if (!Enum.IsDefined(triggerMode))
        {
            throw new ArgumentOutOfRangeException(nameof(triggerMode));
        }

        ArgumentOutOfRangeException.ThrowIfNegative(expectedDocumentRevision);

        using var configurationMutation = await AcquireConfigurationMutationAsync(cancellationToken)
            .ConfigureAwait(false);

        ShortcutBindingSet? currentSnapshot;

        lock (_sync)
        {
            currentSnapshot = _capabilities.Current.Configuration.TrustedBindingSet;
        }

        if (currentSnapshot is null)
        {
            return new KeyboardConfigurationCommitResult(
                KeyboardConfigurationCommitKind.RejectedInvalid,
                _capabilities.Current.Configuration,
                KeyboardConfigurationApplyResult.None,
                ValidationFailure: BindingRejectionCode.InvalidContract);
        }

        // Asking for the mode already stored succeeds without writing, reporting the current
        // configuration with no apply result.
        if (currentSnapshot.TriggerMode == triggerMode)
        {
            return new KeyboardConfigurationCommitResult(
                KeyboardConfigurationCommitKind.Committed,
                _capabilities.Current.Configuration,
                KeyboardConfigurationApplyResult.None);
        }

        var proposed = new ShortcutBindingSet(
            currentSnapshot.Binding,
            checked(currentSnapshot.KeyboardRevision + 1),
            currentSnapshot.Warnings,
            triggerMode);

        var result = await _configurationStore
            .CommitAsync(proposed, expectedDocumentRevision, cancellationToken)
            .ConfigureAwait(false);

        // The retry applies only when the stale change left the bindings untouched, so the new
        // mode is not laid over a binding the caller never saw.
        if (result.Kind is KeyboardConfigurationCommitKind.StaleRevision &&
            result.Configuration.DocumentRevision is { } latestDocumentRevision &&
            result.Configuration.TrustedBindingSet?.KeyboardRevision == currentSnapshot.KeyboardRevision)
        {
            result = await _configurationStore
                .CommitAsync(proposed, latestDocumentRevision, cancellationToken)
                .ConfigureAwait(false);
        }

        if (result.Kind is KeyboardConfigurationCommitKind.Committed)
        {
            lock (_sync)
            {
                PublishConfigurationIfNewerLocked(result.Configuration);
            }
        }
        else if (result.Kind is KeyboardConfigurationCommitKind.StaleRevision)
        {
            lock (_sync)
            {
                // A configuration-only concurrent mutation, such as post-processing or output-surface,
                // can advance the revision. Publish the latest document revision immediately instead of
                // projecting the value back to the now-stale Settings front end only to let debounce retry later.
                PublishConfigurationIfNewerLocked(result.Configuration);
            }

            // A stale answer whose authoritative state already holds the requested mode is
            // reported as committed, since the stored result matches what was asked.
            if (result.Configuration.TrustedBindingSet?.TriggerMode == triggerMode)
            {
                return result with { Kind = KeyboardConfigurationCommitKind.Committed };
            }
        }

        return result;
    }

    private async Task<IDisposable> AcquireConfigurationMutationAsync(CancellationToken cancellationToken)
    {
        await _configurationMutation.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new SemaphoreLease(_configurationMutation);
    }

    private void PublishConfigurationIfNewerLocked(KeyboardConfigurationState state)
    {
        var currentRevision = _capabilities.Current.Configuration.DocumentRevision;

        // A configuration without a document revision is never published. An equal revision is
        // republished.
        if (state.DocumentRevision is not { } proposedRevision ||
            (currentRevision is not null &&
            proposedRevision < currentRevision.Value))
        {
            return;
        }

        _capabilities.SetConfigurationState(state);
    }

    private async Task<BeginKeyboardSessionResult> BeginAsync(
        KeyboardInteractionRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Serialize begins over the short reservation plus listener activation. Do not extend this
        // operation-level lock over terminal host completion: the UI holds an accepted response envelope
        // in the same continuation and must be able to release it independently of a queued begin.
        await _beginMutation.WaitAsync(cancellationToken).ConfigureAwait(false);
        var demandPending = false;

        try
        {
            Func<CancellationToken, Task<bool>>? demandStarter;

            lock (_sync)
            {
                if (!IsValidRequest(request))
                {
                    return new KeyboardSessionInvalidRequest();
                }

                if (_active is not null)
                {
                    return new KeyboardSessionBusy(_active.Handle.Mode);
                }

                demandStarter = _ensureListenerAvailable;
                _beginDemandPending = true;
                // Tracked separately, so the finally block can undo the pending flag on every
                // early return or exception.
                demandPending = true;
            }

            // The engine state is read outside the lock, because the demand starter awaits
            // listener I/O. When no starter is connected, creation below reports the engine
            // failure instead; without trusted bindings the listener has no demand, and creation
            // below reports the configuration failure.
            if (_capabilities.Current.Engine is not KeyboardEngineAvailable &&
                _capabilities.Current.Configuration.TrustedBindingSet is not null &&
                demandStarter is not null &&
                !await demandStarter(cancellationToken).ConfigureAwait(false))
            {
                return CreateEngineUnavailableResult(_capabilities.Current.Engine);
            }

            // Waiting for the configuration mutation keeps a session from freezing a snapshot
            // while a reset, trigger-mode update or capture commit is half applied.
            await _configurationMutation.WaitAsync(cancellationToken).ConfigureAwait(false);

            BeginKeyboardSessionResult createdResult;

            try
            {
                lock (_sync)
                {
                    // ReplaceSession does not take _beginMutation, so a session may have appeared
                    // since the first check.
                    if (_active is not null)
                    {
                        return new KeyboardSessionBusy(_active.Handle.Mode);
                    }

                    createdResult = CreateSessionLocked(request, true);
                    // From here the new _active carries the demand, so the pending flag can go
                    // without a gap.
                    _beginDemandPending = false;
                    demandPending = false;
                }
            }
            finally
            {
                _configurationMutation.Release();
            }

            var reconcileDemand = _reconcileDemand;

            if (reconcileDemand is not null)
            {
                await reconcileDemand(cancellationToken).ConfigureAwait(false);
            }

            return createdResult;
        }
        finally
        {
            // Reached on Busy, invalid, unavailable, cancellation or exception after reserving.
            // The flag is cleared and demand re-evaluated, so a started listener is not left
            // running for a begin that never made a session.
            if (demandPending)
            {
                lock (_sync)
                {
                    _beginDemandPending = false;
                }

                QueueDemandReconcile();
            }

            _beginMutation.Release();
        }
    }

    private BeginKeyboardSessionResult CreateSessionLocked(
        KeyboardInteractionRequest request,
        bool requireAvailableCapability,
        KeyboardCapabilitySnapshot? capabilitySnapshot = null)
    {
        var capability = capabilitySnapshot ?? _capabilities.Current;
        var failure = GetSessionCreationFailure(capability, request, requireAvailableCapability);

        if (failure is not null)
        {
            return failure;
        }

        // Non-null is guaranteed because GetSessionCreationFailure returned null, which requires a
        // trusted set, a document revision and an available engine.
        var snapshot = capability.Configuration.TrustedBindingSet!;
        var documentRevision = capability.Configuration.DocumentRevision!.Value;
        var available = (KeyboardEngineAvailable)capability.Engine;
        // Generations start at 1 and strictly increase, and overflow throws rather than reusing a
        // value.
        var generation = checked(_nextGeneration + 1);
        _nextGeneration = generation;

        var handle = new KeyboardSessionHandle(
            Guid.NewGuid(),
            generation,
            available.EngineEpoch,
            request.Mode,
            request.ContextId,
            request.ControlId,
            documentRevision,
            snapshot.KeyboardRevision);

        // There are several writers (the coordinator and the progress sink) and one UI reader.
        // Continuations stay asynchronous so no reader code runs inside _sync.
        var progress = Channel.CreateBounded<KeyboardSessionProgress>(
            new BoundedChannelOptions(ProgressQueueCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait,
                AllowSynchronousContinuations = false
            });

        var state = new SessionState(
            handle,
            snapshot,
            request,
            progress);

        _sessions.Add(handle.SessionId, state);
        _active = state;
        _capabilities.SetUiMode(request.Mode);
        // The new channel is empty, so the Armed message always fits and is the first message the
        // reader sees.
        progress.Writer.TryWrite(new KeyboardSessionProgress(KeyboardSessionProgressKind.Armed));

        return new KeyboardSessionStarted(
            new KeyboardInteractionSession(
                handle,
                snapshot,
                progress.Reader,
                state.Completion.Task,
                (candidate, token) => CommitCaptureCandidateAsync(handle, candidate, token)));
    }

    private static BeginKeyboardSessionResult? GetSessionCreationFailure(
        KeyboardCapabilitySnapshot capability,
        KeyboardInteractionRequest request,
        bool requireAvailableCapability)
    {
        if (capability.Configuration.TrustedBindingSet is null ||
            capability.Configuration.DocumentRevision is null)
        {
            return new KeyboardSessionConfigurationUnavailable(capability.Configuration);
        }

        if (capability.Engine is not KeyboardEngineAvailable)
        {
            return new KeyboardSessionEngineUnavailable(
                capability.Engine switch
                {
                    KeyboardEngineRecovering recovering => recovering.Failure,
                    KeyboardEngineUnavailable unavailable => unavailable.Failure,
                    _ => null
                });
        }

        // The mode-specific CanStart flags are checked only for fresh begins. Replacement relies
        // on the current session's own eligibility.
        return requireAvailableCapability && !CanStart(capability, request)
            ? new KeyboardSessionInvalidRequest()
            : null;
    }

    private static bool IsValidRequest(KeyboardInteractionRequest request)
    {
        // Modes outside the three session kinds are rejected, so CanStart and
        // CreateProposedBindingSet only see known requests.
        return request.ContextId != Guid.Empty &&
               request.ControlId != Guid.Empty &&
               request.Mode is KeyboardInteractionMode.OnboardingTest or
                   KeyboardInteractionMode.OnboardingCapture or
                   KeyboardInteractionMode.VoiceShortcutCapture;
    }

    private static bool CanStart(KeyboardCapabilitySnapshot capability, KeyboardInteractionRequest request)
    {
        return request switch
        {
            OnboardingTestRequest => capability.CanStartOnboardingTest,
            OnboardingCaptureRequest => capability.CanStartOnboardingCapture,
            VoiceShortcutCaptureRequest => capability.CanStartVoiceShortcutSettingsCapture,
            _ => false
        };
    }

    private static ShortcutBindingSet CreateProposedBindingSet(
        SessionState state,
        ShortcutBinding candidate)
    {
        var snapshot = state.FrozenBindingSnapshot;

        return state.Request switch
        {
            OnboardingCaptureRequest => new ShortcutBindingSet(
                candidate,
                checked(snapshot.KeyboardRevision + 1),
                triggerMode: snapshot.TriggerMode),
            VoiceShortcutCaptureRequest => new ShortcutBindingSet(
                candidate,
                checked(snapshot.KeyboardRevision + 1),
                triggerMode: snapshot.TriggerMode),
            _ => throw new InvalidOperationException("The session does not support capture.")
        };
    }

    private static bool CommittedRevisionMatchesCurrentConfiguration(
        SessionState state,
        KeyboardCapabilitySnapshot capability)
    {
        if (state.Completion.Task.IsCompletedSuccessfully &&
            state.Completion.Task.Result is KeyboardCaptureCommitted committed)
        {
            return capability.Configuration.TrustedBindingSet?.KeyboardRevision == committed.KeyboardRevision;
        }

        return false;
    }

    private void CompleteLocked(
        SessionState state,
        KeyboardSessionCompletion completion,
        bool releaseOwnership)
    {
        // Only the first completion counts. Later completions neither change the phase nor release
        // ownership.
        if (!state.Completion.TrySetResult(completion))
        {
            return;
        }

        state.Phase = KeyboardSessionPhase.Completed;
        // Completing the writer lets the reader finish draining. Later TryWrite calls then fail,
        // which is why TryPublishProgress checks completion first.
        state.Progress.Writer.TryComplete();

        if (releaseOwnership)
        {
            ReleaseOwnershipLocked(state);
        }
    }

    private static bool DeferCompletionWhileCommitInProgressLocked(
        SessionState state,
        KeyboardSessionCompletion completion)
    {
        if (!state.CommitInProgress)
        {
            return false;
        }

        // The first parked completion wins. Later cancel, invalidate or fail calls during the same
        // commit are absorbed.
        state.PendingCompletion ??= completion;
        return true;
    }

    private bool CompletePendingCompletionLocked(SessionState state)
    {
        if (state.PendingCompletion is not { } completion)
        {
            return false;
        }

        state.PendingCompletion = null;
        CompleteLocked(state, completion, true);
        return true;
    }

    private void FinishInterruptedCommitLocked(
        SessionState state,
        KeyboardSessionCompletion? fallbackCompletion)
    {
        // Cleared first so the session is never left blocked even when it is no longer active.
        state.CommitInProgress = false;

        if (!ReferenceEquals(_active, state) || state.Completion.Task.IsCompleted)
        {
            return;
        }

        if (!CompletePendingCompletionLocked(state) && fallbackCompletion is not null)
        {
            CompleteLocked(state, fallbackCompletion, true);
        }
    }

    private void ReleaseOwnershipLocked(SessionState state)
    {
        state.Progress.Writer.TryComplete();

        // The writer is closed even for a state that no longer owns the slot, but only the current
        // owner resets the UI mode and demand.
        if (ReferenceEquals(_active, state))
        {
            _active = null;
            _capabilities.SetUiMode(null);
            // Queued rather than awaited, because every caller holds _sync and must not await
            // while holding it.
            QueueDemandReconcile();
        }
    }

    private static KeyboardSessionEngineUnavailable CreateEngineUnavailableResult(
        KeyboardEngineState engine)
    {
        return new KeyboardSessionEngineUnavailable(
            engine switch
            {
                KeyboardEngineRecovering recovering => recovering.Failure,
                KeyboardEngineUnavailable unavailable => unavailable.Failure,
                _ => null
            });
    }

    private void QueueDemandReconcile()
    {
        var reconcile = _reconcileDemand;

        if (reconcile is null)
        {
            return;
        }

        // Runs on the thread pool so reconciliation never executes inline under the lock.
        // Cancellation is swallowed because nothing awaits this task.
        Task.Run(async () =>
        {
            try
            {
                await reconcile(CancellationToken.None).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private sealed class SemaphoreLease : IDisposable
    {
        private readonly SemaphoreSlim _semaphore;
        private int _released;

        public SemaphoreLease(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public void Dispose()
        {
            // Interlocked.Exchange makes a repeated Dispose release the semaphore only once, so
            // the mutation count can never exceed one.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                _semaphore.Release();
            }
        }
    }

    private sealed class SessionState
    {
        public SessionState(
            KeyboardSessionHandle handle,
            ShortcutBindingSet frozenBindingSnapshot,
            KeyboardInteractionRequest request,
            Channel<KeyboardSessionProgress> progress)
        {
            Handle = handle;
            Request = request;
            FrozenBindingSnapshot = frozenBindingSnapshot;
            // Continuations run asynchronously because completions are always set while holding
            // _sync. Inline continuations could otherwise re-enter the coordinator under the lock.
            Completion = new TaskCompletionSource<KeyboardSessionCompletion>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Progress = progress;
        }

        public KeyboardSessionHandle Handle { get; }

        public KeyboardSessionPhase Phase { get; set; }

        public KeyboardSessionCompletion? PendingCompletion { get; set; }

        public bool CommitInProgress { get; set; }

        public KeyboardInteractionRequest Request { get; }

        public TaskCompletionSource<KeyboardSessionCompletion> Completion { get; }

        /// <summary>
        /// The binding set at session creation. Captures derive their proposed revision and trigger
        /// mode from it, not from the live configuration.
        /// </summary>
        public ShortcutBindingSet FrozenBindingSnapshot { get; }

        public Channel<KeyboardSessionProgress> Progress { get; }
    }
}
