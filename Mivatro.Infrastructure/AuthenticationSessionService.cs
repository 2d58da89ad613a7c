/*
 * Keeps one signed-in session in memory, saves each change to it through the session store, and
 * hands out access tokens, refreshing them through the API client as they near expiry. Persisted
 * changes are serialized on `_mutationGate` and saved before they are committed to memory, while
 * reads and refresh bookkeeping use the short `_stateLock`. A token request either returns the
 * current token, joins the single in-flight `RefreshOperation`, or starts one whose outcome is
 * relayed through a `TaskCompletionSource`; a generation counter and reference checks let any
 * account change orphan that refresh. Each committed session gets a new account epoch and lifetime
 * token, pushed to watchers through per-subscriber channels. SHA-256 hashes of refresh tokens are
 * chained into a lineage so queued logouts are held back while their credential can still reach a
 * held one, and a timer plus a background task repair state, refresh and drain logouts.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

using System.Text;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed partial class AuthenticationSessionService : IAuthenticationSessionService, IDisposable
{
    /// <summary>
    /// Used when the constructor gets no `logoutTimeout`; it bounds the logout drain that
    /// `SignOutCoreAsync` runs after the local sign-out is committed.
    /// </summary>
    private static readonly TimeSpan DefaultLogoutTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Used when the constructor gets no `refreshWindow`. A token with this much lifetime or less
    /// left is refreshed before it is handed out.
    /// </summary>
    private static readonly TimeSpan DefaultRefreshWindow = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Fixed margin for `RecoverFromAccessTokenRejectionAsync`. A current token that differs from
    /// the rejected one counts as already recovered only if more than 15 seconds of it remain.
    /// </summary>
    private static readonly TimeSpan RequestRefreshWindow = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Tokens within 180 seconds of expiry queue a background refresh, and the maintenance timer is
    /// armed this far ahead of expiry. For example, a token expiring in 10 minutes arms the timer
    /// for 7 minutes.
    /// </summary>
    private static readonly TimeSpan BackgroundRefreshWindow = TimeSpan.FromSeconds(180);

    private readonly IAuthenticationSessionStore _store;
    private readonly IAuthenticationApiClient _apiClient;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _logoutTimeout;
    private readonly TimeSpan _refreshWindow;
    private readonly ILocalDiagnostics _localDiagnostics;
    private readonly IAnalyticsAccountLifecycle? _analyticsAccountLifecycle;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly SemaphoreSlim _logoutGate = new(1, 1);
    /// <summary>
    /// Guards every mutable field below. It is held only around synchronous blocks, because C#
    /// forbids awaiting inside a lock.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Serializes persisted-state changes across their awaits. Every wait on it in this class
    /// happens outside `_stateLock`, and `SemaphoreSlim` is not reentrant, so code already holding
    /// it must not call a method that waits on it again.
    /// </summary>
    private readonly SemaphoreSlim _mutationGate = new(1, 1);
    /// <summary>
    /// One unbounded channel per active `WatchAccountAsync` call, keyed by the id that call drew
    /// from `_nextAccountSubscriberId`.
    /// </summary>
    private readonly Dictionary<long, Channel<AuthenticationAccountSnapshot>> _accountSubscribers = [];
    /// <summary>
    /// Empty state used until `LoadUnderMutationGateAsync` replaces it with the stored one.
    /// </summary>
    private AuthenticationState _state = new(null, null, null, null, false, null, false, null, null);
    private AuthenticationSession? _currentSession;
    /// <summary>
    /// Epoch 0 with no authenticated account; each commit raises the epoch by one.
    /// </summary>
    private AuthenticationAccountSnapshot _currentAccount = new(0, null);
    /// <summary>
    /// Source whose token travels inside the current `AuthenticationAccountBinding`. It is replaced
    /// on every account commit, and the old one is cancelled so work bound to the old account
    /// stops.
    /// </summary>
    private CancellationTokenSource? _accountLifetime;
    /// <summary>
    /// Every refresh still running, including ones orphaned by `InvalidateRefreshLocked`. Reference
    /// equality keeps two operations with equal values as separate entries.
    /// </summary>
    private readonly HashSet<RefreshOperation> _refreshFlights = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The refresh new callers may join. `InvalidateRefreshLocked` detaches it while its task keeps
    /// running.
    /// </summary>
    private RefreshOperation? _refreshOperation;
    /// <summary>
    /// Holds the hash of the refresh token the current login started from.
    /// `HasSuccessorOwnerLocked` compares it by reference to the lineage captured by a refresh.
    /// </summary>
    private CredentialLineage? _credentialLineage;
    private PendingAuthenticationLogout? _logoutInFlight;
    private long _accountEpoch;
    private long _generation;
    private long _restrictionRevision;
    private long _nextAccountSubscriberId;
    /// <summary>
    /// True when in-memory `_state` has changes the store has not saved; `RepairUnderGateAsync`
    /// writes them and clears the flag.
    /// </summary>
    private bool _persistenceDirty;
    /// <summary>
    /// When set, any state saved from memory drops `PendingRefresh` before it is stored.
    /// </summary>
    private bool _adoptedRefresh;
    private bool _loaded;
    private bool _disposed;
    private bool _monitoring;
    private bool _backgroundQueued;
    private Task? _backgroundTask;
    private ITimer? _maintenanceTimer;
    /// <summary>
    /// Backoff deadline after a failed refresh. Unforced token requests and `ScheduleMaintenance`
    /// do not start a new refresh before it.
    /// </summary>
    private DateTimeOffset _retryAt;
    private DateTimeOffset _logoutRetryAt;
    private int _failureCount;
    private Exception? _lastRefreshError;

    public AuthenticationSessionService(
        IAuthenticationSessionStore store,
        IAuthenticationApiClient apiClient,
        TimeProvider? timeProvider = null,
        TimeSpan? refreshWindow = null,
        TimeSpan? logoutTimeout = null,
        ILocalDiagnostics? localDiagnostics = null,
        IAnalyticsAccountLifecycle? analyticsAccountLifecycle = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _localDiagnostics = localDiagnostics ?? NullLocalDiagnostics.Instance;
        _analyticsAccountLifecycle = analyticsAccountLifecycle;
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _refreshWindow = refreshWindow ?? DefaultRefreshWindow;
        _logoutTimeout = logoutTimeout ?? DefaultLogoutTimeout;
        // A zero refresh window is allowed and refreshes only expired tokens. The logout timeout
        // must be positive because it creates the cancellation source that bounds the logout
        // drain.
        if (_refreshWindow < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(refreshWindow));
        if (_logoutTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(logoutTimeout));
    }

    public AuthenticationSession? CurrentSession
    {
        // Reads take the lock so they see a value committed as a whole with the account and
        // lineage.
        get { lock (_stateLock) return _currentSession; }
    }

    public AuthenticationAccountSnapshot CurrentAccount
    {
        get { lock (_stateLock) return _currentAccount; }
    }

    /// <summary>
    /// Registers the channel and writes the current snapshot under `_stateLock`.
    /// `CommitAccountStateLocked` writes under the same lock, so a watcher always sees the current
    /// account first and then every later commit in order, with none missed in between.
    /// </summary>
    public async IAsyncEnumerable<AuthenticationAccountSnapshot> WatchAccountAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        long subscriberId;
        Channel<AuthenticationAccountSnapshot> channel;
        lock (_stateLock)
        {
            ThrowIfDisposed();
            subscriberId = ++_nextAccountSubscriberId;
            // Unbounded, so `TryWrite` from commits never blocks while the lock is held and fails
            // only once the channel is completed. Disabling synchronous continuations keeps the
            // reader from running inside the lock.
            channel = Channel.CreateUnbounded<AuthenticationAccountSnapshot>(
                new UnboundedChannelOptions { SingleReader = true, SingleWriter = true, AllowSynchronousContinuations = false });
            _accountSubscribers.Add(subscriberId, channel);
            channel.Writer.TryWrite(_currentAccount);
        }

        try
        {
            // Ends when the caller cancels or when `Dispose` completes the writer.
            await foreach (var snapshot in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                yield return snapshot;
        }
        finally
        {
            // Runs on normal end, cancellation or early disposal of the enumerator, so abandoned
            // watchers stop receiving snapshots.
            lock (_stateLock) _accountSubscribers.Remove(subscriberId);
        }
    }

    public bool PersistenceDirty
    {
        get { lock (_stateLock) return _persistenceDirty; }
    }

    public string? AccountRestriction
    {
        get { lock (_stateLock) return _state.AccountRestriction; }
    }

    /// <summary>
    /// Lets callers await the most recent background run; it is already complete when none has been
    /// queued.
    /// </summary>
    internal Task AutomaticRefreshCompletion
    {
        get { lock (_stateLock) return _backgroundTask ?? Task.CompletedTask; }
    }

    public Task<AuthenticationSession?> LoadAsync(CancellationToken cancellationToken) =>
        LocalDiagnosticRunner.ObserveAsync(_localDiagnostics,
            DiagnosticFeature.Authentication,
            DiagnosticStage.Recovery,
            DiagnosticAction.Load,
            _ => LoadCoreAsync(cancellationToken));

    private async Task<AuthenticationSession?> LoadCoreAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        await _mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await LoadUnderMutationGateAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { _mutationGate.Release(); }
    }

    /// <summary>
    /// Idempotent: once `_loaded` is set, later calls return the cached session without reading the
    /// store. Callers must already hold `_mutationGate`.
    /// </summary>
    private async Task<AuthenticationSession?> LoadUnderMutationGateAsync(CancellationToken cancellationToken)
    {
        lock (_stateLock)
        {
            if (_loaded) return _currentSession;
        }

        // The store read happens outside the lock. A disposal during the read is caught by the
        // check after it, so nothing is committed to a disposed service.
        var loaded = await _store.LoadStateAsync(cancellationToken).ConfigureAwait(false);
        CancellationTokenSource? retiredLifetime = null;
        lock (_stateLock)
        {
            ThrowIfDisposed();
            _state = loaded;
            // A stored state without a session leaves the account at its initial epoch and does
            // not notify watchers.
            retiredLifetime = loaded.Session is null
                ? null
                : CommitAccountStateLocked(loaded.Session);
            _loaded = true;
        }
        // The retired lifetime is cancelled outside the lock because cancellation runs registered
        // callbacks synchronously.
        CancelAndDispose(retiredLifetime);
        ScheduleMaintenance();
        return loaded.Session;
    }

    public Task UpdateAsync(AuthenticationSession session, CancellationToken cancellationToken) =>
        LocalDiagnosticRunner.RunAsync(_localDiagnostics,
            DiagnosticFeature.Authentication,
            DiagnosticStage.AccountAdmission,
            () => UpdateCoreAsync(session, cancellationToken),
            diagnosticAction: DiagnosticAction.Update);

    /// <summary>
    /// Installs a login or re-accepts the current one: it checks revocation and rotation conflicts,
    /// builds the next state, saves it, and only then commits it to memory and starts a new account
    /// epoch.
    /// </summary>
    private async Task UpdateCoreAsync(AuthenticationSession session, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ThrowIfDisposed();

        var retiredTask = Task.CompletedTask;
        await _mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Passing true lets a fresh login go ahead over a stored snapshot the store reports as
            // invalid.
            await EnsureLoadedForMutationUnderGateAsync(true, cancellationToken).ConfigureAwait(false);
            CancellationTokenSource? retiredLifetime = null;
            AuthenticationState next;
            lock (_stateLock)
            {
                ThrowIfDisposed();
                var pendingLogout = _logoutInFlight;
                // `&&` binds tighter than `||`: the login is refused if the logout now being sent
                // matches its refresh token or user, or if any queued logout that has already
                // started revoking does. A user-id match alone blocks every login for that user
                // until revocation finishes.
                if (pendingLogout is not null &&
                    (pendingLogout.RefreshToken == session.RefreshToken || pendingLogout.UserId == session.User.Id) ||
                    _state.LogoutQueue.Any(revoking =>
                        revoking.RevocationStarted &&
                        (revoking.RefreshToken == session.RefreshToken || revoking.UserId == session.User.Id)))
                {
                    throw new AuthenticationRotationUnavailableException("Credentials for this account are being revoked. Retry login after logout completes.");
                }
                // Throws if the incoming refresh token has already rotated away; otherwise returns
                // the refresh journal to resume, or null.
                var reacceptedJournal = GetReacceptedSourceJournalLocked(session);
                // Marks a source whose token is known only as the successor of a non-idempotent
                // refresh, or that is queued for logout with unconfirmed idempotency.
                var refusedKnownSource = _state.RefreshLineage?.Any(x =>
                    x.UserId == session.User.Id &&
                    x.SuccessorRefreshTokenHash == TokenHash(session.RefreshToken) &&
                    !x.IdempotencySupported) == true ||
                    _state.LogoutQueue.Any(x =>
                        x.RefreshToken == session.RefreshToken &&
                        x.UserId == session.User.Id &&
                        x.RefreshIdempotencyUnconfirmed);
                // The generation bump runs before the new state is built, so any refresh still
                // running fails its ownership checks and cannot commit over this update.
                InvalidateRefreshLocked();
                // Re-accepting the same refresh token and user keeps the restriction, idempotency
                // flag and lineage. Any other session is treated as a new login: the old
                // credentials are queued for logout, the restriction is cleared, and a blocked
                // revocation hash moves into the candidate list.
                var adoptedOldPair = _currentSession?.RefreshToken == session.RefreshToken &&
                                     _currentSession.User.Id == session.User.Id;
                next = adoptedOldPair
                    ? _state with
                    {
                        Session = session,
                        PendingRefresh = reacceptedJournal ?? (_adoptedRefresh ? null : _state.PendingRefresh),
                        PendingLogouts = _state.LogoutQueue.Where(x =>
                            reacceptedJournal is null ||
                            x.RefreshToken != session.RefreshToken ||
                            x.AttemptId != reacceptedJournal.AttemptId ||
                            x.UserId != session.User.Id).ToArray(),
                        RefreshIdempotencyUnconfirmed = _state.RefreshIdempotencyUnconfirmed,
                        RefreshLineage = _state.RefreshLineage
                    }
                    : _state with
                    {
                        Session = session,
                        PendingRefresh = reacceptedJournal,
                        PendingLogouts = RetireCurrentLoginLocked(session),
                        AccountRestriction = null,
                        RefreshIdempotencyUnconfirmed = refusedKnownSource,
                        RefreshLineage = _state.RefreshLineage,
                        RefreshRevocationBlocked = false,
                        RefreshRevocationBlockedTokenHash = null,
                        RefreshRevocationCandidateTokenHashes = _state.RefreshRevocationBlockedTokenHash is null
                            ? _state.RefreshRevocationCandidateTokenHashes
                            : AddRevocationCandidate(_state.RefreshRevocationCandidateTokenHashes, _state.RefreshRevocationBlockedTokenHash)
                    };
            }
            // The save happens before the in-memory commit, so a failing store leaves memory
            // unchanged, and the gate is still released in `finally`.
            await _store.SaveStateAsync(next, cancellationToken).ConfigureAwait(false);
            lock (_stateLock)
            {
                _state = next;
                _persistenceDirty = false; _adoptedRefresh = false;
                // A successful save ends any refresh backoff, so the new session is not held back
                // by an earlier failure.
                ResetBackoffLocked();
                retiredLifetime = CommitAccountStateLocked(session);
            }
            // Cancellation runs asynchronously here and is awaited only after the gate is
            // released, so callbacks on the old account's token run without the gate held.
            retiredTask = CancelAndDisposeAsync(retiredLifetime);
            ScheduleMaintenance();
        }
        finally
        {
            _mutationGate.Release();
            await retiredTask.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Drops the local session and queues its credentials for logout, saving before committing like
    /// `UpdateCoreAsync`. It does not drain the logout queue itself; maintenance scheduled
    /// afterward does that.
    /// </summary>
    public async Task ClearLocalAsync(string? expectedUserId, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        Task retiredTask = Task.CompletedTask;
        await _mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An invalid stored snapshot can be overridden only when the caller does not insist on
            // a specific user.
            await EnsureLoadedForMutationUnderGateAsync(expectedUserId is null, cancellationToken).ConfigureAwait(false);
            CancellationTokenSource? retiredLifetime = null;
            AuthenticationState retired;
            lock (_stateLock)
            {
                // Throws `AuthenticationSessionUnavailableException` when `expectedUserId` is
                // given and does not match the current user.
                EnsureExpectedUser(_currentSession, expectedUserId);
                InvalidateRefreshLocked();
                // Keeps only the lineage and revocation bookkeeping, so retired credentials are
                // still tracked for the queued logouts.
                retired = new AuthenticationState(
                    null, null, RetireCurrentLoginLocked(), null, false,
                    _state.RefreshLineage, _state.RefreshRevocationBlocked,
                    _state.RefreshRevocationBlockedTokenHash,
                    _state.RefreshRevocationCandidateTokenHashes);
            }
            await _store.SaveStateAsync(retired, cancellationToken).ConfigureAwait(false);
            lock (_stateLock)
            {
                _state = retired;
                _persistenceDirty = false; _adoptedRefresh = false;
                retiredLifetime = CommitAccountStateLocked(null);
            }
            retiredTask = CancelAndDisposeAsync(retiredLifetime);
        }
        finally
        {
            _mutationGate.Release();
            await retiredTask.ConfigureAwait(false);
            // Runs even when the save fails, so the timer is re-armed in either case.
            ScheduleMaintenance();
        }
    }

    public Task SignOutAsync(string? expectedUserId, CancellationToken cancellationToken) =>
        LocalDiagnosticRunner.RunAsync(_localDiagnostics,
            DiagnosticFeature.Authentication,
            DiagnosticStage.Recovery,
            () => SignOutCoreAsync(expectedUserId, cancellationToken),
            diagnosticAction: DiagnosticAction.SignOut);

    /// <summary>
    /// Unlike `ClearLocalAsync`, this commits the signed-out account before saving, so callers see
    /// the sign-out at once. If the save throws, the previous session, lineage and loaded flag are
    /// put back; `_state` was never replaced. Once committed, queued logouts are sent to the
    /// server.
    /// </summary>
    private async Task SignOutCoreAsync(string? expectedUserId, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        Task retiredTask = Task.CompletedTask;
        await _mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedForMutationUnderGateAsync(expectedUserId is null, cancellationToken).ConfigureAwait(false);
            CancellationTokenSource? retiredLifetime = null;
            AuthenticationState previous;
            CredentialLineage? previousLineage;
            bool previousLoaded;
            AuthenticationState retired;
            lock (_stateLock)
            {
                EnsureExpectedUser(_currentSession, expectedUserId);
                previous = _state;
                previousLineage = _credentialLineage;
                previousLoaded = _loaded;
                retired = new AuthenticationState(
                    null, null, RetireCurrentLoginLocked(), null, false,
                    _state.RefreshLineage, _state.RefreshRevocationBlocked,
                    _state.RefreshRevocationBlockedTokenHash,
                    _state.RefreshRevocationCandidateTokenHashes);
                // Invalidates the running refresh before the account commit, so its result cannot
                // land after the sign-out.
                InvalidateRefreshLocked();
                retiredLifetime = CommitAccountStateLocked(null);
            }
            retiredTask = CancelAndDisposeAsync(retiredLifetime);
            try
            {
                await _store.SaveStateAsync(retired, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                lock (_stateLock)
                {
                    // The rollback is a new commit: the previous session returns under a fresh
                    // epoch and lifetime, so bindings taken before the sign-out stay invalid.
                    CommitAccountStateLocked(previous.Session);
                    _credentialLineage = previousLineage;
                    _loaded = previousLoaded;
                }
                throw;
            }
            lock (_stateLock)
            {
                _state = retired;
                _persistenceDirty = false; _adoptedRefresh = false;
                ResetBackoffLocked();
            }
        }
        finally
        {
            _mutationGate.Release();
            await retiredTask.ConfigureAwait(false);
        }
        // Server logout is bounded by the logout timeout, the caller's token and service shutdown.
        // A cancellation from any of them is swallowed, so the sign-out still succeeds locally and
        // remaining logouts stay queued.
        using var timeout = new CancellationTokenSource(_logoutTimeout, _timeProvider);
        using var network = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _shutdown.Token, timeout.Token);
        try { await DrainLogoutsAsync(network.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (network.IsCancellationRequested) { }
        ScheduleMaintenance();
    }

    /// <summary>
    /// Builds the logout queue that remains once the current login is dropped. Entries for the
    /// retained token are removed, and the refresh source is added or given its journal. For
    /// example, with current session R2 and a pending refresh of R1 under attempt A, the queue
    /// gains (R1, attempt A, journal) and (R2, no attempt).
    /// </summary>
    private PendingAuthenticationLogout[] RetireCurrentLoginLocked(
        AuthenticationSession? retainedSession = null)
    {
        var retainedToken = retainedSession?.RefreshToken;
        var logouts = _state.LogoutQueue.Where(x => x.RefreshToken != retainedToken).ToList();
        // A pending refresh makes its source the credential to revoke under that attempt id,
        // because the server may already have rotated it.
        var source = _state.PendingRefresh?.SourceSession ?? _currentSession;
        if (source is not null && source.RefreshToken != retainedToken)
        {
            // Matches an existing entry on token, user and attempt, so a repeated retirement does
            // not queue the same attempt twice.
            var index = logouts.FindIndex(x =>
                x.RefreshToken == source.RefreshToken &&
                x.UserId == source.User.Id &&
                x.AttemptId == _state.PendingRefresh?.AttemptId);
            if (index < 0)
            {
                logouts.Add(new PendingAuthenticationLogout(
                    Guid.NewGuid(), source.RefreshToken, _state.PendingRefresh?.AttemptId,
                    source.User.Id, null, false, _state.PendingRefresh,
                    source.RefreshToken == _currentSession?.RefreshToken &&
                    _state.RefreshIdempotencyUnconfirmed));
            }
            else if (_state.PendingRefresh is { } refreshJournal)
            {
                logouts[index] = logouts[index] with
                {
                    RefreshJournal = refreshJournal
                };
            }
        }
        // The current session gets its own entry only when it differs from the refresh source and
        // is not queued already.
        if (_currentSession is { } current && current.RefreshToken != source?.RefreshToken &&
            current.RefreshToken != retainedToken &&
            !logouts.Any(x => x.RefreshToken == current.RefreshToken))
        {
            logouts.Add(new PendingAuthenticationLogout(
                Guid.NewGuid(), current.RefreshToken, null, current.User.Id,
                null, false, null, _state.RefreshIdempotencyUnconfirmed));
        }
        // Carries the state-level unconfirmed-idempotency flag onto the entries for the current
        // credential.
        if (_state.RefreshIdempotencyUnconfirmed && _currentSession is { } unconfirmed)
            logouts = logouts.Select(x => x.RefreshToken == unconfirmed.RefreshToken && x.UserId == unconfirmed.User.Id
                ? x with { RefreshIdempotencyUnconfirmed = true } : x).ToList();
        // Entries for the retained user that have not started revoking are tied to the retained
        // token's hash. `CanDispatchLogoutLocked` then holds them back while that hash is still
        // held.
        if (retainedSession is not null)
            logouts = logouts.Select(x => x.RevocationStarted || x.UserId != retainedSession.User.Id
                ? x
                : x with { ProtectedSessionRefreshTokenHash = TokenHash(retainedSession.RefreshToken) }).ToList();
        return logouts.ToArray();
    }

    /// <summary>
    /// Decides whether an incoming session is a credential that was already rotated or retired. It
    /// throws when the session cannot be re-accepted and otherwise returns the journal of the
    /// refresh it resumes, or null for a clean login.
    /// </summary>
    private PendingAuthenticationRefresh? GetReacceptedSourceJournalLocked(AuthenticationSession session)
    {
        // The same user with a different token is refused when that token is an ancestor of a held
        // credential or is queued for logout.
        if (CurrentSession is { } current && current.User.Id == session.User.Id && current.RefreshToken != session.RefreshToken)
        {
            var heldHashes = GetHeldCredentialHashesLocked();
            if (heldHashes.Contains(TokenHash(session.RefreshToken)) ||
                _state.LogoutQueue.Any(x => x.RefreshToken == session.RefreshToken && x.UserId == session.User.Id))
            {
                throw new AuthenticationRotationUnavailableException("These source credentials have already rotated.");
            }
        }

        var journal = _state.PendingRefresh;
        // The pending journal's own source is accepted only while it is still the current
        // credential.
        if (journal is not null && journal.SourceSession.RefreshToken == session.RefreshToken &&
            journal.UserId == session.User.Id)
        {
            if (_currentSession?.RefreshToken != session.RefreshToken)
                throw new AuthenticationRotationUnavailableException("These source credentials have already rotated.");
            return journal;
        }

        var retiredJournals = _state.LogoutQueue
            .Where(x => x.RefreshToken == session.RefreshToken && x.UserId == session.User.Id)
            .ToArray();
        // With no retired entry, only a lineage link from this token to a different successor
        // proves it has rotated. Otherwise the session counts as new.
        if (retiredJournals.Length == 0)
        {
            if (_state.RefreshLineage?.Any(x => x.UserId == session.User.Id &&
                x.SourceRefreshTokenHash == TokenHash(session.RefreshToken) &&
                x.SourceRefreshTokenHash != x.SuccessorRefreshTokenHash) == true)
            {
                throw new AuthenticationRotationUnavailableException("These source credentials have already rotated.");
            }
            return null;
        }
        // Retired credentials may resume only their own login, never replace a different current
        // one.
        if (_currentSession is not null && _currentSession.RefreshToken != session.RefreshToken)
        {
            throw new AuthenticationRotationUnavailableException(
                "Retired source credentials cannot replace a newer login.");
        }
        // Every retired entry must carry a journal and share one attempt id; otherwise there is no
        // single refresh to resume.
        if (retiredJournals.Any(x => x.RefreshJournal is null) ||
            retiredJournals.Select(x => x.AttemptId).Distinct().Count() != 1)
        {
            throw new AuthenticationRotationUnavailableException(
                "The retired source lacks an unambiguous recovery journal. Retry login with fresh credentials.");
        }
        return retiredJournals[0].RefreshJournal;
    }

    public Task<string> GetCurrentAccessTokenAsync(CancellationToken cancellationToken) =>
        AcquirePublicTokenAsync(false, null, cancellationToken);

    public Task<string> GetCurrentAccessTokenAsync(AuthenticationAccountBinding expectedAccount, CancellationToken cancellationToken) =>
        AcquirePublicTokenAsync(false, expectedAccount, cancellationToken);

    public Task<string> ForceRefreshAccessTokenAsync(CancellationToken cancellationToken) =>
        AcquirePublicTokenAsync(true, null, cancellationToken);

    public Task<string> ForceRefreshAccessTokenAsync(AuthenticationAccountBinding expectedAccount, CancellationToken cancellationToken) =>
        AcquirePublicTokenAsync(true, expectedAccount, cancellationToken);

    /// <summary>
    /// Internal paths wrap failures in `OwnedAccountInvalidationException`. The public path
    /// rethrows the wrapped cause with its original stack, and the trailing `throw` is never
    /// reached.
    /// </summary>
    private async Task<string> AcquirePublicTokenAsync(
        bool force, AuthenticationAccountBinding? account, CancellationToken cancellationToken)
    {
        try
        {
            return await GetAccessTokenAsync(force, account, recoverPending: false, cancellationToken).ConfigureAwait(false);
        }
        catch (OwnedAccountInvalidationException exception)
        {
            ExceptionDispatchInfo.Capture(exception.Cause).Throw();
            throw;
        }
    }

    /// <summary>
    /// Refreshes only when the current binding belongs to `expectedUserId`; otherwise it returns
    /// false without a network call.
    /// </summary>
    public Task<bool> RecoverFromAccessTokenRejectionAsync(string expectedUserId, CancellationToken cancellationToken)
    {
        var account = CurrentAccount.AuthenticatedAccount;
        return account?.UserId == expectedUserId
            ? RecoverFromAccessTokenRejectionAsync(account, cancellationToken)
            : Task.FromResult(false);
    }

    /// <summary>
    /// Treats the current access token as the rejected one; an empty string is used when there is
    /// no session.
    /// </summary>
    public Task<bool> RecoverFromAccessTokenRejectionAsync(
        AuthenticationAccountBinding expectedAccount, CancellationToken cancellationToken) =>
        RecoverFromAccessTokenRejectionAsync(
            expectedAccount, CurrentSession?.AccessToken ?? string.Empty, cancellationToken);

    /// <summary>
    /// Returns true once a token other than `rejectedAccessToken` is current, and false when the
    /// account changed or the retry did not help. Round 0 may join a refresh that started before
    /// the rejection and so returns the same token; only then does round 1 force a new refresh.
    /// </summary>
    public async Task<bool> RecoverFromAccessTokenRejectionAsync(
        AuthenticationAccountBinding expectedAccount, string rejectedAccessToken,
        CancellationToken cancellationToken)
    {
        for (var round = 0; round < 2; round++)
        {
            bool joined;
            lock (_stateLock)
            {
                if (!MatchesExpectedAccountLocked(expectedAccount)) return false;
                if (_state.AccountRestriction is not null) throw RestrictedException();
                // Another caller already replaced the rejected token with one that has more than
                // `RequestRefreshWindow` left, so no refresh is needed.
                if (_currentSession!.AccessToken != rejectedAccessToken &&
                    _currentSession.ExpiresAt - _timeProvider.GetUtcNow() > RequestRefreshWindow)
                {
                    return true;
                }
                // Records whether the forced refresh below will join an operation already running.
                joined = _refreshOperation is not null;
            }
            try
            {
                var token = await GetAccessTokenAsync(
                    true, expectedAccount, false, cancellationToken).ConfigureAwait(false);
                if (!MatchesExpectedAccount(expectedAccount)) return false;
                if (!string.Equals(token, rejectedAccessToken, StringComparison.Ordinal)) return true;
                if (round != 0 || !joined) return false;
            }
            catch (OwnedAccountInvalidationException exception)
            {
                ExceptionDispatchInfo.Capture(exception.Cause).Throw();
                throw;
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested && !MatchesExpectedAccount(expectedAccount))
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns a usable access token. It serves the current token when enough lifetime remains,
    /// otherwise joins or starts the single shared refresh, and rereads the session once the
    /// refresh completes. `recoverPending` forces the refresh path for journals left pending, and
    /// `recoveryDepth` allows one retry when a refreshed token is still too short-lived.
    /// </summary>
    private async Task<string> GetAccessTokenAsync(
        bool forceRefresh,
        AuthenticationAccountBinding? expectedAccount,
        bool recoverPending,
        CancellationToken cancellationToken,
        int recoveryDepth = 0,
        bool allowRestricted = false)
    {
        ThrowIfDisposed();
        await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
        Task<AuthenticationSession> refresh;
        AuthenticationSession original;
        AuthenticationAccountBinding account;
        lock (_stateLock)
        {
            EnsureExpectedAccountLocked(expectedAccount);
            original = _currentSession ?? throw new AuthenticationSessionUnavailableException();
            account = _currentAccount.AuthenticatedAccount!;
            if (_state.AccountRestriction is not null && !allowRestricted)
                throw RestrictedException();
            // Fast path. With a 15-second window, a token expiring in 120 seconds is returned at
            // once and also queues a background refresh because 120 is at most 180. A token
            // expiring in 10 seconds takes the refresh path.
            if (!forceRefresh && !recoverPending && original.ExpiresAt - _timeProvider.GetUtcNow() > _refreshWindow)
            {
                if (original.ExpiresAt - _timeProvider.GetUtcNow() <= BackgroundRefreshWindow ||
                    _state.PendingRefresh is not null)
                {
                    QueueBackgroundRefresh();
                }
                return original.AccessToken;
            }
            var operation = _refreshOperation;
            if (operation is null)
            {
                // During backoff, an unforced call starts no new refresh. After a transport
                // failure it returns the still-valid old token, and otherwise it rethrows the last
                // refresh error.
                if (!forceRefresh && _retryAt > _timeProvider.GetUtcNow() && _lastRefreshError is not null)
                {
                    if (!recoverPending && IsTransportFailure(_lastRefreshError) &&
                        original.ExpiresAt > _timeProvider.GetUtcNow())
                    {
                        return original.AccessToken;
                    }
                    ExceptionDispatchInfo.Capture(_lastRefreshError).Throw();
                }
                // Waiters on the shared task resume asynchronously instead of inline on the thread
                // that completes it.
                var completion = new TaskCompletionSource<AuthenticationSession>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // `_credentialLineage` is set whenever a session is committed, so it is non-null
                // here.
                operation = new RefreshOperation(_generation, original, _credentialLineage!, completion.Task);
                _refreshOperation = operation;
                _refreshFlights.Add(operation);
                // Fire-and-forget: the relay completes the shared task, removes the flight and
                // re-arms maintenance on every outcome.
                _ = RelayRefreshCompletionAsync(
                    RefreshAndCommitCoreAsync(original, _generation, operation.Lineage), operation, completion);
            }
            refresh = operation.Task;
        }

        AuthenticationSession session;
        // `WaitAsync` cancels only this caller's wait; the shared refresh keeps running for other
        // waiters.
        try { session = await refresh.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (!forceRefresh && !recoverPending &&
            !cancellationToken.IsCancellationRequested && IsTransportFailure(exception))
        {
            lock (_stateLock)
            {
                EnsureExpectedAccountLocked(account);
                if (_state.AccountRestriction is not null) throw RestrictedException();
                if (_currentSession != original ||
                    original.ExpiresAt <= _timeProvider.GetUtcNow())
                {
                    throw;
                }
                return original.AccessToken;
            }
        }
        // The committed session can differ from the refresh result, so the token is read back from
        // current state under the account check.
        lock (_stateLock)
        {
            EnsureExpectedAccountLocked(account);
            if (_state.AccountRestriction is not null && !allowRestricted)
                throw RestrictedException();
            session = _currentSession ?? throw new AuthenticationSessionUnavailableException();
        }
        // For example, with a 15-second window, a refreshed token valid for 10 seconds triggers
        // one recovery pass; if that still yields too little lifetime, the call throws.
        if (session.ExpiresAt - _timeProvider.GetUtcNow() <= _refreshWindow)
        {
            if (recoveryDepth != 0)
                throw new AuthenticationRotationUnavailableException("The refreshed token has insufficient lifetime.");
            return await GetAccessTokenAsync(
                false, account, recoverPending: true, cancellationToken, recoveryDepth: 1,
                allowRestricted: allowRestricted).ConfigureAwait(false);
        }
        return session.AccessToken;
    }

    private Task<AuthenticationSession> RefreshAndCommitCoreAsync(
        AuthenticationSession source, long generation, CredentialLineage lineage) =>
        LocalDiagnosticRunner.ObserveAsync(_localDiagnostics,
            DiagnosticFeature.Authentication,
            DiagnosticStage.TokenRefresh,
            DiagnosticAction.Refresh,
            local => PerformRefreshAsync(source, generation, lineage, local));

    /// <summary>
    /// Checks ownership and the caller's cancellation under the lock, then sends the network
    /// refresh. When the operation already holds a shared adopted session, it returns that session
    /// instead, marked idempotent unless the state says idempotency is unconfirmed.
    /// </summary>
    private Task<AuthenticationRefreshResult> StartRefreshRequest(
        AuthenticationSession source,
        long generation,
        PendingAuthenticationRefresh pending,
        CancellationToken cancellationToken)
    {
        lock (_stateLock)
        {
            EnsureRefreshOwnershipLocked(source, generation);
            cancellationToken.ThrowIfCancellationRequested();
            var adopted = GetSharedAdoptionLocked(source, generation);
            return adopted is null
                ? _apiClient.RefreshAsync(pending, cancellationToken)
                : Task.FromResult(new AuthenticationRefreshResult(
                    adopted, !_state.RefreshIdempotencyUnconfirmed));
        }
    }

    /// <summary>
    /// True only while the state still holds this journal and the current session is the journal's
    /// source for the same user.
    /// </summary>
    private bool HasCurrentJournalOwnershipLocked(PendingAuthenticationRefresh pending) =>
        _state.PendingRefresh == pending &&
        _currentSession is { } session &&
        session.RefreshToken == pending.SourceSession.RefreshToken &&
        session.User.Id == pending.UserId;

    /// <summary>
    /// True when the lineage records this token rotating to a different successor for the same
    /// user.
    /// </summary>
    private bool IsConfirmedRefreshSourceLocked(AuthenticationSession session)
    {
        var hash = TokenHash(session.RefreshToken);
        return _state.RefreshLineage?.Any(x =>
            x.UserId == session.User.Id &&
            x.SourceRefreshTokenHash == hash &&
            x.SourceRefreshTokenHash != x.SuccessorRefreshTokenHash) == true;
    }

    /// <summary>
    /// A direct revocation is a logout with no attempt id that has already started, either in
    /// flight or in the queue.
    /// </summary>
    private bool IsDirectRevocationStartedLocked(AuthenticationSession session)
    {
        return _logoutInFlight is { AttemptId: null, RevocationStarted: true } logout &&
            logout.RefreshToken == session.RefreshToken &&
            logout.UserId == session.User.Id ||
            _state.LogoutQueue.Any(x =>
                x is { AttemptId: null, RevocationStarted: true } current &&
                current.RefreshToken == session.RefreshToken &&
                current.UserId == session.User.Id);
    }

    /// <summary>
    /// Decides whether a direct logout touches the refresh chain held for its user. It matches the
    /// current token or pending source directly, then walks lineage links forward from held hashes.
    /// For example, held {h1} with links h1→h2 and h2→h3 reaches a logout of h3.
    /// </summary>
    private bool IsRefreshRevocationRelevantLocked(PendingAuthenticationLogout logout)
    {
        if (logout.AttemptId is not null) return false;
        var logoutHash = TokenHash(logout.RefreshToken);
        if (_currentSession is { } current &&
            current.User.Id == logout.UserId &&
            TokenHash(current.RefreshToken) == logoutHash) return true;
        if (_state.PendingRefresh is { } pending &&
            pending.UserId == logout.UserId &&
            pending.SourceRefreshTokenHash == logoutHash) return true;
        var held = new HashSet<string>(StringComparer.Ordinal);
        if (_currentSession is { } s && s.User.Id == logout.UserId)
        {
            if (_credentialLineage is { } lineage) held.Add(lineage.RootTokenHash);
            held.Add(TokenHash(s.RefreshToken));
        }
        if (_state.PendingRefresh is { } pending2 && pending2.UserId == logout.UserId)
            held.Add(pending2.SourceRefreshTokenHash);
        var links = _state.RefreshLineage;
        if (links is not { Count: > 0 } || held.Count == 0) return false;
        var reach = held;
        var frontier = new Queue<string>(held);
        while (frontier.TryDequeue(out var source))
        {
            foreach (var link in links.Where(x => x.UserId == logout.UserId && x.SourceRefreshTokenHash == source))
                if (reach.Add(link.SuccessorRefreshTokenHash)) frontier.Enqueue(link.SuccessorRefreshTokenHash);
        }
        return reach.Contains(logoutHash);
    }

    /// <summary>
    /// Forward walk over every user's links from the blocked hash, stopping as soon as `resultHash`
    /// is reached; a hash equal to the blocked one counts as blocked.
    /// </summary>
    private bool IsBlockedRefreshResultLocked(string blockedHash, string resultHash)
    {
        if (blockedHash == resultHash) return true;
        var links = _state.RefreshLineage;
        if (links is not { Count: > 0 }) return false;
        var reachable = new HashSet<string> { blockedHash };
        var frontier = new Queue<string>([blockedHash]);
        while (frontier.TryDequeue(out var source))
        {
            foreach (var link in links.Where(x => x.SourceRefreshTokenHash == source))
            {
                if (link.SuccessorRefreshTokenHash == resultHash)
                    return true;
                if (reachable.Add(link.SuccessorRefreshTokenHash))
                    frontier.Enqueue(link.SuccessorRefreshTokenHash);
            }
        }
        return false;
    }

    /// <summary>
    /// Adds a source-to-successor link for a completed refresh. A refresh that returns its source
    /// token adds nothing. A repeated link can only be downgraded from idempotent to not, and the
    /// state is marked dirty only when something changed.
    /// </summary>
    private void RecordRefreshLineageLocked(
        PendingAuthenticationRefresh pending,
        AuthenticationRefreshResult result)
    {
        var links = (_state.RefreshLineage ?? []).ToList();
        var successorHash = TokenHash(result.Session.RefreshToken);
        if (pending.SourceRefreshTokenHash == successorHash)
            return;
        var index = links.FindIndex(x =>
            x.SourceRefreshTokenHash == pending.SourceRefreshTokenHash &&
            x.SuccessorRefreshTokenHash == successorHash &&
            x.UserId == pending.UserId);
        if (index < 0)
            links.Add(new AuthenticationRefreshLineageLink(
                pending.SourceRefreshTokenHash, successorHash, pending.UserId,
                result.IdempotencySupported));
        else if (links[index].IdempotencySupported && !result.IdempotencySupported)
            links[index] = links[index] with { IdempotencySupported = false };
        else
            return;
        _state = _state with { RefreshLineage = links.ToArray() };
        _persistenceDirty = true;
    }

    /// <summary>
    /// Ownership here ignores disposal, so an adoption already in progress can still finish.
    /// </summary>
    private AuthenticationSession? GetSharedAdoptionLocked(AuthenticationSession source, long generation) =>
        !HasRefreshOwnershipLocked(source, generation, allowDisposed: true) ||
        _refreshOperation is not { SharedAdoption: true, AdoptedSession: { } adopted }
            ? null
            : adopted;

    private bool HasSharedAdoption(AuthenticationSession source, long generation)
    {
        lock (_stateLock)
            return GetSharedAdoptionLocked(source, generation) is not null;
    }

    /// <summary>
    /// Saves the adopted session through `RepairUnderGateAsync`, then returns it if the operation
    /// still owns it. `CancellationToken.None` keeps the gate wait and the save from being
    /// abandoned partway.
    /// </summary>
    private async Task<AuthenticationSession> CompleteSharedAdoptionAsync(
        AuthenticationSession source, long generation)
    {
        await _mutationGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            lock (_stateLock)
            {
                if (GetSharedAdoptionLocked(source, generation) is null)
                    throw new AuthenticationSessionUnavailableException();
            }
            await RepairUnderGateAsync(CancellationToken.None).ConfigureAwait(false);
            lock (_stateLock)
            {
                return GetSharedAdoptionLocked(source, generation) ??
                    throw new AuthenticationSessionUnavailableException();
            }
        }
        finally { _mutationGate.Release(); }
    }

    /// <summary>
    /// True when the current login, a held credential or the pending journal still accounts for the
    /// successor, whether through the captured lineage, the source token, the root hash or the same
    /// attempt.
    /// </summary>
    private bool HasSuccessorOwnerLocked(
        AuthenticationSession successor,
        PendingAuthenticationRefresh sent,
        CredentialLineage lineage)
    {
        var successorHash = TokenHash(successor.RefreshToken);
        if (_currentSession is { } current && (ReferenceEquals(_credentialLineage, lineage) ||
            current.RefreshToken == successor.RefreshToken ||
            current.RefreshToken == sent.SourceSession.RefreshToken ||
            _credentialLineage?.RootTokenHash == successorHash ||
            _credentialLineage?.RootTokenHash == sent.SourceRefreshTokenHash))
        {
            return true;
        }
        return GetHeldCredentialHashesLocked().Contains(successorHash) ||
            _state.PendingRefresh is { } pending && (pending.SourceSession.RefreshToken == successor.RefreshToken ||
            (pending.SourceSession.RefreshToken == sent.SourceSession.RefreshToken && pending.AttemptId == sent.AttemptId));
    }

    /// <summary>
    /// Writes dirty in-memory state to the store after pruning the lineage. A store failure is
    /// recorded to diagnostics and swallowed, leaving the state dirty for the next pass;
    /// cancellation propagates. Callers hold `_mutationGate`.
    /// </summary>
    private async Task RepairUnderGateAsync(CancellationToken cancellationToken)
    {
        AuthenticationState persisted;
        lock (_stateLock)
        {
            PruneRefreshLineageLocked();
            if (!_persistenceDirty) return;
            // An adopted refresh never saves its `PendingRefresh` journal.
            persisted = _adoptedRefresh ? _state with
            {
                PendingRefresh = null
            } : _state;
        }
        using var diagnosticOperation = new LocalDiagnosticOperation(
            _localDiagnostics,
            DiagnosticFeature.Authentication,
            DiagnosticStage.AccountAdmission,
            null,
            _timeProvider,
            DiagnosticAction.Update,
            null,
            null);
        try { await _store.SaveStateAsync(persisted, cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            diagnosticOperation.Fail(exception);
            return;
        }
        lock (_stateLock)
        {
            _state = persisted; _persistenceDirty = false; _adoptedRefresh = false;
            ResetBackoffLocked();
        }
        diagnosticOperation.Finish();
    }

    /// <summary>
    /// Records a restriction only when the code is one and the response came from the current
    /// access token of the expected account, so a stale response cannot restrict a newer token. The
    /// revision bump lets `RecheckAccountRestrictionAsync` notice a restriction recorded while it
    /// was checking.
    /// </summary>
    public async Task RecordAccountRestrictionAsync(
        AuthenticationAccountBinding expectedAccount, string accessToken,
        string? code, CancellationToken cancellationToken)
    {
        if (!AuthenticationErrorCodes.IsRestriction(code)) return;
        await _mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_stateLock)
            {
                if (!MatchesExpectedAccountLocked(expectedAccount) ||
                    _currentSession?.AccessToken != accessToken) return;
                _state = _state with { AccountRestriction = code };
                _restrictionRevision++;
                _persistenceDirty = true;
            }
            await RepairUnderGateAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { _mutationGate.Release(); ScheduleMaintenance(); }
    }

    /// <summary>
    /// Clears a restriction only after a forced refresh, which is allowed while restricted, and a
    /// server validation of the new session. For example, if the revision read after the refresh
    /// was 3 and another restriction raised it to 4 before the save, the call throws a restricted
    /// error.
    /// </summary>
    public async Task RecheckAccountRestrictionAsync(
        AuthenticationAccountBinding expectedAccount,
        CancellationToken cancellationToken)
    {
        lock (_stateLock)
        {
            EnsureExpectedAccountLocked(expectedAccount);
            if (_state.AccountRestriction is null) return;
        }
        _ = await GetAccessTokenAsync(
            true, expectedAccount, recoverPending: false, cancellationToken,
            allowRestricted: true).ConfigureAwait(false);
        AuthenticationSession checkedSession;
        long checkedRestrictionRevision;
        lock (_stateLock)
        {
            EnsureExpectedAccountLocked(expectedAccount);
            checkedSession = _currentSession!;
            checkedRestrictionRevision = _restrictionRevision;
        }
        var userId = await _apiClient.ValidateSessionAsync(checkedSession,
            cancellationToken).ConfigureAwait(false);
        await _mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            AuthenticationState verified;
            lock (_stateLock)
            {
                EnsureExpectedAccountLocked(expectedAccount);
                // The validated session must still be current and belong to the expected user;
                // otherwise the result is discarded.
                if (_currentSession != checkedSession ||
                    userId != expectedAccount.UserId)
                    throw new AuthenticationSessionUnavailableException();
                if (_restrictionRevision != checkedRestrictionRevision)
                    throw RestrictedException();
                verified = _state with
                {
                    AccountRestriction = null,
                    PendingRefresh = _adoptedRefresh ? null : _state.PendingRefresh
                };
            }
            await _store.SaveStateAsync(verified, cancellationToken).ConfigureAwait(false);
            lock (_stateLock)
            {
                _state = verified;
                _persistenceDirty = false;
                _adoptedRefresh = false;
                ResetBackoffLocked();
            }
        }
        finally { _mutationGate.Release(); ScheduleMaintenance(); }
    }

    /// <summary>
    /// One maintenance pass: load, repair dirty state, refresh when due, then drain logouts and
    /// re-arm the timer. Failures other than cancellation of the linked token are swallowed so the
    /// pass never faults the background task.
    /// </summary>
    public async Task RefreshIfNeededInBackgroundAsync(CancellationToken cancellationToken = default)
    {
        using var network = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _shutdown.Token);
        var token = network.Token;
        try
        {
            await EnsureLoadedAsync(token).ConfigureAwait(false);
            await _mutationGate.WaitAsync(token).ConfigureAwait(false);
            try { await RepairUnderGateAsync(token).ConfigureAwait(false); }
            finally { _mutationGate.Release(); }

            bool due;
            lock (_stateLock)
            {
                // A refresh is due only for an unrestricted session with nothing unsaved, no
                // unconfirmed idempotency, no blocked revocation and no active backoff. It also
                // needs a pending journal or no more than 180 seconds of lifetime left.
                due = _currentSession is not null && _state.AccountRestriction is null &&
                      !_persistenceDirty && !_state.RefreshIdempotencyUnconfirmed &&
                      !_state.RefreshRevocationBlocked && _retryAt <= _timeProvider.GetUtcNow() &&
                      (_state.PendingRefresh is not null ||
                       _currentSession.ExpiresAt - _timeProvider.GetUtcNow() <= BackgroundRefreshWindow);
            }
            if (due)
                await GetAccessTokenAsync(
                    false, null, recoverPending: true, token, 0, false).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (network.IsCancellationRequested) { }
        catch (Exception) when (!network.IsCancellationRequested) { }
        finally
        {
            // Runs after success or failure; if the token is already cancelled, the drain's
            // cancellation is swallowed.
            try { await DrainLogoutsAsync(token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (network.IsCancellationRequested) { }
            ScheduleMaintenance();
        }
    }

    /// <summary>
    /// Collects hashes still considered held: the lineage root, the current token, optionally the
    /// pending source, and all their ancestors. With provisional rows, a queued logout protecting a
    /// held hash is also treated as a predecessor of it, so that logout's token becomes held too.
    /// </summary>
    private HashSet<string> GetHeldCredentialHashesLocked(bool includeProvisional = true)
    {
        var held = new HashSet<string>(StringComparer.Ordinal);
        if (_credentialLineage is { } rootLineage) held.Add(rootLineage.RootTokenHash);
        if (_currentSession is { } session) held.Add(TokenHash(session.RefreshToken));
        if (includeProvisional && _state.PendingRefresh is { } pending)
            held.Add(pending.SourceRefreshTokenHash);
        (string, string)[] logoutRows = includeProvisional
            ? _state.LogoutQueue
                .Where(x => x.ProtectedSessionRefreshTokenHash is not null)
                .Select(x => (TokenHash(x.RefreshToken), x.ProtectedSessionRefreshTokenHash!)).ToArray()
            : [];
        (string, string)[] lineageRows = _state.RefreshLineage?
            .Where(x => x.UserId == _currentSession?.User.Id ||
                x.UserId == _state.PendingRefresh?.UserId)
            .Select(x => (x.SourceRefreshTokenHash, x.SuccessorRefreshTokenHash))
            .ToArray() ?? [];
        ExpandPredecessors(held, logoutRows.Concat(lineageRows));
        return held;
    }

    /// <summary>
    /// Walks links backward from each held hash and adds every ancestor. For example, held {h3}
    /// with links h1→h2 and h2→h3 becomes {h3, h2, h1}.
    /// </summary>
    private static void ExpandPredecessors(
        HashSet<string> held,
        IEnumerable<(string Source, string Successor)> links)
    {
        var predecessors = links.ToLookup(x => x.Successor, x => x.Source, StringComparer.Ordinal);
        var frontier = new Queue<string>(held);
        while (frontier.TryDequeue(out var successor))
            foreach (var source in predecessors[successor])
                if (held.Add(source)) frontier.Enqueue(source);
    }

    /// <summary>
    /// Drops lineage links that no current, pending, queued or running credential depends on. For
    /// example, needed {h3} with links h1→h2, h2→h3 and h5→h6 expands to {h3, h2, h1}, so the first
    /// two links are kept and h5→h6 is removed.
    /// </summary>
    private void PruneRefreshLineageLocked()
    {
        var links = _state.RefreshLineage;
        if (links is not { Count: > 0 }) return;
        var needed = new HashSet<string>(StringComparer.Ordinal);
        if (CurrentSession is { } live) needed.Add(TokenHash(live.RefreshToken));
        if (!_adoptedRefresh && _state.PendingRefresh is { } pending)
            needed.Add(pending.SourceRefreshTokenHash);
        foreach (var logout in _state.LogoutQueue)
        {
            needed.Add(TokenHash(logout.RefreshToken));
            if (logout.ProtectedSessionRefreshTokenHash is { } protectedHash) needed.Add(protectedHash);
        }
        // An active remote call can establish its result lineage after this disk snapshot
        // is reconciled, including for an expired root that is being repaired. Until that
        // call resolves, retain ancestors of its source or its expired lineage root.
        foreach (var flight in _refreshFlights.Where(x => !x.Task.IsCompleted))
        {
            needed.Add(TokenHash(flight.SourceSession.RefreshToken));
            needed.Add(flight.Lineage.RootTokenHash);
        }
        ExpandPredecessors(needed, links.Select(x => (x.SourceRefreshTokenHash, x.SuccessorRefreshTokenHash)));
        // A link is kept when its successor is needed or is an ancestor of something needed.
        var pruned = links.Where(x => needed.Contains(x.SuccessorRefreshTokenHash)).ToArray();
        if (pruned.Length == links.Count) return;
        // An emptied lineage is stored as null, not as an empty array.
        _state = _state with { RefreshLineage = pruned.Length == 0 ? null : pruned };
        _persistenceDirty = true;
    }

    /// <summary>
    /// A logout may be sent only when its token and protected hash are not held and no running
    /// refresh uses its token as source or lineage root.
    /// </summary>
    private bool CanDispatchLogoutLocked(
        PendingAuthenticationLogout logout,
        HashSet<string> held)
    {
        var hash = TokenHash(logout.RefreshToken);
        return !held.Contains(hash) && (logout.ProtectedSessionRefreshTokenHash is null ||
            !held.Contains(logout.ProtectedSessionRefreshTokenHash)) &&
            !_refreshFlights.Any(x => !x.Task.IsCompleted &&
                (x.SourceSession.RefreshToken == logout.RefreshToken ||
                 x.Lineage.RootTokenHash == hash));
    }

    private async Task SendLogoutAsync(
        PendingAuthenticationLogout logout,
        CancellationToken cancellationToken)
    {
        // The attempt id is passed with the token, so a revocation can name the refresh attempt it
        // belongs to.
        await _apiClient.LogoutAsync(logout.RefreshToken, logout.AttemptId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The timer is created once and left unarmed; `ScheduleMaintenance` arms it as a one-shot, and
    /// each tick queues a background pass. An immediate pass also starts now.
    /// </summary>
    public void StartAutomaticRefreshMonitoring()
    {
        lock (_stateLock)
        {
            ThrowIfDisposed(); _monitoring = true;
            _maintenanceTimer ??= _timeProvider.CreateTimer(
                _ => QueueBackgroundRefresh(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
        QueueBackgroundRefresh();
    }

    public void StopAutomaticRefreshMonitoring()
    {
        // Only disarms the timer; work already running continues.
        lock (_stateLock) { _monitoring = false; _maintenanceTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan); }
    }

    /// <summary>
    /// Stops monitoring, cancels shutdown, waits for running refreshes and the background pass
    /// while ignoring their failures unless the caller cancels, then saves any remaining dirty
    /// state.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        StopAutomaticRefreshMonitoring();
        _shutdown.Cancel();
        Task[] work;
        lock (_stateLock)
        {
            work = _backgroundTask is null
                ? _refreshFlights.Select(x => x.Task).ToArray()
                : [.._refreshFlights.Select(x => x.Task), _backgroundTask];
        }
        try { await Task.WhenAll(work).WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception) when (!cancellationToken.IsCancellationRequested) { }
        await _mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await RepairUnderGateAsync(cancellationToken).ConfigureAwait(false); }
        finally { _mutationGate.Release(); }
    }

    /// <summary>
    /// At most one background pass is queued at a time; the flag clears when the pass ends,
    /// whatever its outcome.
    /// </summary>
    private void QueueBackgroundRefresh()
    {
        lock (_stateLock)
        {
            if (_backgroundQueued || _disposed) return;
            _backgroundQueued = true;
        }
        _backgroundTask = Task.Run(async () =>
        {
            try { await RefreshIfNeededInBackgroundAsync(_shutdown.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
            finally { lock (_stateLock) _backgroundQueued = false; }
        });
    }

    /// <summary>
    /// Arms the one-shot timer. A pass runs in 5 seconds when repair, logouts or a pending journal
    /// need work; otherwise it runs 180 seconds before expiry, or in one hour when nothing is due.
    /// The delay never ends before the backoff deadline and is at least 100 ms, so a token expiring
    /// in 2 minutes gives a negative delay that becomes 100 ms.
    /// </summary>
    private void ScheduleMaintenance()
    {
        lock (_stateLock)
        {
            if (!_monitoring || _disposed) return;
            var now = _timeProvider.GetUtcNow();
            var delay = TimeSpan.FromHours(1);
            var repairRequired = _persistenceDirty || _state.LogoutQueue.Count > 0;
            if (_currentSession is null && _state.RefreshLineage is { Count: > 0 } ||
                _state.PendingRefresh is not null && _state.AccountRestriction is null &&
                !_state.RefreshIdempotencyUnconfirmed && !_state.RefreshRevocationBlocked)
            {
                repairRequired = true;
            }
            if (repairRequired)
            {
                delay = TimeSpan.FromSeconds(5);
            }
            else if (_currentSession is not null && _state.AccountRestriction is null &&
                     !_state.RefreshIdempotencyUnconfirmed && !_state.RefreshRevocationBlocked)
            {
                delay = _currentSession.ExpiresAt - now - BackgroundRefreshWindow;
            }
            if (_retryAt > now && delay < _retryAt - now) delay = _retryAt - now;
            if (delay < TimeSpan.FromMilliseconds(100)) delay = TimeSpan.FromMilliseconds(100);
            _maintenanceTimer?.Change(delay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Idempotent. It disposes the timer, completes every watcher's channel and cancels shutdown
    /// and the account lifetime, without waiting for work in progress.
    /// </summary>
    public void Dispose()
    {
        CancellationTokenSource? lifetime;
        lock (_stateLock)
        {
            if (_disposed) return;
            _disposed = true;
            _maintenanceTimer?.Dispose();
            lifetime = _accountLifetime;
            _accountLifetime = null;
            foreach (var subscriber in _accountSubscribers.Values) subscriber.Writer.TryComplete();
            _accountSubscribers.Clear();
        }
        _shutdown.Cancel();
        // Interrupt its derived local/remote work; StopAsync still drains the task,
        // while Dispose remains cancellation-only for process shutdown.
        CancelAndDispose(lifetime);
    }

    /// <summary>
    /// Fast path skips the gate. Otherwise `LoadAsync` waits on `_mutationGate`, so code already
    /// holding the gate must use `EnsureLoadedForMutationUnderGateAsync` instead.
    /// </summary>
    private async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        lock (_stateLock) if (_loaded) return;
        await LoadAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// For callers already holding the gate. When `allowInvalidSnapshot` is true, an invalid stored
    /// snapshot is swallowed and the empty initial state stays in place; the caller's commit then
    /// marks the service loaded.
    /// </summary>
    private async Task EnsureLoadedForMutationUnderGateAsync(
        bool allowInvalidSnapshot, CancellationToken cancellationToken)
    {
        lock (_stateLock) if (_loaded) return;
        try
        {
            await LocalDiagnosticRunner.ObserveAsync(_localDiagnostics,
                DiagnosticFeature.Authentication,
                DiagnosticStage.Recovery,
                DiagnosticAction.Load,
                _ => LoadUnderMutationGateAsync(cancellationToken)).ConfigureAwait(false);
        }
        catch (AuthenticationSessionStoreException exception) when (
            allowInvalidSnapshot && exception.IsInvalidSnapshot)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Reads `_state`, so callers build it while holding the lock.
    /// </summary>
    private AuthenticationApiException RestrictedException() =>
        new(_state.AccountRestriction, "The account is restricted.");

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 token. Lineage, held sets and protected hashes compare
    /// these values with ordinal string comparison.
    /// </summary>
    private static string TokenHash(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Treats a null list as empty and removes duplicates with ordinal comparison, so adding a hash
    /// twice leaves one entry.
    /// </summary>
    private static IReadOnlyList<string> AddRevocationCandidate(
        IReadOnlyList<string>? candidates, string hash) =>
        [.. (candidates ?? [])
            .Append(hash)
            .Distinct(StringComparer.Ordinal)];

    /// <summary>
    /// `TaskCanceledException` also covers `HttpClient` timeouts. These failures let a read fall
    /// back to a still-valid old token.
    /// </summary>
    private static bool IsTransportFailure(Exception error) =>
        error is HttpRequestException or TaskCanceledException;

    private void ResetBackoffLocked()
    {
        _retryAt = default; _failureCount = 0; _lastRefreshError = null;
    }

    /// <summary>
    /// Installs a session as the current account: new epoch, new lifetime source, lineage kept only
    /// for the same token and user, watchers notified. `checked` throws on epoch overflow before
    /// any field changes. Exceptions from the analytics hook are swallowed. The retired lifetime is
    /// returned for the caller to cancel outside the lock.
    /// </summary>
    private CancellationTokenSource? CommitAccountStateLocked(AuthenticationSession? session)
    {
        InvalidateRefreshLocked();
        var epoch = checked(_accountEpoch + 1);
        var retiredLifetime = _accountLifetime;
        var nextLifetime = session is null ? null : new CancellationTokenSource();
        var account = session is null
            ? null
            : new AuthenticationAccountBinding(session.User.Id, epoch, nextLifetime!.Token);
        _credentialLineage = session is null
            ? null
            : _currentSession?.RefreshToken == session.RefreshToken &&
              _currentSession.User.Id == session.User.Id
                ? _credentialLineage ?? new CredentialLineage(TokenHash(session.RefreshToken))
                : new CredentialLineage(TokenHash(session.RefreshToken));
        _currentSession = session;
        _loaded = true;
        _accountEpoch = epoch;
        _accountLifetime = nextLifetime;
        _currentAccount = new AuthenticationAccountSnapshot(epoch, account);
        try { _analyticsAccountLifecycle?.AccountChanged(session?.User.Id); }
        catch { }
        foreach (var subscriber in _accountSubscribers.Values)
            subscriber.Writer.TryWrite(_currentAccount);
        return retiredLifetime;
    }

    private void InvalidateRefreshLocked()
    {
        // Bumping the generation makes the detached operation fail every later ownership check
        // while its task runs to completion.
        _generation++; _refreshOperation = null;
    }

    private void EnsureRefreshOwnershipLocked(
        AuthenticationSession sourceSession, long generation, bool allowDisposed = false)
    {
        if (!HasRefreshOwnershipLocked(sourceSession, generation, allowDisposed))
            throw new AuthenticationSessionUnavailableException();
    }

    /// <summary>
    /// A refresh owns the state only while service disposal allows it, its generation is current,
    /// it is still the joinable operation, and the current session is its source or its adopted
    /// session.
    /// </summary>
    private bool HasRefreshOwnershipLocked(
        AuthenticationSession sourceSession, long generation, bool allowDisposed = false)
    {
        return (allowDisposed || !_disposed) &&
               _generation == generation &&
               ReferenceEquals(_refreshOperation?.SourceSession, sourceSession) &&
               (ReferenceEquals(_currentSession, sourceSession) ||
                _refreshOperation?.AdoptedSession is not null &&
                ReferenceEquals(_currentSession, _refreshOperation.AdoptedSession));
    }

    private bool MatchesExpectedAccount(AuthenticationAccountBinding expectedAccount)
    {
        lock (_stateLock) return MatchesExpectedAccountLocked(expectedAccount);
    }

    /// <summary>
    /// A binding matches only while the service is not disposed, its lifetime token is not
    /// cancelled, and user, epoch and token all equal the current account's; a retired binding
    /// never matches again.
    /// </summary>
    private bool MatchesExpectedAccountLocked(AuthenticationAccountBinding expectedAccount)
    {
        var account = _currentAccount.AuthenticatedAccount;
        return !_disposed &&
               !expectedAccount.LifetimeCancellation.IsCancellationRequested &&
               account is not null &&
               account.UserId == expectedAccount.UserId &&
               account.AccountEpoch == expectedAccount.AccountEpoch &&
               account.LifetimeCancellation == expectedAccount.LifetimeCancellation;
    }

    private void EnsureExpectedAccountLocked(AuthenticationAccountBinding? expectedAccount)
    {
        if (expectedAccount is not null && !MatchesExpectedAccountLocked(expectedAccount))
            throw new AuthenticationSessionUnavailableException();
    }


    /// <summary>
    /// A null expected user accepts any state, including no session at all.
    /// </summary>
    private static void EnsureExpectedUser(AuthenticationSession? session, string? expectedUserId)
    {
        if (expectedUserId is not null && session?.User.Id != expectedUserId)
            throw new AuthenticationSessionUnavailableException();
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Synchronous variant, used where the caller cannot await.
    /// </summary>
    private static void CancelAndDispose(CancellationTokenSource? lifetime)
    {
        if (lifetime is null) return;
        try { lifetime.Cancel(); }
        // BCL aggregates registration exceptions while the cancellation source remains usable.
        catch (AggregateException) { }
        finally { lifetime.Dispose(); }
    }

    /// <summary>
    /// `CancelAsync` runs the registered callbacks off the calling thread before the source is
    /// disposed.
    /// </summary>
    private static async Task CancelAndDisposeAsync(CancellationTokenSource? lifetime)
    {
        if (lifetime is null) return;
        try { await lifetime.CancelAsync().ConfigureAwait(false); }
        catch (AggregateException) { }
        finally { lifetime.Dispose(); }
    }

    /// <summary>
    /// Copies the refresh outcome onto the shared task and keeps cancellation as cancellation. The
    /// flight is removed and maintenance re-armed whether the refresh succeeded, failed or was
    /// cancelled.
    /// </summary>
    private async Task RelayRefreshCompletionAsync(
        Task<AuthenticationSession> refresh,
        RefreshOperation operation,
        TaskCompletionSource<AuthenticationSession> completion)
    {
        try { completion.TrySetResult(await refresh.ConfigureAwait(false)); }
        catch (OperationCanceledException exception) { completion.TrySetCanceled(exception.CancellationToken); }
        catch (Exception exception) { completion.TrySetException(exception); }
        finally
        {
            lock (_stateLock) _refreshFlights.Remove(operation);
            ScheduleMaintenance();
        }
    }

    /// <summary>
    /// `Generation` and `SourceSession` identify the owner checked by `HasRefreshOwnershipLocked`.
    /// The mutable adoption properties are read by `GetSharedAdoptionLocked`.
    /// </summary>
    private sealed record RefreshOperation(
        long Generation,
        AuthenticationSession SourceSession,
        CredentialLineage Lineage,
        Task<AuthenticationSession> Task)
    {
        internal AuthenticationSession? AdoptedSession { get; set; }
        internal bool SharedAdoption { get; set; }
    }
    /// <summary>
    /// A record compared by reference at `HasSuccessorOwnerLocked`, so two logins with the same
    /// root hash stay distinct.
    /// </summary>
    private sealed record CredentialLineage(string RootTokenHash);

    /// <summary>
    /// Wraps a failure caused by the refresh invalidating the account binding that owned it; the
    /// public paths rethrow `Cause` itself.
    /// </summary>
    private sealed class OwnedAccountInvalidationException(Exception cause)
        : Exception("The refresh invalidated the account binding that owned it.", cause)
    {
        internal Exception Cause { get; } = cause;
    }
}
