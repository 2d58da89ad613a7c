/*
 * Applies the saved interface language at startup. It loads the preferences and passes their
 * language id to the culture controller. If the store reports the preferences unavailable, it
 * returns and the culture already in effect stays.
 */
using Mivatro.Infrastructure;

namespace Mivatro.Desktop;

internal sealed class UiCultureBootstrapper : IUiCultureBootstrapper
{
    private readonly ISettingsPreferencesStore _preferencesStore;
    private readonly IUiCultureController _culture;

    public UiCultureBootstrapper(
        ISettingsPreferencesStore preferencesStore,
        IUiCultureController culture)
    {
        _preferencesStore = preferencesStore ?? throw new ArgumentNullException(nameof(preferencesStore));
        _culture = culture ?? throw new ArgumentNullException(nameof(culture));
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        var loadResult = await _preferencesStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (loadResult.Kind == SettingsPreferencesLoadKind.Unavailable)
        {
            return;
        }

        // Apply returns false for an unknown id, and that result is ignored here, so startup
        // carries on with the current culture.
        _culture.Apply(loadResult.Preferences.InterfaceLanguageId);
    }
}
