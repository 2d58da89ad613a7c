/*
 * Draws a loading placeholder over a target TextBox: one grey rounded bar for each wrapped line of
 * its text, with a white highlight sweeping across unless motion is reduced. Changes to Active,
 * loading and visibility all go through RefreshMotion, which stops any running sweep, re-measures
 * the bars and, with full motion, attaches Tick to CompositionTarget.Rendering so each frame
 * redraws. LayoutUpdated re-measures while active and visible, and Unloaded detaches the frame
 * handler.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mivatro.Desktop.Views;

internal sealed class HistoryRetrySkeleton : FrameworkElement, ISelectionMotion
{
    private readonly Stopwatch _time = new();
    private readonly List<Rect> _lines = [];
    /// <summary>
    /// True exactly while Tick is attached to Rendering; Stop detaches only then, and OnRender
    /// draws the sweep only then.
    /// </summary>
    private bool _ticking;

    public static readonly DependencyProperty TargetProperty = DependencyProperty.Register(
        nameof(Target),
        typeof(TextBox),
        typeof(HistoryRetrySkeleton),
        new PropertyMetadata(null));

    public static readonly DependencyProperty ActiveProperty = DependencyProperty.Register(
        nameof(Active),
        typeof(bool),
        typeof(HistoryRetrySkeleton),
        new PropertyMetadata(false, Changed));

    public HistoryRetrySkeleton()
    {
        IsHitTestVisible = false;
        SelectionMotion.Track(this, this);
        Loaded += (_, _) => RefreshMotion();
        Unloaded += (_, _) => Stop();
        IsVisibleChanged += (_, _) => RefreshMotion();
        LayoutUpdated += (_, _) =>
        {
            if (Active && IsVisible) MeasureLines();
        };
    }

    public TextBox? Target
    {
        get => (TextBox?)GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    public bool Active
    {
        get => (bool)GetValue(ActiveProperty);
        set => SetValue(ActiveProperty, value);
    }

    // The measured rounded line boxes, exposed so the alignment is testable.
    internal IReadOnlyList<Rect> Lines => _lines;

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((HistoryRetrySkeleton)d).RefreshMotion();
    }

    public void RefreshMotion()
    {
        // Stopping first means a repeated call never attaches Tick twice, and the sweep restarts
        // from zero.
        Stop();
        if (Active && IsLoaded && IsVisible)
        {
            MeasureLines();
            if (!SelectionMotion.IsReduced(this))
            {
                _time.Restart();
                _ticking = true;
                CompositionTarget.Rendering += Tick;
            }
        }

        InvalidateVisual();
    }

    private void Stop()
    {
        if (_ticking) CompositionTarget.Rendering -= Tick;
        _ticking = false;
        _time.Reset();
    }

    private void Tick(object? sender, EventArgs e) => InvalidateVisual();

    // One rounded rectangle per wrapped line, recomputed now and at every
    // layout pass. GetLineLength counts the terminating CR/LF as positions;
    // they are trimmed so the box ends at the last visible character.
    private void MeasureLines()
    {
        var target = Target;
        // LineCount is -1 while the box has no valid layout; returning here keeps the previous
        // bars.
        if (target == null || !target.IsArrangeValid || target.LineCount < 0) return;
        var lines = new List<Rect>();
        for (var line = 0; line < target.LineCount; line++)
        {
            var start = target.GetCharacterIndexFromLineIndex(line);
            var length = target.GetLineLength(line);
            while (length > 0 && start + length <= target.Text.Length &&
                   (target.Text[start + length - 1] == '\n' || target.Text[start + length - 1] == '\r'))
                length--;
            if (length == 0) continue;
            var first = target.GetRectFromCharacterIndex(start);
            // The trailing edge of the last character marks where it ends; Min and Max order the
            // two edges whichever side each falls on.
            var last = target.GetRectFromCharacterIndex(start + length - 1, true);
            if (first.IsEmpty || last.IsEmpty) continue;

            // Bars are 60% of the line height, at most 10, centred in the line: a 16-pixel line
            // gives 9.6, placed 3.2 below its top.
            var height = Math.Min(10, first.Height * 0.6);
            var left = Math.Min(first.Left, last.Left);
            var right = Math.Max(first.Right, last.Right);
            var point = target.TranslatePoint(new Point(left, first.Top + (first.Height - height) / 2), this);
            // Width is cut to the room left in this element and kept at least 2: at ActualWidth
            // 300, X 250 and a span of 80, the bar is 50 wide.
            lines.Add(new Rect(
                point,
                new Size(Math.Max(2, Math.Min(right - left, ActualWidth - Math.Max(0, point.X))), height)));
        }

        // LayoutUpdated calls this after every layout pass, so redrawing only on a real change
        // avoids a redraw on each pass.
        if (_lines.SequenceEqual(lines)) return;
        _lines.Clear();
        _lines.AddRange(lines);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (!Active) return;

        var color = new SolidColorBrush(Color.FromRgb(237, 238, 240));
        // The sweep cycles every 1500 ms from -0.25 to 1.25 of the width: at 750 ms in a 400-wide
        // element it sits at 200.
        var sweep = (_time.Elapsed.TotalMilliseconds % 1500 / 1500 * 1.5 - 0.25) * ActualWidth;
        foreach (var rect in _lines)
        {
            var pill = new RectangleGeometry(rect, rect.Height / 2, rect.Height / 2);
            dc.DrawGeometry(color, null, pill);
            if (!_ticking) continue;
            dc.PushClip(pill);
            // Absolute mapping places the gradient in this element's coordinates, so every bar
            // shows the same sweep position.
            var highlight = new LinearGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                StartPoint = new Point(sweep - 70, 0),
                EndPoint = new Point(sweep + 70, 0),
            };
            highlight.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
            highlight.GradientStops.Add(new GradientStop(Color.FromArgb(190, 255, 255, 255), 0.5));
            highlight.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
            dc.DrawRectangle(highlight, null, rect);
            dc.Pop();
        }
    }
}
