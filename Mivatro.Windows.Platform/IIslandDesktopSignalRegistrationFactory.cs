/*
 * Registers a callback for island desktop signals and returns a disposable handle.
 */
namespace Mivatro.Windows.Platform;

internal interface IIslandDesktopSignalRegistrationFactory
{
    IDisposable Register(Action<IslandDesktopSignal> publish);
}
