/*
 * Result record whose factories allow only two shapes: a session with no error, or an error code
 * with no session. Each factory throws on a null argument.
 */
namespace Mivatro.Application;

public sealed record AuthenticationResult(
    AuthenticationSession? Session,
    string? ErrorCode)
{
    /// <summary>
    /// Checks both fields because the public constructor can still build a record with both or
    /// neither set.
    /// </summary>
    public bool Succeeded => Session is not null && ErrorCode is null;

    public static AuthenticationResult Success(AuthenticationSession session) =>
        new(session ?? throw new ArgumentNullException(nameof(session)), null);

    public static AuthenticationResult Failure(string errorCode) =>
        new(null, errorCode ?? throw new ArgumentNullException(nameof(errorCode)));
}
