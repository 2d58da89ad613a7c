/*
 * Wraps a settings option with seven level-bar segments and lights the leading segments in
 * proportion to a level value.
 */
using Mivatro.Application;

namespace Mivatro.Desktop;

internal sealed class MicrophonePickerOption
{
    public MicrophonePickerOption(SettingsOption option)
    {
        Option = option;
        LevelBars = Enumerable.Range(0, 7)
            .Select(_ => new MicrophonePickerLevelBar())
            .ToArray();
    }

    public SettingsOption Option { get; }
    public string Id => Option.Id;
    public string DisplayName => Option.DisplayName;
    public IReadOnlyList<MicrophonePickerLevelBar> LevelBars { get; }

    internal void SetLevel(double level)
    {
        // NaN, infinite, or levels at or below 0.03 light no bars. Otherwise 0.5 gives ceil(3.5) =
        // 4 of 7 bars, and any level above 1 is clamped to 7.
        var activeCount = double.IsFinite(level) && level > 0.03
            ? Math.Clamp(
                (int)Math.Ceiling(level * LevelBars.Count),
                1,
                LevelBars.Count)
            : 0;
        for (var index = 0; index < LevelBars.Count; index++)
        {
            LevelBars[index].IsActive = index < activeCount;
        }
    }
}
