/*
 * Opens voice capture for a request. Capture events go to the supplied asynchronous callback,
 * which receives its own token.
 */
namespace Mivatro.Application;

public interface IVoiceCaptureFactory
{
    Task<VoiceCaptureOpenResult> OpenAsync(
        VoiceCaptureOpenRequest request,
        Func<VoiceCaptureEvent, CancellationToken, ValueTask> publishEventAsync,
        CancellationToken cancellationToken);
}
