/*
 * Carries a failed membership request's optional service code and HTTP status; with no code, the
 * message uses the status name instead, such as "NotFound".
 */
using System.Net;

namespace Mivatro.Infrastructure;

/// <summary>A membership request failed; server errors, timeouts and throttling are transient.</summary>
public sealed class MembershipApiException(string? code, HttpStatusCode statusCode, Exception? innerException = null)
    : Exception($"Membership request failed: {code ?? statusCode.ToString()}.", innerException)
{
    public string? Code { get; } = code;
    public HttpStatusCode StatusCode { get; } = statusCode;
    /// <summary>
    /// For example, 503, 408 and 429 are transient and 404 is not; any status of 500 or above
    /// counts, even one without a named enum member.
    /// </summary>
    public bool IsTransient => (int)StatusCode >= 500 || StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;
}
