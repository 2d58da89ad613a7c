/*
 * Restarts the keyboard listener for the engine epoch the caller expects and reports the result as
 * a boolean.
 */
namespace Mivatro.Application;

public interface IKeyboardRecoveryActions
{
    Task<bool> RestartKeyboardListenerAsync(
        long expectedEngineEpoch,
        CancellationToken cancellationToken);
}
