using Mivatro.Application;
using Mivatro.Infrastructure;

namespace Mivatro.Desktop;

/// <summary>
/// Reads the saved spoken language and its variant for each attempt; "auto" means auto-detect.
/// </summary>
internal sealed class DesktopVoiceLanguagePreferenceProvider(ISettingsPreferencesStore preferencesStore)
    : IVoiceLanguagePreferenceProvider
{
    private readonly ISettingsPreferencesStore _preferencesStore = preferencesStore
        ?? throw new ArgumentNullException(nameof(preferencesStore));

    public async Task<VoiceLanguagePreferenceSnapshot> GetCurrentAsync(CancellationToken cancellationToken)
    {
        var preferences = (await _preferencesStore.LoadAsync(cancellationToken).ConfigureAwait(false)).Preferences;
        var language = preferences.SpokenLanguageId;
        if (string.IsNullOrWhiteSpace(language) || string.Equals(language, "auto", StringComparison.Ordinal))
            return VoiceLanguagePreferenceSnapshot.AutoDetect;
        // The saved variant locale, when there is one, is the language the rewrite is written in.
        var variant = preferences.LanguageVariants.TryGetValue(language, out var saved) ? saved : null;
        return new VoiceLanguagePreferenceSnapshot(language, variant, language, variant);
    }
}
