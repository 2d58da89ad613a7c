/*
 * User-selectable island position: automatic, top or bottom.
 */
namespace Mivatro.Windows.Platform;

public enum IslandPositionPreference
{
    Automatic = 0,
    Top = 1,
    Bottom = 2,
}
