/*
 * Runs interactive sign-in through the system browser and accepts the session that arrives later
 * through a callback, keeping at most one pending login at a time. AuthenticateInBrowserAsync
 * registers a LoginOperation under _stateLock, builds the login URI, opens the browser and awaits
 * that operation's completion source. HandleAsync runs one call at a time behind _callbackGate,
 * stores the callback's session and completes the same source. Starting a new login, signing out
 * or disposing completes any pending login with the superseded code. Each path records local
 * diagnostics and analytics events and keeps the analytics identity in line with whether a session
 * exists.
 */
using Mivatro.Application;
using Mivatro.Windows.Platform;

namespace Mivatro.Desktop;

internal sealed class BrowserAuthenticationService(IAuthenticationSessionService sessionService,
    AuthenticationLoginUriFactory loginUriFactory,
    ISystemBrowserLauncher browserLauncher,
    Func<CancellationToken, Task<AuthenticationLoginContext>> loginContextProvider,
    IAnalyticsClient analyticsClient,
    ILocalDiagnostics? localDiagnostics = null) : IAuthenticationService, IAuthenticationCallbackHandler, IDisposable
{
    /// <summary>
    /// These codes are returned in AuthenticationResult.Failure: the first when the browser
    /// launcher returns false or throws, the second when building the login context or URI fails or
    /// a callback session cannot be stored, the third when a newer login, a sign-out or Dispose
    /// replaces the pending one.
    /// </summary>
    internal const string UnableToOpenSignInErrorCode = "unable_to_open_sign_in";
    internal const string GenericErrorCode = "login_failed";
    internal const string SupersededErrorCode = "superseded";

    private readonly IAuthenticationSessionService _sessionService = sessionService
        ?? throw new ArgumentNullException(nameof(sessionService));
    private readonly AuthenticationLoginUriFactory _loginUriFactory = loginUriFactory
        ?? throw new ArgumentNullException(nameof(loginUriFactory));
    private readonly ISystemBrowserLauncher _browserLauncher = browserLauncher
        ?? throw new ArgumentNullException(nameof(browserLauncher));
    private readonly Func<CancellationToken, Task<AuthenticationLoginContext>> _loginContextProvider = loginContextProvider
        ?? throw new ArgumentNullException(nameof(loginContextProvider));
    private readonly IAnalyticsClient _analyticsClient = analyticsClient ?? throw new ArgumentNullException(nameof(analyticsClient));
    /// <summary>
    /// Falls back to NullLocalDiagnostics.Instance, so this field is never null and later calls
    /// need no checks.
    /// </summary>
    private readonly ILocalDiagnostics _localDiagnostics = localDiagnostics ?? NullLocalDiagnostics.Instance;
    /// <summary>
    /// Guards _activeOperation and _phase. It is held only for short synchronous sections and never
    /// across an await, which C# does not allow inside a lock.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Allows one HandleAsync at a time, including across its awaits, which a lock cannot span.
    /// </summary>
    private readonly SemaphoreSlim _callbackGate = new(1, 1);
    /// <summary>
    /// The login whose caller is still waiting; null when none is pending. A newer login replaces
    /// it.
    /// </summary>
    private LoginOperation? _activeOperation;
    private BrowserAuthenticationPhase _phase = BrowserAuthenticationPhase.Idle;
    private bool _disposed;

    internal BrowserAuthenticationPhase Phase
    {
        get
        {
            lock (_stateLock)
            {
                return _phase;
            }
        }
    }

    /// <summary>
    /// Null when no login is pending.
    /// </summary>
    internal AuthenticationProvider? ActiveProvider
    {
        get
        {
            lock (_stateLock)
            {
                return _activeOperation?.Provider;
            }
        }
    }

    /// <summary>
    /// Uses the in-memory session and calls LoadAsync only when there is none. With no session, a
    /// stale analytics identity is dropped; with one, the user is identified. Any exception,
    /// cancellation included, is recorded in both diagnostics and analytics and then rethrown.
    /// </summary>
    public async Task<AuthenticationSession?> GetCurrentSessionAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        using var operation = new LocalDiagnosticOperation(_localDiagnostics, DiagnosticFeature.Authentication, DiagnosticStage.Application);
        var telemetry = AnalyticsTelemetry.Begin(_analyticsClient, null, AnalyticsProperties.Strings(("entrypoint", "startup")));
        try
        {
            var session = _sessionService.CurrentSession ?? await _sessionService.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (session is null)
            {
                ResetLostAnalyticsIdentity();
            }

            if (session is not null)
            {
                _analyticsClient.Identify(session.User.Id);
            }

            telemetry.Finish(
                "mivatro.auth.session_restored",
                session is null ? "no_session" : "authenticated");
            operation.Finish(
                session is null ? DiagnosticKind.Suppressed : DiagnosticKind.Success,
                session is null ? DiagnosticReason.NoSession : DiagnosticReason.None);
            return session;
        }
        catch (Exception ex)
        {
            operation.Fail(ex);
            telemetry.Finish(
                "mivatro.auth.session_restored",
                "failed",
                AnalyticsTelemetry.Failure(null, stage: "session"));
            throw;
        }
    }

    /// <summary>
    /// The returned task completes when HandleAsync accepts a callback, when the login fails, or
    /// when something supersedes it. Cancelling cancellationToken throws
    /// OperationCanceledException; the operation is cleared only if it is still the active one.
    /// </summary>
    public async Task<AuthenticationResult> AuthenticateInBrowserAsync(
        AuthenticationProvider provider,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // Drops an identity left from a lost session before the new login's events are captured.
        ResetLostAnalyticsIdentity();
        var operation = new LoginOperation(
            provider,
            AnalyticsTelemetry.Begin(
                _analyticsClient,
                startedEvent: null,
                properties: AnalyticsProperties.Strings(("provider", ProviderName(provider)), ("entrypoint", "interactive"))),
            new LocalDiagnosticOperation(
                _localDiagnostics,
                DiagnosticFeature.Authentication,
                DiagnosticStage.Unknown,
                action: DiagnosticAction.Login));
        operation.Local.Record(DiagnosticStage.BrowserControl, DiagnosticKind.Attempt);
        // The new operation is swapped in under the lock; the replaced one is finished afterwards,
        // outside it.
        LoginOperation? previous;
        lock (_stateLock)
        {
            previous = _activeOperation;
            _activeOperation = operation;
            _phase = BrowserAuthenticationPhase.OpeningBrowser;
        }

        // The replaced login's caller gets the superseded failure. TrySetResult has no effect if
        // that login had already completed.
        previous?.Completion.TrySetResult(AuthenticationResult.Failure(SupersededErrorCode));
        previous?.CompleteBrowserDiagnostic(DiagnosticKind.Cancellation, DiagnosticReason.Superseded);
        previous?.Local.Finish(DiagnosticKind.Cancellation, DiagnosticReason.Superseded);
        previous?.Analytics.Finish(
            "mivatro.auth.cancelled",
            "cancelled",
            AnalyticsProperties.Strings(("reason_code", SupersededErrorCode)));
        operation.Analytics.Capture("mivatro.auth.started");

        AuthenticationLoginAttempt attempt;
        try
        {
            // If the context provider or URI factory throws anything other than cancellation, the
            // caller receives a failure result instead of an exception. If this operation was
            // superseded meanwhile, FailOperation leaves its result alone, and the await at 142
            // returns the superseded result that was already set.
            var loginContext = await _loginContextProvider(cancellationToken).ConfigureAwait(false);
            attempt = _loginUriFactory.Create(provider, loginContext);
        }
        catch (OperationCanceledException)
        {
            ClearOperation(operation);
            throw;
        }
        catch
        {
            FailOperation(operation, BrowserAuthenticationPhase.FailedGeneric, GenericErrorCode);
            return await operation.Completion.Task.ConfigureAwait(false);
        }

        // A newer login, a sign-out or Dispose may have replaced this operation while the context
        // was awaited. In that case the browser is not opened. The browser is launched inside the
        // lock, so no replacement can slip in between the check and the phase change.
        var shouldAwaitActiveOperation = false;
        lock (_stateLock)
        {
            if (!ReferenceEquals(_activeOperation, operation))
            {
                shouldAwaitActiveOperation = true;
            }
            else if (TryOpenBrowser(attempt.BrowserUri))
            {
                operation.CompleteBrowserDiagnostic(DiagnosticKind.Attempt);
                _phase = BrowserAuthenticationPhase.WaitingForCallback;
            }
            else
            {
                // After a launch failure the operation is removed and its result is set here, so
                // the WaitAsync at 178 returns that failure at once.
                operation.CompleteBrowserDiagnostic(DiagnosticKind.Failure, DiagnosticReason.LaunchFailed);
                operation.Local.Finish(DiagnosticKind.Failure, DiagnosticReason.LaunchFailed);
                _phase = BrowserAuthenticationPhase.FailedUnableToOpenSignIn;
                _activeOperation = null;
                operation.Completion.TrySetResult(AuthenticationResult.Failure(UnableToOpenSignInErrorCode));
                operation.Analytics.Finish(
                    "mivatro.auth.failed",
                    "failed",
                    AnalyticsTelemetry.Failure(UnableToOpenSignInErrorCode, "browser"));
            }
        }

        // The result was already set by whatever replaced this operation, so no cancellation token
        // is needed.
        if (shouldAwaitActiveOperation)
        {
            return await operation.Completion.Task.ConfigureAwait(false);
        }

        try
        {
            // WaitAsync only stops this caller from waiting. A callback that arrives later finds
            // no active operation and is handled as a standalone callback in HandleAsync.
            return await operation.Completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            ClearOperation(operation);
            throw;
        }
    }

    /// <summary>
    /// Returns true only when the callback's session is stored and the state it was checked against
    /// is still current. A login does not have to be pending: with no active operation, the session
    /// is stored on its own under the protocol_callback entrypoint.
    /// </summary>
    public async Task<bool> HandleAsync(AuthenticationCallback callback, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(callback);
        ThrowIfDisposed();

        await _callbackGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            LoginOperation? operation;
            lock (_stateLock)
            {
                // A callback for a different provider than the pending login, or a second one
                // while that login already has a callback, is rejected as stale. Neither is
                // stored.
                if (_activeOperation is not null
                    && (_activeOperation.Provider != callback.Provider || _activeOperation.IsProcessingCallback))
                {
                    using var stale = new LocalDiagnosticOperation(
                        _localDiagnostics,
                        DiagnosticFeature.Authentication,
                        DiagnosticStage.CallbackValidation,
                        _activeOperation.Local.Context.OperationId);
                    stale.Finish(DiagnosticKind.Rejected, DiagnosticReason.StaleOperation);
                    return false;
                }

                // With no login pending, a callback carrying the same access token as the current
                // session is treated as a repeat and ignored.
                if (_activeOperation is null
                    && string.Equals(_sessionService.CurrentSession?.AccessToken, callback.Session.AccessToken, StringComparison.Ordinal))
                {
                    using var duplicate = new LocalDiagnosticOperation(
                        _localDiagnostics,
                        DiagnosticFeature.Authentication,
                        DiagnosticStage.CallbackValidation);
                    duplicate.Finish(DiagnosticKind.Rejected, DiagnosticReason.DuplicateCallback);
                    return false;
                }

                operation = _activeOperation;
                if (operation is not null)
                {
                    // Set under the lock and never reset, so any later callback is rejected as
                    // stale while this operation stays active.
                    operation.IsProcessingCallback = true;
                }
            }

            // For a standalone callback, fresh diagnostics and analytics contexts are created, so
            // its outcome is still recorded.
            var callbackLocal = operation?.Local ?? new LocalDiagnosticOperation(
                _localDiagnostics,
                DiagnosticFeature.Authentication,
                DiagnosticStage.Unknown,
                action: DiagnosticAction.Login);
            callbackLocal.Record(DiagnosticStage.CallbackValidation, DiagnosticKind.Attempt);
            callbackLocal.Record(DiagnosticStage.CallbackHandling, DiagnosticKind.Attempt);
            var callbackAnalytics = operation?.Analytics ?? AnalyticsTelemetry.Begin(
                _analyticsClient,
                startedEvent: null,
                properties: AnalyticsProperties.Strings(("provider", ProviderName(callback.Provider)), ("entrypoint", "protocol_callback")));
            try
            {
                // The session is stored before the check at 288. That check must come after the
                // await, because a sign-out or a new login may replace the operation while
                // UpdateAsync runs.
                await _sessionService.UpdateAsync(callback.Session, cancellationToken).ConfigureAwait(false);
                callbackLocal.Record(DiagnosticStage.CallbackHandling, DiagnosticKind.Success);
            }
            catch (OperationCanceledException)
            {
                callbackLocal.Record(DiagnosticStage.CallbackHandling, DiagnosticKind.Cancellation, DiagnosticReason.UserCancelled);
                callbackLocal.Record(DiagnosticStage.CallbackValidation, DiagnosticKind.Cancellation, DiagnosticReason.UserCancelled);
                callbackLocal.Finish(DiagnosticKind.Cancellation, DiagnosticReason.UserCancelled);
                callbackAnalytics.Finish(
                    "mivatro.auth.cancelled",
                    "cancelled",
                    AnalyticsProperties.Strings(("reason_code", "user_cancelled")));
                if (operation is not null)
                {
                    ClearOperation(operation);
                    operation.Completion.TrySetResult(AuthenticationResult.Failure(GenericErrorCode));
                }
                throw;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                callbackLocal.Record(DiagnosticStage.CallbackHandling, DiagnosticKind.Failure, DiagnosticReasons.FromException(ex));
                callbackLocal.Record(DiagnosticStage.CallbackValidation, DiagnosticKind.Failure, DiagnosticReasons.FromException(ex));
                callbackLocal.Fail(ex);
                callbackAnalytics.Finish(
                    "mivatro.auth.failed",
                    "failed",
                    AnalyticsTelemetry.Failure(null, stage: "callback"));

                // The phase becomes FailedGeneric only if nothing changed during the update: there
                // was and still is no pending login, or the same operation is still active. A
                // newer login keeps its own phase. The caller gets false rather than an exception.
                lock (_stateLock)
                {
                    if ((operation is null && _activeOperation is null)
                        || (operation is not null && ReferenceEquals(_activeOperation, operation)))
                    {
                        if (operation is not null)
                        {
                            _activeOperation = null;
                        }

                        _phase = BrowserAuthenticationPhase.FailedGeneric;
                        operation?.Completion.TrySetResult(AuthenticationResult.Failure(GenericErrorCode));
                    }
                }

                return false;
            }

            // Success is committed under the same condition as the failure path. For example, if a
            // standalone callback is running and a browser login starts meanwhile, the condition
            // is false and the session is undone below.
            lock (_stateLock)
            {
                if ((operation is null && _activeOperation is null)
                    || (operation is not null && ReferenceEquals(_activeOperation, operation)))
                {
                    if (operation is not null)
                    {
                        _activeOperation = null;
                    }

                    _phase = BrowserAuthenticationPhase.Authenticated;
                    callbackLocal.Record(DiagnosticStage.CallbackValidation, DiagnosticKind.Success);
                    callbackLocal.Finish(DiagnosticKind.Success);
                    callbackAnalytics.Finish("mivatro.auth.succeeded", "success");
                    _analyticsClient.Identify(callback.Session.User.Id);
                    operation?.Completion.TrySetResult(AuthenticationResult.Success(callback.Session));
                    return true;
                }
            }

            // The operation was replaced during the update, so the session just stored is cleared
            // locally. CancellationToken.None lets the cleanup run even if the caller has
            // cancelled. Cleanup failures are ignored and the result stays false.
            try
            {
                await _sessionService.ClearLocalAsync(callback.Session.User.Id, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception cleanupException) when (cleanupException is not OperationCanceledException)
            {
            }

            callbackLocal.Record(DiagnosticStage.CallbackValidation, DiagnosticKind.Cancellation, DiagnosticReason.Superseded);
            callbackLocal.Finish(DiagnosticKind.Cancellation, DiagnosticReason.Superseded);

            return false;
        }
        finally
        {
            // Runs for every return and throw that follows a successful wait on the gate.
            _callbackGate.Release();
        }
    }

    /// <summary>
    /// Any pending login is completed as superseded and the phase returns to Idle before the
    /// session is signed out, so a waiting AuthenticateInBrowserAsync returns. If sign-out fails, a
    /// session that is already gone still resets analytics. A session that remains is re-identified
    /// if analytics lost its identity. The exception is then rethrown.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        using var operation = new LocalDiagnosticOperation(_localDiagnostics, DiagnosticFeature.Authentication, DiagnosticStage.Application);
        var telemetry = AnalyticsTelemetry.Begin(_analyticsClient, "mivatro.auth.logout");
        ResetAuthenticationState();
        try
        {
            await _sessionService.SignOutAsync(null, cancellationToken).ConfigureAwait(false);
            ResetAfterAccountLoss();
            telemetry.Finish("mivatro.auth.logout_finished", "success");
            operation.Finish(DiagnosticKind.Success);
        }
        catch (Exception ex)
        {
            operation.Fail(ex);
            telemetry.Finish(
                "mivatro.auth.logout_finished",
                cancellationToken.IsCancellationRequested ? "cancelled" : "failed",
                AnalyticsTelemetry.Failure(null, stage: "logout"));
            if (_sessionService.CurrentSession is null)
            {
                ResetAfterAccountLoss();
            }
            else if (_analyticsClient is IAnalyticsContextSource source && !source.Snapshot().Identity.IsIdentified)
            {
                _analyticsClient.Identify(_sessionService.CurrentSession.User.Id);
            }
            throw;
        }
    }

    /// <summary>
    /// A launcher exception becomes false, so it takes the same launch-failure path as an explicit
    /// false.
    /// </summary>
    private bool TryOpenBrowser(Uri uri)
    {
        try
        {
            return _browserLauncher.Open(uri);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Acts only when no session is in memory and the client exposes an identified snapshot.
    /// Clients without IAnalyticsContextSource are left untouched.
    /// </summary>
    private void ResetLostAnalyticsIdentity()
    {
        if (_sessionService.CurrentSession is null && _analyticsClient is IAnalyticsContextSource source)
        {
            var context = source.Snapshot();
            if (context.Identity.IsIdentified)
            {
                _analyticsClient.Reset();
            }
        }
    }

    /// <summary>
    /// Calls exactly one of the two: AccountChanged(null) when the client supports account
    /// lifecycle, otherwise Reset.
    /// </summary>
    private void ResetAfterAccountLoss()
    {
        if (_analyticsClient is IAnalyticsAccountLifecycle lifecycle)
        {
            lifecycle.AccountChanged(null);
            return;
        }

        _analyticsClient.Reset();
    }

    /// <summary>
    /// Repeat calls do nothing. A pending login is completed as superseded before the gate is
    /// disposed. After disposal, public methods throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        ResetAuthenticationState();
        _callbackGate.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// Detaches the operation under the lock and finishes it outside the lock.
    /// </summary>
    private void ResetAuthenticationState()
    {
        LoginOperation? operation;
        lock (_stateLock)
        {
            operation = _activeOperation;
            _activeOperation = null;
            _phase = BrowserAuthenticationPhase.Idle;
        }

        operation?.Completion.TrySetResult(AuthenticationResult.Failure(SupersededErrorCode));
        operation?.CompleteBrowserDiagnostic(DiagnosticKind.Cancellation, DiagnosticReason.Superseded);
        operation?.Local.Finish(DiagnosticKind.Cancellation, DiagnosticReason.Superseded);
        operation?.Analytics.Finish(
            "mivatro.auth.cancelled",
            "cancelled",
            AnalyticsProperties.Strings(("reason_code", SupersededErrorCode)));
    }

    /// <summary>
    /// Records the cancellation every time but changes state only if this operation is still
    /// active. It never sets Completion: the caller either throws or sets the result itself.
    /// </summary>
    private void ClearOperation(LoginOperation operation)
    {
        operation.CompleteBrowserDiagnostic(DiagnosticKind.Cancellation, DiagnosticReason.UserCancelled);
        operation.Local.Finish(DiagnosticKind.Cancellation, DiagnosticReason.UserCancelled);
        operation.Analytics.Finish(
            "mivatro.auth.cancelled",
            "cancelled",
            AnalyticsProperties.Strings(("reason_code", "user_cancelled")));
        lock (_stateLock)
        {
            if (ReferenceEquals(_activeOperation, operation))
            {
                _activeOperation = null;
                _phase = BrowserAuthenticationPhase.Idle;
            }
        }
    }

    /// <summary>
    /// The result is set only while the operation is still active. Otherwise whatever superseded it
    /// has already set the superseded failure.
    /// </summary>
    private void FailOperation(LoginOperation operation, BrowserAuthenticationPhase phase, string errorCode)
    {
        operation.CompleteBrowserDiagnostic(DiagnosticKind.Failure, DiagnosticReason.RequestFailed);
        operation.Local.Finish(DiagnosticKind.Failure, DiagnosticReason.RequestFailed);
        operation.Analytics.Finish(
            "mivatro.auth.failed",
            "failed",
            AnalyticsTelemetry.Failure(errorCode, "login_context"));
        lock (_stateLock)
        {
            if (ReferenceEquals(_activeOperation, operation))
            {
                _activeOperation = null;
                _phase = phase;
                operation.Completion.TrySetResult(AuthenticationResult.Failure(errorCode));
            }
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Maps the provider to its analytics value. An unknown value throws
    /// ArgumentOutOfRangeException, which in AuthenticateInBrowserAsync happens before any state
    /// changes.
    /// </summary>
    private static string ProviderName(AuthenticationProvider provider) => provider switch
    {
        AuthenticationProvider.Google => "google",
        AuthenticationProvider.Apple => "apple",
        AuthenticationProvider.Email => "email",
        _ => throw new ArgumentOutOfRangeException(nameof(provider))
    };

    /// <summary>
    /// One login attempt: it pairs the provider with its diagnostics, its analytics context and the
    /// completion source the caller awaits.
    /// </summary>
    private sealed class LoginOperation(AuthenticationProvider provider, AnalyticsOperationContext analytics, LocalDiagnosticOperation local)
    {
        /// <summary>
        /// Stays 0 until the browser-control stage is recorded, then becomes 1.
        /// </summary>
        private int _browserDiagnosticFinished;

        public LocalDiagnosticOperation Local { get; } = local;

        internal void CompleteBrowserDiagnostic(DiagnosticKind kind, DiagnosticReason reason = DiagnosticReason.None)
        {
            // Interlocked.Exchange lets only the first caller record. For example, after the
            // successful launch at 154, a later supersede at 120 adds nothing for this stage.
            if (Interlocked.Exchange(ref _browserDiagnosticFinished, 1) == 0)
            {
                Local.Record(DiagnosticStage.BrowserControl, kind, reason);
            }
        }

        public AnalyticsOperationContext Analytics { get; } = analytics;
        public AuthenticationProvider Provider { get; } = provider;
        /// <summary>
        /// Several TrySetResult calls run while _stateLock is held, so awaiting code resumes
        /// asynchronously rather than inline.
        /// </summary>
        public TaskCompletionSource<AuthenticationResult> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Read and written only under _stateLock.
        /// </summary>
        public bool IsProcessingCallback { get; set; }
    }
}
