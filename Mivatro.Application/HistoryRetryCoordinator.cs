/*
 * Runs retries of stored history recordings, one per record at a time, and tracks them so callers
 * can cancel, snapshot or shut them down. RetryAsync registers an ActiveRetry in the shared
 * _active map under _sync, and then ExecuteAsync walks a fixed chain of steps: priority-gate
 * admission, a repository audio read lease, opening the audio, the transcription client call, and
 * finally either a repository commit or an audio-unavailable mark. Each step runs under a token
 * linked to per-operation cancel, the account lifetime and coordinator shutdown, and then also
 * gate preemption and lease revocation once these are held. When a step is cancelled,
 * CancellationResult decides which source caused it. Afterwards RetryAsync removes the entry,
 * sends one analytics event if a client exists, and completes the operation's
 * TaskCompletionSource, which CancelAsync, CleanupAsync and DisposeAsync wait on.
 */
using Mivatro.Domain;

namespace Mivatro.Application;

public sealed class HistoryRetryCoordinator : IHistoryRetryCoordinator, IHistoryLifecycle, IAsyncDisposable
{
    private readonly IHistoryRepository _repository;
    private readonly IHistoryAudioStore _audioStore;
    private readonly IHistoryRetryClient _client;
    private readonly IAuthenticationSessionService _authentication;
    private readonly IHistoryRetryPriorityGate _priorityGate;
    private readonly TimeProvider _timeProvider;
    private readonly ILocalDiagnostics _localDiagnostics;
    private readonly IAnalyticsClient? _analytics;
    /// <summary>
    /// Every change to _active, _quiescing and _disposed happens while this lock is held.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// QuiesceAsync or DisposeAsync cancels this once. Its token is linked into every retry's
    /// admission token, so shutdown reaches whichever step is running.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Keyed by record id, so at most one retry per record can be active. A second request for the
    /// same record gets Busy.
    /// </summary>
    private readonly Dictionary<HistoryRecordId, ActiveRetry> _active = [];
    /// <summary>
    /// QuiesceAsync or DisposeAsync sets this and nothing clears it. Once it is true, RetryAsync
    /// refuses new work with Shutdown.
    /// </summary>
    private bool _quiescing;
    private bool _disposed;

    public HistoryRetryCoordinator(
        IHistoryRepository repository,
        IHistoryAudioStore audioStore,
        IHistoryRetryClient client,
        IAuthenticationSessionService authentication,
        IHistoryRetryPriorityGate priorityGate,
        TimeProvider? timeProvider = null,
        ILocalDiagnostics? localDiagnostics = null,
        IAnalyticsClient? analytics = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _audioStore = audioStore ?? throw new ArgumentNullException(nameof(audioStore));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
        _priorityGate = priorityGate ?? throw new ArgumentNullException(nameof(priorityGate));
        // Durations and the commit timestamp come from this provider. The system clock is used
        // when none is given.
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Diagnostics fall back to a shared no-op instance. Analytics stays null, and RetryAsync
        // then skips its finished event.
        _localDiagnostics = localDiagnostics ?? NullLocalDiagnostics.Instance;
        _analytics = analytics;
    }

    public HistoryRetrySnapshot Snapshot
    {
        get
        {
            lock (_sync)
            {
                // With nothing active, the snapshot is Idle and carries no ids or entries.
                if (_active.Count == 0) return new HistoryRetrySnapshot(HistoryRetryState.Idle, null, null, null, null);
                var entries = _active.Values.Select(operation => new HistoryRetrySnapshotEntry(
                    operation.OperationId,
                    operation.Target.RecordId,
                    operation.Account.UserId,
                    operation.Cancelling ? HistoryRetryState.Cancelling : HistoryRetryState.Running)).ToArray();
                // The first enumerated entry supplies the headline ids. The overall state is
                // Running if any entry is still running, and Cancelling only when every entry has
                // been asked to stop. For example, one running entry and one cancelling entry give
                // Running.
                var current = entries[0];
                var state = entries.Any(entry => entry.State == HistoryRetryState.Running)
                    ? HistoryRetryState.Running
                    : HistoryRetryState.Cancelling;
                return new HistoryRetrySnapshot(
                    state,
                    current.OperationId,
                    current.RecordId,
                    current.UserId,
                    entries);
            }
        }
    }

    public async Task<HistoryCommandResult> RetryAsync(
        HistoryAccountScope account,
        HistoryOperationTarget target,
        bool confirmTextReplacement,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Disposed at method end. FinishLocal records the outcome on every return path.
        using var local = new LocalDiagnosticOperation(_localDiagnostics, DiagnosticFeature.History, DiagnosticStage.Retry, target.RecordId.Value, action: DiagnosticAction.Retry);
        // A stale scope, meaning a different epoch or user, is answered with AccountChanged before
        // the map is touched.
        var binding = GetMatchingAccount(account);
        if (binding is null) return FinishLocal(local, new HistoryCommandResult(HistoryCommandStatus.AccountChanged));

        ActiveRetry operation;
        lock (_sync)
        {
            // The shutdown check, the duplicate check and the Add share one lock, so two
            // concurrent calls for the same record cannot both register.
            if (_disposed || _quiescing) return FinishLocal(local, new HistoryCommandResult(HistoryCommandStatus.Shutdown));
            if (_active.ContainsKey(target.RecordId)) return FinishLocal(local, new HistoryCommandResult(HistoryCommandStatus.Busy));
            operation = new ActiveRetry(local.Context.OperationId, account, target)
            {
                Started = _timeProvider.GetTimestamp()
            };
            _active.Add(target.RecordId, operation);
        }

        // The user's analytics context is captured before the work starts and is reused for the
        // finished event.
        var analyticsStart = _analytics is null ? null : AnalyticsTelemetry.Freeze(_analytics, account.UserId);

        HistoryCommandResult immediateCompletion;
        try
        {
            immediateCompletion = await ExecuteAsync(operation, binding, confirmTextReplacement, local).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation thrown at admission escapes ExecuteAsync's own catch. It is classified
            // here with no lease facts, so it can only end as Shutdown, AccountChanged or
            // Cancelled.
            immediateCompletion = CancellationResult(operation, binding, null, default);
        }
        catch (Exception)
        {
            // Any other exception becomes Shutdown once disposal has begun, and Unavailable
            // otherwise. The exception is not rethrown.
            immediateCompletion = new HistoryCommandResult(_disposed ? HistoryCommandStatus.Shutdown : HistoryCommandStatus.Unavailable);
        }

        lock (_sync)
        {
            // The identity check means only this operation's own entry is removed.
            if (_active.TryGetValue(operation.Target.RecordId, out var current) && ReferenceEquals(current, operation))
            {
                _active.Remove(operation.Target.RecordId);
            }
        }

        if (_analytics is not null && analyticsStart is not null)
        {
            var context = analyticsStart;
            // A completed command is labelled by the client's outcome; for example, Completed with
            // RawFallback gives recovered_success. A non-completed command counts as cancelled for
            // the four stop statuses and as failed otherwise, even when the client had returned
            // Rewritten.
            var outcome = immediateCompletion.Status == HistoryCommandStatus.Completed
                ? operation.Outcome switch
                {
                    HistoryRetryOutcome.Rewritten => "success",
                    HistoryRetryOutcome.RawFallback => "recovered_success",
                    HistoryRetryOutcome.EmptyTranscript => "empty",
                    HistoryRetryOutcome.AuthenticationRequired or HistoryRetryOutcome.MembershipQuotaExceeded => "blocked",
                    _ => "failed"
                }
                : immediateCompletion.Status is HistoryCommandStatus.Cancelled or HistoryCommandStatus.Superseded or HistoryCommandStatus.AccountChanged or HistoryCommandStatus.Shutdown
                    ? "cancelled"
                    : "failed";
            // attempt_count is 1 once the client call has begun, and 0 otherwise. The duration
            // runs from registration and is clamped at zero.
            var properties = AnalyticsProperties.Strings(
                ("operation_id", operation.OperationId.ToString("D")),
                ("record_id", target.RecordId.Value.ToString("D")),
                ("session_id", operation.SessionId),
                ("origin_correlation", operation.OriginalFlowId is null ? "unavailable" : "record_id"),
                ("retry_stage", operation.Stage),
                ("outcome", outcome))
                .Set("attempt_count", AnalyticsValue.Integer(operation.ClientInvoked ? 1 : 0))
                .Set(AnalyticsKeys.Duration, Math.Max(0, (long)_timeProvider.GetElapsedTime(operation.Started).TotalMilliseconds));
            if (operation.Outcome is { } terminal) properties = properties.Set("retry_outcome", AnalyticsValue.Text(terminal.ToString()));
            if (operation.OriginalFlowId is { } originalFlowId) properties = properties.Set("flow_id", AnalyticsValue.Text(originalFlowId));
            // One is added to the lease's committed count only when the command completed. For
            // example, 2 before plus a completed commit reports 3.
            if (operation.RetryCountBefore is { } before)
                properties = properties.Set("retry_count", AnalyticsValue.Integer(before + (immediateCompletion.Status == HistoryCommandStatus.Completed ? 1 : 0)));
            // commit_outcome appears only for operations that reached the commit stage.
            if (operation.Stage == "commit") properties = properties.Set("commit_outcome", AnalyticsValue.Text(immediateCompletion.Status == HistoryCommandStatus.Completed ? "success" : "failed"));
            _analytics.Capture(AnalyticsTelemetry.Event(
                "mivatro.voice.history_retry_finished",
                context.Context,
                AnalyticsTelemetry.Now(_analytics).Utc,
                properties));
        }
        // The result is published only after the entry has left _active. Any waiter that resumes
        // therefore finds the operation no longer active.
        operation.Completion.TrySetResult(immediateCompletion);
        // After disposal, the operation's cancellation source can no longer be used.
        operation.Dispose();
        return FinishLocal(local, immediateCompletion);
    }

    public async Task<HistoryCommandResult> CancelAsync(HistoryAccountScope account, CancellationToken cancellationToken)
    {
        using var local = new LocalDiagnosticOperation(_localDiagnostics, DiagnosticFeature.History, DiagnosticStage.Command, action: DiagnosticAction.Cancel);
        Task<HistoryCommandResult>[] completions;
        lock (_sync)
        {
            // Cancels every active retry for this exact account scope, not a single record. If
            // none are found, the result is Rejected.
            var operations = _active.Values.Where(operation => operation.Account == account).ToArray();
            if (operations.Length == 0) return FinishLocal(local, new HistoryCommandResult(HistoryCommandStatus.Rejected));
            foreach (var operation in operations)
            {
                local.LinkTo(operation.OperationId);
                // Cancelling is set under the lock, before the token fires, so Snapshot never
                // shows a cancelled operation as Running.
                operation.Cancelling = true;
                operation.Cancel();
            }
            // The completion tasks are collected inside the lock, but the wait happens outside it,
            // because each retry needs _sync to remove itself.
            completions = operations.Select(operation => operation.Completion.Task).ToArray();
        }

        try
        {
            // Only the caller's token bounds the wait. The retries keep going if the caller gives
            // up.
            await Task.WhenAll(completions).WaitAsync(cancellationToken).ConfigureAwait(false);
            // Cancelled wins if any retry reports it. Otherwise the first collected result is
            // returned, such as Completed from a retry that committed before it saw the cancel.
            return FinishLocal(local, completions.Any(task => task.Result.Status == HistoryCommandStatus.Cancelled)
                ? new HistoryCommandResult(HistoryCommandStatus.Cancelled)
                : completions[0].Result);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Giving up the wait still reports Cancelled, although the retries may still be
            // finishing.
            return FinishLocal(local, new HistoryCommandResult(HistoryCommandStatus.Cancelled));
        }
    }

    public Task QuiesceAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ActiveRetry[] operations;
        lock (_sync)
        {
            // Only the first call cancels anything. Later calls return at once.
            if (_quiescing) return Task.CompletedTask;
            _quiescing = true;
            operations = [.. _active.Values];
        }
        // Cancelling outside the lock lets callbacks registered on these tokens run without _sync
        // being held.
        _shutdown.Cancel();
        foreach (var operation in operations) operation.Cancel();
        // Nothing is awaited here. CleanupAsync adds the wait.
        return Task.CompletedTask;
    }

    public async Task CleanupAsync(CancellationToken cancellationToken = default)
    {
        await QuiesceAsync(cancellationToken).ConfigureAwait(false);
        Task<HistoryCommandResult>[] completions;
        lock (_sync)
        {
            // Whatever is still in _active after quiescing is waited on. Operations that already
            // removed themselves have already published their results.
            completions = _active.Values.Select(operation => operation.Completion.Task).ToArray();
        }
        // The caller's token can end this wait early. In-flight retries are not affected by that.
        if (completions.Length > 0) await Task.WhenAll(completions).WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        Task<HistoryCommandResult>[] completions;
        ActiveRetry[] operations;
        lock (_sync)
        {
            // Repeated disposal returns at once.
            if (_disposed) return;
            _disposed = true;
            _quiescing = true;
            operations = [.. _active.Values];
            completions = operations.Select(operation => operation.Completion.Task).ToArray();
        }
        _shutdown.Cancel();
        foreach (var operation in operations) operation.Cancel();
        // Waits, with no timeout, for every in-flight retry to publish its result before disposing
        // _shutdown, whose token those retries have linked.
        if (completions.Length > 0) await Task.WhenAll(completions).ConfigureAwait(false);
        _shutdown.Dispose();
    }

    private async Task<HistoryCommandResult> ExecuteAsync(
        ActiveRetry operation,
        AuthenticationAccountBinding binding,
        bool confirmTextReplacement,
        LocalDiagnosticOperation local)
    {
        // Fires on per-operation cancel, on the end of the account lifetime, or on coordinator
        // shutdown.
        using var admissionCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            operation.Cancellation,
            binding.LifetimeCancellation,
            _shutdown.Token);
        // StepAsync runs the call and labels the value for diagnostics. The status check that
        // follows is what decides the flow.
        var admission = await local.StepAsync(
            DiagnosticStage.Admission,
            () => _priorityGate.TryAcquireAsync(operation.OperationId, admissionCancellation.Token).AsTask(),
            value => value.Status == HistoryRetryPriorityAdmissionStatus.Acquired && value.Lease is not null
                ? (DiagnosticKind.Completed, DiagnosticReason.None)
                : (DiagnosticKind.Rejected, DiagnosticReason.Unavailable)).ConfigureAwait(false);
        if (admission.Status != HistoryRetryPriorityAdmissionStatus.Acquired || admission.Lease is null)
        {
                // VoiceActive and Shutdown pass through unchanged. Every other refusal becomes
                // Unavailable.
                var status = admission.Status switch
            {
                HistoryRetryPriorityAdmissionStatus.VoiceActive => HistoryCommandStatus.VoiceActive,
                HistoryRetryPriorityAdmissionStatus.Shutdown => HistoryCommandStatus.Shutdown,
                _ => HistoryCommandStatus.Unavailable
            };
                return new HistoryCommandResult(status);
        }
        var priorityLease = admission.Lease;
        // The priority lease is released when the method exits, by any path.
        await using var priorityCleanup = local.TrackResource(priorityLease, DiagnosticCode.HistoryPriorityLease);

        // From this point, gate preemption also cancels the work, and CancellationResult reports
        // it as PreemptedByLiveAttempt.
        using var priorityCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            admissionCancellation.Token,
            priorityLease.Preemption);
        IHistoryAudioReadLease? readLease = null;
        // Declared outside the try so the catch can tell whether the read lease was revoked. It
        // stays None if cancellation comes before the lease is held.
        var readLeaseRevocation = CancellationToken.None;
        // Stage values are sent as retry_stage and show how far the retry got.
        operation.Stage = "audio_read";
        try
        {
            var leaseResult = await local.StepAsync(
                DiagnosticStage.Read,
                () => _repository.AcquireAudioReadLeaseAsync(
                    operation.Account,
                    operation.Target,
                    HistoryAudioReadPurpose.Retry,
                    priorityCancellation.Token),
                value => value.Status == HistoryAudioReadLeaseStatus.Acquired && value.Lease is not null
                    ? (DiagnosticKind.Completed, DiagnosticReason.None)
                    : (DiagnosticKind.Rejected, DiagnosticReason.Unavailable)).ConfigureAwait(false);
            if (leaseResult.Status != HistoryAudioReadLeaseStatus.Acquired || leaseResult.Lease is null)
            {
                // Lease statuses that are not mapped become Rejected.
                return new HistoryCommandResult(MapLeaseStatus(leaseResult.Status));
            }
            readLease = leaseResult.Lease;
            readLeaseRevocation = readLease.Revocation;
            await using var leaseCleanup = local.TrackResource(readLease, DiagnosticCode.HistoryAudioLease);
            // Kept on the operation for the analytics event, which RetryAsync builds after this
            // method returns.
            operation.OriginalFlowId = readLease.OriginalVoiceFlowId;
            operation.RetryCountBefore = readLease.RetryCommittedCount;
            // Replacing existing non-blank text needs the caller's confirmation. Empty or
            // whitespace text can be replaced without it.
            if (!confirmTextReplacement && !string.IsNullOrWhiteSpace(readLease.EffectiveText))
            {
                return new HistoryCommandResult(HistoryCommandStatus.Rejected);
            }

            // Revocation is linked in here, so a change to the record during open, transcription
            // or commit cancels the work.
            using var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                priorityCancellation.Token,
                readLease.Revocation);
            var openResult = await local.StepAsync(
                DiagnosticStage.Read,
                () => _audioStore.OpenReadAsync(readLease.Audio, operationCancellation.Token).AsTask(),
                value => value.Status == HistoryAudioOpenReadStatus.Opened && value.Reader is not null
                    ? (DiagnosticKind.Completed, DiagnosticReason.None)
                    : (DiagnosticKind.Failed, DiagnosticReason.Storage)).ConfigureAwait(false);
            if (openResult.Status != HistoryAudioOpenReadStatus.Opened || openResult.Reader is null)
            {
                // Only an Unavailable open status maps to Unavailable. Every other failure to open
                // becomes Failed.
                return new HistoryCommandResult(openResult.Status == HistoryAudioOpenReadStatus.Unavailable
                    ? HistoryCommandStatus.Unavailable
                    : HistoryCommandStatus.Failed);
            }
            var reader = openResult.Reader;
            await using var readerCleanup = local.TrackResource(reader, DiagnosticCode.HistoryAudioReader);

            operation.Stage = "transcription";
            // Set before the call, so attempt_count is 1 even if the call throws or is cancelled.
            operation.ClientInvoked = true;
            var resultValue = await local.StepAsync(
                DiagnosticStage.Retry,
                () => _client.RetryAsync(
                    new HistoryRetryClientRequest(
                        operation.OperationId,
                        binding,
                        readLease.LanguagePreference,
                        readLease.Audio)
                    { SessionId = operation.SessionId },
                    reader,
                    operationCancellation.Token),
                value => value.Outcome switch
                {
                    HistoryRetryOutcome.Rewritten => (DiagnosticKind.Completed, DiagnosticReason.Rewritten),
                    HistoryRetryOutcome.RawFallback => (DiagnosticKind.Completed, DiagnosticReason.RawFallback),
                    HistoryRetryOutcome.EmptyTranscript => (DiagnosticKind.Completed, DiagnosticReason.Empty),
                    HistoryRetryOutcome.TranscriptionFinishTimeout => (DiagnosticKind.TimedOut, DiagnosticReason.Timeout),
                    HistoryRetryOutcome.AuthenticationRequired => (DiagnosticKind.Rejected, DiagnosticReason.Authentication),
                    HistoryRetryOutcome.MembershipQuotaExceeded => (DiagnosticKind.Rejected, DiagnosticReason.Quota),
                    HistoryRetryOutcome.AudioIntegrityFailure => (DiagnosticKind.Failed, DiagnosticReason.Storage),
                    _ => (DiagnosticKind.Failed, DiagnosticReason.Protocol)
                },
                DiagnosticCode.HistoryRetryRequest).ConfigureAwait(false);
            var result = resultValue;
            // Stored before the checks below, so analytics reports the client's outcome even when
            // no commit follows.
            operation.Outcome = result.Outcome;
            // The account is checked again after the client call. If it changed, the method
            // returns without writing anything.
            if (GetMatchingAccount(operation.Account) is null)
            {
                return new HistoryCommandResult(HistoryCommandStatus.AccountChanged);
            }
            // A cancellation the client did not surface is still honoured before any write, and it
            // is handled by the catch below.
            operationCancellation.Token.ThrowIfCancellationRequested();
            // An integrity failure marks the audio unavailable instead of committing. A successful
            // mark is reported as Unavailable, and a failed mark passes its own status through.
            if (result.Outcome == HistoryRetryOutcome.AudioIntegrityFailure)
            {
                var integrity = await local.StepAsync(
                    DiagnosticStage.Persistence,
                    () => _repository.MarkAudioUnavailableAsync(
                        readLease.LeaseId,
                        HistoryAudioUnavailableReason.HashMismatch,
                        operationCancellation.Token),
                    value => LocalOutcome(value.Status)).ConfigureAwait(false);
                return integrity.Status == HistoryCommandStatus.Completed
                    ? new HistoryCommandResult(HistoryCommandStatus.Unavailable)
                    : integrity;
            }
            operation.Stage = "commit";
            // The commit carries the lease id, the outcome and the client text, stamped with the
            // current UTC time. Its status becomes the command result.
            return await local.StepAsync(
                DiagnosticStage.Persistence,
                () => _repository.CommitRetryAsync(
                    new HistoryRetryCommit(
                        readLease.LeaseId,
                        operation.OperationId,
                        result.Outcome,
                        result.Text,
                        _timeProvider.GetUtcNow()),
                    operationCancellation.Token),
                value => LocalOutcome(value.Status)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Handles cancellation from any step after admission, using the priority lease and
            // revocation token known by then.
            return CancellationResult(operation, binding, priorityLease, readLeaseRevocation);
        }
    }
    /// <summary>
    /// Statuses that are not listed, such as Failed, Unavailable or ReadOnly, count as failures in
    /// diagnostics.
    /// </summary>
    private static (DiagnosticKind, DiagnosticReason) LocalOutcome(HistoryCommandStatus status) => status switch
    {
        HistoryCommandStatus.Completed => (DiagnosticKind.Completed, DiagnosticReason.None),
        HistoryCommandStatus.Cancelled => (DiagnosticKind.Cancelled, DiagnosticReason.Cancelled),
        HistoryCommandStatus.Superseded or HistoryCommandStatus.AccountChanged => (DiagnosticKind.Cancelled, DiagnosticReason.Stale),
        HistoryCommandStatus.Shutdown => (DiagnosticKind.Cancelled, DiagnosticReason.Shutdown),
        HistoryCommandStatus.PreemptedByLiveAttempt => (DiagnosticKind.Cancelled, DiagnosticReason.Busy),
        HistoryCommandStatus.Busy or HistoryCommandStatus.VoiceActive => (DiagnosticKind.Rejected, DiagnosticReason.Busy),
        HistoryCommandStatus.Rejected => (DiagnosticKind.Rejected, DiagnosticReason.NotApplicable),
        HistoryCommandStatus.RecordChanged or HistoryCommandStatus.RefreshRequired => (DiagnosticKind.Rejected, DiagnosticReason.Stale),
        _ => (DiagnosticKind.Failed, DiagnosticReason.Unavailable)
    };

    private static HistoryCommandResult FinishLocal(LocalDiagnosticOperation local, HistoryCommandResult result)
    {
        var (kind, reason) = LocalOutcome(result.Status);
        local.Finish(kind, reason, DiagnosticExceptionKind.None);
        return result;
    }

    /// <summary>
    /// Returns the current binding only when an account is signed in, both the session epoch and
    /// the binding epoch equal the scope's generation, and the user id matches by ordinal
    /// comparison. Otherwise it returns null.
    /// </summary>
    private AuthenticationAccountBinding? GetMatchingAccount(HistoryAccountScope account)
    {
        var current = _authentication.CurrentAccount;
        var binding = current.AuthenticatedAccount;
        if (binding is null || current.AccountEpoch != account.Generation || binding.AccountEpoch != account.Generation)
        {
            return null;
        }
        return StringComparer.Ordinal.Equals(binding.UserId, account.UserId) ? binding : null;
    }

    /// <summary>
    /// The checks run in a fixed order: shutdown, account change, gate preemption, record
    /// revocation, then plain cancellation. When several sources have fired, the earlier check
    /// wins; for example, shutdown during transcription gives Shutdown even if the caller also
    /// cancelled.
    /// </summary>
    private HistoryCommandResult CancellationResult(
        ActiveRetry operation,
        AuthenticationAccountBinding binding,
        IHistoryRetryPriorityLease? priorityLease,
        CancellationToken readLeaseRevocation)
    {
        if (_shutdown.IsCancellationRequested) return new HistoryCommandResult(HistoryCommandStatus.Shutdown);
        if (binding.LifetimeCancellation.IsCancellationRequested || GetMatchingAccount(operation.Account) is null)
            return new HistoryCommandResult(HistoryCommandStatus.AccountChanged);
        if (priorityLease?.Preemption.IsCancellationRequested == true) return new HistoryCommandResult(HistoryCommandStatus.PreemptedByLiveAttempt);
        if (readLeaseRevocation.IsCancellationRequested) return new HistoryCommandResult(HistoryCommandStatus.RecordChanged);
        return new HistoryCommandResult(HistoryCommandStatus.Cancelled);
    }

    /// <summary>
    /// Any lease status not named here becomes Rejected.
    /// </summary>
    private static HistoryCommandStatus MapLeaseStatus(HistoryAudioReadLeaseStatus status) => status switch
    {
        HistoryAudioReadLeaseStatus.RecordChanged => HistoryCommandStatus.RecordChanged,
        HistoryAudioReadLeaseStatus.AccountChanged => HistoryCommandStatus.AccountChanged,
        HistoryAudioReadLeaseStatus.ReadOnly => HistoryCommandStatus.ReadOnly,
        HistoryAudioReadLeaseStatus.Unavailable => HistoryCommandStatus.Unavailable,
        _ => HistoryCommandStatus.Rejected
    };

    /// <summary>
    /// Per-retry state shared by the running flow, CancelAsync, the shutdown paths and Snapshot.
    /// The running flow writes Stage, Outcome and the lease facts, while CancelAsync writes
    /// Cancelling under _sync.
    /// </summary>
    private sealed class ActiveRetry : IDisposable
    {
        private readonly CancellationTokenSource _cancellation = new();
        /// <summary>
        /// A fresh id for each operation, sent with both the client request and the analytics
        /// event.
        /// </summary>
        internal string SessionId { get; } = Guid.NewGuid().ToString("D");
        internal string Stage { get; set; } = "admission";

        internal ActiveRetry(Guid operationId, HistoryAccountScope account, HistoryOperationTarget target)
        {
            OperationId = operationId;
            Account = account;
            Target = target;
            // Continuations run asynchronously, so a waiter never resumes inline inside
            // RetryAsync's TrySetResult call.
            Completion = new TaskCompletionSource<HistoryCommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        internal Guid OperationId { get; }
        /// <summary>
        /// A TimeProvider timestamp. It is only meaningful through GetElapsedTime.
        /// </summary>
        internal long Started { get; init; }
        internal bool ClientInvoked { get; set; }
        internal HistoryRetryOutcome? Outcome { get; set; }
        internal string? OriginalFlowId { get; set; }
        internal long? RetryCountBefore { get; set; }
        internal HistoryAccountScope Account { get; }
        internal HistoryOperationTarget Target { get; }
        internal CancellationToken Cancellation => _cancellation.Token;
        internal TaskCompletionSource<HistoryCommandResult> Completion { get; }
        internal bool Cancelling { get; set; }

        internal void Cancel()
        {
            // The retry may have finished and disposed its source after a caller copied it.
            try { _cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        public void Dispose() => _cancellation.Dispose();
    }
}
