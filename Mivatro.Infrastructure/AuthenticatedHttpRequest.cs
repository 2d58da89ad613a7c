/*
 * Sends a request authorized with the bound account's current bearer token and returns the
 * response. It retries once, after a 401 carrying a rejection code, if the session service
 * recovers the token. Every step shares two linked cancellation sources and an account check
 * (Ensure). If the active account changes or its lifetime ends between awaits,
 * AuthenticationSessionUnavailableException is thrown. If an error is thrown after a response
 * exists, the response is disposed first. A returned response is the caller's to dispose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

internal static class AuthenticatedHttpRequest
{
    public static async Task<HttpResponseMessage> SendAsync(
        HttpClient client,
        IAuthenticationSessionService sessions,
        AuthenticationAccountBinding account,
        Func<HttpRequestMessage> createRequest,
        CancellationToken cancellationToken,
        DictionarySubmissionTicket? dispatch = null,
        AuthenticationRetryBudget? budget = null)
    {
        // Callers that pass the same budget share one retry allowance; otherwise each call gets
        // its own.
        budget ??= new AuthenticationRetryBudget();
        // Cancels when either the caller or the account's lifetime cancels; sending and body reads
        // use this token.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            account.LifetimeCancellation);
        // Also cancels on the dispatch ticket's preparation token, but only the first token fetch
        // observes it.
        using var preparation = CancellationTokenSource.CreateLinkedTokenSource(
            lifetime.Token,
            dispatch?.PreparationCancellation ?? CancellationToken.None);

        for (var attempt = 0; attempt < 2; attempt++)
        {
            Ensure();
            // A retry uses only the lifetime token, so preparation cancellation cannot stop a
            // retry once the first request has been dispatched.
            var tokenCancellation = attempt == 0 ? preparation.Token : lifetime.Token;
            tokenCancellation.ThrowIfCancellationRequested();
            var token = await sessions.GetCurrentAccessTokenAsync(
                account,
                tokenCancellation).ConfigureAwait(false);
            // A new message is built each pass because an HttpRequestMessage cannot be sent twice,
            // and this one is disposed at the end of the pass.
            using var request = createRequest();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Re-checks the account at the moment of sending, because a dispatch ticket may invoke
            // this later.
            Task<HttpResponseMessage> Send()
            {
                Ensure();
                lifetime.Token.ThrowIfCancellationRequested();
                return client.SendAsync(request, lifetime.Token);
            }

            // With a ticket, the first pass goes through DispatchAsync and the retry goes through
            // RetryAuthenticationAsync.
            var response = await (dispatch is null
                ? Send()
                : attempt == 0
                    ? dispatch.DispatchAsync(Send)
                    : dispatch.RetryAuthenticationAsync(Send)).ConfigureAwait(false);
            try { Ensure(); }
            catch
            {
                response.Dispose();
                throw;
            }
            // Stays null unless a 401 or 403 body parses. A malformed JSON body is ignored, and
            // the response is returned unchanged.
            string? code = null;
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                try
                {
                    var body = await response.Content.ReadAsByteArrayAsync(lifetime.Token).ConfigureAwait(false);
                    code = JsonSerializer.Deserialize<ApiErrorResponseDto>(body, JsonSerializerOptions.Web)
                        ?.Error?.Code;
                }
                catch (JsonException)
                {
                }
                catch
                {
                    response.Dispose();
                    throw;
                }
            }

            // A 403 with a restriction code is recorded against the token that was used. The
            // response is still returned to the caller afterwards.
            if (response.StatusCode == HttpStatusCode.Forbidden
                && AuthenticationErrorCodes.IsRestriction(code))
            {
                try
                {
                    await sessions.RecordAccountRestrictionAsync(
                        account,
                        token,
                        code!,
                        lifetime.Token).ConfigureAwait(false);
                }
                catch
                {
                    response.Dispose();
                    throw;
                }
            }

            // Retries only on the first pass, only for a 401 whose code marks a token rejection,
            // and only if the budget grants a use.
            if (attempt == 0
                && response.StatusCode == HttpStatusCode.Unauthorized
                && AuthenticationErrorCodes.IsRejection(code)
                && budget.TryUse())
            {
                bool recovered;
                try
                {
                    recovered = await sessions.RecoverFromAccessTokenRejectionAsync(
                        account,
                        token,
                        lifetime.Token).ConfigureAwait(false);
                    Ensure();
                }
                catch
                {
                    response.Dispose();
                    throw;
                }
                // When recovery fails, the original 401 response falls through and is returned.
                if (recovered)
                {
                    response.Dispose();
                    continue;
                }
            }

            return response;
        }

        throw new InvalidOperationException("The authentication retry budget was exhausted.");

        // Compares the service's current authenticated account with the bound one and checks the
        // account lifetime.
        void Ensure()
        {
            if (sessions.CurrentAccount.AuthenticatedAccount != account
                || account.LifetimeCancellation.IsCancellationRequested)
                throw new AuthenticationSessionUnavailableException();
        }
    }
}
