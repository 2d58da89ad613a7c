/*
 * Sizes and positions the island surface window, anchoring frames to the target's bottom centre
 * and delegating placement to the shared resolver.
 */
using System.Windows;
using Mivatro.Windows.Platform;

namespace Mivatro.Desktop;

internal static class VoiceIslandSurfaceGeometry
{
    internal static readonly IslandDipSize MinimumHideVisibleSize = new(1, 1);
    internal static readonly IslandDipSize PersistentHostingSize = new(352, Math.Max(127, 537));

    /// <summary>
    /// Keeps each dimension between 1 and 176 by 36; for example, a 352x127 target gives 176x36.
    /// </summary>
    internal static IslandDipSize InitialShowVisibleSize(double targetWidth, double targetHeight) =>
        new(Math.Min(176, Math.Max(1, targetWidth)), Math.Min(36, Math.Max(1, targetHeight)));

    /// <summary>
    /// Centres horizontally and aligns bottoms: a target at X 0 with width 352 and visible width
    /// 176 gives X 88.
    /// </summary>
    internal static Rect FrameForVisibleSize(Rect targetFrame, IslandDipSize visibleSize) =>
        new(targetFrame.X + (targetFrame.Width - visibleSize.Width) / 2, targetFrame.Bottom - visibleSize.Height,
            visibleSize.Width, visibleSize.Height);

    internal static IslandWindowFrame ResolvePlacement(
        IslandMonitorSnapshot monitor,
        IslandDipSize host,
        double canvasHeight,
        IslandPositionPreference position)
    {
        // For bottom placement, the floating top inset is subtracted from the canvas height; other
        // positions pass the height unchanged.
        return IslandPlacementResolver.Resolve(
            monitor,
            host,
            position,
            canvasHeight - (position == IslandPositionPreference.Bottom
                ? VoiceIslandSurfacePresentationPolicy.FloatingTopInset(canvasHeight)
                : 0));
    }

    /// <summary>
    /// Returns the fixed persistent size whatever sizes are passed.
    /// </summary>
    internal static IslandDipSize HostingSize(
        double currentWidth,
        double currentHeight,
        double targetWidth,
        double targetHeight) =>
        PersistentHostingSize;
}
