/*
 * Fetches the signed-in account's usage records for a from/to range over HTTP and turns failures
 * into HomeUsageRecordsException codes. GetAsync requires a current authenticated account. It
 * passes a request factory to AuthenticatedHttpRequest.SendAsync. It then sniffs the response body
 * to choose snake_case or default web property naming before deserializing.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Mivatro.Application;
using Mivatro.Domain;

namespace Mivatro.Infrastructure;

/// <summary>
/// Calls Home's usage records API for the signed-in account.
/// </summary>
public sealed class HomeUsageRecordsClient(HttpClient httpClient, IAuthenticationSessionService authentication, Func<string> acceptLanguageProvider)
    : IHomeUsageRecordsService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Web defaults plus lowercase snake_case naming, chosen only when the body contains one of the
    /// two snake_case keys checked below.
    /// </summary>
    private static readonly JsonSerializerOptions SnakeCaseJsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };
    private readonly HttpClient _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    private readonly IAuthenticationSessionService _authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
    private readonly Func<string> _acceptLanguageProvider = acceptLanguageProvider ?? throw new ArgumentNullException(nameof(acceptLanguageProvider));

    public async Task<HomeUsageRecordsResponse> GetAsync(string from, string to, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(from);
        ArgumentException.ThrowIfNullOrWhiteSpace(to);
        // Throws before any request is sent when there is no authenticated account.
        var account = _authentication.CurrentAccount.AuthenticatedAccount
                      ?? throw new AuthenticationSessionUnavailableException();
        // A factory supplies the message, so each invocation builds a new request that reads the
        // current Accept-Language value.
        using var response = await AuthenticatedHttpRequest.SendAsync(
            _httpClient,
            _authentication,
            account,
            () =>
            {
                // Both bounds are escaped, so a + inside from is sent as %2B rather than being
                // read as a space.
                var request = new HttpRequestMessage(HttpMethod.Get, $"api/v1/usage/records?from={Uri.EscapeDataString(from)}&to={Uri.EscapeDataString(to)}");
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.TryAddWithoutValidation("Accept-Language", _acceptLanguageProvider());
                request.Headers.TryAddWithoutValidation("X-Client-Platform", "windows");
                return request;
            },
            cancellationToken).ConfigureAwait(false);
        // 401 is checked before the generic branch so it gets the code unauthorized rather than
        // http_401; a 503, for example, yields http_503.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized)
            throw new HomeUsageRecordsException("unauthorized");
        if (!response.IsSuccessStatusCode)
            throw new HomeUsageRecordsException($"http_{(int)response.StatusCode}");
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // This is an ordinal substring match, so either key appearing anywhere in the body
        // switches the whole document to snake_case naming, even inside a string value.
        var useSnakeCase = content.Contains("\"total_duration_seconds\"", StringComparison.Ordinal)
                           || content.Contains("\"usage_count\"", StringComparison.Ordinal);
        var result = JsonSerializer.Deserialize<HomeUsageRecordsResponse>(
            content,
            useSnakeCase ? SnakeCaseJsonOptions : JsonOptions);
        // A literal null body, or a missing Summary or Records, becomes invalid_response;
        // malformed JSON instead makes Deserialize throw JsonException.
        if (result is null || result.Summary is null || result.Records is null)
            throw new HomeUsageRecordsException("invalid_response");
        return result;
    }
}

/// <summary>Structured failure from the usage records API.</summary>
public sealed class HomeUsageRecordsException(string code) : InvalidOperationException(code)
{
    /// <summary>
    /// The same string is also the exception message, for example http_404.
    /// </summary>
    public string Code { get; } = code;
}
