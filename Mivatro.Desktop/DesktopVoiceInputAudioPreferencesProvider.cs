using Mivatro.Application;
using Mivatro.Infrastructure;

namespace Mivatro.Desktop;

/// <summary>
/// Hands each new voice attempt its input audio preferences, read from the stored settings.
/// </summary>
internal sealed class DesktopVoiceInputAudioPreferencesProvider(ISettingsPreferencesStore preferencesStore) : IVoiceInputAudioPreferencesProvider
{
    public async Task<VoiceInputAudioPreferences> GetForNewAttemptAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var preferences = (await preferencesStore.LoadAsync(cancellationToken).ConfigureAwait(false)).Preferences;
        return new VoiceInputAudioPreferences(preferences.InteractionSoundsEnabled, preferences.MuteDuringVoiceInput);
    }
}
