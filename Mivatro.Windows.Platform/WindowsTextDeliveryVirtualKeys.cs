/*
 * Windows virtual-key codes: 17 is Ctrl (0x11) and 86 is V (0x56).
 */
namespace Mivatro.Windows.Platform;

internal static class WindowsTextDeliveryVirtualKeys
{
    internal const ushort Control = 17;
    internal const ushort V = 86;
}
