/*
 * Input checks and actions: desktop availability, modifier release, IME composition state,
 * clipboard sequence, and sending keyboard input.
 */
namespace Mivatro.Windows.Platform;

internal interface IWindowsTextDeliveryInputNativeMethods
{
    bool IsDefaultInputDesktopAvailable();
    bool TryAreModifiersReleased(out bool released);
    WindowsImeCompositionState GetImeCompositionState(nint windowHandle);
    uint GetClipboardSequenceNumber();
    uint SendKeyboardInput(IReadOnlyList<WindowsKeyboardInput> inputs);
}
