/*
 * Builds the readable and token forms of a shortcut binding. Each physical modifier maps to a
 * fixed name and token. The primary virtual key is named through the current keyboard layout,
 * falling back to a hexadecimal virtual-key label. Warnings from the binding validator are kept,
 * one is added when the layout gives no name, and duplicates are removed.
 */
using System.Globalization;
using Mivatro.Application;
using Mivatro.Domain.Keyboard;

namespace Mivatro.Windows.Platform;

public sealed class WindowsKeyboardBindingDisplayService : IKeyboardBindingDisplayService
{
    private readonly IKeyboardLayoutNativeMethods _nativeMethods;

    public WindowsKeyboardBindingDisplayService()
        : this(WindowsKeyboardLayoutNativeMethods.Instance)
    {
    }

    internal WindowsKeyboardBindingDisplayService(IKeyboardLayoutNativeMethods nativeMethods)
    {
        _nativeMethods = nativeMethods;
    }

    public KeyboardBindingDisplay Project(ShortcutBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);

        var displayParts = new List<string>(binding.KeyCount);
        var tokenParts = new List<string>(binding.KeyCount);
        // Validator warnings are copied into a mutable list so the display warning can be appended
        // later.
        var warnings = ShortcutBindingValidator.Validate(binding).Warnings.ToList();

        foreach (var modifier in binding.PhysicalModifiers)
        {
            var (modifierDisplay, token) = ProjectModifier(modifier);
            displayParts.Add(modifierDisplay);
            tokenParts.Add(token);
        }

        if (binding.PrimaryVirtualKey is { } key)
        {
            var displayPart = ProjectPrimary(key, out var displayAvailable);
            displayParts.Add(displayPart);
            // The primary key uses the same text for display and token, so the token can hold a
            // layout-specific name.
            tokenParts.Add(displayPart);
            if (!displayAvailable)
            {
                warnings.Add(ShortcutWarningCode.WindowsDisplayNameUnavailable);
            }
        }

        // Example: Left Ctrl with a key the layout names "A" gives "Left Ctrl + A", the token
        // "LCtrl+A" and the prompt "Press Left Ctrl + A".
        var display = string.Join(" + ", displayParts);
        return new KeyboardBindingDisplay(
            display,
            string.Join("+", tokenParts),
            "Press " + display,
            Array.AsReadOnly(warnings.Distinct().ToArray()));
    }

    private string ProjectPrimary(VirtualKeyCode key, out bool displayAvailable)
    {
        displayAvailable = false;
        // Keys outside the byte range are never passed to the native mapping.
        if (!key.IsInByteRange)
        {
            return FormatVirtualKeyFallback(key);
        }

        var keyboardLayout = _nativeMethods.GetKeyboardLayout();
        var scanCode = _nativeMethods.MapVirtualKeyForLayout(checked((uint)key.Value), keyboardLayout);
        if (scanCode == 0)
        {
            return FormatVirtualKeyFallback(key);
        }

        // The scan code's low byte goes into bits 16 to 23 of the key-name parameter. Example:
        // 0xE01D gives low byte 0x1D and extended true, so the parameter is 0x1D0000 | 0x1000000 =
        // 0x11D0000.
        var low = checked((int)(scanCode & 0xFF));
        var extended = (scanCode & 0xFF00) != 0;
        var keyNameParameter = low << 16;
        if (extended)
        {
            keyNameParameter |= IKeyboardLayoutNativeMethods.ExtendedKeyNameFlag;
        }

        var keyName = _nativeMethods.GetKeyName(keyNameParameter);
        if (string.IsNullOrWhiteSpace(keyName))
        {
            return FormatVirtualKeyFallback(key);
        }

        displayAvailable = true;
        return keyName;
    }

    /// <summary>
    /// Any modifier value outside the six listed throws, which aborts the whole projection.
    /// </summary>
    private static (string Display, string Token) ProjectModifier(PhysicalModifier modifier) => modifier switch
    {
        PhysicalModifier.LeftControl => ("Left Ctrl", "LCtrl"),
        PhysicalModifier.RightControl => ("Right Ctrl", "RCtrl"),
        PhysicalModifier.LeftAlternate => ("Left Alt", "LAlt"),
        PhysicalModifier.RightAlternate => ("Right Alt", "RAlt"),
        PhysicalModifier.LeftShift => ("Left Shift", "LShift"),
        PhysicalModifier.RightShift => ("Right Shift", "RShift"),
        _ => throw new ArgumentOutOfRangeException(nameof(modifier)),
    };

    /// <summary>
    /// Example: a key value of 10 formats as "VK 0x0A"; X2 pads to at least two hex digits.
    /// </summary>
    private static string FormatVirtualKeyFallback(VirtualKeyCode key) => "VK 0x" +
        key.Value.ToString("X2", CultureInfo.InvariantCulture);
}
