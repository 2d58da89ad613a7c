/*
 * Draws a 36 by 20 toggle switch whose thumb moves with a spring simulation rather than a
 * fixed-length animation. Changes to Checked, Pressed, Hovered or IsEnabled call Update. Update
 * either snaps every value to its target, when not loaded or when SelectionMotion.IsReduced
 * reports true, or subscribes RenderFrame to CompositionTarget.Rendering. Each frame advances
 * position, thumb stretch and hover opacity by the elapsed time, redraws, and unsubscribes once
 * all three have settled. The element takes no hit tests, so its state properties are set from
 * outside.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace Mivatro.Desktop.Views;

internal sealed class SwitchVisual : FrameworkElement, ISelectionMotion
{
    public static readonly DependencyProperty CheckedProperty = DependencyProperty.Register(
        nameof(Checked), typeof(bool?), typeof(SwitchVisual), new PropertyMetadata(false, Changed));

    public static readonly DependencyProperty PressedProperty = DependencyProperty.Register(
        nameof(Pressed), typeof(bool), typeof(SwitchVisual), new PropertyMetadata(false, Changed));

    public static readonly DependencyProperty HoveredProperty = DependencyProperty.Register(
        nameof(Hovered), typeof(bool), typeof(SwitchVisual), new PropertyMetadata(false, Changed));

    /// <summary>
    /// The brush properties only trigger a redraw and never start motion.
    /// </summary>
    public static readonly DependencyProperty OffBrushProperty = DependencyProperty.Register(
        nameof(OffBrush), typeof(Brush), typeof(SwitchVisual),
        new FrameworkPropertyMetadata(Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty OnBrushProperty = DependencyProperty.Register(
        nameof(OnBrush), typeof(Brush), typeof(SwitchVisual),
        new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ThumbBrushProperty = DependencyProperty.Register(
        nameof(ThumbBrush), typeof(Brush), typeof(SwitchVisual),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public bool? Checked { get => (bool?)GetValue(CheckedProperty); set => SetValue(CheckedProperty, value); }
    public bool Pressed { get => (bool)GetValue(PressedProperty); set => SetValue(PressedProperty, value); }
    public bool Hovered { get => (bool)GetValue(HoveredProperty); set => SetValue(HoveredProperty, value); }
    public Brush OffBrush { get => (Brush)GetValue(OffBrushProperty); set => SetValue(OffBrushProperty, value); }
    public Brush OnBrush { get => (Brush)GetValue(OnBrushProperty); set => SetValue(OnBrushProperty, value); }
    public Brush ThumbBrush { get => (Brush)GetValue(ThumbBrushProperty); set => SetValue(ThumbBrushProperty, value); }
    internal double ThumbPosition => _position;
    internal double ThumbVelocity => _velocity;
    internal double ThumbStretch => _stretch;
    internal bool IsAnimating { get; private set; }
    /// <summary>
    /// Null and false both put the thumb at 0; only true moves it 16 units right.
    /// </summary>
    private double Target => Checked == true ? 16 : 0;
    private double HoverOpacity => Hovered && IsEnabled ? 0.82 : 1;
    private double _position;
    private double _stretch = 1;
    private double _hoverOpacity = 1;
    private double _velocity;
    private double _stretchVelocity;
    private long _lastFrame;

    public SwitchVisual()
    {
        IsHitTestVisible = false;
        SelectionMotion.Track(this, this);
        // Snapping on load and unload also removes any Rendering subscription left from an earlier
        // animation.
        Loaded += (_, _) => Snap();
        Unloaded += (_, _) => Snap();
        IsEnabledChanged += (_, _) => Update();
    }

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((SwitchVisual)d).Update();

    public void RefreshMotion() => Update();

    private void Update()
    {
        if (!IsLoaded || SelectionMotion.IsReduced(this))
        {
            Snap();
            return;
        }
        // The running loop reads Target, Pressed and HoverOpacity every frame, so new state is
        // picked up without restarting.
        if (IsAnimating)
            return;
        _lastFrame = Stopwatch.GetTimestamp();
        IsAnimating = true;
        CompositionTarget.Rendering += RenderFrame;
    }

    private void Snap()
    {
        CompositionTarget.Rendering -= RenderFrame;
        IsAnimating = false;
        _position = Target;
        _velocity = _stretchVelocity = 0;
        _stretch = 1;
        _hoverOpacity = HoverOpacity;
        InvalidateVisual();
    }

    private void RenderFrame(object? sender, EventArgs e)
    {
        var now = Stopwatch.GetTimestamp();
        // dt is capped at 32 ms, so a stalled or delayed frame cannot push the spring far in one
        // step.
        var dt = Math.Clamp(Stopwatch.GetElapsedTime(_lastFrame, now).TotalSeconds, 0, 0.032);
        _lastFrame = now;
        Spring(ref _position, ref _velocity, Target, 32, 0.82, dt);
        // The thumb widens with speed: a velocity of 100 gives 1.045, and the cap of 1.065 is
        // reached at about 144.4. While pressed, the target is 1.1 instead.
        var target = Pressed && IsEnabled ? 1.1 : 1 + Math.Min(Math.Abs(_velocity) * 0.00045, 0.065);
        Spring(ref _stretch, ref _stretchVelocity, target, 42, 0.9, dt);
        // Exponential smoothing: at a dt of 0.016, 1 - e^-0.56 ≈ 0.43, so hover opacity closes
        // about 43% of the remaining gap per frame.
        _hoverOpacity += (HoverOpacity - _hoverOpacity) * (1 - Math.Exp(-35 * dt));
        InvalidateVisual();
        // All thresholds must hold together. The values are then set exactly to their targets,
        // with stretch kept at 1.1 while pressed.
        if (Math.Abs(_position - Target) < 0.015 && Math.Abs(_velocity) < 0.3 &&
            Math.Abs(_stretch - target) < 0.001 && Math.Abs(_stretchVelocity) < 0.025 &&
            Math.Abs(_hoverOpacity - HoverOpacity) < 0.001)
        {
            CompositionTarget.Rendering -= RenderFrame;
            IsAnimating = false;
            _position = Target;
            _velocity = _stretchVelocity = 0;
            _stretch = Pressed && IsEnabled ? 1.1 : 1;
            _hoverOpacity = HoverOpacity;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// A closed-form step of an underdamped spring, so each frame is exact for any dt. Damping must
    /// stay below 1, or omega takes the square root of a negative number. For the thumb, alpha =
    /// 0.82 × 32 = 26.24 and omega = 32 × √0.3276 ≈ 18.3.
    /// </summary>
    private static void Spring(ref double value, ref double velocity, double target,
        double frequency, double damping, double dt)
    {
        var alpha = damping * frequency;
        var omega = frequency * Math.Sqrt(1 - damping * damping);
        var displacement = value - target;
        var secondIntegral = (velocity + alpha * displacement) / omega;
        var sine = Math.Sin(omega * dt);
        var cosine = Math.Cos(omega * dt);
        var decay = Math.Exp(-alpha * dt);
        value = target + decay * (displacement * cosine + secondIntegral * sine);
        velocity = decay * (secondIntegral * omega * cosine - displacement * omega * sine - alpha * displacement * cosine - alpha * secondIntegral * sine);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // The on brush fades in over the off brush as the thumb travels from 0 to 16. Both sit
        // inside the hover opacity layer, while the thumb is drawn after the pops and is not
        // faded.
        var progress = Math.Clamp(_position / 16, 0, 1);
        dc.PushOpacity(_hoverOpacity);
        dc.DrawRoundedRectangle(OffBrush, null, new Rect(0, 0, 36, 20), 10, 10);
        dc.PushOpacity(progress);
        dc.DrawRoundedRectangle(OnBrush, null, new Rect(0, 0, 36, 20), 10, 10);
        dc.Pop();
        dc.Pop();
        // The thumb center x is 10 plus position, clamped to allow 0.35 units of spring overshoot.
        // Stretch widens and flattens the thumb, so 1.1 gives radii of 8.8 and about 7.63.
        dc.DrawEllipse(ThumbBrush, null, new Point(10 + Math.Clamp(_position, -0.35, 16.35), 10),
            8 * _stretch, 8 / Math.Sqrt(_stretch));
    }
}
