/*
 * Pairs a success flag with an error code; the factories keep the code null on success and
 * non-null on failure.
 */
namespace Mivatro.Application;

public sealed record UpdateOperationResult(bool Succeeded, string? ErrorCode)
{
    public static UpdateOperationResult Success() => new(true, null);

    public static UpdateOperationResult Failure(string errorCode) =>
        new(false, errorCode ?? throw new ArgumentNullException(nameof(errorCode)));
}
