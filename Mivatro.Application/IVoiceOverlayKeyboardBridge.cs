/*
 * Attaches an island dismiss request sink and reports the attachment as a registration result.
 */
using Mivatro.Domain.Keyboard;

namespace Mivatro.Application;

public interface IVoiceOverlayKeyboardBridge
{
    VoiceOverlayKeyboardRegistrationResult
        AttachOverlayDismissSink(
            IIslandDismissRequestSink sink);
}
