/*
 * Offers the current island scene snapshot and an asynchronous stream of snapshots that ends when
 * the token is cancelled.
 */
namespace Mivatro.Application;

public interface IIslandSceneSource
{
    IslandSceneSnapshot CurrentScene
    {
        get;
    }

    IAsyncEnumerable<IslandSceneSnapshot> WatchAsync(
        CancellationToken cancellationToken);
}
