/*
 * Builds the plans that drive showing and hiding the island. Each plan records the frame to end on
 * and the visible frame to start from. It also records whether to order the window out afterwards,
 * whether input is enabled, the animation kind, and the presentation generation it was created
 * for. Both plans set CancelsCurrentAnimation. A separate rule decides which semantic mode changes
 * get a mode transition animation.
 */
using System.Windows;

namespace Mivatro.Desktop;

internal readonly record struct VoiceIslandTransitionPlan(
    Rect TargetFrame,
    Rect InitialVisibleFrame,
    bool OrderOutOnCompletion,
    bool InteractionEnabled,
    VoiceIslandTransitionKind AnimationKind,
    bool CancelsCurrentAnimation,
    long RequiredPresentationGeneration);

internal static class VoiceIslandTransitionPolicy
{
    internal static VoiceIslandTransitionPlan CreateShowPlan(
        Rect targetFrame,
        bool firstPresentation,
        bool retargetingExit,
        long presentationGeneration)
    {
        // Only a first presentation that is not retargeting an exit starts from the smaller
        // initial visible size; every other show starts at the target frame. AnimationKind is
        // Enter for any first presentation, even a retargeted exit, and Morph otherwise.
        var animatedTransition = firstPresentation && !retargetingExit;
        var initialVisibleFrame = animatedTransition
            ? VoiceIslandSurfaceGeometry.FrameForVisibleSize(
                targetFrame,
                VoiceIslandSurfaceGeometry.InitialShowVisibleSize(targetFrame.Width, targetFrame.Height))
            : targetFrame;

        return new VoiceIslandTransitionPlan(
            targetFrame,
            initialVisibleFrame,
            OrderOutOnCompletion: false,
            InteractionEnabled: true,
            AnimationKind: firstPresentation
                ? VoiceIslandTransitionKind.Enter
                : VoiceIslandTransitionKind.Morph,
            CancelsCurrentAnimation: true,
            RequiredPresentationGeneration: presentationGeneration);
    }

    internal static VoiceIslandTransitionPlan CreateHidePlan(
        Rect currentFrame,
        long presentationGeneration)
    {
        // The target stays the current frame, and the InitialVisibleFrame slot holds that frame
        // shrunk to the minimum hide size.
        var collapsedVisibleFrame = VoiceIslandSurfaceGeometry.FrameForVisibleSize(
            currentFrame,
            VoiceIslandSurfaceGeometry.MinimumHideVisibleSize);
        return new VoiceIslandTransitionPlan(
            currentFrame,
            collapsedVisibleFrame,
            OrderOutOnCompletion: true,
            InteractionEnabled: false,
            AnimationKind: VoiceIslandTransitionKind.Exit,
            CancelsCurrentAnimation: true,
            RequiredPresentationGeneration: presentationGeneration);
    }

    internal static bool ShouldAnimateModeTransition(
        VoiceIslandSemanticState previous,
        VoiceIslandSemanticState current)
    {
        if (previous.Mode == current.Mode)
        {
            return false;
        }

        // A return to Listening from Processing or VoiceRecovery is not animated.
        if (current.Mode == Mivatro.Application.IslandPresentationMode.Listening
            && previous.Mode is Mivatro.Application.IslandPresentationMode.Processing or Mivatro.Application.IslandPresentationMode.VoiceRecovery)
        {
            return false;
        }

        // Every other mode change animates, except entering Terminal with RetryAvailable. For
        // example, Listening→Processing returns true, while Processing→Terminal with
        // RetryAvailable returns false.
        return current.Mode != Mivatro.Application.IslandPresentationMode.Terminal
            || current.TerminalState != Mivatro.Application.IslandTerminalState.RetryAvailable;
    }
}
