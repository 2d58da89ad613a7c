/*
 * Captures the foreground target and checks whether a window belongs to a process id.
 */
namespace Mivatro.Windows.Platform;

internal interface IWindowsTextDeliveryTargetNativeMethods
{
    WindowsTextDeliveryTargetProbeResult CaptureForegroundTarget();
    bool WindowBelongsToProcess(nint windowHandle, uint processId);
}
