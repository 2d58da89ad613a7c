namespace Mivatro.Domain.Keyboard;

/// <summary>
/// A Windows virtual-key code.
/// </summary>
public readonly record struct VirtualKeyCode(int Value)
{
    /// <summary>
    /// Primary keys outside 0 to 255 make a KeyboardKey invalid, and invalid keys are ignored as
    /// gesture input.
    /// </summary>
    public bool IsInByteRange => Value is >= 0 and <= 255;
}

/// <summary>
/// Keys relevant to trigger recognition. Escape/cancel and text-edit keys are
/// expressed with well-known virtual-key codes instead of new semantic events.
/// </summary>
public static class VirtualKeys
{
    public static readonly VirtualKeyCode Backspace = new(0x08);
    public static readonly VirtualKeyCode Tab = new(0x09);
    public static readonly VirtualKeyCode Enter = new(0x0D);
    public static readonly VirtualKeyCode Escape = new(0x1B);
    public static readonly VirtualKeyCode Space = new(0x20);
    public static readonly VirtualKeyCode PageUp = new(0x21);
    public static readonly VirtualKeyCode PageDown = new(0x22);
    public static readonly VirtualKeyCode End = new(0x23);
    public static readonly VirtualKeyCode Home = new(0x24);
    public static readonly VirtualKeyCode Left = new(0x25);
    public static readonly VirtualKeyCode Up = new(0x26);
    public static readonly VirtualKeyCode Right = new(0x27);
    public static readonly VirtualKeyCode Down = new(0x28);
    public static readonly VirtualKeyCode Insert = new(0x2D);
    public static readonly VirtualKeyCode Delete = new(0x2E);
    public static readonly VirtualKeyCode F4 = new(0x73);
    public static readonly VirtualKeyCode F12 = new(0x7B);

    // US/ANSI auxiliary keys.
    public static readonly VirtualKeyCode Oem1 = new(0xBA);
    public static readonly VirtualKeyCode OemPlus = new(0xBB);
    public static readonly VirtualKeyCode OemComma = new(0xBC);
    public static readonly VirtualKeyCode OemMinus = new(0xBD);
    public static readonly VirtualKeyCode OemPeriod = new(0xBE);
    public static readonly VirtualKeyCode Oem2 = new(0xBF);
    public static readonly VirtualKeyCode Oem3 = new(0xC0);
    public static readonly VirtualKeyCode Oem4 = new(0xDB);
    public static readonly VirtualKeyCode Oem5 = new(0xDC);
    public static readonly VirtualKeyCode Oem6 = new(0xDD);
    public static readonly VirtualKeyCode Oem7 = new(0xDE);
    public static readonly VirtualKeyCode Oem102 = new(0xE2);
}

/// <summary>Normalized key content consumed by the gesture reducer.</summary>
/// <remarks>
/// Construct values through the factories. A key is exactly one modifier role,
/// or exactly one primary in-range virtual-key role. The zero value is invalid
/// and every invalid value is deliberately non-participating.
/// </remarks>
public readonly record struct KeyboardKey
{
    private KeyboardKey(PhysicalModifier? modifier, VirtualKeyCode? primaryVirtualKey)
    {
        Modifier = modifier;
        PrimaryVirtualKey = primaryVirtualKey;
    }

    public PhysicalModifier? Modifier { get; }
    public VirtualKeyCode? PrimaryVirtualKey { get; }

    /// <summary>
    /// Exactly one of the two roles must be set; both set or neither set, including the default
    /// value, makes the key invalid.
    /// </summary>
    public bool IsModifier => Modifier is not null && PrimaryVirtualKey is null;
    public bool IsPrimary => PrimaryVirtualKey is not null && Modifier is null;
    /// <summary>
    /// Modifiers have no range check; only primary codes must fit a byte.
    /// </summary>
    public bool IsValid => IsModifier || (IsPrimary && PrimaryVirtualKey?.IsInByteRange == true);

    public static KeyboardKey FromModifier(PhysicalModifier modifier) =>
        new(modifier, null);

    public static KeyboardKey FromPrimary(VirtualKeyCode primaryVirtualKey) =>
        new(null, primaryVirtualKey);
}
