/*
 * Extends the hit test with a bounding rectangle for the mask.
 */
namespace Mivatro.Windows.Platform;

public interface IIslandWindowRegionMask : IIslandWindowHitTest
{
    IslandPixelRect Bounds { get; }
}
