/*
 * Tests whether a client-space pixel point falls inside the hit area.
 */
namespace Mivatro.Windows.Platform;

public interface IIslandWindowHitTest
{
    bool Contains(IslandPixelPoint clientPoint);
}
