using Mivatro.Application;

namespace Mivatro.Desktop;

internal sealed class UnavailableDiagnosticLogSubmissionService : IDiagnosticLogSubmissionService
{
    /// <summary>
    /// Always reports failure, so callers must handle an unavailable upload rather than expecting
    /// logs to be sent.
    /// </summary>
    public Task<DiagnosticLogSubmissionResult> SubmitAsync(
        DiagnosticLogSubmissionRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        //#meta(surface="Diagnostics.FeedbackReview", state="ready", truth="diag.feedback.no_network", pheno="diagnostic_submission_unavailable")
        // explicit plaintext uploader is intentionally not configured; never send local logs opportunistically.
        return Task.FromResult(DiagnosticLogSubmissionResult.Failure("diagnostic_upload_unavailable"));
    }
}
