using Mivatro.Infrastructure;

namespace Mivatro.Desktop;

/// <summary>
/// Unlocks the diagnostics tools after a run of taps on the logo and remembers the unlock in the
/// settings preferences (DiagnosticsUnlocked). Any other interaction resets the run.
/// </summary>
internal sealed class DiagnosticFeatureAccessStore(ISettingsPreferencesStore preferences, TimeProvider timeProvider)
{
    private const int RequiredTaps = 7;
    private static readonly TimeSpan MaximumTapGap = TimeSpan.FromSeconds(2);
    private readonly object _sync = new();
    private int _taps;
    private DateTimeOffset _lastTap;

    internal async Task<bool> IsUnlockedAsync() =>
        (await preferences.LoadAsync(CancellationToken.None).ConfigureAwait(false)).Preferences.DiagnosticsUnlocked;

    /// <summary>
    /// True only for the tap that completes the run on a store that was still locked.
    /// </summary>
    public async Task<bool> RegisterLogoTapAsync()
    {
        lock (_sync)
        {
            var now = timeProvider.GetUtcNow();
            _taps = _taps > 0 && now - _lastTap <= MaximumTapGap ? _taps + 1 : 1;
            _lastTap = now;
            if (_taps < RequiredTaps)
            {
                return false;
            }

            _taps = 0;
        }

        if (await IsUnlockedAsync().ConfigureAwait(false))
        {
            return false;
        }

        SettingsPreferencesWriteResult result = await preferences.UpdateAsync(
            current => current with { DiagnosticsUnlocked = true },
            CancellationToken.None).ConfigureAwait(false);
        return result.Succeeded;
    }

    public void ResetTapSequence()
    {
        lock (_sync)
        {
            _taps = 0;
        }
    }
}
