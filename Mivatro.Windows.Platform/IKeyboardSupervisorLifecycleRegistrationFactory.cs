/*
 * Registers a callback for keyboard platform lifecycle events and returns a disposable handle.
 */
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Windows.Platform;

internal interface IKeyboardSupervisorLifecycleRegistrationFactory
{
    IDisposable Register(Action<KeyboardPlatformLifecycleEventKind> publish);
}
