/*
 * Turns a raw voice level into the waveform's live/idle decision and its displayed level.
 * Non-finite input counts as 0, and all input is clamped to 0–1.
 */
namespace Mivatro.Desktop;

internal static class VoiceIslandWaveformLevelMapper
{
    internal const double ExpandedIdleRawLevel = 0.02;
    internal const double ExpandedLiveRawLevel = 0.035;

    internal static bool ShouldRenderExpandedLive(double rawLevel, bool wasRenderingLive)
    {
        var normalized = Sanitize(rawLevel);
        // The band between 0.02 and 0.035 keeps a level hovering near one threshold from flipping
        // the display every frame.
        return wasRenderingLive
            ? normalized > ExpandedIdleRawLevel
            : normalized >= ExpandedLiveRawLevel;
    }

    internal static double DisplayedLiveLevel(double rawLevel)
    {
        var normalized = Sanitize(rawLevel);
        // This curve boosts quiet levels. For example, 0.1 gives 0.1^0.7*1.35 ≈ 0.27, and anything
        // above about 0.65 saturates at 1.
        return normalized <= 0 ? 0 : Math.Min(Math.Pow(normalized, 0.7) * 1.35, 1);
    }

    private static double Sanitize(double rawLevel)
    {
        return Math.Clamp(double.IsFinite(rawLevel) ? rawLevel : 0, 0, 1);
    }
}
