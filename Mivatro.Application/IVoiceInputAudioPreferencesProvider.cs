/*
 * Supplies audio preferences for a new voice attempt asynchronously, with cancellation.
 */
namespace Mivatro.Application;

public interface IVoiceInputAudioPreferencesProvider
{
    Task<VoiceInputAudioPreferences> GetForNewAttemptAsync(
        CancellationToken cancellationToken);
}
