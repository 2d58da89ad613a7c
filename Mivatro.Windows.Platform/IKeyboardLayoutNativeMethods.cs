/*
 * Keyboard layout calls: the current layout handle, virtual-key mapping, and key name text.
 */
namespace Mivatro.Windows.Platform;

internal interface IKeyboardLayoutNativeMethods
{
    nint GetKeyboardLayout();
    uint MapVirtualKeyForLayout(uint virtualKey, nint keyboardLayout);
    string GetKeyName(int keyNameParameter);
}
