/*
 * Draws the voice island's level indicator as a WPF element. When compact it shows five small
 * pulsing bars. When expanded it shows fifteen level-driven bars if live, a sweeping row of nine
 * dashes if idle with motion on, or a static low bar profile if idle with motion reduced. While
 * loaded, visible and not reducing motion, it subscribes to CompositionTarget.Rendering and
 * invalidates every frame, so OnRender recomputes every shape from the stopwatch clock. Otherwise
 * it unsubscribes and time is held at zero. The live/idle choice uses hysteresis remembered in a
 * field across renders.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace Mivatro.Desktop;

internal sealed class VoiceIslandWaveform : FrameworkElement
{
    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill),
        typeof(Brush),
        typeof(VoiceIslandWaveform),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Changing IsCompact or ReduceMotion re-evaluates the frame subscription through
    /// OnAnimationPropertyChanged. Fill and NormalizedVoiceLevel only trigger a redraw.
    /// </summary>
    public static readonly DependencyProperty IsCompactProperty = DependencyProperty.Register(
        nameof(IsCompact),
        typeof(bool),
        typeof(VoiceIslandWaveform),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnAnimationPropertyChanged));

    public static readonly DependencyProperty NormalizedVoiceLevelProperty = DependencyProperty.Register(
        nameof(NormalizedVoiceLevel),
        typeof(double),
        typeof(VoiceIslandWaveform),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ReduceMotionProperty = DependencyProperty.Register(
        nameof(ReduceMotion),
        typeof(bool),
        typeof(VoiceIslandWaveform),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnAnimationPropertyChanged));

    /// <summary>
    /// Positions and heights here are in a 16×10 design grid that DrawCompact scales to the actual
    /// size.
    /// </summary>
    private static readonly CompactBar[] CompactBars =
    [
        new(0, 0.8, 3.8, 0.00, 0.38),
        new(1, 4.4, 9.3, 0.72, 0.94),
        new(2, 8.0, 5.8, 1.44, 0.58),
        new(3, 11.6, 8.4, 2.16, 0.82),
        new(4, 15.2, 3.8, 2.88, 0.38)
    ];

    private const double CompactWidth = 16;
    private const double CompactHeight = 10;
    private const double CompactStrokeWidth = 1.7;
    private const double ExpandedMinimumBarWidth = 1.8;
    private const double ExpandedMaximumBarWidth = 2.4;
    private const double ExpandedMinimumBarSpacing = 1.8;
    private const int ExpandedBarCount = 15;
    private const int IdleDashCount = 9;
    private const double IdleDashWidth = 5.6;
    private const double IdleDashHeight = 2.8;
    private const double IdleDashSpacing = 4.0;
    private const double IdleSweepDuration = 1.4;

    /// <summary>
    /// Bell-shaped weights peaking at the middle entry. Spacing is computed for ExpandedBarCount
    /// bars while the loop draws one bar per entry, so the length has to match.
    /// </summary>
    private static readonly double[] ExpandedProfile =
    [
        0.04, 0.08, 0.15, 0.26, 0.42, 0.64, 0.86, 1, 0.86, 0.64, 0.42, 0.26, 0.15, 0.08, 0.04
    ];

    private bool _renderingSubscribed;
    /// <summary>
    /// Holds the last live/idle decision for hysteresis. It is cleared while compact, so
    /// re-expanding starts from idle thresholds.
    /// </summary>
    private bool _renderingExpandedLive;

    public VoiceIslandWaveform()
    {
        // CompositionTarget.Rendering is a static event, so unsubscribing on Unloaded releases the
        // reference it holds to this element.
        Loaded += (_, _) => UpdateRenderingSubscription();
        Unloaded += (_, _) => StopRendering();
        IsVisibleChanged += (_, _) => UpdateRenderingSubscription();
    }

    public Brush Fill
    {
        get => (Brush)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        set => SetValue(IsCompactProperty, value);
    }

    public double NormalizedVoiceLevel
    {
        get => (double)GetValue(NormalizedVoiceLevelProperty);
        set => SetValue(NormalizedVoiceLevelProperty, value);
    }

    public bool ReduceMotion
    {
        get => (bool)GetValue(ReduceMotionProperty);
        set => SetValue(ReduceMotionProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // With ReduceMotion, time is pinned to 0 and every shape is static; otherwise time is
        // seconds from the high-resolution stopwatch.
        var time = ReduceMotion
            ? 0
            : (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

        if (IsCompact)
        {
            _renderingExpandedLive = false;
            DrawCompact(drawingContext, width, height, time);
            return;
        }

        DrawExpanded(drawingContext, width, height, time);
    }

    private void DrawCompact(DrawingContext drawingContext, double width, double height, double time)
    {
        // The stroke width follows only the horizontal scale. Subtracting 0.85 (half the 1.7
        // design stroke) turns each bar's X center into its left edge.
        var scaleX = width / CompactWidth;
        var scaleY = height / CompactHeight;
        var strokeWidth = CompactStrokeWidth * scaleX;

        foreach (var bar in CompactBars)
        {
            var barHeight = (ReduceMotion ? bar.BaseHeight : bar.HeightAt(time)) * scaleY;
            var rect = new Rect(
                (bar.X - 0.85) * scaleX,
                (height - barHeight) / 2,
                strokeWidth,
                barHeight);
            drawingContext.DrawRoundedRectangle(Fill, null, rect, strokeWidth / 2, strokeWidth / 2);
        }
    }

    private void DrawExpanded(DrawingContext drawingContext, double width, double height, double time)
    {
        // A bar group turns live at level 0.035 or more, and returns to idle only at 0.02 or less.
        _renderingExpandedLive = VoiceIslandWaveformLevelMapper.ShouldRenderExpandedLive(
            NormalizedVoiceLevel,
            _renderingExpandedLive);
        var liveLevel = _renderingExpandedLive
            ? VoiceIslandWaveformLevelMapper.DisplayedLiveLevel(NormalizedVoiceLevel)
            : 0;
        // With ReduceMotion and no live level, drawing falls through to the static low profile
        // instead of the dash sweep.
        if (!ReduceMotion && !_renderingExpandedLive)
        {
            DrawIdleExpanded(drawingContext, width, height, time);
            return;
        }

        var samples = ExpandedSamples(time, liveLevel, !ReduceMotion);

        // Bars are sized as if 25.2 px were reserved, with bar width clamped to 1.8–2.4 and
        // spacing at least 1.8, and the group is then centered. For example, width 80 gives a bar
        // width of (80−25.2)/15 ≈ 3.65, clamped to 2.4. Spacing is (80−36)/14 ≈ 3.14, so the group
        // is 80 wide and starts at x = 0.
        const double phaseIndicatorWidth = 14 * 1.8;
        var barWidth = Math.Min(
            Math.Max((width - phaseIndicatorWidth) / ExpandedBarCount, ExpandedMinimumBarWidth),
            ExpandedMaximumBarWidth);
        var barSpacing = Math.Max(
            (width - ExpandedBarCount * barWidth) / (ExpandedBarCount - 1),
            ExpandedMinimumBarSpacing);
        var groupWidth = ExpandedBarCount * barWidth + (ExpandedBarCount - 1) * barSpacing;
        var x = Math.Max(0, (width - groupWidth) / 2);

        for (var index = 0; index < samples.Length; index++)
        {
            var sampleHeight = ExpandedBarHeight(samples[index], height);
            // A sample too small to draw still advances x, so the remaining bars keep their slots.
            if (sampleHeight <= 0)
            {
                x += barWidth + barSpacing;
                continue;
            }

            var rect = new Rect(x, (height - sampleHeight) / 2, barWidth, sampleHeight);
            drawingContext.DrawRoundedRectangle(Fill, null, rect, barWidth / 2, barWidth / 2);
            x += barWidth + barSpacing;
        }
    }

    private void DrawIdleExpanded(DrawingContext drawingContext, double width, double height, double time)
    {
        var groupWidth = IdleDashCount * IdleDashWidth + (IdleDashCount - 1) * IdleDashSpacing;
        var x = Math.Max(0, (width - groupWidth) / 2);
        // The peak sweeps from the last dash to the first every 1.4 s. For example, sweep 0.5 puts
        // the peak on dash 4. Dashes within 2.2 positions of the peak grow up to 0.5 px taller.
        var sweep = (time % IdleSweepDuration) / IdleSweepDuration;
        var peakIndex = (1 - sweep) * (IdleDashCount - 1);
        for (var index = 0; index < IdleDashCount; index++)
        {
            var distance = Math.Abs(index - peakIndex);
            var emphasis = Math.Max(0, 1 - distance / 2.2);
            var tileHeight = IdleDashHeight + emphasis * 0.5;

            var rect = new Rect(x, (height - tileHeight) / 2, IdleDashWidth, tileHeight);
            drawingContext.DrawRoundedRectangle(Fill, null, rect, tileHeight / 2, tileHeight / 2);
            x += IdleDashWidth + IdleDashSpacing;
        }
    }

    private static double[] ExpandedSamples(double time, double liveLevel, bool animated)
    {
        var level = Math.Clamp(liveLevel, 0, 1);
        // For near-silent levels, static bars are 12% of the profile with a 0.02 floor. Animated
        // bars ripple at most 0.045×weight, capped at 0.08, and can reach 0, which leaves them
        // undrawn.
        if (level <= 0.01)
        {
            if (!animated)
            {
                return ExpandedProfile.Select(weight => Math.Clamp(weight * 0.12, 0.02, 1)).ToArray();
            }

            return ExpandedProfile
                .Select((weight, index) =>
                {
                    var swell = (Math.Sin(time * 5.8 + index * 0.45) + 1) * 0.5;
                    return Math.Clamp(swell * 0.045 * weight, 0, 0.08);
                })
                .ToArray();
        }

        // This curve lifts quiet input. For example, level 0.25 gives 0.25^0.76*1.28 ≈ 0.45, and
        // level 0.5 gives ≈ 0.76.
        var shapedEnergy = Math.Min(Math.Pow(level, 0.76) * 1.28, 1);
        var accentPulse = (Math.Sin(time * 4.8) + 1) * 0.5;
        // A slow pulse of the whole group scales animated bars between 0.92 and 1.12.
        var accent = animated ? 0.92 + accentPulse * 0.2 : 1;
        return ExpandedProfile
            .Select((weight, index) =>
            {
                var shape = Math.Pow(weight, 0.78);
                if (!animated)
                {
                    return Math.Clamp(shapedEnergy * shape, 0.02, 1);
                }

                // Three waves with different speeds and per-bar phases sum to at most ±1. They are
                // scaled by energy and weighted toward the taller middle bars.
                var localMotion =
                    Math.Sin(time * 14.0 + index * 0.72) * 0.52
                    + Math.Cos(time * 8.4 - index * 0.51) * 0.33
                    + Math.Sin(time * 19.0 + index * 0.29) * 0.15;
                var jitter = localMotion * 0.16 * shapedEnergy;
                return Math.Clamp(shapedEnergy * shape * accent + jitter * (0.32 + shape * 0.88), 0.02, 1);
            })
            .ToArray();
    }

    private static double ExpandedBarHeight(double sample, double height)
    {
        // Full scale is at least 24 px, so in an element shorter than 24 a full sample is taller
        // than the element. Heights under 0.5 px are dropped, and the rest are at least 3.5 px.
        var maximum = Math.Max(height, 24);
        var scaled = maximum * sample;
        if (scaled < 0.5)
        {
            return 0;
        }

        return Math.Min(Math.Max(scaled, 3.5), maximum);
    }

    private void UpdateRenderingSubscription()
    {
        // On stop, one more invalidate redraws the element so a static frame replaces the last
        // animated one.
        if (IsLoaded && IsVisible && !ReduceMotion)
        {
            StartRendering();
        }
        else
        {
            StopRendering();
            InvalidateVisual();
        }
    }

    private void StartRendering()
    {
        // The flag keeps the handler subscribed at most once, so one unsubscribe always removes
        // it.
        if (_renderingSubscribed)
        {
            return;
        }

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
    }

    private void OnRendering(object? sender, EventArgs eventArgs)
    {
        InvalidateVisual();
    }

    private static void OnAnimationPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs eventArgs)
    {
        ((VoiceIslandWaveform)dependencyObject).UpdateRenderingSubscription();
    }

    private sealed record CompactBar(
        int Id,
        double X,
        double BaseHeight,
        double Phase,
        double Weight)
    {
        internal double HeightAt(double time)
        {
            // A highlight roams from bar 4 to bar 0 every 1.45 s. Bars within 1.65 positions of it
            // get a smoothstep boost of up to 0.42, plus a 2.35 rad/s wobble of up to
            // ±0.09×Weight, and the result is clamped to 3.4–9.8. For example, at the highlight
            // center with mid wobble, base 9.3 gives 9.3*1.32 ≈ 12.3, clamped to 9.8.
            const double riseCycle = 1.45;
            var roamCycle = (time % riseCycle) / riseCycle;
            var roamCenter = (1 - roamCycle) * (CompactBars.Length - 1);
            var roamDistance = Math.Abs(Id - roamCenter);
            var roamWeight = Math.Max(0, 1 - roamDistance / 1.65);
            var roamEase = roamWeight * roamWeight * (3 - 2 * roamWeight);
            var localEnergy = (Math.Sin(time * 2.35 + Phase) + 1) * 0.5;
            var climb = 0.9 + roamEase * 0.42 + (localEnergy - 0.5) * 0.18 * Weight;
            return Math.Min(9.8, Math.Max(3.4, BaseHeight * climb));
        }
    }
}
