/*
 * Opens a transcription connection from a request and returns an open result, with cancellation.
 */
namespace Mivatro.Application;

public interface ITranscriptionConnectionFactory
{
    Task<TranscriptionConnectionOpenResult> ConnectAsync(
        TranscriptionConnectionRequest request,
        CancellationToken cancellationToken);
}
