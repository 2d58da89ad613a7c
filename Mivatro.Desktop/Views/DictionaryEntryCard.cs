/*
 * Lays out and draws the dictionary screen's card grid, its loading placeholder and its hover and
 * selection effects. DictionaryGridLayout supplies the column count and width to both
 * AdaptiveUniformGrid and DictionaryLoadingSkeleton, so placeholder cards line up with real ones.
 * The card and the add button recolor their FeedbackBrush through SidebarMotion on hover, focus or
 * press. They snap instead of animating when unloaded, when SelectionMotion.IsReduced reports
 * true, or when RefreshMotion is called. DictionarySourceSelector eases Position between 0 and 1
 * each frame after Manual changes. On every refresh it redraws a highlight interpolated between
 * its two segment buttons and clips each button's SelectedLabel to that same rectangle.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Mivatro.Desktop.Views;

internal static class DictionaryGridLayout
{
    internal const double MinimumColumnWidth = 235;
    internal const double Spacing = 16;
    internal const double CardHeight = 52;

    /// <summary>
    /// Fits as many minimum-width columns as possible, counting spacing only between columns, and
    /// never returns fewer than one. For example, width 500 gives floor(516 / 251) = 2, and width 0
    /// gives floor(16 / 251) = 0, which is raised to 1.
    /// </summary>
    internal static int ColumnCount(double width) => Math.Max(
        1,
        (int)Math.Floor((width + Spacing) / (MinimumColumnWidth + Spacing)));

    /// <summary>
    /// Splits what remains after the gaps evenly between the columns. For example, width 500 with 2
    /// columns gives (500 - 16) / 2 = 242, and zero or negative results become 0.
    /// </summary>
    internal static double ColumnWidth(double width)
    {
        var columns = ColumnCount(width);
        return Math.Max(0, (width - (columns - 1) * Spacing) / columns);
    }
}

internal sealed class DictionaryLoadingSkeleton : FrameworkElement
{
    /// <summary>
    /// Frozen once and shared by every skeleton instance, because it never changes after creation.
    /// </summary>
    private static readonly SolidColorBrush Placeholder = CreatePlaceholder();
    private static readonly double[] LengthRatios = [0.46, 0.64, 0.38, 0.72, 0.54];

    public DictionaryLoadingSkeleton()
    {
        IsHitTestVisible = false;
        Focusable = false;
        ClipToBounds = true;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Draws five rows of placeholder cards with the same geometry AdaptiveUniformGrid gives
        // real cards, so the swap to content does not shift.
        var columns = DictionaryGridLayout.ColumnCount(ActualWidth);
        var cardWidth = DictionaryGridLayout.ColumnWidth(ActualWidth);
        // When the width is too small for a visible card, nothing is drawn.
        if (cardWidth <= 1)
        {
            return;
        }

        // FindResource throws if either brush key is missing from the resource tree.
        var border = new Pen((Brush)FindResource("Mivatro.Brush.Border.Subtle"), 1);
        var background = (Brush)FindResource("Mivatro.Brush.Canvas");
        for (var index = 0; index < columns * 5; index++)
        {
            var x = index % columns * (cardWidth + DictionaryGridLayout.Spacing);
            var y = index / columns * (DictionaryGridLayout.CardHeight + DictionaryGridLayout.Spacing);
            // Offsetting by half a pixel centers the 1-pixel pen on pixel boundaries, and the 51
            // height keeps the outline within the 52-pixel card height.
            drawingContext.DrawRoundedRectangle(background, border, new(x + 0.5, y + 0.5, cardWidth - 1, 51), 12, 12);
            drawingContext.DrawRoundedRectangle(
                Placeholder,
                null,
                new Rect(x + 12, y + 18, 16, 16),
                5,
                5);
            // The text bar varies in length by cycling through LengthRatios, stays at least 72
            // wide, and is capped at cardWidth - 48. For example, card width 242 in the first slot
            // gives (242 - 52) * 0.46 = 87.4.
            var textWidth = Math.Min(Math.Max(0, cardWidth - 48), Math.Max(72, (cardWidth - 52) * LengthRatios[index % LengthRatios.Length]));
            drawingContext.DrawRoundedRectangle(
                Placeholder,
                null,
                new Rect(x + 36, y + 20, textWidth, 12),
                6,
                6);
        }
    }

    private static SolidColorBrush CreatePlaceholder()
    {
        SolidColorBrush brush = new(Color.FromRgb(236, 238, 240));
        brush.Freeze();
        return brush;
    }
}

internal sealed class DictionaryAddButton : Button, ISelectionMotion
{
    public SolidColorBrush FeedbackBrush { get; } = new(Colors.Black);
    /// <summary>
    /// Scales the template's "Surface" part, when one is present, around its center to give the
    /// press effect.
    /// </summary>
    private readonly ScaleTransform _scale = new(1, 1);

    public DictionaryAddButton()
    {
        SelectionMotion.Track(this, this);
        // On unload IsLoaded is false, so the refresh snaps the brush and scale to their resting
        // values.
        Unloaded += (_, _) => RefreshMotion();
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("Surface") is FrameworkElement surface)
        {
            surface.RenderTransformOrigin = new(.5, .5);
            surface.RenderTransform = _scale;
        }

        RefreshMotion();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsMouseOverProperty || e.Property == IsPressedProperty
            || e.Property == IsEnabledProperty)
        {
            Update(false);
        }
    }

    public void RefreshMotion() => Update(true);

    private void Update(bool immediate)
    {
        if (FeedbackBrush is null)
        {
            return;
        }

        // Hover uses a fixed dark color unless high contrast is on. Otherwise the target is the
        // Background color, or black when the background is not a solid brush.
        immediate |= !IsLoaded || SelectionMotion.IsReduced(this);
        var pressed = IsEnabled && IsPressed;
        var target = Background is SolidColorBrush brush ? brush.Color : Colors.Black;
        if (IsEnabled && IsMouseOver && !SystemParameters.HighContrast)
        {
            target = Color.FromRgb(30, 30, 30);
        }

        SidebarMotion.ColorTo(FeedbackBrush, target, 120, immediate);
        // Pressing shrinks the button to 98.5%, faster going down (80 ms) than coming back up (140
        // ms). There is no shrink when motion is reduced.
        var scale = pressed && !SelectionMotion.IsReduced(this) ? .985 : 1;
        SidebarMotion.DoubleTo(_scale, ScaleTransform.ScaleXProperty, scale, pressed ? 80 : 140, immediate);
        SidebarMotion.DoubleTo(_scale, ScaleTransform.ScaleYProperty, scale, pressed ? 80 : 140, immediate);
    }
}

internal sealed class DictionaryEntryCard : ContentControl, ISelectionMotion
{
    /// <summary>
    /// Opacity of the card's actions, driven to 1 while the card is hovered or holds keyboard focus
    /// and to 0 otherwise.
    /// </summary>
    public static readonly DependencyProperty ActionsOpacityProperty = DependencyProperty.Register(
        nameof(ActionsOpacity),
        typeof(double),
        typeof(DictionaryEntryCard),
        new(0.0));

    public double ActionsOpacity
    {
        get => (double)GetValue(ActionsOpacityProperty);
        private set => SetValue(ActionsOpacityProperty, value);
    }

    public SolidColorBrush FeedbackBrush { get; } = new(Colors.White);

    public DictionaryEntryCard()
    {
        SelectionMotion.Track(this, this);
        Unloaded += (_, _) => RefreshMotion();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsMouseOverProperty || e.Property == IsKeyboardFocusWithinProperty
            || e.Property == BackgroundProperty)
        {
            Update(false);
        }
    }

    public void RefreshMotion() => Update(true);

    private void Update(bool immediate)
    {
        // Property changes can arrive during XAML loading, before initialization. Those are
        // ignored here.
        if (FeedbackBrush is null || !IsInitialized)
        {
            return;
        }

        var active = IsMouseOver || IsKeyboardFocusWithin;
        immediate |= !IsLoaded || SelectionMotion.IsReduced(this);
        // The active color comes from the "Mivatro.Brush.Surface.Subtle" resource, and the
        // inactive color from Background. A missing or non-solid brush falls back to white.
        var target = active
            ? TryFindResource("Mivatro.Brush.Surface.Subtle") as SolidColorBrush
            : Background as SolidColorBrush;
        SidebarMotion.ColorTo(FeedbackBrush, target?.Color ?? Colors.White, active ? 100 : 80, immediate);

        // The current value is read before the running animation is cleared, so a reversal
        // mid-fade starts from the opacity on screen.
        var from = ActionsOpacity;
        var to = active ? 1.0 : 0.0;
        BeginAnimation(ActionsOpacityProperty, null);
        // Sets the base value to the end state first. The FillBehavior.Stop animation then plays
        // over it and, once removed, leaves that end value in place.
        ActionsOpacity = to;
        // Keyboard focus shows the actions at once, with no fade.
        if (immediate || IsKeyboardFocusWithin || from == to)
        {
            return;
        }

        var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(80))
        {
            FillBehavior = FillBehavior.Stop,
        };
        var clock = (AnimationClock)animation.CreateClock(true);
        ApplyAnimationClock(ActionsOpacityProperty, clock);
        clock!.Controller!.Begin();
        // The seek is applied right away, so the property reads `from` immediately instead of the
        // already-set base value until the next tick.
        clock.Controller.SeekAlignedToLastTick(TimeSpan.Zero, TimeSeekOrigin.BeginTime);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new DictionaryEntryCardAutomationPeer(this);
}

internal sealed class DictionarySegmentButton : Button
{
    private FrameworkElement? _selectedLabel;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _selectedLabel = GetTemplateChild("SelectedLabel") as FrameworkElement;
        // Hides the selected-state label until the parent selector computes a highlight. The
        // selector is asked to refresh because a newly applied template would otherwise stay
        // clipped to empty.
        _selectedLabel?.SetCurrentValue(ClipProperty, new RectangleGeometry(Rect.Empty));
        if (Parent is DictionarySourceSelector selector)
        {
            selector.RefreshLabels();
        }
    }

    /// <summary>
    /// Takes the highlight rectangle in the parent selector's coordinates and converts it to this
    /// button's coordinates. For example, a highlight at x = 122 over a button placed at x = 120
    /// becomes a clip at x = 2.
    /// </summary>
    internal void SetSelectionClip(Rect selection)
    {
        if (_selectedLabel is null)
        {
            return;
        }

        if (selection.IsEmpty)
        {
            _selectedLabel.Clip = new RectangleGeometry(Rect.Empty);
            return;
        }

        var origin = TranslatePoint(default, (System.Windows.UIElement)Parent);
        selection.Offset(-origin.X, -origin.Y);
        // The 14 corner radius matches the pill the selector draws, so the label shows exactly
        // where the highlight lies.
        _selectedLabel.Clip = new RectangleGeometry(selection, 14, 14);
    }
}

internal sealed class DictionarySourceSelector : Grid, ISelectionMotion
{
    public static readonly DependencyProperty ManualProperty = DependencyProperty.Register(
        nameof(Manual),
        typeof(bool),
        typeof(DictionarySourceSelector),
        new(false, Changed));

    private double _from;
    private double _target;
    private double _elapsed;
    private double _duration;
    /// <summary>
    /// Stopwatch timestamp of the previous frame. It is null until the first frame, so that frame
    /// adds no elapsed time.
    /// </summary>
    private long? _lastFrame;
    private TimeSpan? _renderTime;

    public bool Manual
    {
        get => (bool)GetValue(ManualProperty);
        set => SetValue(ManualProperty, value);
    }

    /// <summary>
    /// 0 places the highlight on the first segment button, 1 on the second, and values in between
    /// interpolate.
    /// </summary>
    internal double Position { get; private set; }

    public DictionarySourceSelector()
    {
        SelectionMotion.Track(this, this);
        // Detaches from the static Rendering event when unloaded, so frames stop being driven
        // while the selector is off-screen.
        Unloaded += (_, _) => Stop();
        SizeChanged += (_, _) => RefreshLabels();
    }

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((DictionarySourceSelector)d).Move(true);

    public void RefreshMotion() => Move(false);

    private void Move(bool animate)
    {
        // Starts from the current Position, so flipping Manual mid-animation turns around smoothly
        // instead of jumping.
        Stop();
        _from = Position;
        _target = Manual ? 1 : 0;
        var distance = Math.Abs(_target - _from);
        if (!animate || !IsLoaded || SelectionMotion.IsReduced(this) || distance < .001)
        {
            Position = _target;
            RefreshLabels();
            return;
        }

        // The duration grows with distance and matches at 0.5, where both branches give 140 ms. A
        // full move of 1 takes 140 + 60 = 200 ms, and a move of 0.25 takes 120 ms.
        _duration = distance < .5 ? 100 + 80 * distance : 140 + 120 * (distance - .5);
        CompositionTarget.Rendering += Frame;
    }

    private void Stop()
    {
        CompositionTarget.Rendering -= Frame;
        _lastFrame = null;
        _renderTime = null;
        _elapsed = 0;
    }

    private void Frame(object? sender, EventArgs e)
    {
        if (e is RenderingEventArgs rendering)
        {
            // Rendering can fire more than once for the same rendering time, so repeat calls are
            // skipped to avoid advancing time twice.
            if (_renderTime == rendering.RenderingTime)
            {
                return;
            }

            _renderTime = rendering.RenderingTime;
        }

        var now = Stopwatch.GetTimestamp();
        if (_lastFrame is { } last)
        {
            // Each frame adds at most 33.333 ms, so a stall slows the motion instead of making it
            // jump ahead.
            _elapsed += Math.Min(33.333, Stopwatch.GetElapsedTime(last, now).TotalMilliseconds);
        }

        _lastFrame = now;
        double progress = Math.Clamp(_elapsed / _duration, 0, 1);
        // Cubic ease-out. For example, progress 0.5 moves 1 - 0.5³ = 87.5% of the way.
        Position = _from + (_target - _from) * (1 - Math.Pow(1 - progress, 3));
        if (progress == 1)
        {
            Position = _target;
            Stop();
        }

        RefreshLabels();
    }

    private Rect SelectionBounds
    {
        get
        {
            var buttons = Children.OfType<DictionarySegmentButton>().ToArray();
            // Without exactly two measured segment buttons there is no highlight, and the labels
            // stay clipped to empty.
            if (buttons.Length != 2 || buttons.Any(button => button.ActualWidth <= 0))
            {
                return Rect.Empty;
            }

            var left = buttons[0].TranslatePoint(default, this);
            var right = buttons[1].TranslatePoint(default, this);
            // Interpolates the x position and width between the two buttons, inset by 2 on each
            // side, using the first button's top and height. For example, buttons at 0 (width 100)
            // and 100 (width 140) at Position 0.5 give x = 52 and width 116.
            return new Rect(
                left.X + (right.X - left.X) * Position + 2,
                left.Y + 2,
                Math.Max(0, buttons[0].ActualWidth + (buttons[1].ActualWidth - buttons[0].ActualWidth) * Position - 4),
                Math.Max(0, buttons[0].ActualHeight - 4));
        }
    }

    protected override Size ArrangeOverride(Size size)
    {
        var arranged = base.ArrangeOverride(size);
        // Button positions are only final after arrange, so the clips and the highlight are
        // recomputed here as well.
        RefreshLabels();
        return arranged;
    }

    internal void RefreshLabels()
    {
        foreach (var button in Children.OfType<DictionarySegmentButton>())
        {
            button.SetSelectionClip(SelectionBounds);
        }

        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // A panel renders before its children, so this pill sits behind the buttons, with each
        // clipped SelectedLabel drawn over it.
        if (!SelectionBounds.IsEmpty)
        {
            dc.DrawRoundedRectangle(
                (Brush)FindResource("Mivatro.Brush.Foreground.Strong"),
                null,
                SelectionBounds,
                14,
                14);
        }
    }
}

internal sealed class AdaptiveUniformGrid : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        // With unbounded width it falls back to one minimum-width column. The children's desired
        // sizes are ignored, and each card gets the column width and CardHeight.
        var width = double.IsFinite(availableSize.Width)
            ? Math.Max(0, availableSize.Width)
            : DictionaryGridLayout.MinimumColumnWidth;
        var columns = DictionaryGridLayout.ColumnCount(width);
        var columnWidth = DictionaryGridLayout.ColumnWidth(width);
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(columnWidth, DictionaryGridLayout.CardHeight));
        }

        // Rows are rounded up, and height counts spacing only between rows. For example, 5
        // children in 2 columns give 3 rows, so 3 * 52 + 2 * 16 = 188. With no children the height
        // is 0.
        var rows = (int)Math.Ceiling(InternalChildren.Count / (double)columns);
        var height = rows == 0
            ? 0
            : rows * DictionaryGridLayout.CardHeight + (rows - 1) * DictionaryGridLayout.Spacing;
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Columns are recomputed from the final width, which can differ from the width used during
        // measure.
        var columns = DictionaryGridLayout.ColumnCount(finalSize.Width);
        var width = DictionaryGridLayout.ColumnWidth(finalSize.Width);
        for (var index = 0; index < InternalChildren.Count; index++)
        {
            var column = index % columns;
            var row = index / columns;
            InternalChildren[index].Arrange(new(
                column * (width + DictionaryGridLayout.Spacing),
                row * (DictionaryGridLayout.CardHeight + DictionaryGridLayout.Spacing),
                width,
                DictionaryGridLayout.CardHeight));
        }

        return finalSize;
    }
}

/// <summary>
/// Exposes each card to automation as a group under the class name "DictionaryEntryCard".
/// </summary>
internal sealed class DictionaryEntryCardAutomationPeer(FrameworkElement owner)
    : FrameworkElementAutomationPeer(owner)
{
    protected override string GetClassNameCore() => "DictionaryEntryCard";
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
}
