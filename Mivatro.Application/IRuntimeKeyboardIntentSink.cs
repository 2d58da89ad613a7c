/*
 * Handles a command envelope asynchronously and answers with an acknowledgement. The token follows
 * the generation lifetime.
 */
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public interface IRuntimeKeyboardIntentSink
{
    ValueTask<RuntimeKeyboardAcknowledgement> HandleAsync(
        RuntimeKeyboardCommandEnvelope envelope,
        CancellationToken generationLifetimeCancellation);
}
