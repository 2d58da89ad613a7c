/*
 * Computes the geometry of a one-year activity grid once, from a date and a viewport width. It
 * works out which dates the grid covers, how many day cells it has, and the dot size, row spacing,
 * column pitch and scroll width. HomeCalendarCell and HomeCalendarMonthLabel copy these values in
 * their UpdateLayout methods. Every value is fixed at construction, so a changed date or width
 * needs a new instance.
 */
namespace Mivatro.Desktop;

/// <summary>Direct calendar geometry.</summary>
internal sealed class HomeCalendarLayout
{
    internal const double RowPitch = 19;
    internal const double MonthLabelWidth = 48;
    internal const double DefaultViewportWidth = 696;
    internal const double WideViewportWidth = 1315;
    private const double PreviousMaximumDotScale = 1.43616943359375;

    internal HomeCalendarLayout(DateTime today, double viewportWidth)
    {
        Today = today.Date;
        // The range ends today and starts the day after the same date a year earlier; the grid
        // extends back to the preceding Sunday and forward to the Saturday of today's week, so
        // CellCount is always a whole number of weeks.
        RangeStart = Today.AddYears(-1).AddDays(1);
        GridStart = RangeStart.AddDays(-(int)RangeStart.DayOfWeek);
        DateTime gridEnd = Today.AddDays(6 - (int)Today.DayOfWeek);
        CellCount = (gridEnd - GridStart).Days + 1;
        int finalColumn = CellCount / 7 - 1;
        DateTime oldestCurveMonth = new DateTime(Today.Year, Today.Month, 1).AddMonths(-9);
        // The compact pitch fits the columns from the first day of the month nine months back
        // through the final column into 648 units; the full year then needs finalColumn such
        // pitches plus the month label width.
        CompactColumnPitch = 648.0 / (finalColumn - ColumnFor(oldestCurveMonth));
        FullYearMinimumWidth = finalColumn * CompactColumnPitch + MonthLabelWidth;
        ShowsFullYear = viewportWidth >= FullYearMinimumWidth;
        // A viewport of 696 or less gives ratio 0 and scale 1, hence Diameter 12 and RowSpacing
        // 19; at 1315 or more the scale reaches PreviousMaximumDotScale, giving Diameter about
        // 14.4 and RowSpacing about 20.1.
        double viewportRatio = Math.Clamp(
            (viewportWidth - DefaultViewportWidth) / (WideViewportWidth - DefaultViewportWidth),
            0,
            1);
        double scale = 1 + (PreviousMaximumDotScale - 1) * viewportRatio;
        Diameter = Math.Max(12, 10 * scale);
        RowSpacing = Math.Max(RowPitch, 14 * scale);
        // Columns stretch to fill a wide viewport but never drop below the compact pitch;
        // InitialOffset is how far the content overflows the viewport, zero when it fits.
        ColumnPitch = Math.Max(CompactColumnPitch, (viewportWidth - MonthLabelWidth) / finalColumn);
        ContentWidth = Math.Max(FullYearMinimumWidth, viewportWidth);
        InitialOffset = Math.Max(0, ContentWidth - viewportWidth);
    }

    internal DateTime Today { get; }

    internal DateTime RangeStart { get; }

    internal DateTime GridStart { get; }

    internal int CellCount { get; }

    internal double FullYearMinimumWidth { get; }

    internal double CompactColumnPitch { get; }

    internal bool ShowsFullYear { get; }

    internal double Diameter { get; }

    internal double RowSpacing { get; }

    internal double GridHeight => 6 * RowSpacing + Diameter;

    internal double CardHeight => 148 + GridHeight + 28;

    internal double ColumnPitch { get; }

    internal double ContentWidth { get; }

    internal double InitialOffset { get; }

    internal int ColumnFor(DateTime date) =>
        Math.Max(0, (date.Date - GridStart).Days / 7);
}
