using System.Text.Json.Nodes;
using Mivatro.Infrastructure;

namespace Mivatro.Desktop;

/// <summary>
/// Unlocks the diagnostics tools after a run of taps on the logo and remembers the unlock in the
/// settings document. Any other interaction resets the run.
/// </summary>
internal sealed class DiagnosticFeatureAccessStore(ISettingsStore settings, TimeProvider timeProvider)
{
    private const int RequiredTaps = 7;
    private static readonly TimeSpan MaximumTapGap = TimeSpan.FromSeconds(2);
    private const string UnlockedKey = "diagnostics_unlocked";
    private readonly object _sync = new();
    private int _taps;
    private DateTimeOffset _lastTap;

    private async Task<bool> IsUnlockedAsync()
    {
        JsonObject document = (await settings.LoadAsync().ConfigureAwait(false)).CreateDocumentCopy();
        return document[UnlockedKey] is JsonValue value && value.TryGetValue(out bool unlocked) && unlocked;
    }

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

        SettingsWriteResult result = await settings.UpdateAsync(
            null,
            SettingsSection.Settings,
            document =>
            {
                document[UnlockedKey] = true;
                return false;
            }).ConfigureAwait(false);
        return result.Kind is SettingsWriteResultKind.Succeeded;
    }

    public void ResetTapSequence()
    {
        lock (_sync)
        {
            _taps = 0;
        }
    }
}
