/*
 * Observes text after dictation, rewrite or translation delivers it, compares the baseline with
 * later snapshots, and freezes a settlement of original and corrected text when the policy finds
 * an eligible correction. The submission runner sends a settlement for the current account and
 * maps the transport result or exception to an outcome kind, which it also records in local
 * diagnostics. An added result becomes a validated receipt, and an undo object deletes that
 * receipt's entries once while the same account stays signed in. A submission sequence and its
 * tickets share a lock-guarded generation counter, so replacing work cancels older tickets before
 * they dispatch.
 */
using System.Threading;
using Mivatro.Domain;

namespace Mivatro.Application;

/// <summary>
/// Snapshot of the entries an automatic learning submission created, taken as the input that an
/// undo works from.
/// </summary>
public sealed class DictionaryLearningReceipt
{
    private DictionaryLearningReceipt(AuthenticationAccountBinding account, DictionaryAutomaticResult result)
    {
        Id = Guid.NewGuid();
        Account = account;
        // The collection expressions build new lists, so the receipt's lists are separate list
        // objects from the result's.
        CreatedEntries = [.. result.CreatedEntries];
        DuplicateTerms = [.. result.DuplicateTerms];
    }
    public Guid Id { get; }
    public AuthenticationAccountBinding Account { get; }
    public IReadOnlyList<DictionaryAutomaticEntry> CreatedEntries { get; }
    public IReadOnlyList<string> DuplicateTerms { get; }
    public static DictionaryLearningReceipt Create(AuthenticationAccountBinding account, DictionaryAutomaticResult result)
    {
        ArgumentNullException.ThrowIfNull(account); ArgumentNullException.ThrowIfNull(result);
        var ids = new HashSet<Guid>();
        // Any failed rule rejects the whole result: not matched, no entries, a null entry, an
        // empty or repeated Id, a non-Auto source, a blank term, surrounding whitespace, more than
        // 300 characters, a CR, LF or NUL, or a non-zero offset. Example: two entries sharing one
        // Id make the second ids.Add return false, so Create throws.
        if (!result.Matched || result.CreatedEntries.Count == 0 || result.CreatedEntries.Any(entry => entry is null
            || entry.Id == Guid.Empty || !ids.Add(entry.Id) || entry.Source != DictionaryEntrySource.Auto
            || string.IsNullOrWhiteSpace(entry.Term) || entry.Term.Trim() != entry.Term || entry.Term.Length > 300
            || entry.Term.IndexOfAny(['\r', '\n', '\0']) >= 0 || entry.CreatedAt.Offset != TimeSpan.Zero))
            throw new ArgumentException("Only a complete validated creation receipt may be undone.", nameof(result));
        return new(account, result);
    }
}

/// <summary>
/// Runs the deletions for one receipt at most once per instance.
/// </summary>
public sealed class DictionaryReceiptUndo
{
    private readonly DictionaryLearningReceipt _receipt;
    private readonly IDictionaryReceiptDeletionService _deletion;
    private readonly IAuthenticationSessionService _authentication;
    private readonly object _sync = new(); private Task<DictionaryUndoResult>? _operation;
    public DictionaryReceiptUndo(DictionaryLearningReceipt receipt, IDictionaryReceiptDeletionService deletion, IAuthenticationSessionService authentication)
    { _receipt = receipt; _deletion = deletion; _authentication = authentication; }
    public Task<DictionaryUndoResult> ExecuteAsync(CancellationToken cancellationToken)
    { lock (_sync) return _operation ??= ExecuteCoreAsync(cancellationToken); }
    private async Task<DictionaryUndoResult> ExecuteCoreAsync(CancellationToken cancellationToken)
    {
        // One result per receipt entry, kept in receipt order.
        var results = new List<DictionaryUndoEntryResult>(_receipt.CreatedEntries.Count);
        foreach (var entry in _receipt.CreatedEntries)
        {
            // Checked before each entry, so once the token fires or the account ends or changes,
            // the remaining entries are reported NotAttempted instead of being deleted under
            // another session.
            if (cancellationToken.IsCancellationRequested || _receipt.Account.LifetimeCancellation.IsCancellationRequested
                || _authentication.CurrentAccount.AuthenticatedAccount != _receipt.Account)
            { results.Add(new(entry.Id, DictionaryUndoStatus.NotAttempted)); continue; }
            DictionaryUndoStatus status;
            // Any exception, cancellation included, becomes Failed for that entry and the loop
            // goes on to the next one.
            try { status = await _deletion.DeleteCreatedEntryAsync(_receipt.Account, entry.Id, cancellationToken).ConfigureAwait(false); }
            catch (Exception) { status = DictionaryUndoStatus.Failed; } results.Add(new(entry.Id, status));
        }
        return new(_receipt.Id, results.AsReadOnly());
    }
}

/// <summary>
/// Holds no timers itself: callers pass a shared clock as TimeSpan values, schedule timers at
/// ObservationDeadline and DebounceDeadline, and hand the scheduled deadline back when they fire.
/// </summary>
public sealed class DictionaryLearningSession
{
    private readonly TimeSpan _establishedAt;
    /// <summary>
    /// _readSequence counts issued reads, _consumedSequence is the newest snapshot handled, and
    /// _acceptedSequence is the read whose text is in _latest.
    /// </summary>
    private string? _original, _latest; private long _readSequence, _consumedSequence, _acceptedSequence;
    public DictionaryLearningSession(DictionaryLearningObservationAdmission admission, TimeSpan establishedAt)
    {
        ArgumentNullException.ThrowIfNull(admission); _establishedAt = establishedAt; Identity = admission.Identity;
        // Rejects unsupported sources, empty delivered text, a target known to be unavailable or
        // not editable, and a baseline known to be sensitive.
        if (admission.Source is not (DictionaryLearningSource.Dictation or DictionaryLearningSource.Rewrite or DictionaryLearningSource.Translation)
            || admission.DeliveredText.Length == 0 || admission.Target.Available == DictionaryKnownState.No || admission.Target.Editable == DictionaryKnownState.No || admission.Baseline.Sensitive == DictionaryKnownState.Yes)
        { Discard(DictionaryLearningEndReason.AdmissionRejected); return; }
        // The baseline read must be trustworthy, correctly ordered, and finished no later than the
        // moment the session was established.
        if (!admission.Baseline.IsTrustworthy || admission.Baseline.ReadStartedAt > admission.Baseline.ReadCompletedAt
            || admission.Baseline.ReadCompletedAt > establishedAt)
        { Discard(DictionaryLearningEndReason.UntrustedBaseline); return; }
        if (admission.Baseline.Completeness == DictionaryTextCompleteness.Incomplete) { Discard(DictionaryLearningEndReason.IncompleteText); return; }
        // Only a fully admitted session gets an observation deadline and an original text.
        _original = admission.Baseline.FullText; _acceptedSequence = 0; ObservationDeadline = establishedAt + DictionaryLearningPolicy.ObservationInterval;
    }
    public DictionaryObservationIdentity Identity { get; }
    public DictionaryLearningState State { get; private set; }
    public DictionaryLearningEndReason EndReason { get; private set; }
    public TimeSpan? ObservationDeadline { get; private set; }
    public TimeSpan? DebounceDeadline { get; private set; }
    public bool IsTerminal => State is DictionaryLearningState.Frozen or DictionaryLearningState.Discarded;
    public DictionaryLearningReadRequest? BeginRead(TimeSpan now)
    { return IsTerminal || now < _establishedAt ? null : new(Identity, ++_readSequence, null, false, 0); }
    public DictionaryLearningTransition OnKeys(IReadOnlyList<string> keys, TimeSpan now)
    {
        if (IsTerminal) return new(null, false, false);
        bool read = false;
        // Only interested keys count. Each one restarts the debounce, but the observation deadline
        // is extended and a read requested only while the current texts evaluate as Eligible.
        if (keys.Any(DictionaryLearningPolicy.IsInterestedKey))
        {
            if (ObservationDeadline is not null && DictionaryLearningPolicy.Evaluate(_original, _latest) == DictionaryCandidateDecision.Eligible)
            { ObservationDeadline = now + DictionaryLearningPolicy.ObservationInterval; read = true; }
            DebounceDeadline = now + DictionaryLearningPolicy.KeyDebounce;
        }
        return new(null, false, read);
    }
    public DictionaryLearningTransition OnDebounce(TimeSpan expectedDeadline, TimeSpan now)
    { if (IsTerminal || DebounceDeadline != expectedDeadline || now < expectedDeadline) return new(null, false, false); DebounceDeadline = null; return new(null, true, false); }
    public DictionaryLearningTransition OnSnapshot(DictionaryLearningSnapshot snapshot, TimeSpan now)
    {
        // Example: with reads 1 to 3 issued and 2 consumed, snapshots 2 and 4 are ignored and only
        // 3 is handled, so late, out-of-order replies are dropped.
        if (snapshot.Request.Identity != Identity || IsTerminal || snapshot.Request.Sequence <= _consumedSequence || snapshot.Request.Sequence > _readSequence)
            return new(null, false, false);
        // The sequence counts as consumed even if the snapshot is then rejected, so the same reply
        // cannot be handled twice.
        _consumedSequence = snapshot.Request.Sequence;
        // The read must start after establishment, finish after it starts, and finish no later
        // than now.
        if (snapshot.Faulted || snapshot.ReadStartedAt < _establishedAt || snapshot.ReadStartedAt > snapshot.ReadCompletedAt || snapshot.ReadCompletedAt > now)
            return Discard(DictionaryLearningEndReason.ObservationFault);
        // A changed target or a cleared field ends through Finish, which can still settle the last
        // accepted text. Faults, incomplete text and sensitive content discard the session
        // instead.
        if (snapshot.TargetMatch != DictionaryTargetMatch.Same) return Finish(DictionaryLearningEndReason.TargetChanged);
        if (snapshot.Completeness == DictionaryTextCompleteness.Incomplete) return Discard(DictionaryLearningEndReason.IncompleteText);
        if (snapshot.Sensitive == DictionaryKnownState.Yes) return Discard(DictionaryLearningEndReason.AdmissionRejected);
        if (snapshot.FullText is null) return Discard(DictionaryLearningEndReason.ObservationFault);
        if (snapshot.FullText.Length == 0) return Finish(DictionaryLearningEndReason.Cleared);
        _latest = snapshot.FullText; _acceptedSequence = snapshot.Request.Sequence;
        return new(null, false, false);
    }
    public DictionaryLearningTransition OnObservationTimer(TimeSpan expectedDeadline, TimeSpan now)
    { return IsTerminal || ObservationDeadline != expectedDeadline || now < expectedDeadline ? new(null, false, false) : Finish(DictionaryLearningEndReason.Timer); }
    /// <summary>
    /// Idempotent: the first terminal reason is kept and later calls change nothing.
    /// </summary>
    public DictionaryLearningTransition Discard(DictionaryLearningEndReason reason)
    { if (!IsTerminal) { State = DictionaryLearningState.Discarded; EndReason = reason; Clear(); } return new(null, false, false); }
    private DictionaryLearningTransition Finish(DictionaryLearningEndReason reason)
    {
        // The final decision is kept for inspection, and a non-eligible decision ends the session
        // as NoCandidate rather than with the caller's reason.
        FinalCandidateDecision = DictionaryLearningPolicy.Evaluate(_original, _latest);
        if (FinalCandidateDecision != DictionaryCandidateDecision.Eligible) return Discard(DictionaryLearningEndReason.NoCandidate);
        var settlement = new DictionaryLearningSettlement(_original!, _latest!, reason, Identity, _acceptedSequence, "windows-dictionary-raw-fulltext-2026-09-17");
        // The texts are cleared only after the settlement has captured them.
        State = DictionaryLearningState.Frozen; EndReason = reason; Clear(); return new(settlement, false, false);
    }
    internal DictionaryCandidateDecision? FinalCandidateDecision { get; private set; }
    /// <summary>
    /// Clearing the deadlines makes any timer still pending mismatch its expected deadline and be
    /// ignored.
    /// </summary>
    private void Clear() { _original = _latest = null; DebounceDeadline = ObservationDeadline = null; _acceptedSequence = 0; }
}

public sealed record DictionarySubmissionOutcome(DictionarySubmissionOutcomeKind Kind, DictionaryLearningReceipt? Receipt = null);

/// <summary>
/// Sends one settlement and turns what happened into a single outcome kind, with no exception
/// escaping.
/// </summary>
public sealed class DictionaryLearningSubmissionRunner
{
    private readonly IDictionaryLearningSubmissionService _transport;
    private readonly IAuthenticationSessionService _authentication;
    private readonly ILocalDiagnostics? _diagnostics;

    public DictionaryLearningSubmissionRunner(
        IDictionaryLearningSubmissionService transport,
        IAuthenticationSessionService authentication,
        ILocalDiagnostics? diagnostics = null)
    {
        _transport = transport;
        _authentication = authentication;
        _diagnostics = diagnostics;
    }

    public async Task<DictionarySubmissionOutcome> SubmitAsync(
        AuthenticationAccountBinding account,
        DictionaryLearningSettlement settlement,
        DictionarySubmissionTicket ticket,
        CancellationToken runtimeLifetime)
    {
        // The operation is finished once with the mapped kind and reason, then disposed by the
        // using declaration.
        using var local = new LocalDiagnosticOperation(
            _diagnostics,
            DiagnosticFeature.Dictionary,
            DiagnosticStage.Write,
            action: DiagnosticAction.AutoCapture);
        // The linked token cancels the send on application shutdown or when the account's lifetime
        // ends.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(runtimeLifetime, account.LifetimeCancellation);
        DictionarySubmissionOutcome outcome;
        try
        {
            // Checked before sending, so nothing goes out for an account that has already ended or
            // been replaced.
            if (!IsCurrent(account))
                outcome = new(DictionarySubmissionOutcomeKind.AccountChanged);
            else
            {
                var result = await _transport.SubmitAsync(
                        account,
                        settlement.OriginalText,
                        settlement.CorrectedText,
                        ticket,
                        lifetime.Token)
                    .ConfigureAwait(false);
                // Checks run in order: account change first, then shutdown, then the result.
                // Receipt.Create can throw on an invalid result, and the catch below then maps
                // that exception.
                if (!IsCurrent(account))
                    outcome = new(DictionarySubmissionOutcomeKind.AccountChanged);
                else if (runtimeLifetime.IsCancellationRequested)
                    outcome = new(DictionarySubmissionOutcomeKind.Shutdown);
                else if (result.CreatedEntries.Count > 0)
                    outcome = new(DictionarySubmissionOutcomeKind.Added, DictionaryLearningReceipt.Create(account, result));
                else
                    outcome = new(result.DuplicateTerms.Count > 0
                        ? DictionarySubmissionOutcomeKind.DuplicateOnly
                        : DictionarySubmissionOutcomeKind.NoMatch);
            }
        }
        catch (Exception exception)
        {
            // Precedence: account change, then shutdown, then Superseded for a ticket cancelled
            // before dispatch. Otherwise Rejected when the failure's outcome is known or nothing
            // was dispatched (&& binds tighter than ||), else ResultUnknown. Example: a timeout
            // after dispatch with an unknown outcome gives ResultUnknown.
            outcome = !IsCurrent(account)
                ? new(DictionarySubmissionOutcomeKind.AccountChanged)
                : runtimeLifetime.IsCancellationRequested
                    ? new(DictionarySubmissionOutcomeKind.Shutdown)
                    : !ticket.WasDispatched && ticket.PreparationCancellation.IsCancellationRequested
                        ? new(DictionarySubmissionOutcomeKind.Superseded)
                        : exception is IDictionarySubmissionFailure failure
                            && !failure.OutcomeUnknown
                            || !ticket.WasDispatched
                            ? new(DictionarySubmissionOutcomeKind.Rejected)
                            : new(DictionarySubmissionOutcomeKind.ResultUnknown);
        }
        // Rejected and ResultUnknown both log as Failed and differ only in their reason, Invalid
        // versus Unconfirmed.
        local.Finish(
            outcome.Kind switch
            {
                DictionarySubmissionOutcomeKind.Added => DiagnosticKind.Completed,
                DictionarySubmissionOutcomeKind.DuplicateOnly or DictionarySubmissionOutcomeKind.NoMatch
                    => DiagnosticKind.Skipped,
                DictionarySubmissionOutcomeKind.Superseded or DictionarySubmissionOutcomeKind.AccountChanged
                    or DictionarySubmissionOutcomeKind.Shutdown => DiagnosticKind.Cancelled,
                _ => DiagnosticKind.Failed
            },
            outcome.Kind switch
            {
                DictionarySubmissionOutcomeKind.ResultUnknown => DiagnosticReason.Unconfirmed,
                DictionarySubmissionOutcomeKind.DuplicateOnly => DiagnosticReason.Duplicate,
                DictionarySubmissionOutcomeKind.NoMatch => DiagnosticReason.NotApplicable,
                DictionarySubmissionOutcomeKind.Superseded or DictionarySubmissionOutcomeKind.AccountChanged
                    => DiagnosticReason.Stale,
                DictionarySubmissionOutcomeKind.Shutdown => DiagnosticReason.Shutdown,
                DictionarySubmissionOutcomeKind.Rejected => DiagnosticReason.Invalid,
                _ => DiagnosticReason.None
            },
            DiagnosticExceptionKind.None);
        return outcome;
    }

    /// <summary>
    /// An account is current only while its lifetime is not cancelled and it is still the
    /// authenticated account.
    /// </summary>
    private bool IsCurrent(AuthenticationAccountBinding account)
    {
        return !account.LifetimeCancellation.IsCancellationRequested
            && _authentication.CurrentAccount.AuthenticatedAccount == account;
    }
}

/// <summary>
/// Lets only tickets from the newest generation dispatch; replacing or disposing cancels every
/// ticket still waiting to dispatch.
/// </summary>
public sealed class DictionarySubmissionSequence : IDisposable
{
    private readonly object _sync = new();
    private readonly HashSet<DictionarySubmissionTicket> _pending = [];
    private long _generation;
    private bool _closed;

    public long Replace()
    {
        DictionarySubmissionTicket[] discarded;
        long generation;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            generation = ++_generation;
            // Pending tickets are cancelled outside the lock, so cancellation callbacks never run
            // while _sync is held.
            discarded = _pending.ToArray();
            _pending.Clear();
        }

        foreach (var ticket in discarded)
            ticket.CancelPreparation();
        return generation;
    }

    public DictionarySubmissionTicket CreateTicket(long generation)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            var ticket = new DictionarySubmissionTicket(this, generation);
            // A ticket for an older generation comes back already cancelled and untracked, so its
            // dispatch always throws.
            if (generation == _generation)
                _pending.Add(ticket);
            else
                ticket.CancelPreparation();
            return ticket;
        }
    }

    internal Task<T> Dispatch<T>(
        DictionarySubmissionTicket ticket,
        Func<Task<T>> start)
    {
        lock (_sync)
        {
            // Removing the ticket from the pending set means each ticket dispatches at most once.
            // start runs inside the lock, so only its synchronous part is serialized with Replace
            // and Dispose.
            if (_closed || ticket.Generation != _generation || !_pending.Remove(ticket))
            {
                throw new OperationCanceledException(
                    "The learning submission is no longer current.",
                    ticket.PreparationCancellation);
            }

            // Marked before start runs, so a failure thrown by start still counts as dispatched
            // when the runner maps it.
            ticket.MarkDispatched();
            return start();
        }
    }

    internal void Remove(DictionarySubmissionTicket ticket)
    {
        lock (_sync)
            _pending.Remove(ticket);
    }

    internal Task<T> RetryAuthentication<T>(
        DictionarySubmissionTicket ticket,
        Func<Task<T>> start)
    {
        lock (_sync)
        {
            // A retry needs the same generation and a dispatched, undisposed ticket, and it is
            // granted only once per ticket. Pending membership is not required, because dispatch
            // already removed the ticket.
            if (_closed || ticket.Generation != _generation || !ticket.TryMarkAuthenticationRetry())
            {
                throw new OperationCanceledException(
                    "The learning submission is no longer current.",
                    ticket.PreparationCancellation);
            }

            return start();
        }
    }

    public void Dispose()
    {
        DictionarySubmissionTicket[] discarded;
        lock (_sync)
        {
            // A second Dispose returns here, and after the first, Replace and CreateTicket throw
            // ObjectDisposedException.
            if (_closed)
                return;

            _closed = true;
            discarded = _pending.ToArray();
            _pending.Clear();
        }

        foreach (var ticket in discarded)
            ticket.CancelPreparation();
    }
}

/// <summary>
/// One submission attempt: a preparation token that the sequence cancels, a dispatched flag, and a
/// one-shot authentication retry.
/// </summary>
public sealed class DictionarySubmissionTicket : IDisposable
{
    private readonly DictionarySubmissionSequence _owner;
    private readonly CancellationTokenSource _preparation = new();
    private readonly object _cancellationSync = new();
    private bool _disposed;
    /// <summary>
    /// These are ints so that Volatile and Interlocked can operate on them.
    /// </summary>
    private int _dispatched;
    private int _authenticationRetry;

    internal DictionarySubmissionTicket(
        DictionarySubmissionSequence owner,
        long generation)
    {
        _owner = owner;
        Generation = generation;
        PreparationCancellation = _preparation.Token;
    }

    public long Generation { get; }
    public CancellationToken PreparationCancellation { get; }
    public bool WasDispatched => Volatile.Read(ref _dispatched) != 0;

    internal void MarkDispatched()
    {
        Volatile.Write(ref _dispatched, 1);
    }

    public Task<T> DispatchAsync<T>(Func<Task<T>> start)
    {
        return _owner.Dispatch(this, start);
    }

    public Task<T> RetryAuthenticationAsync<T>(Func<Task<T>> start)
    {
        return _owner.RetryAuthentication(this, start);
    }

    internal bool TryMarkAuthenticationRetry()
    {
        return !_disposed
            && WasDispatched
            && Interlocked.CompareExchange(ref _authenticationRetry, 1, 0) == 0;
    }

    internal void CancelPreparation()
    {
        // Shares a lock with Dispose so Cancel is never called on a disposed token source.
        lock (_cancellationSync)
        {
            if (!_disposed)
                _preparation.Cancel();
        }
    }

    public void Dispose()
    {
        // The ticket leaves the owner's pending set first, so a disposed ticket can no longer
        // dispatch, then the second and later calls return early.
        _owner.Remove(this);
        lock (_cancellationSync)
        {
            if (_disposed)
                return;

            _disposed = true;
            _preparation.Dispose();
        }
    }
}
