/*
 * Subscribes to Windows power and session-switch notifications and translates them into keyboard
 * lifecycle kinds passed to a publish callback. The factory creates one registration per callback.
 * The registration unsubscribes both handlers on its first Dispose.
 */
using Microsoft.Win32;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Windows.Platform;

internal sealed class WindowsKeyboardSupervisorLifecycleRegistrationFactory
    : IKeyboardSupervisorLifecycleRegistrationFactory
{
    public IDisposable Register(Action<KeyboardPlatformLifecycleEventKind> publish)
    {
        return new WindowsKeyboardSupervisorLifecycleRegistration(publish);
    }
}

internal sealed class WindowsKeyboardSupervisorLifecycleRegistration : IDisposable
{
    private readonly Action<KeyboardPlatformLifecycleEventKind> _publish;
    private bool _disposed;

    public WindowsKeyboardSupervisorLifecycleRegistration(
        Action<KeyboardPlatformLifecycleEventKind> publish)
    {
        _publish = publish;

        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        // If the second subscription fails, the first is removed before rethrowing, so a failed
        // construction leaves no handler attached.
        try
        {
            SystemEvents.SessionSwitch += OnSessionSwitch;
        }
        catch
        {
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            throw;
        }
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs eventArgs)
    {
        // Other power modes, such as status changes, are ignored.
        if (eventArgs.Mode == PowerModes.Resume)
        {
            Publish(KeyboardPlatformLifecycleEventKind.Resume);
        }
        else if (eventArgs.Mode == PowerModes.Suspend)
        {
            Publish(KeyboardPlatformLifecycleEventKind.Suspend);
        }
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs eventArgs)
    {
        switch (eventArgs.Reason)
        {
            // Connects and unlocks map to DesktopChange, one of the two kinds on which
            // KeyboardSupervisorDesktopRecovery starts probing.
            case SessionSwitchReason.ConsoleConnect
                or SessionSwitchReason.RemoteConnect
                or SessionSwitchReason.SessionUnlock:
                Publish(KeyboardPlatformLifecycleEventKind.DesktopChange);
                break;
            case SessionSwitchReason.ConsoleDisconnect
                or SessionSwitchReason.RemoteDisconnect:
                Publish(KeyboardPlatformLifecycleEventKind.SessionDisconnect);
                break;
            case SessionSwitchReason.SessionLock:
                Publish(KeyboardPlatformLifecycleEventKind.SessionLock);
                break;
            // Logon, logoff and any reason without a case here publish nothing.
            case SessionSwitchReason.SessionLogon:
            case SessionSwitchReason.SessionLogoff:
                break;
        }
    }

    private void Publish(KeyboardPlatformLifecycleEventKind kind)
    {
        // Exceptions from the callback are swallowed, so a failing subscriber cannot escape into
        // the system event dispatch.
        try
        {
            _publish(kind);
        }
        catch (Exception)
        {
            // Windows session transitions must not be turned into native callback failures.
        }
    }
}
