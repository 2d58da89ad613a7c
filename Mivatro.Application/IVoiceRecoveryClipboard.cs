/*
 * Copies text for recovery asynchronously and reports success as a boolean.
 */
namespace Mivatro.Application;

public interface IVoiceRecoveryClipboard
{
    Task<bool> CopyAsync(string text, CancellationToken cancellationToken);
}
