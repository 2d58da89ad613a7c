/*
 * Turns a panel size in device-independent units into a pixel window frame on one monitor, and
 * decides when the panel should follow the cursor to another monitor. Resolve scales sizes and
 * margins by the monitor's DPI. It centres the panel horizontally and then places it vertically
 * according to the position preference. Each shrunk margin or oversized panel is recorded as a
 * diagnostic flag rather than an error. Observe is a pure reducer: the caller passes the state it
 * got from the previous call, plus fresh monitor readings, and receives the next state and whether
 * to move.
 */
using System.Runtime.InteropServices;

namespace Mivatro.Windows.Platform;

public readonly record struct IslandMonitorSelectionState(
    IslandMonitorIdentity Current,
    IslandMonitorIdentity? Candidate,
    DateTimeOffset? CandidateSince);

public readonly record struct IslandMonitorSelectionDecision(
    IslandMonitorSelectionState State,
    bool ShouldMove,
    IslandMonitorIdentity? Target);

/// <summary>
/// Bounds are physical pixels; DpiX and DpiY are the values actually used, so a reported zero
/// appears here as 96.
/// </summary>
public readonly record struct IslandWindowFrame(
    IslandPixelRect Bounds,
    IslandResolvedPosition Position,
    IslandPlacementDiagnostic Diagnostic,
    nint MonitorHandle,
    string? MonitorDeviceName,
    uint DpiX,
    uint DpiY);

public static class IslandPlacementResolver
{
    private const double DefaultDpi = 96;
    private const double HorizontalMarginDip = 24;
    private const double AutomaticTopMarginDip = 8;
    private const double BottomMarginDip = 48;
    private const double CompactPanelHeightDip = 32;
    private const double ExpandedPanelHeightDip = 82;
    private const double FloatingMaximumTopInsetDip = 30;

    public static IslandWindowFrame Resolve(
        in IslandMonitorSnapshot monitor,
        in IslandDipSize panelSize,
        IslandPositionPreference preference,
        double? visibleHeight = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(panelSize.Width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(panelSize.Height);

        // A zero DPI would scale every size to zero pixels, so it falls back to the 96 baseline.
        var dpiX = monitor.DpiX == 0 ? 96u : monitor.DpiX;
        var dpiY = monitor.DpiY == 0 ? 96u : monitor.DpiY;
        var panelWidth = DipToPixels(panelSize.Width, dpiX);
        var panelHeight = DipToPixels(panelSize.Height, dpiY);
        var horizontalMargin = DipToPixels(HorizontalMarginDip, dpiX);
        var automaticTopMargin = DipToPixels(AutomaticTopMarginDip, dpiY);
        var bottomMargin = DipToPixels(BottomMarginDip, dpiY);
        var diagnostic = IslandPlacementDiagnostic.None;

        // The centre comes from the full monitor area, not the work area; for a 1920 px monitor
        // and a 400 px panel the desired x is Left + 760, then clamped into the work area.
        var x = ResolveHorizontalPosition(
            monitor.MonitorArea.Left + DivideRounded(monitor.MonitorArea.Width - panelWidth, 2),
            panelWidth,
            horizontalMargin,
            monitor.WorkArea,
            ref diagnostic);
        // Any value other than Top or Bottom, including undefined enum values, gets the floating
        // top placement.
        var resolved = preference switch
        {
            IslandPositionPreference.Top => IslandResolvedPosition.AttachedTop,
            IslandPositionPreference.Bottom => IslandResolvedPosition.FloatingBottom,
            _ => IslandResolvedPosition.FloatingTop,
        };

        int y;
        if (resolved == IslandResolvedPosition.FloatingBottom)
        {
            // The bottom margin is sized from the visible height, but y below still subtracts the
            // full panel height. With a 1000 px work area, 48 px margin and 980 px visible, the
            // margin becomes 20 and VerticalMarginReduced is set.
            var visiblePanelHeight = DipToPixels(
                visibleHeight ?? panelSize.Height,
                dpiY);
            var desiredBottomMargin = Math.Clamp(
                monitor.WorkArea.Height - visiblePanelHeight,
                0,
                bottomMargin);
            if (desiredBottomMargin < bottomMargin)
            {
                diagnostic |= IslandPlacementDiagnostic.VerticalMarginReduced;
            }

            if (visiblePanelHeight > monitor.WorkArea.Height)
            {
                diagnostic |= IslandPlacementDiagnostic.WorkAreaShorterThanPanel;
            }

            // Nothing clamps y to the work area's top here, so a panel taller than the work area
            // starts above it.
            y = monitor.WorkArea.Bottom - desiredBottomMargin - panelHeight;
        }
        else
        {
            var desiredTop = monitor.WorkArea.Top;
            if (resolved == IslandResolvedPosition.FloatingTop)
            {
                // The inset grows with panel height and can exceed the 8 DIP margin. A 57 DIP
                // panel at 144 DPI gives 12 − 23 = −11 px, placing the top above the work area.
                desiredTop += automaticTopMargin - DipToPixels(
                    FloatingTopInset(panelSize.Height),
                    dpiY);
            }

            // Floating top is bounded by the monitor area, while attached top is bounded by the
            // work area.
            y = resolved == IslandResolvedPosition.FloatingTop
                ? ResolveFloatingTopPosition(
                    desiredTop,
                    panelHeight,
                    monitor.MonitorArea,
                    ref diagnostic)
                : ResolveVerticalPosition(
                    desiredTop,
                    panelHeight,
                    monitor.WorkArea,
                    ref diagnostic);
        }

        return new IslandWindowFrame(
            new IslandPixelRect(x, y, x + panelWidth, y + panelHeight),
            resolved,
            diagnostic,
            monitor.Handle,
            monitor.DeviceName,
            dpiX,
            dpiY);
    }

    private static int ResolveHorizontalPosition(
        int desiredX,
        int panelWidth,
        int margin,
        in IslandPixelRect workArea,
        ref IslandPlacementDiagnostic diagnostic)
    {
        // When the panel cannot fit at all, it is pinned to the left edge and overflows to the
        // right.
        if (workArea.Width < panelWidth)
        {
            diagnostic |= IslandPlacementDiagnostic.WorkAreaNarrowerThanPanel;
            return workArea.Left;
        }

        var minimumX = workArea.Left + margin;
        var maximumX = workArea.Right - margin - panelWidth;
        if (minimumX <= maximumX)
        {
            return Math.Clamp(desiredX, minimumX, maximumX);
        }

        // The panel fits but the margins do not: margins are dropped. For a 420 px work area, a
        // 400 px panel and 24 px margins, minimumX exceeds maximumX by 28, so this path runs.
        diagnostic |= IslandPlacementDiagnostic.HorizontalMarginReduced;
        return Math.Clamp(desiredX, workArea.Left, workArea.Right - panelWidth);
    }

    private static int ResolveVerticalPosition(
        int desiredY,
        int panelHeight,
        in IslandPixelRect workArea,
        ref IslandPlacementDiagnostic diagnostic)
    {
        if (workArea.Height < panelHeight)
        {
            diagnostic |= IslandPlacementDiagnostic.WorkAreaShorterThanPanel;
            return workArea.Top;
        }

        var y = Math.Clamp(
            desiredY,
            workArea.Top,
            workArea.Bottom - panelHeight);
        // Any clamping, upward or downward, counts as a reduced margin.
        if (y != desiredY)
        {
            diagnostic |= IslandPlacementDiagnostic.VerticalMarginReduced;
        }

        return y;
    }

    private static int ResolveFloatingTopPosition(
        int desiredY,
        int panelHeight,
        in IslandPixelRect monitorArea,
        ref IslandPlacementDiagnostic diagnostic)
    {
        // Only the bottom bound is enforced, so a desiredY above the monitor's top is returned
        // unchanged.
        if (monitorArea.Height < panelHeight)
        {
            diagnostic |= IslandPlacementDiagnostic.WorkAreaShorterThanPanel;
            return monitorArea.Top;
        }

        var maximumY = monitorArea.Bottom - panelHeight;
        if (desiredY > maximumY)
        {
            diagnostic |= IslandPlacementDiagnostic.VerticalMarginReduced;
            return maximumY;
        }

        return desiredY;
    }

    private static double FloatingTopInset(double height)
    {
        // Linear ramp: 32 DIP or less gives no inset, 82 DIP or more gives the full 30, and 57 DIP
        // gives 15.
        var progress = Math.Clamp(
            (height - CompactPanelHeightDip)
            / (ExpandedPanelHeightDip - CompactPanelHeightDip),
            0,
            1);
        return FloatingMaximumTopInsetDip * progress;
    }

    /// <summary>
    /// Rounds halves away from zero (22.5 becomes 23); the checked cast throws OverflowException
    /// instead of wrapping when the result exceeds int.
    /// </summary>
    private static int DipToPixels(double value, uint dpi) =>
        checked((int)Math.Round(
            value * dpi / DefaultDpi,
            MidpointRounding.AwayFromZero));

    /// <summary>
    /// Used for centring, so halves round away from zero in both directions: −5 / 2 gives −3.
    /// </summary>
    private static int DivideRounded(int value, int divisor) =>
        checked((int)Math.Round(
            value / (double)divisor,
            MidpointRounding.AwayFromZero));
}

public static class IslandMonitorSelectionReducer
{
    public static readonly TimeSpan DefaultStabilityDelay = TimeSpan.FromMilliseconds(150);

    public static IslandMonitorSelectionDecision Observe(
        in IslandMonitorSelectionState state,
        IslandMonitorIdentity? cursorMonitor,
        IslandMonitorIdentity? primaryMonitor,
        bool currentMonitorAvailable,
        DateTimeOffset now,
        TimeSpan? stabilityDelay = default)
    {
        var delay = stabilityDelay ?? DefaultStabilityDelay;
        // A negative delay throws. A zero delay still takes two calls: one to record the candidate
        // and one to move.
        ArgumentOutOfRangeException.ThrowIfLessThan(delay, TimeSpan.Zero);

        // When the current monitor has vanished, the move happens at once with no stability wait,
        // preferring the cursor's monitor over the primary. If both are null, Current is kept and
        // ShouldMove is false.
        if (!currentMonitorAvailable)
        {
            var target = cursorMonitor ?? primaryMonitor;
            if (target is null)
            {
                return new IslandMonitorSelectionDecision(
                    state with { Candidate = null, CandidateSince = null },
                    false,
                    null);
            }

            return new IslandMonitorSelectionDecision(
                new IslandMonitorSelectionState(target.Value, null, null),
                true,
                target);
        }

        // An unknown cursor position, or a return to the current monitor, cancels any pending
        // candidate.
        if (cursorMonitor is null || SameMonitor(state.Current, cursorMonitor.Value))
        {
            return new IslandMonitorSelectionDecision(
                state with { Candidate = null, CandidateSince = null },
                false,
                null);
        }

        // A new candidate, or a candidate missing its timestamp, restarts the timer at now.
        if (state.Candidate is not { } candidate
            || !SameMonitor(candidate, cursorMonitor.Value)
            || state.CandidateSince is not { } candidateSince)
        {
            return new IslandMonitorSelectionDecision(
                state with
                {
                    Candidate = cursorMonitor,
                    CandidateSince = now,
                },
                false,
                null);
        }

        // The state comes back unchanged so CandidateSince keeps its first time. With a candidate
        // seen at 0 ms and a 150 ms delay, a call at 100 ms waits and a call at 150 ms moves.
        if (now - candidateSince < delay)
        {
            return new IslandMonitorSelectionDecision(state, false, null);
        }

        return new IslandMonitorSelectionDecision(
            new IslandMonitorSelectionState(cursorMonitor.Value, null, null),
            true,
            cursorMonitor);
    }

    internal static bool SameMonitor(
        in IslandMonitorIdentity left,
        in IslandMonitorIdentity right) =>
        !string.IsNullOrWhiteSpace(left.DeviceName)
        && !string.IsNullOrWhiteSpace(right.DeviceName)
            ? string.Equals(
                left.DeviceName,
                right.DeviceName,
                StringComparison.OrdinalIgnoreCase)
            : left.Handle == right.Handle;
}
