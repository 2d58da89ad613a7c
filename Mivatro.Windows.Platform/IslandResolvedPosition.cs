/*
 * The position chosen by resolution: floating top, attached top or floating bottom.
 */
namespace Mivatro.Windows.Platform;

public enum IslandResolvedPosition
{
    FloatingTop = 0,
    AttachedTop = 1,
    FloatingBottom = 2,
}
