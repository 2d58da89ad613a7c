/*
 * Contract for one cancellable retry call that takes a request and an audio reader and returns a
 * HistoryRetryClientResult.
 */
namespace Mivatro.Application;

public interface IHistoryRetryClient
{
    Task<HistoryRetryClientResult> RetryAsync(
        HistoryRetryClientRequest request,
        IHistoryAudioReader audio,
        CancellationToken cancellationToken);
}
