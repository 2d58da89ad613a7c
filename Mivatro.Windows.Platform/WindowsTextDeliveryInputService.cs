using Mivatro.Application;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Sends the Ctrl+V chord once the user has let go of every modifier and no IME composition runs
/// in the target, and only while the clipboard still holds the text prepared for this delivery.
/// </summary>
internal sealed class WindowsTextDeliveryInputService(
    IWindowsTextDeliveryInputNativeMethods nativeMethods,
    IWindowsTextDeliveryTargetService targets,
    IWindowsTextDeliveryClipboardService clipboard,
    TimeProvider timeProvider) : IWindowsTextDeliveryInputService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(10);

    public TextDeliveryPasteGateResult WaitForPasteGate(TextDeliveryOperationContext context, TimeSpan maximumWait, CancellationToken cancellationToken)
    {
        var until = timeProvider.GetTimestamp() + (long)(maximumWait.TotalSeconds * timeProvider.TimestampFrequency);
        while (true)
        {
            var result = Check(context);
            var now = timeProvider.GetTimestamp();
            if (result == TextDeliveryPasteGateResult.Allowed || cancellationToken.IsCancellationRequested ||
                now >= until || now >= context.TargetDeadlineTimestamp)
                return result;
            Thread.Sleep(PollInterval);
        }
    }

    public TextDeliveryInputResult IssuePaste(TextDeliveryOperationContext context, TextDeliveryTargetSnapshot target, TextDeliveryClipboardLease lease, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested || timeProvider.GetTimestamp() >= context.TargetDeadlineTimestamp ||
            !clipboard.TryGetTemporarySequence(context.Identity, lease, out var sequence) ||
            nativeMethods.GetClipboardSequenceNumber() != sequence)
            return TextDeliveryInputResult.Rejected;
        targets.MarkWriteStarted(context.Identity);
        var sent = nativeMethods.SendKeyboardInput(
        [
            new(WindowsTextDeliveryVirtualKeys.Control, false),
            new(WindowsTextDeliveryVirtualKeys.V, false),
            new(WindowsTextDeliveryVirtualKeys.V, true),
            new(WindowsTextDeliveryVirtualKeys.Control, true),
        ]);
        return sent == 4 ? TextDeliveryInputResult.FullyAccepted
            : sent == 0 ? TextDeliveryInputResult.Rejected
            : TextDeliveryInputResult.PartiallyAccepted;
    }

    /// <summary>
    /// Nothing is held per delivery between the gate and the paste.
    /// </summary>
    public void Release(TextDeliveryIdentity identity)
    {
    }

    private TextDeliveryPasteGateResult Check(TextDeliveryOperationContext context)
    {
        if (!nativeMethods.IsDefaultInputDesktopAvailable() || !nativeMethods.TryAreModifiersReleased(out var released))
            return TextDeliveryPasteGateResult.InputStateUnknown;
        if (!released) return TextDeliveryPasteGateResult.ModifierStillPressed;
        var window = targets.TryGetNativeTarget(context.Identity, out var target)
            ? target.FocusWindowHandle != 0 ? target.FocusWindowHandle : target.WindowHandle
            : 0;
        return nativeMethods.GetImeCompositionState(window) switch
        {
            WindowsImeCompositionState.Active => TextDeliveryPasteGateResult.ImeCompositionActive,
            WindowsImeCompositionState.Unknown => TextDeliveryPasteGateResult.InputStateUnknown,
            _ => TextDeliveryPasteGateResult.Allowed,
        };
    }
}
