/*
 * Submits one diagnostic log request and returns its result.
 */
namespace Mivatro.Application;

public interface IDiagnosticLogSubmissionService
{
    Task<DiagnosticLogSubmissionResult> SubmitAsync(
        DiagnosticLogSubmissionRequest request,
        CancellationToken cancellationToken);
}
