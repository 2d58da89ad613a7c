using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>
/// Hands each new voice attempt its input audio preferences.
/// </summary>
internal sealed class DesktopVoiceInputAudioPreferencesProvider : IVoiceInputAudioPreferencesProvider
{
    public Task<VoiceInputAudioPreferences> GetForNewAttemptAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new VoiceInputAudioPreferences());
    }
}
