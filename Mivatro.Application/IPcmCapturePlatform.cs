/*
 * Builds an endpoint backend with byte-chunk data and stop callbacks, creates a converter for a
 * backend, and maps exceptions to capture failures.
 */
namespace Mivatro.Application;

public interface IPcmCapturePlatform
{
    IPcmCaptureBackend CreateBackend(
        string endpointId,
        Action<ReadOnlyMemory<byte>> onData,
        Action<Exception> onStopped);

    ICanonicalPcmConverter CreateConverter(IPcmCaptureBackend backend);

    VoiceCaptureFailure MapFailure(Exception exception);
}
