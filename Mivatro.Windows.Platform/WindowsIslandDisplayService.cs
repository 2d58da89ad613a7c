namespace Mivatro.Windows.Platform;

/// <summary>
/// Result of the overlay's window procedure hook: whether the message was handled, its result,
/// and which display environment changed.
/// </summary>
public readonly record struct IslandWindowMessageResult(bool Handled, nint Result, IslandWindowEnvironmentChange EnvironmentChange);

/// <summary>
/// Monitors, placement, click-through region and messages of the overlay window.
/// </summary>
public interface IWindowsIslandDisplayService
{
    bool TryGetCursorMonitor(ref IslandMonitorSnapshot monitor);
    bool TryGetPrimaryMonitor(ref IslandMonitorSnapshot monitor);
    bool TryGetMonitor(nint monitorHandle, ref IslandMonitorSnapshot monitor);
    bool TrySetWindowFrame(nint windowHandle, ref IslandWindowFrame frame);
    bool TryConfigureNonActivatingToolWindow(nint windowHandle);
    bool TryUpdateWindowRegion(nint windowHandle, IIslandWindowRegionMask? mask, bool interactionEnabled);
    void UpdateHitTest(IIslandWindowRegionMask? mask, bool interactionEnabled);
    IslandWindowMessageResult HandleWindowMessage(nint windowHandle, int message, nint wordParameter, nint longParameter);
}

/// <summary>
/// The overlay never takes focus from the app being dictated into: it is a topmost, non-activating
/// tool window, and outside its visible surface (or while interaction is off) it is transparent to
/// the mouse.
/// </summary>
public sealed class WindowsIslandDisplayService : IWindowsIslandDisplayService
{
    private const uint DefaultToNull = 0, DefaultToPrimary = 1;
    private const long ToolWindow = 0x80, NoActivate = 0x08000000, TopMost = 0x8;
    private const uint NoActivateFlag = 0x0010, NoOwnerZOrder = 0x0200;
    private const int HitTest = 0x84, MouseActivate = 0x21, DpiChanged = 0x2E0, DisplayChange = 0x7E, SettingChange = 0x1A;
    private const int Transparent = -1, NoActivateResult = 3, WorkAreaSetting = 0x2F;
    private readonly IWindowsIslandNativeMethods _native;
    private readonly object _sync = new();
    private IIslandWindowRegionMask? _mask;
    private bool _interactionEnabled;

    public WindowsIslandDisplayService()
        : this(new WindowsIslandNativeMethods())
    {
    }

    internal WindowsIslandDisplayService(IWindowsIslandNativeMethods native) => _native = native;

    public bool TryGetCursorMonitor(ref IslandMonitorSnapshot monitor) =>
        _native.GetCursorPosition(out var point) && TryGetMonitor(_native.MonitorFromPoint(point, DefaultToNull), ref monitor);

    public bool TryGetPrimaryMonitor(ref IslandMonitorSnapshot monitor) =>
        TryGetMonitor(_native.MonitorFromPoint(new IslandPixelPoint(0, 0), DefaultToPrimary), ref monitor);

    public bool TryGetMonitor(nint monitorHandle, ref IslandMonitorSnapshot monitor)
    {
        if (monitorHandle == 0 || !_native.TryGetMonitorInformation(monitorHandle, out var information)) return false;
        if (!_native.TryGetMonitorDpi(monitorHandle, out var dpiX, out var dpiY)) dpiX = dpiY = 96;
        monitor = new IslandMonitorSnapshot(monitorHandle, information.DeviceName, information.MonitorArea, information.WorkArea, dpiX, dpiY);
        return true;
    }

    public bool TrySetWindowFrame(nint windowHandle, ref IslandWindowFrame frame) =>
        _native.SetWindowPosition(windowHandle, -1, frame.Bounds.Left, frame.Bounds.Top, frame.Bounds.Width, frame.Bounds.Height,
            NoActivateFlag | NoOwnerZOrder);

    public bool TryConfigureNonActivatingToolWindow(nint windowHandle) =>
        _native.TryGetExtendedWindowStyle(windowHandle, out var style) &&
        _native.TrySetExtendedWindowStyle(windowHandle, style | ToolWindow | NoActivate | TopMost) &&
        _native.TryInstallActivationGuard(windowHandle);

    public bool TryUpdateWindowRegion(nint windowHandle, IIslandWindowRegionMask? mask, bool interactionEnabled)
    {
        UpdateHitTest(mask, interactionEnabled);
        return _native.TrySetWindowRegion(windowHandle, mask is null ? [] : [mask.Bounds]);
    }

    public void UpdateHitTest(IIslandWindowRegionMask? mask, bool interactionEnabled)
    {
        lock (_sync)
        {
            _mask = mask;
            _interactionEnabled = interactionEnabled;
        }
    }

    public IslandWindowMessageResult HandleWindowMessage(nint windowHandle, int message, nint wordParameter, nint longParameter)
    {
        switch (message)
        {
            case HitTest:
                // The point comes in screen coordinates, packed as two signed 16-bit values.
                var point = new IslandPixelPoint((short)(longParameter & 0xFFFF), (short)((longParameter >> 16) & 0xFFFF));
                IIslandWindowRegionMask? mask;
                bool enabled;
                lock (_sync)
                {
                    mask = _mask;
                    enabled = _interactionEnabled;
                }
                return enabled && mask is not null && _native.ScreenToClient(windowHandle, ref point) && mask.Contains(point)
                    ? default
                    : new IslandWindowMessageResult(true, Transparent, IslandWindowEnvironmentChange.None);
            case MouseActivate:
                return new IslandWindowMessageResult(true, NoActivateResult, IslandWindowEnvironmentChange.None);
            case DpiChanged:
                return new IslandWindowMessageResult(false, 0, IslandWindowEnvironmentChange.Dpi);
            case DisplayChange:
                return new IslandWindowMessageResult(false, 0,
                    IslandWindowEnvironmentChange.DisplayTopology | IslandWindowEnvironmentChange.ForceCursorMonitor);
            case SettingChange when wordParameter == WorkAreaSetting:
                return new IslandWindowMessageResult(false, 0, IslandWindowEnvironmentChange.WorkArea);
            default:
                return default;
        }
    }
}
