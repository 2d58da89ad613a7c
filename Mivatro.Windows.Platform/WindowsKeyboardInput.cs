namespace Mivatro.Windows.Platform;

/// <summary>
/// One virtual-key press or release for SendInput.
/// </summary>
internal readonly record struct WindowsKeyboardInput(ushort VirtualKey, bool KeyUp);
