/*
 * Registers a callback that receives environment changes and returns a disposable handle.
 */
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

internal interface IEnvironmentChangeRegistrationFactory
{
    IDisposable Register(Action<EnvironmentChange> publish);
}
