/*
 * Starting returns a keyboard consumer registration result, while quiesce and cleanup return plain
 * tasks. All three take optional tokens.
 */
namespace Mivatro.Application;

public interface IVoiceAttemptLifecycle
{
    Task<RuntimeKeyboardConsumerRegistrationResult> StartAsync(
        CancellationToken cancellationToken = default);

    Task QuiesceAsync(CancellationToken cancellationToken = default);

    Task CleanupAsync(CancellationToken cancellationToken = default);
}
