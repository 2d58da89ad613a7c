using Mivatro.Windows.Platform;

namespace Mivatro.Tests.Platform;

public sealed class IslandPlacementTests
{
    /// <summary>
    /// Primary is 1920x1080 at 96 DPI with the work area ending at 1040; Right is 2560 wide at 144
    /// DPI, a scale of 1.5.
    /// </summary>
    private static readonly IslandMonitorSnapshot Primary = new(1, @"\\.\DISPLAY1", new(0, 0, 1920, 1080), new(0, 0, 1920, 1040), 96, 96);
    private static readonly IslandMonitorSnapshot Right = new(2, @"\\.\DISPLAY2", new(1920, 0, 4480, 1440), new(1920, 0, 4480, 1392), 144, 144);

    [Fact]
    public void EachPreferencePlacesThePanelCenteredOnOneMonitor()
    {
        var size = new IslandDipSize(400, 32);

        var top = IslandPlacementResolver.Resolve(Primary, size, IslandPositionPreference.Top);
        // Centered: (1920 - 400) / 2 = 760; the top preference attaches at y 0 with height 32.
        Assert.Equal((IslandResolvedPosition.AttachedTop, new IslandPixelRect(760, 0, 1160, 32)), (top.Position, top.Bounds));
        var bottom = IslandPlacementResolver.Resolve(Primary, size, IslandPositionPreference.Bottom);
        // The bottom panel ends at 992, 48 above the work-area bottom of 1040.
        Assert.Equal((IslandResolvedPosition.FloatingBottom, new IslandPixelRect(760, 960, 1160, 992)), (bottom.Position, bottom.Bounds));
        var automatic = IslandPlacementResolver.Resolve(Primary, size, IslandPositionPreference.Automatic);
        // Automatic floats 8 below the work-area top.
        Assert.Equal((IslandResolvedPosition.FloatingTop, new IslandPixelRect(760, 8, 1160, 40)), (automatic.Position, automatic.Bounds));
        // An expanded floating panel is pulled up above the work-area top by its inset.
        Assert.Equal(-22, IslandPlacementResolver.Resolve(Primary, new IslandDipSize(400, 82), IslandPositionPreference.Automatic).Bounds.Top);
    }

    [Fact]
    public void ThePanelFollowsTheCursorToTheSecondMonitorAfterTheDelayAndUsesItsDpi()
    {
        var start = DateTimeOffset.UnixEpoch;
        var state = new IslandMonitorSelectionState(new(Primary.Handle, Primary.DeviceName), null, null);
        var right = new IslandMonitorIdentity(Right.Handle, Right.DeviceName);

        // The first sighting of the cursor on another monitor only starts the delay.
        var first = IslandMonitorSelectionReducer.Observe(state, right, null, true, start);
        Assert.False(first.ShouldMove);
        // At 100 ms the delay has not run out, at 150 ms it has, both measured from the first
        // sighting.
        Assert.False(IslandMonitorSelectionReducer.Observe(first.State, right, null, true, start.AddMilliseconds(100)).ShouldMove);
        var moved = IslandMonitorSelectionReducer.Observe(first.State, right, null, true, start.AddMilliseconds(150));
        Assert.Equal(right, moved.Target);

        var frame = IslandPlacementResolver.Resolve(Right, new IslandDipSize(400, 32), IslandPositionPreference.Bottom);
        // At 1.5 scale, 400x32 DIP is 600x48 px; 1920 + (2560 - 600) / 2 = 2900, and the bottom
        // gap is 48 * 1.5 = 72 above 1392.
        Assert.Equal(new IslandPixelRect(2900, 1272, 3500, 1320), frame.Bounds);
        Assert.Equal((2, 144u), (frame.MonitorHandle, frame.DpiX));

        // When the current monitor goes away the panel moves at once, to the primary if the cursor is nowhere.
        var lost = IslandMonitorSelectionReducer.Observe(moved.State, null, new(Primary.Handle, Primary.DeviceName), false, start.AddMilliseconds(160));
        // Only 10 ms after the last move, so a lost monitor skips the delay.
        Assert.Equal((true, Primary.Handle), (lost.ShouldMove, lost.Target!.Value.Handle));
    }
}
