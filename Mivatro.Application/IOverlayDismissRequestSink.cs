/*
 * Tries to dismiss an overlay for a request, given a keyboard capability source and a token scoped
 * to the consumer's lifetime.
 */
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public interface IOverlayDismissRequestSink
{
    OverlayDismissResult TryDismissOverlay(
        OverlayDismissRequest request,
        IKeyboardCapabilityStateSource capabilities,
        CancellationToken consumerLifetime);
}
