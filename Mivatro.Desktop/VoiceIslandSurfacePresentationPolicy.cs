/*
 * Pure geometry and opacity math for presenting the island surface. It decides how far the surface
 * slides when hidden and how much of a floating surface's top is inset. It also gives the
 * rectangle that is visible or clipped at a given reveal progress, and how content fades in.
 * Reveal progress is clamped to 0–1, and the content fade applies a smoothstep over the 0.35–0.8
 * stretch of that progress.
 */
using System.Windows;
using Mivatro.Windows.Platform;

namespace Mivatro.Desktop;

internal static class VoiceIslandSurfacePresentationPolicy
{
    internal const double FloatingHiddenWidth = 112;
    internal const double FloatingContentRevealStart = 0.35;
    internal const double FloatingContentRevealEnd = 0.8;
    internal const double FloatingMaximumTopInset = 30;

    internal static double HiddenOffset(double height, IslandPositionPreference preference)
    {
        // Bottom placement slides 32% of the height, clamped to 14–24, and returns it positive
        // (downward). Any other placement slides 26%, clamped to 10–18, and returns it negative
        // (upward). For example, height 50 gives 16 at Bottom and -13 otherwise.
        var distance = preference == IslandPositionPreference.Bottom
            ? Math.Min(24, Math.Max(14, height * 0.32))
            : Math.Min(18, Math.Max(10, height * 0.26));
        return preference == IslandPositionPreference.Bottom ? distance : -distance;
    }

    internal static double FloatingTopInset(double height)
    {
        // The inset grows linearly from 0 at height 32 to the full 30 at height 82. For example,
        // height 57 gives (25/50)*30 = 15.
        var normalized = Math.Clamp((height - 32) / 50, 0, 1);
        return FloatingMaximumTopInset * normalized;
    }

    internal static double TopAnchoredCanvasOffset(
        double surfaceHeight,
        double hostingHeight,
        IslandPositionPreference preference)
    {
        if (preference != IslandPositionPreference.Top)
        {
            return 0;
        }

        // This is the host's inset minus the surface's inset, never negative. For example, host 82
        // (inset 30) and surface 57 (inset 15) give 15.
        return Math.Max(0, FloatingTopInset(hostingHeight) - FloatingTopInset(surfaceHeight));
    }

    internal static Rect VisibleSurfaceRect(double width, double height, bool isFloating)
    {
        var topInset = isFloating ? FloatingTopInset(height) : 0;
        return new Rect(0, topInset, Math.Max(0, width), Math.Max(0, height - topInset));
    }

    internal static double ContentOpacity(double revealProgress)
    {
        return SmoothProgress(Normalize(
            revealProgress,
            FloatingContentRevealStart,
            FloatingContentRevealEnd));
    }

    internal static double RecordingContentOpacity(double height)
    {
        // Content fades from 0 at height 42 to 1 at height 64.
        return Math.Clamp((height - 42) / 22, 0, 1);
    }

    internal static Rect VisibleClip(
        double width,
        double height,
        double revealProgress,
        bool isFloating)
    {
        var progress = Math.Clamp(revealProgress, 0, 1);
        if (!isFloating)
        {
            // A non-floating surface reveals top-down: the clip keeps the full width and its
            // height grows with progress.
            return new Rect(0, 0, Math.Max(0, width), Math.Max(0, height) * progress);
        }

        var frame = VisibleSurfaceRect(width, height, isFloating: true);
        // A floating surface widens from a centered width of at most 112 to the full width. For
        // example, width 300 at progress 0.5 gives 112 + 188*0.5 = 206, with its left edge at 47.
        var floatingWidth = Math.Min(FloatingHiddenWidth, width)
            + (width - Math.Min(FloatingHiddenWidth, width)) * progress;
        return new Rect(
            (width - floatingWidth) / 2,
            frame.Top,
            Math.Max(0, floatingWidth),
            frame.Height);
    }

    private static double Normalize(double value, double start, double end)
    {
        return Math.Clamp((value - start) / (end - start), 0, 1);
    }

    private static double SmoothProgress(double progress)
    {
        // This is smoothstep 3p²−2p³. It maps 0 to 0, 0.5 to 0.5 and 1 to 1, with zero slope at
        // both ends.
        return progress * progress * (3 - 2 * progress);
    }
}
