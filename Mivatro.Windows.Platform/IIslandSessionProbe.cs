/*
 * Reports whether the current session is connected, as a single boolean.
 */
namespace Mivatro.Windows.Platform;

internal interface IIslandSessionProbe
{
    bool IsCurrentSessionConnected();
}
