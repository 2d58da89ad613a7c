/*
 * Draws one line of transcript text that, when wider than the control, slides sideways so its end
 * stays in view, and centers it when it fits. OnRender measures the cached FormattedText, hands
 * the overflow width to UpdateTarget as the target offset, and draws the text shifted by the
 * current offset. While the offset lags the target, a CompositionTarget.Rendering handler eases it
 * forward each frame and invalidates the visual, which re-enters OnRender until the gap closes.
 * ReduceMotion, unloading or a shrinking target make the offset jump instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mivatro.Desktop;

internal sealed class VoiceIslandTranscriptMarquee : Control
{
    /// <summary>
    /// Time constant of the exponential ease: each frame closes about 1 - e^(-elapsed/0.14) of the
    /// remaining distance.
    /// </summary>
    private const double FollowTimeConstantSeconds = 0.14;
    /// <summary>
    /// Speed cap in pixels per second; a 16 ms frame can move at most 19.2.
    /// </summary>
    private const double MaximumFollowSpeed = 1200;

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(VoiceIslandTranscriptMarquee), new FrameworkPropertyMetadata(
            string.Empty, FrameworkPropertyMetadataOptions.AffectsRender, OnTextChanged));

    public static readonly DependencyProperty ReduceMotionProperty =
        DependencyProperty.Register(nameof(ReduceMotion), typeof(bool), typeof(VoiceIslandTranscriptMarquee), new FrameworkPropertyMetadata(
            false, OnReduceMotionChanged));

    /// <summary>
    /// Cached layout of Text, cleared when text, font, foreground or flow direction changes and
    /// rebuilt when the DPI differs from _formattedPixelsPerDip.
    /// </summary>
    private FormattedText? _formattedText;
    private double _formattedPixelsPerDip;
    /// <summary>
    /// _offset is the currently drawn shift; _targetOffset is how far the text overflows the width,
    /// zero when it fits.
    /// </summary>
    private double _offset;
    private double _targetOffset;
    private TimeSpan? _lastRenderingTime;
    private bool _renderingSubscribed;

    static VoiceIslandTranscriptMarquee()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(VoiceIslandTranscriptMarquee),
            new FrameworkPropertyMetadata(typeof(VoiceIslandTranscriptMarquee)));
    }

    public VoiceIslandTranscriptMarquee()
    {
        ClipToBounds = true;
        Focusable = false;
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public bool ReduceMotion
    {
        get => (bool)GetValue(ReduceMotionProperty);
        set => SetValue(ReduceMotionProperty, value);
    }

    internal double ScrollOffset => _offset;
    internal double ScrollTarget => _targetOffset;

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        if (ActualWidth <= 0 || ActualHeight <= 0 || string.IsNullOrEmpty(Text))
        {
            return;
        }

        var formattedText = GetFormattedText();
        // Called during render, this can start the frame handler, whose InvalidateVisual brings
        // control back here with the same target until the offset catches up.
        UpdateTarget(Math.Max(0, formattedText.WidthIncludingTrailingWhitespace - ActualWidth));

        // Left-to-right text moves left by the offset; right-to-left text starts with its right
        // edge aligned and moves right, so in both a full offset shows the end of the line.
        var x = formattedText.WidthIncludingTrailingWhitespace <= ActualWidth
            ? (ActualWidth - formattedText.WidthIncludingTrailingWhitespace) / 2
            : FlowDirection == FlowDirection.RightToLeft
                ? ActualWidth - formattedText.WidthIncludingTrailingWhitespace + _offset
                : -_offset;

        // Centers vertically, but text taller than the control is top-aligned rather than drawn
        // above it.
        var y = Math.Max(0, (ActualHeight - formattedText.Height) / 2);
        drawingContext.PushClip(new RectangleGeometry(new Rect(RenderSize)));
        drawingContext.DrawText(formattedText, new Point(x, y));
        drawingContext.Pop();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        InvalidateVisual();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        if (ReferenceEquals(e.Property, FontFamilyProperty) ||
            ReferenceEquals(e.Property, FontSizeProperty) ||
            ReferenceEquals(e.Property, FontStretchProperty) ||
            ReferenceEquals(e.Property, FontStyleProperty) ||
            ReferenceEquals(e.Property, FontWeightProperty) ||
            ReferenceEquals(e.Property, ForegroundProperty) ||
            ReferenceEquals(e.Property, FlowDirectionProperty))
        {
            _formattedText = null;
            InvalidateVisual();
        }
    }

    private FormattedText GetFormattedText()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var pixelsPerDip = dpi.PixelsPerDip;

        if (_formattedText is not null && _formattedPixelsPerDip.Equals(pixelsPerDip))
        {
            return _formattedText;
        }

        _formattedPixelsPerDip = pixelsPerDip;
        var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        _formattedText = new FormattedText(
            textToFormat: Text,
            culture: UiCultureState.CurrentUICulture,
            flowDirection: FlowDirection,
            typeface: typeface,
            emSize: FontSize,
            foreground: Foreground ?? Brushes.White,
            pixelsPerDip: pixelsPerDip);

        return _formattedText;
    }

    private void UpdateTarget(double target)
    {
        _targetOffset = target;
        // When the text shrinks the offset snaps back at once; only growth is animated, and
        // ReduceMotion always jumps.
        if (_offset > target || ReduceMotion)
        {
            _offset = target;
        }

        // Within a quarter pixel, or when not loaded, the gap is closed directly so no frame
        // handler stays subscribed.
        if (Math.Abs(_targetOffset - _offset) < 0.25 || ReduceMotion || !IsLoaded)
        {
            _offset = _targetOffset;
            StopRendering();
        }
        else
        {
            StartRendering();
        }
    }

    private void OnRendering(object? sender, EventArgs eventArgs)
    {
        if (eventArgs is not RenderingEventArgs renderingEventArgs)
        {
            return;
        }

        // The first frame of a run only records its time, since there is no earlier frame to
        // measure from.
        if (_lastRenderingTime is not { } lastRenderingTime)
        {
            _lastRenderingTime = renderingEventArgs.RenderingTime;
            return;
        }

        var elapsed = (renderingEventArgs.RenderingTime - lastRenderingTime).TotalSeconds;
        // Clamping to 50 ms keeps a stalled frame from causing one large jump.
        elapsed = Math.Clamp(elapsed, 0, 0.05);
        _lastRenderingTime = renderingEventArgs.RenderingTime;
        var distance = _targetOffset - _offset;

        // A negative distance also lands here, so the handler never moves the offset backward.
        if (distance <= 0.25)
        {
            _offset = _targetOffset;
            StopRendering();
        }
        else
        {
            // With 100 pixels left and a 16 ms frame the eased step is about 10.8 against a cap of
            // 19.2, so 10.8 is taken; with 1000 left the eased 108 is capped to 19.2.
            var acceleratedStep = distance * (1 - Math.Exp(-elapsed / FollowTimeConstantSeconds));
            _offset += Math.Min(acceleratedStep, MaximumFollowSpeed * elapsed);
        }

        InvalidateVisual();
    }

    private void StartRendering()
    {
        if (_renderingSubscribed)
        {
            return;
        }

        _lastRenderingTime = null;
        CompositionTarget.Rendering += OnRendering;
        _renderingSubscribed = true;
    }

    private void StopRendering()
    {
        if (!_renderingSubscribed)
        {
            return;
        }

        CompositionTarget.Rendering -= OnRendering;
        _renderingSubscribed = false;
        _lastRenderingTime = null;
    }

    private void OnLoaded(object sender, RoutedEventArgs e) => InvalidateVisual();

    /// <summary>
    /// Unsubscribing from the static Rendering event stops frame callbacks while the control is out
    /// of the tree.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e) => StopRendering();

    private static void OnTextChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        var marquee = (VoiceIslandTranscriptMarquee)dependencyObject;
        marquee._formattedText = null;
        marquee.InvalidateVisual();
    }

    private static void OnReduceMotionChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        var marquee = (VoiceIslandTranscriptMarquee)dependencyObject;
        // Turning ReduceMotion on finishes any running animation immediately; turning it off only
        // re-renders.
        if (marquee.ReduceMotion)
        {
            marquee._offset = marquee._targetOffset;
            marquee.StopRendering();
        }

        marquee.InvalidateVisual();
    }
}
