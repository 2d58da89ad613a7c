/*
 * Opens a transcription WebSocket for one request and returns either a wrapped session or a
 * protocol failure. ConnectAsync fills in any missing ids, fetches an access token for the
 * request's account binding, and builds the ws/wss endpoint. It then connects through
 * ConnectWithPolicyAsync, which retries timed-out or transient pre-open failures up to the
 * policy's attempt count. A socket whose negotiated subprotocol does not match exactly is aborted.
 * Otherwise it is wrapped in a session that receives request context only when the request is
 * vocal and the upload policy allows the base URI.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using Mivatro.Application;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Infrastructure;

/// <summary>
/// Opens bound protocol-v1 WebSockets.
/// </summary>
public sealed class TranscriptionV1WebSocketClient : ITranscriptionConnectionFactory
{
    private readonly IAuthenticationSessionService _authentication;
    private readonly Uri _apiBaseUri;
    /// <summary>
    /// Called once per ConnectAsync, and its result is passed to the connector as the accept
    /// language.
    /// </summary>
    private readonly Func<string> _acceptLanguageProvider;
    private readonly ITranscriptionV1WebSocketConnector _connector;
    private readonly TranscriptionV1ConnectionPolicy _connectionPolicy;
    private readonly TimeProvider _timeProvider;
    private readonly ILocalDiagnostics _localDiagnostics;
    /// <summary>
    /// Decides, per base URI, whether request context may be attached to the session; defaults to
    /// Unconfirmed when none is given.
    /// </summary>
    private readonly ContextUploadPolicy _contextUploadPolicy;

    /// <summary>
    /// Uses the default connector, the Production policy and the system clock.
    /// </summary>
    public TranscriptionV1WebSocketClient(
        IAuthenticationSessionService authentication,
        Uri apiBaseUri,
        Func<string> acceptLanguageProvider,
        ILocalDiagnostics? localDiagnostics = null,
        ContextUploadPolicy? contextUploadPolicy = null)
        : this(
            authentication,
            apiBaseUri,
            acceptLanguageProvider,
            new ClientTranscriptionV1WebSocketConnector(),
            TranscriptionV1ConnectionPolicy.Production,
            TimeProvider.System,
            localDiagnostics: localDiagnostics,
            contextUploadPolicy: contextUploadPolicy)
    {
    }

    /// <summary>
    /// Lets the connector, policy and clock be substituted while applying the same defaults and
    /// policy checks as the public constructor.
    /// </summary>
    internal TranscriptionV1WebSocketClient(
        IAuthenticationSessionService authentication,
        Uri apiBaseUri,
        Func<string> acceptLanguageProvider,
        ITranscriptionV1WebSocketConnector connector,
        TranscriptionV1ConnectionPolicy? connectionPolicy = null,
        TimeProvider? timeProvider = null,
        ILocalDiagnostics? localDiagnostics = null,
        ContextUploadPolicy? contextUploadPolicy = null)
    {
        _authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
        _apiBaseUri = apiBaseUri ?? throw new ArgumentNullException(nameof(apiBaseUri));
        _acceptLanguageProvider = acceptLanguageProvider ?? throw new ArgumentNullException(nameof(acceptLanguageProvider));
        _connector = connector ?? throw new ArgumentNullException(nameof(connector));
        _connectionPolicy = connectionPolicy ?? TranscriptionV1ConnectionPolicy.Production;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _localDiagnostics = localDiagnostics ?? NullLocalDiagnostics.Instance;
        _contextUploadPolicy = contextUploadPolicy ?? ContextUploadPolicy.Unconfirmed;

        // Rejected here so every attempt gets a positive timeout and the retry loop runs at least
        // once; with zero attempts the loop would be skipped and end in the
        // InvalidOperationException after it.
        if (_connectionPolicy.AttemptTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(connectionPolicy));
        if (_connectionPolicy.MaxAttempts <= 0)
            throw new ArgumentOutOfRangeException(nameof(connectionPolicy));
    }

    public async Task<TranscriptionConnectionOpenResult> ConnectAsync(
        TranscriptionConnectionRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Captured before defaulting, so the session gets the caller's value, possibly null,
        // rather than the GUID generated below.
        var finishRequestId = request.FinishRequestId;
        // Each id the caller left null becomes a fresh GUID in hyphenated "D" form; the `with`
        // copy leaves the caller's request unchanged.
        var connectRequest = request with
        {
            SessionId = request.SessionId ?? Guid.NewGuid().ToString("D"),
            FinishRequestId = request.FinishRequestId ?? Guid.NewGuid().ToString("D"),
            UpgradeRequestId = request.UpgradeRequestId ?? Guid.NewGuid().ToString("D")
        };
        var accountBinding = connectRequest.Identity.AccountBinding;
        // Cancels when either the caller's token or the account binding's lifetime fires; it is
        // disposed when this method returns, so it only governs the token fetch and the connect.
        using var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            accountBinding.LifetimeCancellation);
        var token = await _authentication
            .GetCurrentAccessTokenAsync(accountBinding, operationCancellation.Token)
            .ConfigureAwait(false);
        // SessionId is non-null after the defaulting above and becomes the session_id query value.
        var endpoint = BuildEndpoint(_apiBaseUri, connectRequest.Language, connectRequest.SessionId!);
        var acceptLanguage = _acceptLanguageProvider();
        WebSocket rawWebSocket;
        try
        {
            rawWebSocket = await ConnectWithPolicyAsync(
                    endpoint,
                    token,
                    acceptLanguage,
                    connectRequest.UpgradeRequestId,
                    new VoiceLanguagePreferenceSnapshot(
                        connectRequest.Language,
                        connectRequest.RewriteAcceptLanguage,
                        connectRequest.RewriteSourceLanguage,
                        connectRequest.RewriteTargetLanguage),
                    connectRequest.UseUnboundedConnectionAttemptTimeout,
                    operationCancellation.Token,
                    new DiagnosticContext(
                        connectRequest.Identity.AttemptId.Value,
                        OwnerGeneration: connectRequest.Identity.OwnerGeneration,
                        Generation: connectRequest.ConnectionGeneration),
                    connectRequest.LocalDiagnosticFeature)
                .ConfigureAwait(false);
        }
        catch (TranscriptionV1WebSocketConnectException exception) when (exception.AutoRewriteNegotiationFailed)
        {
            // A failed auto-rewrite negotiation maps to the same protocol failure as a subprotocol
            // mismatch; every other connect exception propagates to the caller.
            return ProtocolFailure();
        }

        // Ordinal comparison, so a server that accepted the upgrade without this exact subprotocol
        // is treated as incompatible.
        if (!string.Equals(
                rawWebSocket.SubProtocol,
                "mivatro.transcription.auto-rewrite.v1",
                StringComparison.Ordinal))
        {
            // The raw socket is aborted and disposed here because it is never handed to a session
            // that would own it.
            using (rawWebSocket)
                rawWebSocket.Abort();
            return ProtocolFailure();
        }

        // The session gets the account lifetime token rather than the linked source, which is
        // disposed on return. Context is forwarded only for vocal requests whose base URI the
        // upload policy allows, and is null otherwise.
        var webSocket = new TranscriptionV1WebSocketSession(
            rawWebSocket,
            accountBinding.LifetimeCancellation,
            TranscriptionV1ProtocolLimits.Default,
            identity: connectRequest.Identity,
            connectionGeneration: connectRequest.ConnectionGeneration,
            finishRequestId: finishRequestId,
            sessionId: connectRequest.SessionId,
            upgradeRequestId: connectRequest.UpgradeRequestId,
            context: connectRequest.Source == TranscriptionRequestSource.Vocal
                && _contextUploadPolicy.Allows(_apiBaseUri)
                    ? connectRequest.Context
                    : null,
            timeProvider: _timeProvider,
            diagnostics: _localDiagnostics);
        // Records why supplied context was withheld, distinguishing an invalid policy
        // configuration from missing confirmation; context dropped only because the source is not
        // vocal is not recorded.
        if (connectRequest.Context is not null && !_contextUploadPolicy.Allows(_apiBaseUri))
        {
            ContextDiagnostics.RecordContent(
                _localDiagnostics,
                connectRequest.Identity,
                new ContextDiagnosticContent(ContextContentStage.Prompt),
                new ContextDiagnosticDetails(
                    Reason: _contextUploadPolicy.InvalidConfiguration
                        ? ContextReason.DiagnosticBoundaryViolation
                        : ContextReason.ConfirmationRequired),
                kind: DiagnosticKind.Integration,
                feature: DiagnosticFeature.Context);
        }
        return TranscriptionConnectionOpenResult.Success(webSocket);

        // Shared by both protocol-failure paths; it records a retryable-failure diagnostic and
        // returns a ProtocolError result without throwing.
        TranscriptionConnectionOpenResult ProtocolFailure()
        {
            _localDiagnostics.TryRecord(new LocalDiagnosticEvent(
                connectRequest.LocalDiagnosticFeature,
                DiagnosticStage.TransportOpen,
                DiagnosticKind.Integration,
                new DiagnosticContext(
                    connectRequest.Identity.AttemptId.Value,
                    OwnerGeneration: connectRequest.Identity.OwnerGeneration,
                    Generation: connectRequest.ConnectionGeneration),
                DiagnosticReason.InvalidResponse,
                Code: DiagnosticCode.ProtocolRetryableFailure));
            return TranscriptionConnectionOpenResult.Failed(TranscriptionConnectionFailureReason.ProtocolError);
        }
    }

    /// <summary>
    /// Each attempt has its own timeout unless the request asks for an unbounded one, while the
    /// operation token spans all attempts.
    /// </summary>
    private async Task<WebSocket> ConnectWithPolicyAsync(
        Uri endpoint,
        string accessToken,
        string acceptLanguage,
        string? requestId,
        VoiceLanguagePreferenceSnapshot rewrite,
        bool useUnboundedAttemptTimeout,
        CancellationToken operationCancellation,
        DiagnosticContext diagnosticContext,
        DiagnosticFeature diagnosticFeature)
    {
        for (var attempt = 1; attempt <= _connectionPolicy.MaxAttempts; attempt++)
        {
            operationCancellation.ThrowIfCancellationRequested();
            // With an unbounded timeout no timer exists, and the connect waits only on the
            // operation token.
            using var attemptTimeout = useUnboundedAttemptTimeout
                ? null
                : new CancellationTokenSource(_connectionPolicy.AttemptTimeout, _timeProvider);
            using var attemptCancellation = attemptTimeout is null
                ? null
                : CancellationTokenSource.CreateLinkedTokenSource(operationCancellation, attemptTimeout.Token);
            var connectCancellation = attemptCancellation?.Token ?? operationCancellation;
            try
            {
                _localDiagnostics.TryRecord(new LocalDiagnosticEvent(
                    diagnosticFeature,
                    DiagnosticStage.TransportConnect,
                    DiagnosticKind.Integration,
                    diagnosticContext,
                    DiagnosticReason.Started,
                    Count: attempt));
                return await _connector.ConnectAsync(
                    endpoint,
                    accessToken,
                    acceptLanguage,
                    requestId,
                    rewrite,
                    connectCancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (
                attemptTimeout?.IsCancellationRequested == true
                && !operationCancellation.IsCancellationRequested
                && attempt < _connectionPolicy.MaxAttempts)
            {
                // Retried only when this attempt's own timer fired, the operation itself is still
                // live and attempts remain; a timeout on the last attempt falls through to the
                // final catch and is rethrown.
                _localDiagnostics.TryRecord(new LocalDiagnosticEvent(
                    diagnosticFeature,
                    DiagnosticStage.TransportConnect,
                    DiagnosticKind.Integration,
                    diagnosticContext,
                    DiagnosticReason.Timeout,
                    Count: attempt));
            }
            catch (Exception exception)
                when (!operationCancellation.IsCancellationRequested
                    && attempt < _connectionPolicy.MaxAttempts
                    && IsRetryablePreOpenFailure(exception))
            {
                // Transient pre-open failures are retried immediately, with no delay between
                // attempts.
                _localDiagnostics.TryRecord(new LocalDiagnosticEvent(
                    diagnosticFeature,
                    DiagnosticStage.TransportConnect,
                    DiagnosticKind.Integration,
                    diagnosticContext,
                    DiagnosticReason.RetryablePreOpenFailure,
                    Count: attempt));
            }
            catch (Exception exception)
            {
                // Handles everything not retried, including any failure on the last attempt; it is
                // recorded under TransportOpen and rethrown unchanged.
                _localDiagnostics.TryRecord(new LocalDiagnosticEvent(
                    diagnosticFeature,
                    DiagnosticStage.TransportOpen,
                    DiagnosticKind.Integration,
                    diagnosticContext,
                    DiagnosticReasons.FromException(exception),
                    Count: attempt));
                throw;
            }
        }

        // Not reached while MaxAttempts is at least one, because the last attempt always returns
        // or throws.
        throw new InvalidOperationException("The transcription connection policy exhausted unexpectedly.");
    }

    /// <summary>
    /// Classifies failures before a WebSocket exists. Handshake authority errors, local policy
    /// faults, and cancellation never remain in the retryable vocabulary.
    /// </summary>
    internal static bool IsRetryablePreOpenFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Walks the InnerException chain and decides by the first match; for example, a wrapper
        // around an HttpRequestException with status 401 yields false.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            // Any HTTP status means the server answered the handshake, so the failure is not
            // treated as transient.
            if (current is TranscriptionV1WebSocketConnectException
                {
                    HttpStatusCode: not null
                }
                or HttpRequestException
                {
                    StatusCode: not null
                })
            {
                return false;
            }

            // DNS and TLS setup failures are treated as transient.
            if (current is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError or HttpRequestError.SecureConnectionError })
                return true;

            if (current is System.Net.Sockets.SocketException socket && socket.SocketErrorCode is
                    // WSA network, connection, reset/abort, timeout, unreachable, host-down, and
                    // temporary/hard DNS result names without duplicating numeric constants.
                    System.Net.Sockets.SocketError.NetworkDown
                    or System.Net.Sockets.SocketError.NetworkUnreachable
                    or System.Net.Sockets.SocketError.NetworkReset
                    or System.Net.Sockets.SocketError.ConnectionAborted
                    or System.Net.Sockets.SocketError.ConnectionReset
                    or System.Net.Sockets.SocketError.NotConnected
                    or System.Net.Sockets.SocketError.TimedOut
                    or System.Net.Sockets.SocketError.ConnectionRefused
                    or System.Net.Sockets.SocketError.HostDown
                    or System.Net.Sockets.SocketError.HostUnreachable
                    or System.Net.Sockets.SocketError.HostNotFound
                    or System.Net.Sockets.SocketError.TryAgain)
                return true;
        }

        // No recognised transient cause anywhere in the chain, which includes cancellation, means
        // no retry.
        return false;
    }

    internal static Uri BuildEndpoint(Uri apiBaseUri, string language, string correlationId)
    {
        var endpoint = new Uri(apiBaseUri, "api/v1/transcription/ws");
        var builder = new UriBuilder(endpoint)
        {
            Scheme = endpoint.Scheme switch
            {
                "https" => "wss",
                "http" => "ws",
                "wss" => endpoint.Scheme,
                "ws" => endpoint.Scheme,
                _ => throw new ArgumentException("The API base URI must use HTTP or WebSocket.", nameof(apiBaseUri))
            }
        };
        // UriBuilder keeps the old port when the scheme changes, so an explicit 443 on ws becomes
        // 80 and an explicit 80 on wss becomes 443; other ports are kept.
        if (builder.Scheme is "ws" or "http" && builder.Port == 443)
            builder.Port = 80;
        else if (builder.Scheme is "wss" or "https" && builder.Port == 80)
            builder.Port = 443;
        // Replaces any query on the base URI; blank values are omitted, so an empty language gives
        // only session_id, and if both are blank the query is empty.
        var query = new List<string>(2);
        AddQueryValue(query, "language", language);
        AddQueryValue(query, "session_id", correlationId);
        builder.Query = string.Join('&', query);
        return builder.Uri;
    }

    /// <summary>
    /// Values are trimmed, then percent-escaped, so a language of " en " is sent as language=en.
    /// </summary>
    private static void AddQueryValue(List<string> query, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            query.Add($"{name}={Uri.EscapeDataString(value.Trim())}");
    }
}
