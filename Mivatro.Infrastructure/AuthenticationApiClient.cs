/*
 * Calls the authentication endpoints to verify a session, refresh tokens and log out. Every
 * request carries an Accept-Language value, fetched from the provider at send time, plus the
 * platform header. Any status other than 200 becomes an AuthenticationApiException carrying the
 * server's error code, when one is readable, and the status. Refresh turns the server's lifetime
 * into an absolute expiry. It also reports whether the response advertised idempotent refresh
 * support.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

public sealed class AuthenticationApiClient(
    HttpClient httpClient,
    Func<string> acceptLanguageProvider,
    TimeProvider? timeProvider = null) : IAuthenticationApiClient
{
    /// <summary>
    /// Web defaults: camelCase names, case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    private readonly Func<string> _acceptLanguageProvider = acceptLanguageProvider
        ?? throw new ArgumentNullException(nameof(acceptLanguageProvider));
    /// <summary>
    /// Used only to stamp the expiry of refreshed sessions.
    /// </summary>
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    public async Task<string> ValidateSessionAsync(AuthenticationSession session, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/auth/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        // Skips header format validation, so the provider's value is sent as given.
        request.Headers.TryAddWithoutValidation("Accept-Language", _acceptLanguageProvider());
        request.Headers.Add("X-Client-Platform", "windows");
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        // Fails unless the body has user.id as a non-blank string, which is then returned.
        if (!document.RootElement.TryGetProperty("user", out var user)
            || !user.TryGetProperty("id", out var identifier)
            || identifier.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(identifier.GetString()))
            throw new AuthenticationApiException(null, "The account verification response is invalid.");
        return identifier.GetString()!;
    }

    /// <summary>
    /// Sends no attempt id, counts expiry from the response time and drops the idempotency flag.
    /// </summary>
    public async Task<AuthenticationSession> RefreshAsync(
        AuthenticationSession currentSession,
        CancellationToken cancellationToken)
        => (await SendRefreshAsync(currentSession, null, null, cancellationToken).ConfigureAwait(false)).Session;

    /// <summary>
    /// Forwards the pending attempt's id as a header and measures expiry from its start time.
    /// </summary>
    public Task<AuthenticationRefreshResult> RefreshAsync(
        PendingAuthenticationRefresh pending,
        CancellationToken cancellationToken)
        => SendRefreshAsync(pending.SourceSession, pending.AttemptId, pending.StartedAt, cancellationToken);

    private async Task<AuthenticationRefreshResult> SendRefreshAsync(
        AuthenticationSession currentSession,
        Guid? attemptId,
        DateTimeOffset? startedAt,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(currentSession);
        using var request = CreateJsonRequest(
            "api/v1/auth/refresh",
            new RefreshTokenRequestDto { RefreshToken = currentSession.RefreshToken });
        if (attemptId is { } identity)
            request.Headers.Add(
                "X-Mivatro-Refresh-Attempt-Id",
                identity.ToString("D", CultureInfo.InvariantCulture));
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        RefreshTokenResponseDto? payload;
        try
        {
            payload = await response.Content
                .ReadFromJsonAsync<RefreshTokenResponseDto>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            // Wrapped with a null code, so InvalidatesAuthentication is false for malformed
            // bodies.
            throw new AuthenticationApiException(null, "The authentication response is invalid.", exception);
        }
        // Rejects blank tokens and an ExpiresIn that is NaN, infinite, zero or negative.
        if (payload is null || string.IsNullOrWhiteSpace(payload.AccessToken)
            || string.IsNullOrWhiteSpace(payload.RefreshToken)
            || !double.IsFinite(payload.ExpiresIn) || payload.ExpiresIn <= 0)
            throw new AuthenticationApiException(null, "The authentication response is invalid.");

        var now = _timeProvider.GetUtcNow();
        // Uses the earlier of the start and now. For example, if the refresh started at 10:00:00
        // and the response arrives at 10:00:05 with ExpiresIn 900, expiry is 10:15:00 rather than
        // 10:15:05. A start time later than now falls back to now.
        var referenceTime = startedAt is { } startTime && startTime < now ? startTime : now;

        // The record copy keeps the user and every other field, replacing only the tokens and
        // expiry.
        var renewed = currentSession with
        {
            AccessToken = payload.AccessToken,
            RefreshToken = payload.RefreshToken,
            ExpiresAt = referenceTime.AddSeconds(payload.ExpiresIn)
        };
        // False when the header is absent. True when any of its values equals "supported",
        // ignoring case.
        var supported = response.Headers.TryGetValues(
            "X-Mivatro-Refresh-Idempotency",
            out var values) && values.Contains("supported", StringComparer.OrdinalIgnoreCase);
        return new AuthenticationRefreshResult(renewed, supported);
    }

    public async Task LogoutAsync(string refreshToken, CancellationToken cancellationToken)
        => await LogoutAsync(refreshToken, null, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Carries the same attempt-id header as refresh when an id is given.
    /// </summary>
    public async Task LogoutAsync(string refreshToken, Guid? attemptId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken);

        using var request = CreateJsonRequest(
            "api/v1/auth/logout",
            new LogoutRequestDto { RefreshToken = refreshToken });
        if (attemptId is { } identity)
            request.Headers.Add(
                "X-Mivatro-Refresh-Attempt-Id",
                identity.ToString("D", CultureInfo.InvariantCulture));
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    private HttpRequestMessage CreateJsonRequest<TBody>(string path, TBody body)
    {
        // The caller owns and disposes the returned message.
        var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body, options: JsonOptions),
            Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } }
        };
        request.Headers.TryAddWithoutValidation("Accept-Language", _acceptLanguageProvider());
        request.Headers.Add("X-Client-Platform", "windows");
        return request;
    }

    /// <summary>
    /// Only 200 counts as success; 204 or any other 2xx also throws.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.StatusCode == HttpStatusCode.OK)
            return;

        // An error body that is not valid JSON leaves the code null, but the status is still
        // reported.
        string? code = null;
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ApiErrorResponseDto>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            code = error?.Error?.Code;
        }
        catch (JsonException)
        {
        }

        throw new AuthenticationApiException(code, "The authentication request failed.", statusCode: response.StatusCode);
    }
}
