/*
 * Copies a final text commit to the clipboard as a fallback, given the admission failure reason.
 */
namespace Mivatro.Application;

public interface IVoiceFinalTextClipboardFallback
{
    Task<TextDeliveryResult> CopyToClipboardFallbackAsync(
        VoiceFinalTextCommit commit,
        TextDeliveryFailureReason admissionFailure,
        CancellationToken cancellationToken = default);
}
