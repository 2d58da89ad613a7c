/*
 * Outcome of a diagnostic log submission: success carries no error code, failure carries one.
 */
namespace Mivatro.Application;

public sealed record DiagnosticLogSubmissionResult(bool Succeeded, string? ErrorCode)
{
    public static DiagnosticLogSubmissionResult Success() => new(true, null);

    public static DiagnosticLogSubmissionResult Failure(string errorCode) => new(false, errorCode);
}
