/*
 * Native window and monitor calls for the island: cursor position, monitor lookup, monitor info
 * and DPI, extended styles, an activation guard, positioning, screen-to-client mapping and the
 * window region. Most of them return a bool, so a caller can handle a failure of each call on its
 * own.
 */
namespace Mivatro.Windows.Platform;

internal interface IWindowsIslandNativeMethods
{
    bool GetCursorPosition(out IslandPixelPoint point);
    nint MonitorFromPoint(IslandPixelPoint point, uint flags);
    bool TryGetMonitorInformation(nint monitorHandle, out WindowsIslandMonitorInformation information);
    bool TryGetMonitorDpi(nint monitorHandle, out uint dpiX, out uint dpiY);
    bool TryGetExtendedWindowStyle(nint windowHandle, out long style);
    bool TrySetExtendedWindowStyle(nint windowHandle, long style);
    bool TryInstallActivationGuard(nint windowHandle);
    bool SetWindowPosition(nint windowHandle, nint insertAfter, int x, int y, int width, int height, uint flags);
    bool ScreenToClient(nint windowHandle, ref IslandPixelPoint point);
    /// <summary>
    /// Sets the window region from a list of pixel rectangles.
    /// </summary>
    bool TrySetWindowRegion(nint windowHandle, IReadOnlyList<IslandPixelRect> rectangles);
}
