using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Microsoft.Win32;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Keeps the overlay's desktop interaction state: lock, disconnect and suspend signals set it
/// directly, and a reprobe reads the session and the input desktop again.
/// </summary>
public sealed class WindowsIslandDesktopStateSource : IIslandDesktopStateSource, IDisposable
{
    private readonly object _sync = new();
    private readonly IIslandSessionProbe _session;
    private readonly IInputDesktopProbe _desktop;
    private readonly List<Channel<IslandDesktopInteractionState>> _watchers = [];
    private readonly IDisposable _registration;
    private IslandDesktopInteractionState _current;

    public WindowsIslandDesktopStateSource()
        : this(new WindowsIslandDesktopSignalRegistrationFactory(), new WindowsIslandSessionProbe(), WindowsInputDesktopProbe.Instance)
    {
    }

    internal WindowsIslandDesktopStateSource(
        IIslandDesktopSignalRegistrationFactory signals,
        IIslandSessionProbe session,
        IInputDesktopProbe desktop)
    {
        _session = session;
        _desktop = desktop;
        _current = Probe();
        _registration = signals.Register(OnSignal);
    }

    public IslandDesktopInteractionState Current { get { lock (_sync) return _current; } }

    public async IAsyncEnumerable<IslandDesktopInteractionState> WatchAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var channel = Channel.CreateUnbounded<IslandDesktopInteractionState>();
        lock (_sync)
        {
            _watchers.Add(channel);
            channel.Writer.TryWrite(_current);
        }
        try
        {
            await foreach (var state in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                yield return state;
        }
        finally
        {
            lock (_sync) _watchers.Remove(channel);
        }
    }

    public void Dispose() => _registration.Dispose();

    private void OnSignal(IslandDesktopSignal signal)
    {
        var next = signal switch
        {
            IslandDesktopSignal.Locked => IslandDesktopInteractionState.From(IslandDesktopInteractionReason.SessionLocked),
            IslandDesktopSignal.Disconnected => IslandDesktopInteractionState.From(IslandDesktopInteractionReason.SessionDisconnected),
            IslandDesktopSignal.Suspended => IslandDesktopInteractionState.From(IslandDesktopInteractionReason.Suspended),
            _ => Probe(),
        };
        lock (_sync)
        {
            if (next == _current) return;
            _current = next;
            foreach (var watcher in _watchers) watcher.Writer.TryWrite(next);
        }
    }

    private IslandDesktopInteractionState Probe() => IslandDesktopInteractionState.From(
        !_session.IsCurrentSessionConnected() ? IslandDesktopInteractionReason.SessionDisconnected
        : !_desktop.IsDefaultInputDesktopAvailable() ? IslandDesktopInteractionReason.InputDesktopUnavailable
        : IslandDesktopInteractionReason.DefaultDesktop);
}

/// <summary>
/// Session lock, connect and power notifications as desktop signals.
/// </summary>
internal sealed class WindowsIslandDesktopSignalRegistrationFactory : IIslandDesktopSignalRegistrationFactory
{
    public IDisposable Register(Action<IslandDesktopSignal> publish)
    {
        SessionSwitchEventHandler session = (_, e) => publish(e.Reason switch
        {
            SessionSwitchReason.SessionLock => IslandDesktopSignal.Locked,
            SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.RemoteDisconnect => IslandDesktopSignal.Disconnected,
            _ => IslandDesktopSignal.Reprobe,
        });
        PowerModeChangedEventHandler power = (_, e) =>
        {
            if (e.Mode == PowerModes.Suspend) publish(IslandDesktopSignal.Suspended);
            else if (e.Mode == PowerModes.Resume) publish(IslandDesktopSignal.Reprobe);
        };
        SystemEvents.SessionSwitch += session;
        SystemEvents.PowerModeChanged += power;
        return new Unsubscribe(() =>
        {
            SystemEvents.SessionSwitch -= session;
            SystemEvents.PowerModeChanged -= power;
        });
    }

    private sealed class Unsubscribe(Action action) : IDisposable
    {
        private Action? _action = action;

        public void Dispose() => Interlocked.Exchange(ref _action, null)?.Invoke();
    }
}

/// <summary>
/// Reads the connect state of this process's terminal session.
/// </summary>
internal sealed class WindowsIslandSessionProbe : IIslandSessionProbe
{
    private const int ConnectState = 8;
    private const int Active = 0;

    public bool IsCurrentSessionConnected()
    {
        if (!ProcessIdToSessionId((uint)Environment.ProcessId, out var session)) return true;
        if (!WTSQuerySessionInformation(0, session, ConnectState, out var buffer, out _)) return true;
        try
        {
            return Marshal.ReadInt32(buffer) == Active;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    [DllImport("kernel32.dll")] private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);
    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW")]
    private static extern bool WTSQuerySessionInformation(nint server, uint session, int informationClass, out nint buffer, out uint bytes);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(nint memory);
}
