/*
 * Current position preference, an initialization task, and an async stream of preference values.
 */
namespace Mivatro.Windows.Platform;

public interface IIslandPositionPreferenceSource
{
    IslandPositionPreference Current { get; }
    Task Initialization { get; }
    IAsyncEnumerable<IslandPositionPreference> WatchAsync(CancellationToken cancellationToken);
}
