/*
 * Lets callers register an async refresh callback, undone by disposing the returned handle.
 */
using System;
using System.Threading.Tasks;

namespace Mivatro.Desktop;

internal interface IAuthenticationRefreshSignals
{
    IDisposable Subscribe(Func<Task> refresh);
}
