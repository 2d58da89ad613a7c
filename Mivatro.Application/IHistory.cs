/*
 * Stores and reads back history audio. The write side takes an admission, PCM chunks and an end
 * marker in separate calls, or an abandon reason with an identity; OpenReadAsync serves reads by
 * descriptor, and the reader fills caller buffers.
 */
namespace Mivatro.Application;

public interface IHistoryAudioStore
{
    /// <summary>
    /// Every member returns a ValueTask, each of which may be awaited only once.
    /// </summary>
    ValueTask<HistoryAudioStartResult> BeginAsync(HistoryAdmission admission, CancellationToken cancellationToken);

    ValueTask<HistoryAudioAppendResult> AppendAsync(HistoryPcmChunk chunk, CancellationToken cancellationToken);

    ValueTask<HistoryAudioCompleteResult> CompleteAsync(HistoryPcmEnd end, CancellationToken cancellationToken);

    ValueTask AbandonAsync(
        HistoryOperationIdentity identity,
        HistoryAudioUnavailableReason reason,
        CancellationToken cancellationToken);

    ValueTask<HistoryAudioOpenReadResult> OpenReadAsync(
        HistoryAudioReadDescriptor descriptor,
        CancellationToken cancellationToken);
}

public interface IHistoryAudioReader : IAsyncDisposable
{
    ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken);
}
