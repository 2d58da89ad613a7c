/*
 * Holds one day of the home activity calendar as a bindable item whose canvas position and dot
 * size come from its index and the current layout. UpdateLayout copies newer values from a
 * HomeCalendarLayout and raises notices only for the derived properties that moved, and
 * UpdateActivity toggles the active flag with notification.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Mivatro.Desktop;

internal sealed class HomeCalendarCell : ObservableObject
{
    private bool _isActive;

    public HomeCalendarCell(DateTime date, bool isActive, int index, double columnPitch, bool isInRange, bool isFuture)
    {
        Date = date;
        _isActive = isActive;
        Index = index;
        IsInRange = isInRange;
        IsFuture = isFuture;
        ColumnPitch = columnPitch;
        // These starting values match what HomeCalendarLayout computes for a viewport no wider
        // than its default.
        Diameter = 12;
        RowSpacing = HomeCalendarLayout.RowPitch;
    }

    public DateTime Date { get; }

    public bool IsActive => _isActive;

    /// <summary>Matches the canvas layout: seven days per column with Sunday first.</summary>
    public int Index { get; }

    public bool IsInRange { get; }

    public bool IsFuture { get; }

    public double ColumnPitch { get; private set; }

    /// <summary>
    /// Integer division picks the week column: index 10 gives 10 / 7 = 1, so at pitch 13 the cell
    /// sits at 13.
    /// </summary>
    public double CanvasLeft => Index / 7 * ColumnPitch;

    public double Diameter { get; private set; }

    public double RowSpacing { get; private set; }

    public CornerRadius CornerRadius => new(Diameter / 2);

    /// <summary>
    /// The remainder picks the weekday row: index 10 gives 10 % 7 = 3, which is 57 at spacing 19.
    /// </summary>
    public double CanvasTop => Index % 7 * RowSpacing;

    public string DateInformation => Date.ToString("yyyy-MM-dd dddd", UiCultureState.CurrentUICulture);

    internal void UpdateActivity(bool active) =>
        SetProperty(ref _isActive, active, nameof(IsActive));

    internal void UpdateLayout(HomeCalendarLayout layout)
    {
        if (ColumnPitch != layout.ColumnPitch)
        {
            ColumnPitch = layout.ColumnPitch;
            // Notices name the derived position, because bindings read CanvasLeft rather than
            // ColumnPitch.
            OnPropertyChanged(nameof(CanvasLeft));
        }
        if (RowSpacing != layout.RowSpacing)
        {
            RowSpacing = layout.RowSpacing;
            OnPropertyChanged(nameof(CanvasTop));
        }
        if (Diameter != layout.Diameter)
        {
            Diameter = layout.Diameter;
            OnPropertyChanged(nameof(Diameter));
            OnPropertyChanged(nameof(CornerRadius));
        }
    }
}
