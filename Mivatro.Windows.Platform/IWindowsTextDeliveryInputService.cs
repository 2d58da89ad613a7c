/*
 * Paste steps for one delivery: wait for the paste gate up to a maximum, issue the paste against a
 * target snapshot and a clipboard lease, and release by identity.
 */
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

internal interface IWindowsTextDeliveryInputService
{
    TextDeliveryPasteGateResult WaitForPasteGate(TextDeliveryOperationContext context, TimeSpan maximumWait, CancellationToken cancellationToken);
    TextDeliveryInputResult IssuePaste(TextDeliveryOperationContext context, TextDeliveryTargetSnapshot target, TextDeliveryClipboardLease clipboard, CancellationToken cancellationToken);
    void Release(TextDeliveryIdentity identity);
}
