/*
 * An authentication API failure carrying an optional server code and HTTP status.
 * InvalidatesAuthentication is true only for the three listed codes, matched case-sensitively.
 */
using System.Net;

namespace Mivatro.Infrastructure;

public sealed class AuthenticationApiException(
    string? code,
    string message,
    Exception? innerException = null,
    HttpStatusCode? statusCode = null) : Exception(message, innerException)
{
    private static readonly HashSet<string> TerminalCodes = new(StringComparer.Ordinal)
    {
        "invalid_token", "token_expired", "token_reused"
    };

    public string? Code { get; } = code;
    public HttpStatusCode? StatusCode { get; } = statusCode;
    public bool InvalidatesAuthentication => Code is not null && TerminalCodes.Contains(Code);
}
