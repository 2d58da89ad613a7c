/*
 * Exposes the current desktop interaction state and an async stream of later states.
 */
namespace Mivatro.Windows.Platform;

public interface IIslandDesktopStateSource
{
    IslandDesktopInteractionState Current { get; }
    IAsyncEnumerable<IslandDesktopInteractionState> WatchAsync(CancellationToken cancellationToken);
}
