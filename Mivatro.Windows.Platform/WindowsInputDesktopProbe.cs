using System.Runtime.InteropServices;

namespace Mivatro.Windows.Platform;

/// <summary>
/// The input desktop is usable when it can be opened and is the interactive "Default" desktop, not
/// the secure desktop of a lock screen or an elevation prompt.
/// </summary>
internal sealed class WindowsInputDesktopProbe : IInputDesktopProbe
{
    private const uint ReadObjects = 0x0001;
    private const int NameInformation = 2;

    public static WindowsInputDesktopProbe Instance { get; } = new();

    public bool IsDefaultInputDesktopAvailable()
    {
        var desktop = OpenInputDesktop(0, false, ReadObjects);
        if (desktop == 0) return false;
        try
        {
            var buffer = new char[256];
            return GetUserObjectInformation(desktop, NameInformation, buffer, buffer.Length * 2, out var needed)
                && string.Equals(new string(buffer, 0, Math.Max(0, needed / 2 - 1)), "Default", StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            CloseDesktop(desktop);
        }
    }

    [DllImport("user32.dll")] private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll")] private static extern bool CloseDesktop(nint desktop);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetUserObjectInformationW")]
    private static extern bool GetUserObjectInformation(nint handle, int index, char[] buffer, int length, out int needed);
}
