namespace Mivatro.Application;

/// <summary>
/// Stands where no transcription service is configured: every connection attempt fails.
/// </summary>
internal sealed class MissingTranscriptionConnectionFactory : ITranscriptionConnectionFactory
{
    public static MissingTranscriptionConnectionFactory Instance { get; } = new();

    public Task<TranscriptionConnectionOpenResult> ConnectAsync(
        TranscriptionConnectionRequest request,
        CancellationToken cancellationToken) =>
        Task.FromResult(TranscriptionConnectionOpenResult.Failed());
}
