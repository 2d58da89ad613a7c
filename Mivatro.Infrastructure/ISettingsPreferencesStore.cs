using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>
/// Typed access to the settings section of the portable settings document.
/// </summary>
public interface ISettingsPreferencesStore
{
    Task<SettingsPreferencesLoadResult> LoadAsync(CancellationToken cancellationToken);

    Task<SettingsPreferencesWriteResult> UpdateAsync(
        Func<SettingsPreferences, SettingsPreferences> update,
        CancellationToken cancellationToken);
}
