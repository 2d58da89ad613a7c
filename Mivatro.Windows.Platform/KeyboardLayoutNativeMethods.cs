/*
 * Wraps the three user32 calls that key-name display needs behind an interface, so tests can
 * substitute them. The calls return the calling thread's keyboard layout, map a virtual key to a
 * scan code for that layout, and give the layout's name for a key-name parameter. The Windows
 * implementation is one shared instance.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Mivatro.Windows.Platform;

internal interface IKeyboardLayoutNativeMethods
{
    /// <summary>
    /// Bit 24 of the key-name parameter marks an extended key; callers OR it in when the mapped
    /// scan code has a nonzero high byte.
    /// </summary>
    const int ExtendedKeyNameFlag = 1 << 24;

    nint GetKeyboardLayout();

    uint MapVirtualKeyForLayout(uint virtualKey, nint keyboardLayout);

    string? GetKeyName(int keyNameParameter);
}

internal sealed class WindowsKeyboardLayoutNativeMethods : IKeyboardLayoutNativeMethods
{
    /// <summary>
    /// Map type for MapVirtualKeyExW that returns a scan code carrying the extended-key prefix in
    /// its high byte, instead of the plain scan code.
    /// </summary>
    private const uint MapVirtualKeyToScanCodeExtended = 0x4;

    public static WindowsKeyboardLayoutNativeMethods Instance { get; } = new();

    [DllImport("user32.dll", EntryPoint = "GetKeyboardLayout")]
    private static extern nint NativeGetKeyboardLayout(uint threadId);

    [DllImport("user32.dll", EntryPoint = "MapVirtualKeyExW")]
    private static extern uint MapVirtualKeyEx(uint code, uint mapType, nint keyboardLayout);

    [DllImport("user32.dll", EntryPoint = "GetKeyNameTextW", CharSet = CharSet.Unicode)]
    private static extern int GetKeyNameText(int keyNameParameter, StringBuilder buffer, int bufferSize);

    private WindowsKeyboardLayoutNativeMethods()
    {
    }

    /// <summary>
    /// Thread id 0 asks for the layout of the calling thread.
    /// </summary>
    public nint GetKeyboardLayout() => NativeGetKeyboardLayout(0);

    public uint MapVirtualKeyForLayout(uint virtualKey, nint keyboardLayout) =>
        MapVirtualKeyEx(virtualKey, MapVirtualKeyToScanCodeExtended, keyboardLayout);

    public string? GetKeyName(int keyNameParameter)
    {
        var buffer = new StringBuilder(64);
        var length = GetKeyNameText(keyNameParameter, buffer, buffer.Capacity);
        // A length of zero or less means no name was produced, so null is returned rather than an
        // empty string; names are capped at the 64-character buffer.
        return length <= 0 ? null : buffer.ToString(0, length);
    }
}
