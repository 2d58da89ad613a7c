/*
 * Desktop signals that ask for a re-probe or report a lock, a disconnect or a suspend.
 */
namespace Mivatro.Windows.Platform;

internal enum IslandDesktopSignal
{
    Reprobe = 0,
    Locked = 1,
    Disconnected = 2,
    Suspended = 3,
}
