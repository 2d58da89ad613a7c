/*
 * Supplies the current voice language preference snapshot asynchronously, with cancellation.
 */
namespace Mivatro.Application;

public interface IVoiceLanguagePreferenceProvider
{
    Task<VoiceLanguagePreferenceSnapshot> GetCurrentAsync(
        CancellationToken cancellationToken);
}
