/*
 * Shows a notice in the island presentation when dictionary entries were added automatically, and
 * runs its Undo action at most once. TryPublishAutoAdded works under one lock. It releases the
 * previous action lease, creates a fresh identity and capability Guid, registers an UndoHandler
 * bound to that capability, and submits a request with an enabled Undo action. If registration or
 * submission fails, it clears the per-notice state. When the action fires, HandleUndoAsync claims
 * the undo under the lock and runs the delegate outside it. PublishUndoResult then submits the
 * outcome only if the same notice and account are still current.
 */
using Mivatro.Application;

namespace Mivatro.Desktop;

internal sealed class DictionaryLearningPresentationAdapter : IDictionaryLearningPresentationSink,
    IDisposable
{
    private readonly IslandPresentationCoordinator _presentations;
    private readonly IIslandActionRegistration _registrations;
    private readonly ILocalDiagnostics _diagnostics;
    /// <summary>
    /// Guards every mutable field below, but the undo delegate itself is awaited outside it.
    /// </summary>
    private readonly object _sync = new();
    private IslandActionRegistrationLease? _registration;
    private IslandPresentationIdentity? _identity;
    /// <summary>
    /// Holds the terms of the active notice so a partial undo result can be shown with the same
    /// list. It is non-empty exactly when _identity is set, because every path sets or clears the
    /// two together.
    /// </summary>
    private string[] _terms = [];
    private Func<CancellationToken, Task<DictionaryUndoResult>>? _undo;
    private AuthenticationAccountBinding? _account;
    /// <summary>
    /// Holds the Undo action id of the current notice; a handler carrying an older id is ignored by
    /// HandleUndoAsync.
    /// </summary>
    private Guid _capability;
    /// <summary>
    /// Set when undo begins so repeated presses on one notice run the delegate at most once; each
    /// successful publish resets it.
    /// </summary>
    private bool _undoStarted;
    private bool _disposed;
    /// <summary>
    /// Serves as both owner generation and request revision; it is pre-incremented on each publish
    /// and each undo result, so the first notice gets 1.
    /// </summary>
    private long _revision;

    public DictionaryLearningPresentationAdapter(
        IslandPresentationCoordinator presentations,
        IIslandActionRegistration registrations,
        ILocalDiagnostics? diagnostics = null)
    {
        _presentations = presentations ?? throw new ArgumentNullException(nameof(presentations));
        _registrations = registrations ?? throw new ArgumentNullException(nameof(registrations));
        // A missing diagnostics sink falls back to the shared NullLocalDiagnostics instance, so
        // RecordNotice needs no null check.
        _diagnostics = diagnostics ?? NullLocalDiagnostics.Instance;
    }

    public bool TryPublishAutoAdded(
        AuthenticationAccountBinding account,
        IReadOnlyList<DictionaryAutomaticEntry> entries,
        Func<CancellationToken, Task<DictionaryUndoResult>> undo)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(undo);
        // An empty list or any blank term is refused before locking and without a diagnostic;
        // later code relies on entries[0] existing.
        if (entries.Count == 0 || entries.Any(static entry => string.IsNullOrWhiteSpace(entry.Term))) return false;
        lock (_sync)
        {
            if (_disposed) return false;
            // Another presentation is already showing, so the notice is rejected with InvalidState
            // under a throwaway Guid, since this notice has no identity yet.
            if (_presentations.CurrentScene.Presentation is not null)
            {
                RecordNotice(Guid.NewGuid(), DiagnosticCode.DictionaryNoticeRejected,
                    DiagnosticReason.InvalidState, entries.Count);
                return false;
            }
            // Releases the previous notice's lease before its state is overwritten.
            _registration?.Dispose();
            _identity = new IslandPresentationIdentity(
                IslandPresentationOwnerKind.Dictionary,
                Guid.NewGuid(),
                ++_revision);
            _account = account;
            _undo = undo;
            _terms = [.. entries.Select(static entry => entry.Term)];
            _undoStarted = false;
            // A new capability per notice makes UndoHandlers from earlier notices fail the
            // capability check.
            _capability = Guid.NewGuid();
            var registration = _registrations.RegisterActionHandler(_identity.Value, new UndoHandler(this, _capability));
            // If registration failed, Conflict is recorded against the new request id and the
            // notice state is cleared; _capability and _revision keep their new values.
            if (registration.Kind != IslandActionRegistrationKind.Registered || registration.Lease is null)
            {
                var failedIdentity = _identity.Value;
                RecordNotice(failedIdentity.RequestId, DiagnosticCode.DictionaryNoticeFailed,
                    DiagnosticReason.Conflict, entries.Count);
                _identity = null;
                _undo = null;
                _account = null;
                _terms = [];
                return false;
            }
            _registration = registration.Lease;
            var result = _presentations.Submit(new IslandPresentationRequest(
                _identity.Value,
                _revision,
                account,
                IslandPresentationPriority.Standard,
                new IslandDictionaryAutoAddedContent(
                    entries[0].Term,
                    [.. entries.Select(static entry => entry.Term)]),
                IslandAutoHidePolicy.Dictionary,
                [new IslandActionRequest(
                    _capability,
                    IslandActionKind.Undo,
                    IsEnabled: true)]));
            // Accepted and Updated both count as success; Busy maps to Rejected with InvalidState,
            // and any other kind maps to Failed with Conflict.
            var accepted = result.Kind is IslandSubmissionKind.Accepted or IslandSubmissionKind.Updated;
            var identity = _identity.Value;
            RecordNotice(identity.RequestId,
                accepted ? DiagnosticCode.DictionaryNoticeQueued :
                result.Kind == IslandSubmissionKind.Busy ? DiagnosticCode.DictionaryNoticeRejected :
                DiagnosticCode.DictionaryNoticeFailed,
                accepted ? DiagnosticReason.None :
                result.Kind == IslandSubmissionKind.Busy ? DiagnosticReason.InvalidState :
                DiagnosticReason.Conflict,
                entries.Count);
            // On refusal the lease just taken is disposed and the state cleared, so the adapter
            // holds nothing for a notice that was never shown.
            if (!accepted)
            {
                _registration.Dispose();
                _registration = null;
                _identity = null;
                _undo = null;
                _account = null;
                _terms = [];
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Runs after the undo delegate finishes; the result is dropped if a newer notice replaced the
    /// identity, Dispose cleared it, or the account binding no longer matches.
    /// </summary>
    private void PublishUndoResult(
        IslandPresentationIdentity expectedIdentity,
        AuthenticationAccountBinding account,
        DictionaryUndoResult result)
    {
        lock (_sync)
        {
            if (_identity is not { } identity || identity != expectedIdentity ||
                _account is not { } accountBinding || !Matches(accountBinding, account))
                return;
            // AllRemoved shows the success content; otherwise the auto-added content is shown
            // again with the stored terms and the result attached.
            var content = result.AllRemoved
                ? (IslandPresentationContent)new IslandDictionaryUndoSucceededContent()
                : new IslandDictionaryAutoAddedContent(_terms[0], _terms, result);
            // Pressing Undo consumed the notice, so the result is a new presentation: the same
            // request under a higher owner generation.
            _presentations.Submit(new IslandPresentationRequest(
                identity with { OwnerGeneration = ++_revision },
                _revision,
                account,
                IslandPresentationPriority.Standard,
                content,
                IslandAutoHidePolicy.Dictionary));
        }
    }

    /// <summary>
    /// Proceeds only if undo has not started, the invocation's capability equals this handler's,
    /// that capability is still current, and a notice is active.
    /// </summary>
    private async ValueTask HandleUndoAsync(
        Guid capability,
        IslandActionInvocation invocation,
        CancellationToken cancellationToken)
    {
        IslandPresentationIdentity identity;
        AuthenticationAccountBinding account;
        Func<CancellationToken, Task<DictionaryUndoResult>>? undo;
        lock (_sync)
        {
            if (_undoStarted || invocation.CapabilityId != capability || _capability != capability ||
                _identity is not { } value || _account is not { } accountValue) return;
            // The flag is set before the await, so a second press during a running undo returns at
            // the check above.
            _undoStarted = true;
            undo = _undo;
            identity = value;
            account = accountValue;
        }
        if (undo is null) return;
        // Awaited outside the lock; the token is the registration lifetime token that UndoHandler
        // passes through.
        var result = await undo(cancellationToken).ConfigureAwait(false);
        // Identity and account were captured before the await, letting PublishUndoResult detect a
        // notice that was replaced meanwhile.
        PublishUndoResult(identity, account, result);
    }

    /// <summary>
    /// Only the Queued code is recorded as a ReliabilityMetric; every other code is recorded as a
    /// Suppression.
    /// </summary>
    private void RecordNotice(
        Guid operationId,
        DiagnosticCode code,
        DiagnosticReason reason,
        int count)
    {
        _diagnostics.Record(new LocalDiagnosticEvent(
            DiagnosticFeature.Dictionary,
            DiagnosticStage.Notice,
            code == DiagnosticCode.DictionaryNoticeQueued
                ? DiagnosticKind.ReliabilityMetric
                : DiagnosticKind.Suppression,
            new DiagnosticContext(operationId, Action: DiagnosticAction.StateChange),
            reason,
            Count: count,
            Code: code));
    }

    /// <summary>
    /// Compares epoch, ordinal user id and lifetime cancellation. For example, the same user at a
    /// newer epoch does not match, so an undo result finishing after re-sign-in is dropped.
    /// </summary>
    private static bool Matches(AuthenticationAccountBinding left, AuthenticationAccountBinding right) =>
        left.AccountEpoch == right.AccountEpoch &&
        string.Equals(left.UserId, right.UserId, StringComparison.Ordinal) &&
        left.LifetimeCancellation == right.LifetimeCancellation;

    /// <summary>
    /// Idempotent. Afterwards TryPublishAutoAdded returns false, and a pending undo result is
    /// dropped because _identity is null.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _registration?.Dispose();
            _registration = null;
            _identity = null;
            _account = null;
            _undo = null;
            _terms = [];
        }
    }

    /// <summary>
    /// Binds the capability at registration, so a handler left from an older notice carries a stale
    /// id.
    /// </summary>
    private sealed class UndoHandler : IIslandActionHandler
    {
        private readonly DictionaryLearningPresentationAdapter _owner;
        private readonly Guid _capability;
        public UndoHandler(DictionaryLearningPresentationAdapter owner, Guid capability) =>
            (_owner, _capability) = (owner, capability);
        public ValueTask HandleAsync(IslandActionInvocation invocation, CancellationToken registrationLifetimeCancellation) =>
            _owner.HandleUndoAsync(_capability, invocation, registrationLifetimeCancellation);
    }
}
