/*
 * Places one month's name above the calendar grid, at the column of the month's first day, and
 * hides it when it would crowd the next label.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Mivatro.Desktop;

internal sealed class HomeCalendarMonthLabel : ObservableObject
{
    private double _canvasLeft;
    private bool _isVisible;

    public HomeCalendarMonthLabel(DateTime month, string text, double canvasLeft)
    {
        _canvasLeft = canvasLeft;
        _isVisible = true;
        Month = month;
        Text = text;
    }

    public DateTime Month { get; }

    public string Text { get; }

    public double CanvasLeft => _canvasLeft;

    public double LabelWidth => HomeCalendarLayout.MonthLabelWidth;

    public bool IsVisible => _isVisible;

    internal void UpdateLayout(HomeCalendarLayout layout)
    {
        SetProperty(ref _canvasLeft, layout.ColumnFor(Month) * layout.ColumnPitch, nameof(CanvasLeft));
        double nextLeft = layout.ColumnFor(Month.AddMonths(1)) * layout.ColumnPitch;
        // A month starting before RangeStart, whose column may be clamped to 0, stays visible only
        // with a full label width to the next label: at pitch 12, columns 0 and 3 leave 36 units,
        // under 48, so it hides.
        bool visible = Month >= layout.RangeStart || nextLeft - CanvasLeft >= LabelWidth;
        SetProperty(ref _isVisible, visible, nameof(IsVisible));
    }
}
