/*
 * Shows a retry indicator over a child tree supplied from outside: a StackPanel holding a Grid of
 * progress rings and path glyphs. Every visibility change reapplies the motion setting through
 * RefreshMotion and, when the indicator becomes visible with full motion, fades it in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Wpf.Ui.Controls;

namespace Mivatro.Desktop.Views;

internal sealed class HistoryRetryIndicator : Border, ISelectionMotion
{
    public HistoryRetryIndicator()
    {
        SelectionMotion.Track(this, this);
        IsVisibleChanged += (_, _) =>
        {
            RefreshMotion();
            if (IsVisible && !SelectionMotion.IsReduced(this))
                SelectionMotion.Fade(this, 0, 1, 100);
        };
    }

    // Motion preference changed: show the static glyph instead of the
    // spinning ring while motion is reduced, and the ring again otherwise.
    public void RefreshMotion()
    {
        // Removing the opacity animation lets the local Opacity of 1 take effect, so a fade
        // started afterwards begins from a settled value.
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
        if (Child is not StackPanel { Children.Count: > 0 } panel ||
            panel.Children.OfType<Grid>().FirstOrDefault() is not { } shapes) return;
        var reduced = SelectionMotion.IsReduced(this);
        foreach (var ring in shapes.Children.OfType<ProgressRing>())
        {
            // A ring spins only while the indicator is visible and motion is full, so a hidden
            // ring stops animating.
            ring.IsIndeterminate = IsVisible && !reduced;
            ring.Visibility = reduced ? Visibility.Collapsed : Visibility.Visible;
        }
        foreach (var glyph in shapes.Children.OfType<Path>())
            glyph.Visibility = reduced ? Visibility.Visible : Visibility.Collapsed;
    }
}
