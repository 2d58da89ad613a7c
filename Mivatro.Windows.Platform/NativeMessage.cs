/*
 * Matches the field order of the Win32 MSG structure with sequential layout. The constructor sets
 * only the message id and its two parameters, zeroing the window handle, time, point and the final
 * field.
 */
using System.Runtime.InteropServices;

namespace Mivatro.Windows.Platform;

[StructLayout(LayoutKind.Sequential)]
internal readonly record struct NativePoint(int X, int Y);

[StructLayout(LayoutKind.Sequential)]
internal readonly struct NativeMessage
{
    public readonly nint WindowHandle;
    public readonly uint Message;
    public readonly nuint WParam;
    public readonly nint LParam;
    public readonly uint Time;
    public readonly NativePoint Point;
    public readonly uint Private;

    public NativeMessage(uint message, nuint wParam = 0, nint lParam = 0)
    {
        WindowHandle = 0;
        Message = message;
        WParam = wParam;
        LParam = lParam;
        Time = 0;
        Point = default;
        Private = 0;
    }
}
