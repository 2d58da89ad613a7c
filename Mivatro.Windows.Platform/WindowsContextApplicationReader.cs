using System.Diagnostics;
using System.Runtime.InteropServices;
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Reads which application is in front: the foreground window's process, its name and the window
/// title. A process that exited or restarted under the same id is reported unavailable.
/// </summary>
internal sealed class WindowsContextApplicationReader
{
    internal static ContextTargetIdentity? CaptureCurrent()
    {
        var window = GetForegroundWindow();
        if (window == 0 || GetWindowThreadProcessId(window, out var processId) == 0 || processId == 0) return null;
        return new ContextTargetIdentity((int)processId, WindowsDictionaryTextReader.ProcessStart((int)processId), window, string.Empty);
    }

    internal ContextAppSlot Read(ContextTargetIdentity target)
    {
        try
        {
            using var process = Process.GetProcessById(target.ProcessId);
            if (process.StartTime.ToUniversalTime().Ticks != target.ProcessStartedUtcTicks)
                return ContextAppSlot.Unavailable(ContextReason.Cancelled);
            return new ContextAppSlot(ContextSlotStatus.Success, null, process.ProcessName);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return ContextAppSlot.Unavailable(ContextReason.Cancelled);
        }
    }

    internal static string? WindowTitle(ContextTargetIdentity target)
    {
        var window = (nint)target.WindowHandle;
        var length = GetWindowTextLength(window);
        if (length <= 0) return length == 0 ? string.Empty : null;
        var buffer = new char[length + 1];
        var copied = GetWindowText(window, buffer, buffer.Length);
        return copied > 0 ? new string(buffer, 0, copied) : null;
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")] private static extern int GetWindowTextLength(nint window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetWindowTextW")]
    private static extern int GetWindowText(nint window, char[] buffer, int length);
}
