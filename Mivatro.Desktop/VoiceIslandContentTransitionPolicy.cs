/*
 * Animates content changes only after the first presentation, with reduced motion off, and when
 * the mode-transition rule accepts the change of state.
 */
namespace Mivatro.Desktop;

internal static class VoiceIslandContentTransitionPolicy
{
    internal static bool ShouldAnimate(
        VoiceIslandSemanticState previous,
        VoiceIslandSemanticState current,
        bool firstPresentation,
        bool reduceMotion) =>
        !firstPresentation && !reduceMotion
            && VoiceIslandTransitionPolicy.ShouldAnimateModeTransition(previous, current);
}
