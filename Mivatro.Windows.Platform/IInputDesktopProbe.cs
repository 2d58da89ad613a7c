/*
 * A single boolean check of whether the default input desktop is available.
 */
namespace Mivatro.Windows.Platform;

internal interface IInputDesktopProbe
{
    bool IsDefaultInputDesktopAvailable();
}
