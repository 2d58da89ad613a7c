/*
 * Talks to the account backend's membership, billing and referral endpoints and turns their JSON
 * into application snapshots and operation results. Membership queries retry transient failures on
 * a fixed backoff and fall back to the per-account cache when every attempt fails. A successful
 * query saves the snapshot and stores it as the authoritative projection, which the synchronous
 * quota preflight reads under a lock. Redeem, upgrade and invite calls go through the shared
 * SendAsync, which checks the signed-in account, adds headers and turns transport and HTTP errors
 * into MembershipApiException; their outcomes are mapped to failure kinds and diagnostic reasons
 * rather than thrown. Checkout, portal and invite URLs are validated and passed to an injected
 * opener, with an optional copy callback when opening fails.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>
/// Only the HTTP client, authentication service, cache and language provider are required; the
/// other dependencies fall back to defaults in the field initializers below.
/// </summary>
public sealed class MembershipApiClient(
    HttpClient httpClient,
    IAuthenticationSessionService authentication,
    IMembershipSnapshotCache cache,
    Func<string> acceptLanguageProvider,
    Func<Uri, bool>? openExternal = null,
    Action<string>? copyExternal = null,
    TimeProvider? timeProvider = null,
    ILocalDiagnostics? localDiagnostics = null) : IMembershipService, IMembershipQuotaStateSource
{
    /// <summary>
    /// Web defaults give case-insensitive matching and reading of quoted numbers; the explicit
    /// snake_case JsonPropertyName attributes on the records below take precedence over its
    /// camelCase naming.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One entry per membership attempt, waited before that attempt: four attempts after 0, 1, 3
    /// and 8 seconds, so a query that keeps failing transiently spends at least 12 seconds in
    /// delays before it falls back. Adding an entry adds an attempt.
    /// </summary>
    private static readonly TimeSpan[] MembershipRetryDelays =
    [
        TimeSpan.Zero,
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(8)
    ];
    /// <summary>
    /// Required dependencies throw ArgumentNullException at construction rather than on first use.
    /// </summary>
    private readonly HttpClient _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    private readonly IAuthenticationSessionService _authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
    private readonly IMembershipSnapshotCache _cache = cache ?? throw new ArgumentNullException(nameof(cache));
    private readonly Func<string> _acceptLanguageProvider = acceptLanguageProvider ?? throw new ArgumentNullException(nameof(acceptLanguageProvider));
    /// <summary>
    /// With no opener supplied, every external link reports external_open_failed, because the
    /// default opener returns false.
    /// </summary>
    private readonly Func<Uri, bool> _openExternal = openExternal ?? (static _ => false);
    /// <summary>
    /// Null means no copy is attempted, so ExternalCopied stays false.
    /// </summary>
    private readonly Action<string>? _copyExternal = copyExternal;
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;
    private readonly ILocalDiagnostics _localDiagnostics = localDiagnostics ?? NullLocalDiagnostics.Instance;
    /// <summary>
    /// Latest fresh snapshot with the user and epoch it was fetched for. It is set only after a
    /// successful server fetch, never from the cache fallback, and is read by GetStateCore.
    /// </summary>
    private AuthoritativeProjection? _authoritativeProjection;
    /// <summary>
    /// Guards _authoritativeProjection, which is written at the end of async queries and read by
    /// the synchronous GetState.
    /// </summary>
    private readonly object _projectionLock = new();

    public Task<AccountMembershipSnapshot> GetAsync(CancellationToken cancellationToken) =>
        GetObservedAsync(cancellationToken);

    /// <summary>
    /// Wraps the core query in a diagnostic operation; parent lets RedeemCoreAsync nest its
    /// follow-up refresh under the redemption's operation id.
    /// </summary>
    private Task<AccountMembershipSnapshot> GetObservedAsync(
        CancellationToken cancellationToken,
        Guid? parent = null) =>
        LocalDiagnosticRunner.ObserveAsync(
            _localDiagnostics,
            DiagnosticFeature.Membership,
            DiagnosticStage.MembershipQuery,
            DiagnosticAction.Query,
            local => GetCoreAsync(local, cancellationToken),
            parent: parent);

    private async Task<AccountMembershipSnapshot> GetCoreAsync(
        LocalDiagnosticOperation local,
        CancellationToken cancellationToken)
    {
        // Resolved once up front: a missing session throws before the cache is touched, and every
        // later request and the projection are bound to this user and epoch.
        var account = GetAccount();
        // Loaded before any network attempt so it is ready as the fallback if every attempt fails
        // transiently; a null result means there is no fallback.
        var cached = await local.StepAsync(
            DiagnosticStage.MembershipCacheLoad,
            () => _cache.LoadAsync(account, cancellationToken)).ConfigureAwait(false);
        MembershipApiException? lastFailure = null;
        // One budget instance is shared by all attempts and handed to every authenticated send in
        // this query.
        var authenticationBudget = new AuthenticationRetryBudget();
        for (var attempt = 0; attempt < MembershipRetryDelays.Length; attempt++)
        {
            local.Record(stage: DiagnosticStage.RetryAttempt, kind: DiagnosticKind.Info, count: attempt + 1);
            // Polls every second until the OS reports a network, and only then applies the backoff
            // delay; both waits end with OperationCanceledException when the token is cancelled.
            await WaitForNetworkAsync(cancellationToken).ConfigureAwait(false);
            if (MembershipRetryDelays[attempt] > TimeSpan.Zero)
                await Task.Delay(MembershipRetryDelays[attempt], cancellationToken).ConfigureAwait(false);
            // Only a transient MembershipApiException is retried. Non-transient API errors,
            // session errors from the account checks and cancellation leave the loop at once and
            // skip the cache fallback.
            try
            {
                var snapshot = await local.StepAsync(
                    DiagnosticStage.MembershipHttp,
                    () => GetMembershipOnceAsync(account, cancellationToken, authenticationBudget))
                    .ConfigureAwait(false);
                local.Record(stage: DiagnosticStage.MembershipSnapshotChanged, kind: DiagnosticKind.Info, code: DiagnosticCode.MembershipSnapshotChanged);
                // A cache write that fails with an I/O, access or cryptographic error is ignored,
                // so a good server answer is still returned and projected; other exceptions from
                // SaveAsync propagate.
                try
                {
                    await local.StepAsync(
                        DiagnosticStage.MembershipCacheSave,
                        () => _cache.SaveAsync(account, snapshot, cancellationToken)).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
                {
                }
                // Tagged with the account's user id and epoch so GetStateCore can ignore it once
                // the bound account changes.
                lock (_projectionLock)
                {
                    _authoritativeProjection = new AuthoritativeProjection(account.UserId, account.AccountEpoch, snapshot);
                    local.Record(stage: DiagnosticStage.MembershipProjectionSet, kind: DiagnosticKind.Success);
                }
                return snapshot;
            }
            catch (MembershipApiException ex) when (ex.IsTransient)
            {
                // Kept so the final throw can surface the most recent transient error when there
                // is no cached snapshot.
                lastFailure = ex;
            }
        }
        // Reached only after every attempt failed transiently. The cached snapshot is returned
        // without touching the projection, so quota preflight keeps whatever the last fresh fetch
        // established.
        if (cached != null)
        {
            local.Record(
                stage: DiagnosticStage.MembershipSnapshotChanged,
                kind: DiagnosticKind.Info,
                code: DiagnosticCode.MembershipFallbackCache);
            local.Record(
                stage: DiagnosticStage.MembershipQuery,
                kind: DiagnosticKind.Fallback,
                reason: DiagnosticReason.RequestFailed);
            local.Record(stage: DiagnosticStage.MembershipProjectionSet, kind: DiagnosticKind.Skipped, reason: DiagnosticReason.FallbackUsed);
            return cached;
        }
        // With no cache entry, the last transient exception is thrown to the caller.
        throw lastFailure ?? new MembershipApiException(null, HttpStatusCode.ServiceUnavailable);
    }

    /// <summary>
    /// Unlike the other operations here, failures in this call are thrown to the caller rather than
    /// mapped into a result.
    /// </summary>
    public Task<IReadOnlyList<UpgradePlanOption>> GetUpgradePlansAsync(CancellationToken cancellationToken)
        => LocalDiagnosticRunner.RunAsync(
            _localDiagnostics,
            DiagnosticFeature.Membership,
            DiagnosticStage.MembershipHttp,
            () => GetUpgradePlansCoreAsync(cancellationToken),
            diagnosticAction: DiagnosticAction.Read);

    private async Task<IReadOnlyList<UpgradePlanOption>> GetUpgradePlansCoreAsync(CancellationToken cancellationToken)
    {
        // Passing no account sends the request directly, without the authenticated sender or the
        // account-binding check.
        using var response = await SendAsync(
            HttpMethod.Get,
            "api/v1/billing/subscriptions/stripe/prices",
            null,
            null,
            cancellationToken).ConfigureAwait(false);
        var result = await ReadRequiredAsync<StripePricesResponseDto>(response, cancellationToken)
            .ConfigureAwait(false);
        // A missing prices array is treated as empty. Only the two pro price codes with a
        // non-blank price id and a non-negative amount are kept; any other entries are dropped.
        var prices = (result.Prices ?? [])
            .Where(static price => price is not null)
            .Select(static price => price)
            .Where(static price => price.Code is "pro_monthly" or "pro_yearly"
                && !string.IsNullOrWhiteSpace(price.PlanPriceId)
                && price.UnitAmount >= 0)
            .ToList();
        // An empty filtered list becomes plan_not_available with 404 rather than an empty result.
        if (prices.Count == 0)
            throw new MembershipApiException("plan_not_available", HttpStatusCode.NotFound);
        // Each plan's savings are computed against the whole filtered list;
        // CalculateYearlySavingsPercent returns null for anything but the yearly price, so monthly
        // plans carry no percent.
        return [.. prices.Select(price => ToPlan(price, CalculateYearlySavingsPercent(price, prices)))];
    }

    /// <summary>
    /// The classifier turns the Operation part of the result into the kind and reason for the
    /// surrounding observation.
    /// </summary>
    public Task<MembershipRedemptionResult> RedeemAsync(string code, CancellationToken cancellationToken)
        => LocalDiagnosticRunner.ObserveAsync(
            _localDiagnostics, DiagnosticFeature.Membership, DiagnosticStage.MembershipRedeem,
            DiagnosticAction.Redeem,
            async local =>
            {
                var result = await RedeemCoreAsync(code, local, cancellationToken).ConfigureAwait(false);
                RecordResult(local, result.Operation);
                return result;
            },
            value => Classify(value.Operation));

    private async Task<MembershipRedemptionResult> RedeemCoreAsync(
        string code,
        LocalDiagnosticOperation local,
        CancellationToken cancellationToken)
    {
        // Null and whitespace-only codes are rejected locally with CodeFormatInvalid and no
        // request is sent; otherwise the trimmed code is sent.
        var normalized = code?.Trim() ?? string.Empty;
        if (normalized.Length == 0)
            return new MembershipRedemptionResult(MembershipOperationResult.Failed(MembershipFailure.CodeFormatInvalid), null);
        var account = GetAccount();
        // Declared outside the try so that a failure after the server returned a receipt still
        // reports its granted days and dates.
        RedeemReceiptDto? receipt = null;
        try
        {
            using var response = await SendAsync(
                HttpMethod.Post,
                "api/v1/redeem-codes/redeem",
                new RedeemRequestDto(normalized),
                account,
                cancellationToken).ConfigureAwait(false);
            var result = await ReadRequiredAsync<RedeemResponseDto>(response, cancellationToken).ConfigureAwait(false);
            receipt = result.Redemption ?? throw new MembershipApiException(
                "invalid_response", HttpStatusCode.OK);
            // Re-runs the full membership query, retries and cache fallback included, as a child
            // of this operation; a cached result is recorded as Rejected because the new
            // entitlement cannot be confirmed from it.
            var refreshed = await local.StepAsync(
                DiagnosticStage.MembershipQuery,
                () => GetObservedAsync(cancellationToken, local.Context.OperationId),
                value => value.IsCached
                    ? (DiagnosticKind.Rejected, DiagnosticReason.CachedSnapshotRetained)
                    : (DiagnosticKind.Success, DiagnosticReason.None)).ConfigureAwait(false);
            // A cached refresh gives Failed(Unknown) with no snapshot even though a receipt
            // arrived, so callers see the redemption details without a success; only a fresh
            // snapshot gives Success.
            return refreshed.IsCached
                ? new(MembershipOperationResult.Failed(MembershipFailure.Unknown), null) { GrantedDays = receipt.GrantedDays, MembershipExpiresAt = receipt.MembershipExpiresAt, RedeemedAt = receipt.RedeemedAt }
                : new(MembershipOperationResult.Success(), refreshed)
                {
                    GrantedDays = receipt.GrantedDays,
                    MembershipExpiresAt = receipt.MembershipExpiresAt,
                    RedeemedAt = receipt.RedeemedAt
                };
        }
        catch (MembershipApiException ex)
        {
            // Also catches a MembershipApiException thrown by the refresh when it has no cache to
            // fall back on; the receipt fields are then filled even though the result is a
            // failure. Session exceptions are not caught here.
            return new(MapFailure(ex.Code), null)
            {
                GrantedDays = receipt?.GrantedDays,
                MembershipExpiresAt = receipt?.MembershipExpiresAt,
                RedeemedAt = receipt?.RedeemedAt
            };
        }
    }

    public Task<MembershipOperationResult> BeginUpgradeAsync(string planId, CancellationToken cancellationToken)
        => LocalDiagnosticRunner.ObserveAsync(
            _localDiagnostics, DiagnosticFeature.Membership, DiagnosticStage.PaymentRequest,
            DiagnosticAction.Open,
            async local =>
            {
                var result = await BeginUpgradeCoreAsync(planId, local, cancellationToken).ConfigureAwait(false);
                RecordResult(local, result);
                return result;
            },
            Classify);

    private async Task<MembershipOperationResult> BeginUpgradeCoreAsync(
        string planId,
        LocalDiagnosticOperation local,
        CancellationToken cancellationToken)
    {
        // A blank plan id fails as PlanNotFound without a request; otherwise the trimmed id goes
        // into the checkout request.
        if (string.IsNullOrWhiteSpace(planId)) return MembershipOperationResult.Failed(MembershipFailure.PlanNotFound);
        var account = GetAccount();
        try
        {
            using var response = await SendAsync(
                HttpMethod.Post,
                "api/v1/billing/subscriptions/stripe/checkout-session",
                new CheckoutRequestDto(planId.Trim()),
                account,
                cancellationToken).ConfigureAwait(false);
            var result = await ReadRequiredAsync<CheckoutResponseDto>(response, cancellationToken).ConfigureAwait(false);
            // Success here means the opener accepted the checkout URL, not that any payment
            // completed.
            return OpenExternal(result.CheckoutUrl);
        }
        catch (MembershipApiException ex) when (ex.Code == "subscription_already_exists")
        {
            // An account that already has a subscription is sent to the billing portal instead,
            // and this switch is recorded as a fallback.
            local.Record(
                stage: DiagnosticStage.PaymentRequest,
                kind: DiagnosticKind.Fallback,
                reason: DiagnosticReason.FallbackUsed);
            try
            {
                // new() here is a plain object, serialized as {}, so the request carries an empty
                // JSON object as its body.
                using var response = await SendAsync(
                    HttpMethod.Post,
                    "api/v1/billing/subscriptions/stripe/portal-session",
                    new(),
                    account,
                    cancellationToken).ConfigureAwait(false);
                var result = await ReadRequiredAsync<PortalResponseDto>(response, cancellationToken).ConfigureAwait(false);
                return OpenExternal(result.PortalUrl);
            }
            catch (MembershipApiException fallbackEx)
            {
                // Errors from the portal request are mapped on their own; the earlier
                // subscription_already_exists code is not reported.
                return MapFailure(fallbackEx.Code);
            }
        }
        catch (MembershipApiException ex)
        {
            // Any other API error becomes a mapped failure that keeps the raw server code.
            return MapFailure(ex.Code);
        }
    }

    /// <summary>
    /// Recorded under the payment request stage, although it fetches the account's referral link.
    /// </summary>
    public Task<MembershipOperationResult> CreateInviteAsync(CancellationToken cancellationToken)
        => LocalDiagnosticRunner.ObserveAsync(
            _localDiagnostics, DiagnosticFeature.Membership, DiagnosticStage.PaymentRequest,
            DiagnosticAction.CreateInvite,
            async local =>
            {
                var result = await CreateInviteCoreAsync(cancellationToken).ConfigureAwait(false);
                RecordResult(local, result);
                return result;
            },
            Classify);

    private async Task<MembershipOperationResult> CreateInviteCoreAsync(CancellationToken cancellationToken)
    {
        var account = GetAccount();
        try
        {
            using var response = await SendAsync(
                HttpMethod.Get,
                "api/v1/referrals/me",
                null,
                account,
                cancellationToken).ConfigureAwait(false);
            var result = await ReadRequiredAsync<ReferralResponseDto>(response, cancellationToken).ConfigureAwait(false);
            // Rejects anything that is not an absolute http or https URL with invalid_response
            // before the opener is called.
            if (!Uri.TryCreate(result.InviteUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            {
                return MembershipOperationResult.Failed(MembershipFailure.Unknown) with
                {
                    ErrorCode = "invalid_response"
                };
            }
            // This is the only caller that sets copyOnFailure, so only an invite link is passed to
            // the copy callback when it cannot be opened.
            return OpenExternal(uri.AbsoluteUri, copyOnFailure: true);
        }
        catch (MembershipApiException ex)
        {
            return MapFailure(ex.Code);
        }
    }

    /// <summary>
    /// Synchronous and network-free: answers only from the stored projection and finishes the
    /// diagnostic as Success even for Unknown, with the reason showing the state. Exceptions such
    /// as a null account are recorded through Fail and rethrown.
    /// </summary>
    public MembershipQuotaPreflightState GetState(AuthenticationAccountBinding account)
    {
        using var local = new LocalDiagnosticOperation(
            _localDiagnostics, DiagnosticFeature.Membership,
            DiagnosticStage.MembershipQuotaState);
        try
        {
            var state = GetStateCore(account);
            local.Finish(
                DiagnosticKind.Success,
                state == MembershipQuotaPreflightState.Exhausted
                    ? DiagnosticReason.QuotaExhausted
                    : state == MembershipQuotaPreflightState.Unknown
                        ? DiagnosticReason.Unknown
                        : DiagnosticReason.None);
            return state;
        }
        catch (Exception ex)
        {
            local.Fail(ex);
            throw;
        }
    }

    /// <summary>
    /// Logs the failure kind and the reason half of Classify; a succeeded result logs reason None.
    /// </summary>
    private static void RecordResult(
        LocalDiagnosticOperation local,
        MembershipOperationResult result) =>
        local.Record(
            stage: DiagnosticStage.MembershipSnapshotChanged,
            kind: DiagnosticKind.Info,
            reason: Classify(result).Item2,
            membershipFailure: result.Failure);

    /// <summary>
    /// Any succeeded result is Success with no reason; every failure is Rejected with a reason.
    /// Quota exceeded and upgrade required share QuotaExhausted, and failure kinds not listed fall
    /// to RequestFailed.
    /// </summary>
    private static (DiagnosticKind Kind, DiagnosticReason Reason) Classify(
        MembershipOperationResult result)
    {
        if (result.Succeeded)
            return (DiagnosticKind.Success, DiagnosticReason.None);
        var reason = result.Failure switch
        {
            MembershipFailure.CodeFormatInvalid or MembershipFailure.CodeInvalid =>
                DiagnosticReason.CodeInvalid,
            MembershipFailure.CodeAlreadyUsed => DiagnosticReason.AlreadyUsed,
            MembershipFailure.CodeExpired => DiagnosticReason.CodeExpired,
            MembershipFailure.AccountUnavailable => DiagnosticReason.AuthenticationUnavailable,
            MembershipFailure.MembershipQuotaExceeded or
                MembershipFailure.MembershipUpgradeRequired =>
                DiagnosticReason.QuotaExhausted,
            MembershipFailure.TooManyRequests => DiagnosticReason.RateLimited,
            MembershipFailure.None or MembershipFailure.OperationAlreadyInProgress =>
                DiagnosticReason.Unknown,
            _ => DiagnosticReason.RequestFailed
        };
        return (DiagnosticKind.Rejected, reason);
    }

    private MembershipQuotaPreflightState GetStateCore(AuthenticationAccountBinding account)
    {
        ArgumentNullException.ThrowIfNull(account);
        lock (_projectionLock)
        {
            var projection = _authoritativeProjection;
            // A mismatch with the caller's user id (ordinal) or account epoch means the projection
            // belongs to another session, so the state is Unknown rather than that session's data.
            if (projection is null
                || !string.Equals(projection.UserId, account.UserId, StringComparison.Ordinal)
                || projection.AccountEpoch != account.AccountEpoch)
            {
                return MembershipQuotaPreflightState.Unknown;
            }
            // A snapshot without quota information gives Unknown, not NotExhausted.
            return projection.Snapshot.Quota?.IsExhausted switch
            {
                true => MembershipQuotaPreflightState.Exhausted,
                false => MembershipQuotaPreflightState.NotExhausted,
                null => MembershipQuotaPreflightState.Unknown
            };
        }
    }

    private async Task<AccountMembershipSnapshot> GetMembershipOnceAsync(
        AuthenticationAccountBinding account,
        CancellationToken cancellationToken,
        AuthenticationRetryBudget? authenticationBudget)
    {
        using var response = await SendAsync(
            HttpMethod.Get,
            "api/v1/membership",
            null,
            account,
            cancellationToken,
            authenticationBudget).ConfigureAwait(false);
        var result = await ReadRequiredAsync<MembershipResponseDto>(response, cancellationToken).ConfigureAwait(false);
        var membership = result.Membership ?? throw new MembershipApiException("invalid_response", HttpStatusCode.OK);
        // Rechecks the account after the body is read, so a sign-out or account switch during the
        // request throws AuthenticationSessionUnavailableException instead of attaching this data
        // to another session.
        EnsureCurrentAccount(account);
        var user = _authentication.CurrentSession?.User;
        // The session user may be null, giving an empty name; otherwise the name is preferred,
        // then the email, then empty.
        var name = user is null ? string.Empty : GetAccountDisplayName(user);
        var endsAt = membership.EndsAt;
        var quota = membership.Quota is null
            ? null
            : new MembershipQuotaSnapshot(
                membership.Quota.Unlimited,
                membership.Quota.LimitSeconds,
                membership.Quota.UsedSeconds,
                membership.Quota.RemainingSeconds,
                membership.Quota.WindowStart,
                membership.Quota.WindowEnd);
        // Usage is in whole minutes, and the limit is 0 both when there is no quota and when it is
        // unlimited; the full quota stays available on Quota. The end date is the UTC calendar
        // date of ends_at.
        return new AccountMembershipSnapshot(account.UserId, name, ParseTier(membership.Tier, membership.SourceKind),
            new MembershipUsage(ToDisplayMinutes(quota?.UsedSeconds ?? 0L),
                quota is null || quota.Unlimited ? 0 : ToDisplayMinutes(quota.LimitSeconds)),
            endsAt is null ? null : DateOnly.FromDateTime(endsAt.Value.UtcDateTime))
        {
            SourceKind = ParseSource(membership.SourceKind),
            SourceKindCode = membership.SourceKind,
            PlanCode = membership.PlanCode,
            EndsAt = endsAt,
            Quota = quota,
            Features = new MembershipFeaturesSnapshot(
                membership.Features?.RewriteStyles ?? [],
                membership.Features?.PrioritySupport == true,
                membership.Features?.EarlyAccess == true),
            Subscription = membership.Subscription is null ? null : new MembershipSubscriptionSnapshot(
                membership.Subscription.Provider ?? string.Empty,
                membership.Subscription.Status ?? string.Empty,
                membership.Subscription.CancelAtPeriodEnd,
                membership.Subscription.CurrentPeriodEnd)
        };
    }

    private static string GetAccountDisplayName(AuthenticatedUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        return !string.IsNullOrWhiteSpace(user.Name) ? user.Name
            : string.IsNullOrWhiteSpace(user.Email) ? string.Empty : user.Email;
    }

    /// <summary>
    /// The caller owns the returned response and must dispose it. On a non-success status the
    /// response is disposed here and a MembershipApiException carrying the server's error code and
    /// status is thrown.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string path,
        object? body,
        AuthenticationAccountBinding? account,
        CancellationToken cancellationToken,
        AuthenticationRetryBudget? authenticationBudget = null)
    {
        // Checked before sending, so a stale account binding fails with
        // AuthenticationSessionUnavailableException and no request goes out.
        if (account is not null) EnsureCurrentAccount(account);
        HttpResponseMessage response;
        try
        {
            if (account is not null)
            {
                // The authenticated path gets a factory rather than a built message, so
                // AuthenticatedHttpRequest can create a new message for each send it makes.
                response = await AuthenticatedHttpRequest.SendAsync(
                    _httpClient,
                    _authentication,
                    account,
                    RequestFactory,
                    cancellationToken,
                    budget: authenticationBudget
                ).ConfigureAwait(false);
            }
            else
            {
                // Anonymous requests are built and sent once, and the message is disposed after
                // the send.
                using var request = RequestFactory();
                response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (HttpRequestException ex)
        {
            // Transport failures become a MembershipApiException with no code and status
            // ServiceUnavailable.
            throw new MembershipApiException(null, HttpStatusCode.ServiceUnavailable, ex);
        }
        // Builds a fresh request on each call: JSON Accept, the provider's current
        // Accept-Language, a fixed platform header, and a JSON body only when one was given. Paths
        // are relative, so the HttpClient needs a BaseAddress.
        HttpRequestMessage RequestFactory()
        {
            var request = new HttpRequestMessage(method, path);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.TryAddWithoutValidation("Accept-Language", _acceptLanguageProvider());
            request.Headers.TryAddWithoutValidation("X-Client-Platform", "windows");
            if (body is not null) request.Content = JsonContent.Create(body, options: JsonOptions);
            return request;
        }
        if (!response.IsSuccessStatusCode)
        {
            // The error body is read before the response is disposed; a body that is not the
            // expected JSON gives a null code.
            var code = await ReadErrorCodeAsync(response, cancellationToken).ConfigureAwait(false);
            var status = response.StatusCode;
            response.Dispose();
            throw new MembershipApiException(code, status);
        }
        return response;
    }

    /// <summary>
    /// A JSON null body and malformed JSON both become invalid_response, tagged with the response's
    /// own status.
    /// </summary>
    private static async Task<T> ReadRequiredAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false)
                ?? throw new MembershipApiException("invalid_response", response.StatusCode);
        }
        catch (JsonException ex)
        {
            throw new MembershipApiException("invalid_response", response.StatusCode, ex);
        }
    }

    /// <summary>
    /// Extracts only the nested error code; a missing or malformed error body gives null, which
    /// MapFailure turns into Unknown.
    /// </summary>
    private static async Task<string?> ReadErrorCodeAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ApiErrorResponseDto>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            return error?.Error?.Code;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Has no upper bound: while the OS reports no network, this waits until connectivity returns
    /// or the token is cancelled.
    /// </summary>
    private static async Task WaitForNetworkAsync(CancellationToken cancellationToken)
    {
        while (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws AuthenticationSessionUnavailableException when no account is signed in; each
    /// account-bound operation starts here.
    /// </summary>
    private AuthenticationAccountBinding GetAccount() =>
        _authentication.CurrentAccount.AuthenticatedAccount
        ?? throw new AuthenticationSessionUnavailableException();

    /// <summary>
    /// Compares the user id ordinally and the account epoch; both must match the binding captured
    /// at the start of the operation.
    /// </summary>
    private void EnsureCurrentAccount(AuthenticationAccountBinding expected)
    {
        var current = _authentication.CurrentAccount.AuthenticatedAccount;
        if (current is null
            || !string.Equals(current.UserId, expected.UserId, StringComparison.Ordinal)
            || current.AccountEpoch != expected.AccountEpoch)
        {
            throw new AuthenticationSessionUnavailableException();
        }
    }

    /// <summary>
    /// Missing, relative or non-http(s) URLs give invalid_response without calling the opener. When
    /// the opener returns false, the result is Failed(Unknown) with external_open_failed and still
    /// carries the URI; a copy is tried only when copyOnFailure is set.
    /// </summary>
    private MembershipOperationResult OpenExternal(string? value, bool copyOnFailure = false)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return MembershipOperationResult.Failed(MembershipFailure.Unknown) with { ErrorCode = "invalid_response" };
        if (!_openExternal(uri))
        {
            return MembershipOperationResult.Failed(MembershipFailure.Unknown) with
            {
                ErrorCode = "external_open_failed",
                ExternalUri = uri,
                ExternalCopied = copyOnFailure && TryCopy(uri.AbsoluteUri)
            };
        }
        return MembershipOperationResult.Success() with
        {
            ExternalUri = uri
        };
    }

    /// <summary>
    /// Returns false when there is no callback or when it throws InvalidOperationException or
    /// ExternalException; other exceptions propagate.
    /// </summary>
    private bool TryCopy(string value)
    {
        if (_copyExternal is null) return false;
        try
        {
            _copyExternal(value);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ExternalException)
        {
            return false;
        }
    }

    /// <summary>
    /// Responses use the backend's snake_case names; nullable members tolerate missing fields,
    /// while missing non-nullable numbers and flags read as 0 or false.
    /// </summary>
    private sealed record MembershipResponseDto(
        [property: JsonPropertyName("membership")] MembershipDto? Membership);

    private sealed record MembershipDto(
        [property: JsonPropertyName("tier")] string? Tier,
        [property: JsonPropertyName("source_kind")] string? SourceKind,
        [property: JsonPropertyName("plan_code")] string? PlanCode,
        [property: JsonPropertyName("ends_at")] DateTimeOffset? EndsAt,
        [property: JsonPropertyName("quota")] QuotaDto? Quota,
        [property: JsonPropertyName("features")] FeaturesDto? Features,
        [property: JsonPropertyName("subscription")] SubscriptionDto? Subscription);

    /// <summary>
    /// Quota figures are in seconds; ToDisplayMinutes converts them for MembershipUsage.
    /// </summary>
    private sealed record QuotaDto(
        [property: JsonPropertyName("unlimited")] bool Unlimited,
        [property: JsonPropertyName("limit_seconds")] long LimitSeconds,
        [property: JsonPropertyName("used_seconds")] long UsedSeconds,
        [property: JsonPropertyName("remaining_seconds")] long RemainingSeconds,
        [property: JsonPropertyName("window_start")] DateTimeOffset? WindowStart,
        [property: JsonPropertyName("window_end")] DateTimeOffset? WindowEnd);

    private sealed record FeaturesDto(
        [property: JsonPropertyName("rewrite_styles")] IReadOnlyList<string>? RewriteStyles,
        [property: JsonPropertyName("priority_support")] bool PrioritySupport,
        [property: JsonPropertyName("early_access")] bool EarlyAccess);

    private sealed record SubscriptionDto(
        [property: JsonPropertyName("provider")] string? Provider,
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("cancel_at_period_end")] bool CancelAtPeriodEnd,
        [property: JsonPropertyName("current_period_end")] DateTimeOffset? CurrentPeriodEnd);

    private sealed record StripePricesResponseDto(
        [property: JsonPropertyName("prices")] IReadOnlyList<StripePriceDto>? Prices);

    /// <summary>
    /// ToPlan divides unit_amount by 100 for display and shows an interval_count of zero or less as
    /// 1.
    /// </summary>
    private sealed record StripePriceDto(
        [property: JsonPropertyName("plan_price_id")] string? PlanPriceId,
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("currency")] string? Currency,
        [property: JsonPropertyName("unit_amount")] long UnitAmount,
        [property: JsonPropertyName("interval_unit")] string? IntervalUnit,
        [property: JsonPropertyName("interval_count")] int IntervalCount);

    private sealed record RedeemRequestDto([property: JsonPropertyName("code")] string Code);
    private sealed record RedeemResponseDto([property: JsonPropertyName("redemption")] RedeemReceiptDto? Redemption);
    private sealed record RedeemReceiptDto(
        [property: JsonPropertyName("granted_days")] int GrantedDays,
        [property: JsonPropertyName("membership_expires_at")] DateTimeOffset? MembershipExpiresAt,
        [property: JsonPropertyName("redeemed_at")] DateTimeOffset? RedeemedAt);
    private sealed record CheckoutRequestDto([property: JsonPropertyName("plan_price_id")] string PlanPriceId);
    private sealed record CheckoutResponseDto([property: JsonPropertyName("checkout_url")] string? CheckoutUrl);
    private sealed record PortalResponseDto([property: JsonPropertyName("portal_url")] string? PortalUrl);

    private sealed record ReferralResponseDto([property: JsonPropertyName("invite_url")] string? InviteUrl);

    /// <summary>
    /// Pairs a fresh snapshot with the user id and epoch it was fetched for, so GetStateCore can
    /// reject it for another session.
    /// </summary>
    private sealed record AuthoritativeProjection(
        string UserId,
        long AccountEpoch,
        AccountMembershipSnapshot Snapshot);

    /// <summary>
    /// Builds the display text from currency, amount and interval. For example, usd, 999, month and
    /// count 1 give "$9.99 / month"; an amount of 1000 gives "$10" because 0.## drops zero
    /// decimals; count 3 with month gives "3 months". Separators follow the current culture.
    /// </summary>
    private static UpgradePlanOption ToPlan(StripePriceDto price, int? yearlySavingsPercent)
    {
        var period = price.Code == "pro_yearly" ? UpgradeBillingPeriod.Yearly : UpgradeBillingPeriod.Monthly;
        var currency = (price.Currency ?? "usd").ToUpperInvariant();
        // Unlisted currencies use their upper-case code plus a space as the prefix, e.g. "CHF
        // 12.5" for 1250.
        var symbol = currency switch
        {
            "USD" => "$",
            "EUR" => "€",
            "GBP" => "£",
            "CNY" => "¥",
            _ => currency + " "
        };
        var amount = price.UnitAmount / 100m;
        var price0 = string.Format(CultureInfo.CurrentCulture, "{0}{1:0.##}", symbol, amount);
        // A missing or unknown interval unit is shown as month.
        var unit = price.IntervalUnit?.ToLowerInvariant() switch
        {
            "day" => "day",
            "week" => "week",
            "year" => "year",
            _ => "month"
        };
        var intervalCount = Math.Max(1, price.IntervalCount);
        var interval = intervalCount == 1 ? unit : $"{intervalCount} {unit}s";
        var displayPrice = string.Format(CultureInfo.CurrentCulture, "{0} / {1}", price0, interval);
        // Both display strings are the same formatted text; a savings percent is attached only to
        // yearly plans, and a non-positive interval count is stored as null.
        return new UpgradePlanOption(
            price.PlanPriceId!,
            period,
            displayPrice,
            displayPrice,
            period == UpgradeBillingPeriod.Yearly ? yearlySavingsPercent : null)
        {
            PlanCode = price.Code,
            IntervalUnit = price.IntervalUnit?.ToLowerInvariant(),
            IntervalCount = price.IntervalCount <= 0 ? null : price.IntervalCount
        };
    }

    /// <summary>
    /// Compares a year of the monthly price with the yearly price per year. For example, monthly
    /// 999 per 1 month gives 11988 per year, and yearly 9999 per 1 year gives 9999; (11988 - 9999)
    /// * 100 / 11988 is about 16.59, which rounds away from zero to 17.
    /// </summary>
    private static int? CalculateYearlySavingsPercent(
        StripePriceDto yearly,
        IReadOnlyList<StripePriceDto> prices)
    {
        if (yearly.Code != "pro_yearly"
            || !string.Equals(yearly.IntervalUnit, "year", StringComparison.OrdinalIgnoreCase)
            || yearly.IntervalCount <= 0
            || yearly.UnitAmount < 0) return null;

        // Uses the first monthly price with a positive amount and the same currency, where a
        // missing currency on either side counts as usd.
        var monthly = prices.FirstOrDefault(price =>
            price.Code == "pro_monthly"
            && string.Equals(price.IntervalUnit, "month", StringComparison.OrdinalIgnoreCase)
            && price.IntervalCount > 0
            && price.UnitAmount > 0
            && string.Equals(price.Currency ?? "usd", yearly.Currency ?? "usd", StringComparison.OrdinalIgnoreCase));
        if (monthly is null) return null;

        var monthlyYearlyAmount = monthly.UnitAmount * (12m / monthly.IntervalCount);
        var yearlyMonthlyAmount = yearly.UnitAmount / (decimal)yearly.IntervalCount;
        // Returns no percent when the yearly price is not cheaper, or when rounding lands outside
        // 1 to 100.
        if (yearlyMonthlyAmount >= monthlyYearlyAmount) return null;
        var percent = decimal.ToInt32(decimal.Round(
            (monthlyYearlyAmount - yearlyMonthlyAmount) * 100m / monthlyYearlyAmount,
            MidpointRounding.AwayFromZero));
        return percent is > 0 and <= 100 ? percent : null;
    }

    /// <summary>
    /// Truncates to whole minutes, so 119 seconds gives 1. Zero or negative input gives 0, and more
    /// than int.MaxValue minutes throws OverflowException.
    /// </summary>
    private static int ToDisplayMinutes(long seconds)
    {
        return seconds <= 0 ? 0 : checked((int)(seconds / 60));
    }

    /// <summary>
    /// Case-insensitive: pro with source kind trial is Trial, pro otherwise is Pro, and any other
    /// or missing tier is Free.
    /// </summary>
    private static MembershipTier ParseTier(string? tier, string? sourceKind)
    {
        return tier?.ToLowerInvariant() switch
        {
            "pro" when sourceKind?.ToLowerInvariant() == "trial" => MembershipTier.Trial,
            "pro" => MembershipTier.Pro,
            _ => MembershipTier.Free
        };
    }

    /// <summary>
    /// Case-insensitive; unrecognised or missing values map to Unknown rather than failing.
    /// </summary>
    private static MembershipSourceKind ParseSource(string? source)
    {
        return source?.ToLowerInvariant() switch
        {
            "free" => MembershipSourceKind.Free,
            "trial" => MembershipSourceKind.Trial,
            "subscription" => MembershipSourceKind.Subscription,
            "lifetime" => MembershipSourceKind.Lifetime,
            "manual" => MembershipSourceKind.Manual,
            _ => MembershipSourceKind.Unknown
        };
    }

    /// <summary>
    /// The raw server code is kept in ErrorCode, including null for transport failures.
    /// invalid_request counts as a code-format error for every operation, and both token errors map
    /// to AccountUnavailable.
    /// </summary>
    private static MembershipOperationResult MapFailure(string? code) => MembershipOperationResult.Failed(code switch
    {
        "redeem_code_format_invalid" or "invalid_request" => MembershipFailure.CodeFormatInvalid,
        "redeem_code_invalid" => MembershipFailure.CodeInvalid,
        "redeem_code_expired" => MembershipFailure.CodeExpired,
        "redeem_code_unavailable" => MembershipFailure.CodeUnavailable,
        "redeem_code_already_used" => MembershipFailure.CodeAlreadyUsed,
        "plan_not_found" => MembershipFailure.PlanNotFound,
        "plan_not_available" => MembershipFailure.PlanUnavailable,
        "subscription_already_exists" => MembershipFailure.SubscriptionAlreadyExists,
        "subscription_not_found" => MembershipFailure.SubscriptionNotFound,
        "stripe_not_configured" => MembershipFailure.StripeNotConfigured,
        "membership_quota_exceeded" => MembershipFailure.MembershipQuotaExceeded,
        "membership_upgrade_required" => MembershipFailure.MembershipUpgradeRequired,
        "token_expired" or "invalid_token" => MembershipFailure.AccountUnavailable,
        "too_many_requests" => MembershipFailure.TooManyRequests,
        _ => MembershipFailure.Unknown
    }) with { ErrorCode = code };
}
