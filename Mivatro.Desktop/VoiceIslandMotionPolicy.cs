/*
 * Holds the timing for the voice island's animations and maps each transition kind to its
 * duration. Mode switches use a fixed cubic ease, and a 0.92 starting content opacity is kept
 * alongside it for mode transitions.
 */
using System.Windows.Media.Animation;

namespace Mivatro.Desktop;

internal static class VoiceIslandMotionPolicy
{
    internal static readonly TimeSpan EnterDuration = TimeSpan.FromMilliseconds(220);
    internal static readonly TimeSpan MorphDuration = TimeSpan.FromMilliseconds(400);
    internal static readonly TimeSpan ExitDuration = TimeSpan.FromMilliseconds(180);
    internal static readonly TimeSpan ModeTransitionDuration = TimeSpan.FromMilliseconds(180);

    /// <summary>
    /// Control points (0.42, 0) and (0.58, 1) form a symmetric ease-in-out curve. KeySpline accepts
    /// only coordinates in the 0–1 range, so edits must stay inside it.
    /// </summary>
    internal const double ModeTransitionControlPointX1 = 0.42;
    internal const double ModeTransitionControlPointY1 = 0;
    internal const double ModeTransitionControlPointX2 = 0.58;
    internal const double ModeTransitionControlPointY2 = 1;
    internal const double ModeTransitionInitialContentOpacity = 0.92;

    internal static KeySpline CreateModeTransitionSpline()
    {
        return new(
            ModeTransitionControlPointX1,
            ModeTransitionControlPointY1,
            ModeTransitionControlPointX2,
            ModeTransitionControlPointY2);
    }

    /// <summary>
    /// Any transition kind not listed here, including an undefined enum value, gets a zero
    /// duration.
    /// </summary>
    internal static TimeSpan DurationFor(VoiceIslandTransitionKind transition)
    {
        return transition switch
        {
            VoiceIslandTransitionKind.Enter => EnterDuration,
            VoiceIslandTransitionKind.Morph => MorphDuration,
            VoiceIslandTransitionKind.Exit => ExitDuration,
            _ => TimeSpan.Zero
        };
    }
}
