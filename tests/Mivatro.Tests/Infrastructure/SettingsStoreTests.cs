using Mivatro.Infrastructure;

namespace Mivatro.Tests.Infrastructure;

/// <summary>The device settings file through JsonSettingsStore and the typed preferences store over it.</summary>
public sealed class SettingsStoreTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("mivatro-settings-").FullName;
    private string SettingsPath => Path.Combine(_directory, "settings.json");

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task PreferencesSurviveARestartAndAnInvalidValueIsRefused()
    {
        // Each store over the same path rereads the file, which stands in for a restart.
        var first = new JsonSettingsPreferencesStore(new JsonSettingsStore(SettingsPath));
        var saved = await first.UpdateAsync(p => p with { SpokenLanguageId = "de", ShowInTaskbar = false }, CancellationToken.None);
        Assert.True(saved.Succeeded);
        // "xx-XX" is not an accepted interface language, so the whole update is refused.
        var refused = await first.UpdateAsync(p => p with { InterfaceLanguageId = "xx-XX" }, CancellationToken.None);
        Assert.False(refused.Succeeded);

        var loaded = await new JsonSettingsPreferencesStore(new JsonSettingsStore(SettingsPath)).LoadAsync(CancellationToken.None);
        Assert.Equal(SettingsPreferencesLoadKind.Usable, loaded.Kind);
        // InterfaceLanguageId is still "system", because the refused update wrote nothing.
        Assert.Equal(("de", false, "system"), (loaded.Preferences.SpokenLanguageId, loaded.Preferences.ShowInTaskbar, loaded.Preferences.InterfaceLanguageId));
    }

    [Fact]
    public async Task AFreshInstallListensToTheVoiceShortcut()
    {
        // No settings file exists yet, so these are the defaults.
        var loaded = await new JsonSettingsPreferencesStore(new JsonSettingsStore(SettingsPath)).LoadAsync(CancellationToken.None);
        Assert.True(loaded.Preferences.DevelopmentVoiceShortcutListeningEnabled);
    }

    [Fact]
    public async Task DamagedFileIsSetAsideAndDefaultsAreUsedUntilTheNextWrite()
    {
        await File.WriteAllTextAsync(SettingsPath, "{ \"settings\": { broken");
        var store = new JsonSettingsStore(SettingsPath);
        var preferences = new JsonSettingsPreferencesStore(store);

        var loaded = await preferences.LoadAsync(CancellationToken.None);
        Assert.Equal(SettingsPreferences.Default.SpokenLanguageId, loaded.Preferences.SpokenLanguageId);
        Assert.Equal(SettingsLoadResultKind.DocumentRecovered, (await store.LoadAsync()).LoadResult.Kind);
        // The damaged text is kept in one settings.json.damaged-* file, not discarded.
        Assert.Contains("broken", await File.ReadAllTextAsync(Assert.Single(Directory.GetFiles(_directory, "settings.json.damaged-*"))));

        // The next successful write replaces the damaged file with a readable one.
        Assert.True((await preferences.UpdateAsync(p => p with { SpokenLanguageId = "ja" }, CancellationToken.None)).Succeeded);
        var reread = await new JsonSettingsPreferencesStore(new JsonSettingsStore(SettingsPath)).LoadAsync(CancellationToken.None);
        Assert.Equal("ja", reread.Preferences.SpokenLanguageId);
    }
}
