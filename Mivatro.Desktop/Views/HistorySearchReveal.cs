using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Mivatro.Desktop.Views;

// Revealed row around the shell search input. The width animates between
// collapsed and open; while collapsing, a snapshot of the field covers the row.
internal sealed class HistorySearchReveal : Grid, ISelectionMotion
{
    public static readonly DependencyProperty OpenProperty = DependencyProperty.Register(
        nameof(Open),
        typeof(bool),
        typeof(HistorySearchReveal),
        new PropertyMetadata(false, Changed));

    private const double CollapsedWidth = 0;
    private Image? _picture;
    private int _generation;

    public HistorySearchReveal()
    {
        Width = CollapsedWidth;
        Height = 36;
        HorizontalAlignment = HorizontalAlignment.Right;
        ClipToBounds = true;
        SelectionMotion.Track(this, this);
        // Recreating the tab persists the opened state; the child adopts the
        // settled presentation with no motion and no stale snapshot.
        Loaded += (_, _) => RefreshMotion();
        // Detach animation state and the now-stale snapshot.
        Unloaded += (_, _) =>
        {
            // Invalidates any pending completion so it cannot touch the row after unload.
            _generation++;
            BeginAnimation(WidthProperty, null);
            ClearPicture();
        };
    }

    public bool Open
    {
        get => (bool)GetValue(OpenProperty);
        set => SetValue(OpenProperty, value);
    }

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((HistorySearchReveal)d).Update(animate: true);
    }

    public void RefreshMotion()
    {
        Update(animate: false);
    }

    private void ClearPicture()
    {
        if (_picture != null) Children.Remove(_picture);
        _picture = null;
    }

    private void Update(bool animate)
    {
        var border = Children.OfType<Border>().FirstOrDefault();
        if (border == null) return;
        var from = Width;
        var to = Open ? 260 : CollapsedWidth;
        // Every update bumps the generation, so a completion handler from an older animation never
        // removes a newer snapshot.
        var generation = ++_generation;
        // Loaded-time refreshes and reduced motion jump straight to the final width.
        var span = animate && IsLoaded && !SelectionMotion.IsReduced(this);

        // While collapsing, cover the row with a one-shot bitmap of the field
        // and let the width animation run underneath it (settled states and
        // reduced motion never take this branch).
        if (!Open && span && border.IsVisible && border.ActualWidth > 0)
        {
            // The snapshot is taken before the border is collapsed below, while it still shows the
            // field.
            var source = SelectionMotion.Snapshot(border, 0);
            ClearPicture();
            _picture = new Image
            {
                Source = source,
                Width = 260,
                Height = 36,
                HorizontalAlignment = HorizontalAlignment.Right,
                IsHitTestVisible = false,
                Focusable = false,
            };
            Children.Add(_picture);
        }

        // Opening and settling without motion never keep the cover.
        if (Open || !span) ClearPicture();

        border.Visibility = Open ? Visibility.Visible : Visibility.Collapsed;
        IsHitTestVisible = Open;
        // Drop any running animation so the local width takes effect, then animate from the old
        // width toward it.
        BeginAnimation(WidthProperty, null);
        Width = to;
        if (!span) return;
        // Short changes scale from 100ms to 140ms with the distance; longer
        // ones take 240ms to reveal and 180ms to collapse.
        var distance = Math.Abs(to - from);
        // Below 100 units the duration grows linearly: a 50-unit change takes 120ms. The full 260
        // reveal takes 240ms.
        var ms = distance < 100
            ? (int)(100 + 40 * distance / 100)
            : Open ? 240 : 180;
        var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms))
        {
            FillBehavior = FillBehavior.Stop,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        animation.Completed += (_, _) =>
        {
            if (generation == _generation) ClearPicture();
        };
        // Drive the width through a clock started from its beginning.
        var clock = (AnimationClock)animation.CreateClock(true);
        ApplyAnimationClock(WidthProperty, clock);
        clock.Controller!.Begin();
        // Seeking to zero makes the first frame start at the old width instead of the target.
        clock.Controller.SeekAlignedToLastTick(TimeSpan.Zero, TimeSeekOrigin.BeginTime);
    }
}
