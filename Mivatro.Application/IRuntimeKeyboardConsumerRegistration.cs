/*
 * Manages intent sink registrations through tokens. Attach returns a registration result, replace
 * swaps the sink behind an existing token, and detach returns a boolean. All calls return
 * ValueTask and take optional tokens.
 */
namespace Mivatro.Application;

public interface IRuntimeKeyboardConsumerRegistration
{
    ValueTask<RuntimeKeyboardConsumerRegistrationResult> AttachAsync(
        IRuntimeKeyboardIntentSink sink,
        CancellationToken cancellationToken = default);

    ValueTask<RuntimeKeyboardConsumerRegistrationResult> ReplaceAsync(
        RuntimeKeyboardConsumerToken currentToken,
        IRuntimeKeyboardIntentSink replacementSink,
        CancellationToken cancellationToken = default);

    ValueTask<bool> DetachAsync(
        RuntimeKeyboardConsumerToken token,
        CancellationToken cancellationToken = default);
}
