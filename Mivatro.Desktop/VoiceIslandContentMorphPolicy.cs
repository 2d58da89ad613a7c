/*
 * Maps the island's height to opacity, offset and scale for compact and expanded content, so the
 * two cross-fade as the island grows.
 */
namespace Mivatro.Desktop;

internal static class VoiceIslandContentMorphPolicy
{
    internal static double ExpandedProgress(double height)
    {
        // Heights 32 to 82 map linearly onto 0 to 1; for example, 57 gives 0.5.
        return Math.Clamp((height - 32) / 50, 0, 1);
    }

    /// <summary>
    /// Expanded content stays invisible until progress passes 0.58 (about height 61), then eases to
    /// full opacity at 82.
    /// </summary>
    internal static double HoverExpandedOpacity(double height) =>
        SmoothProgress(Normalize(ExpandedProgress(height), 0.58, 1));

    internal static double HoverCompactOpacity(double height) =>
        1 - SmoothProgress(Normalize(ExpandedProgress(height), 0.62, 0.94));

    internal static double HoverExpandedOffset(double height) =>
        -8 * (1 - HoverExpandedOpacity(height));

    internal static double HoverCompactOffset(double height) =>
        -2 * SmoothProgress(Normalize(ExpandedProgress(height), 0.62, 0.94));

    internal static double HoverExpandedScale(double height) =>
        0.985 + 0.015 * HoverExpandedOpacity(height);

    internal static double HoverCompactScale(double height) =>
        1 - 0.014 * ExpandedProgress(height);

    private static double Normalize(double value, double start, double end) =>
        Math.Clamp((value - start) / (end - start), 0, 1);

    /// <summary>
    /// Smoothstep 3p^2 - 2p^3 leaves 0.5 unchanged but eases the motion in and out at both ends.
    /// </summary>
    private static double SmoothProgress(double progress) => progress * progress * (3 - 2 * progress);
}
