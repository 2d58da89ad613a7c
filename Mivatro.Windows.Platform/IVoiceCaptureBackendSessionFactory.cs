/*
 * Creates a capture backend session for an endpoint id, with data and stop callbacks.
 */
namespace Mivatro.Windows.Platform;

internal interface IVoiceCaptureBackendSessionFactory
{
    IVoiceCaptureBackendSession Create(string endpointId, Action<ReadOnlyMemory<byte>> onData, Action<Exception> onStopped);
}
