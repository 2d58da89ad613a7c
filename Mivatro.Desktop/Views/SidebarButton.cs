/*
 * Drives a sidebar button's hover, press and selection feedback. It computes a target background
 * color for the current state and animates the public FeedbackBrush toward it; pill kinds also get
 * a press scale on the template's Surface element. Registered property changes, mouse-over,
 * pressed and enabled changes, and load, unload and visibility changes all funnel into
 * UpdateFeedback. That method also re-coerces Foreground, so high-contrast navigation text follows
 * the same state. SidebarMotion sets the final value first and then layers a non-holding animation
 * from the previous on-screen value, so a new change can take over mid-animation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Mivatro.Desktop.Views;

internal sealed class SidebarButton : Button
{
    /// <summary>
    /// Each property registered here uses the Changed callback, so any change to it reruns
    /// UpdateFeedback.
    /// </summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(SidebarButtonKind), typeof(SidebarButton),
        new PropertyMetadata(SidebarButtonKind.Navigation, Changed));

    public static readonly DependencyProperty ReduceMotionProperty = DependencyProperty.Register(
        nameof(ReduceMotion), typeof(bool), typeof(SidebarButton),
        new PropertyMetadata(false, Changed));

    public static readonly DependencyProperty HoldHighlightProperty = DependencyProperty.Register(
        nameof(HoldHighlight), typeof(bool), typeof(SidebarButton),
        new PropertyMetadata(false, Changed));

    public static readonly DependencyProperty SelectionCoveredProperty = DependencyProperty.Register(
        nameof(SelectionCovered), typeof(bool), typeof(SidebarButton),
        new PropertyMetadata(false, Changed));

    /// <summary>
    /// These private properties are bound in the constructor to dynamic resources, so a system
    /// high-contrast switch or a change of these brushes reaches Changed without outside code
    /// setting them.
    /// </summary>
    private static readonly DependencyProperty HighContrastProperty = DependencyProperty.Register(
        "HighContrast", typeof(bool), typeof(SidebarButton), new PropertyMetadata(false, Changed));

    private static readonly DependencyProperty SelectionBrushProperty = DependencyProperty.Register(
        "SelectionBrush", typeof(Brush), typeof(SidebarButton), new PropertyMetadata(Brushes.Transparent, Changed));

    private static readonly DependencyProperty HighlightTextBrushProperty = DependencyProperty.Register(
        "HighlightTextBrush", typeof(Brush), typeof(SidebarButton), new PropertyMetadata(Brushes.Black, Changed));

    public SidebarButtonKind Kind
    {
        get => (SidebarButtonKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public bool ReduceMotion
    {
        get => (bool)GetValue(ReduceMotionProperty);
        set => SetValue(ReduceMotionProperty, value);
    }

    public bool HoldHighlight
    {
        get => (bool)GetValue(HoldHighlightProperty);
        set => SetValue(HoldHighlightProperty, value);
    }

    public bool SelectionCovered
    {
        get => (bool)GetValue(SelectionCoveredProperty);
        set => SetValue(SelectionCoveredProperty, value);
    }

    /// <summary>
    /// The same brush instance is kept and only its Color is animated, so anything holding it sees
    /// every change.
    /// </summary>
    public SolidColorBrush FeedbackBrush { get; } = new(Colors.Transparent);

    /// <summary>
    /// Raised at the end of every UpdateFeedback run, even when the target color did not change.
    /// </summary>
    internal event EventHandler? FeedbackChanged;

    static SidebarButton()
    {
        // The coercion hook lets high-contrast navigation buttons swap their text brush without
        // replacing the value the style supplies.
        ForegroundProperty.OverrideMetadata(
            typeof(SidebarButton),
            new FrameworkPropertyMetadata { CoerceValueCallback = CoerceNavigationForeground });
    }

    private readonly ScaleTransform _scale = new(1, 1);
    private bool _wasPressed;

    public SidebarButton()
    {
        SetResourceReference(HighContrastProperty, SystemParameters.HighContrastKey);
        SetResourceReference(SelectionBrushProperty, "Mivatro.Brush.Selection");
        SetResourceReference(HighlightTextBrushProperty, "Mivatro.Brush.Foreground.Inverse");
        // Not-loaded and hidden states snap without animation, and Unloaded forces a snap.
        Loaded += (_, _) => UpdateFeedback();
        Unloaded += (_, _) => UpdateFeedback(true);
        IsVisibleChanged += (_, _) => UpdateFeedback();
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The scale transform is attached only for pill kinds, and only if the template has an
        // element named Surface.
        if (Kind is SidebarButtonKind.LightPill or SidebarButtonKind.DarkPill)
        {
            if (GetTemplateChild("Surface") is FrameworkElement element)
            {
                element.RenderTransformOrigin = new(0.5, 0.5);
                element.RenderTransform = _scale;
            }
        }
        UpdateFeedback();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // These built-in properties have no Changed callback here, so this override catches their
        // changes instead.
        if (e.Property == IsMouseOverProperty || e.Property == IsPressedProperty || e.Property == IsEnabledProperty)
            UpdateFeedback();
    }

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((SidebarButton)d).UpdateFeedback();

    /// <summary>
    /// Returns the highlight text brush only when all of these hold: the kind is Navigation, high
    /// contrast is on, and either SelectionCovered is set or the enabled button is hovered, held or
    /// pressed. Otherwise the incoming value passes through.
    /// </summary>
    private static object CoerceNavigationForeground(DependencyObject d, object value)
    {
        var button = (SidebarButton)d;
        return button.Kind != SidebarButtonKind.Navigation ||
               !(bool)button.GetValue(HighContrastProperty) ||
               !(button.SelectionCovered || button.IsEnabled &&
                 (button.IsMouseOver || button.HoldHighlight || button.IsPressed))
            ? value
            : button.GetValue(HighlightTextBrushProperty);
    }

    private void UpdateFeedback(bool forceImmediate = false)
    {
        if (FeedbackBrush is null)
            return;

        // HoldHighlight counts as hover, so a button can stay highlighted with the pointer
        // elsewhere. A disabled button is never hovered or pressed.
        var hover = IsEnabled && ((bool)GetValue(IsMouseOverProperty) || HoldHighlight);
        var pressed = IsEnabled && IsPressed;
        var transparent = Color.FromArgb(0, 240, 241, 242);
        // Pressed wins over hover, which wins over rest. The default arm stays transparent
        // whenever SelectionCovered is set, regardless of hover or press.
        var target = Kind switch
        {
            SidebarButtonKind.LightPill => pressed ? Color.FromRgb(230, 232, 235) :
                             hover ? Color.FromRgb(241, 242, 244) : Colors.White,
            SidebarButtonKind.DarkPill => pressed ? Color.FromRgb(42, 42, 42) :
                            hover ? Color.FromRgb(30, 30, 30) : Colors.Black,
            SidebarButtonKind.Account => pressed ? Color.FromRgb(221, 223, 226) :
                           hover ? Color.FromRgb(232, 233, 235) : transparent,
            _ => SelectionCovered ? transparent :
                 pressed ? Color.FromRgb(230, 232, 235) :
                 hover ? Color.FromRgb(240, 241, 242) : transparent,
        };

        var highContrast = (bool)GetValue(HighContrastProperty);
        // In high contrast, navigation buttons use the selection brush color while hovered or
        // pressed. A selection brush that is not a SolidColorBrush yields transparent.
        if (highContrast && Kind == SidebarButtonKind.Navigation)
        {
            target = !SelectionCovered && (hover || pressed)
                ? GetValue(SelectionBrushProperty) is SolidColorBrush selection ? selection.Color : Colors.Transparent
                : Colors.Transparent;
        }

        // Coercion runs only when asked for, so it is re-triggered here after state changes.
        CoerceValue(ForegroundProperty);
        var immediate = forceImmediate || ReduceMotion || highContrast || !IsLoaded || !IsVisible;
        // For a non-pill button, a press gives 60 ms and the release right after gives 100 ms,
        // since _wasPressed is true. Hovering in gives 100 ms, and leaving hover without a press
        // gives 80 ms. Pills always use 120 ms.
        var milliseconds = Kind is SidebarButtonKind.LightPill or SidebarButtonKind.DarkPill
            ? 120
            : pressed ? 60 : _wasPressed || hover ? 100 : 80;
        // Stored after the duration is chosen, so the next call sees this call's pressed state.
        _wasPressed = pressed;
        SidebarMotion.ColorTo(FeedbackBrush, target, milliseconds, immediate);

        if (Kind is SidebarButtonKind.LightPill or SidebarButtonKind.DarkPill)
        {
            // Pills shrink to 0.985 over 80 ms while pressed and return to 1 over 140 ms. With
            // ReduceMotion the scale stays at 1.
            var value = pressed && !ReduceMotion ? 0.985 : 1;
            SidebarMotion.DoubleTo(_scale, ScaleTransform.ScaleXProperty, value, pressed ? 80 : 140, immediate);
            SidebarMotion.DoubleTo(_scale, ScaleTransform.ScaleYProperty, value, pressed ? 80 : 140, immediate);
        }

        FeedbackChanged?.Invoke(this, EventArgs.Empty);
    }
}

internal static class SidebarMotion
{
    internal static void ColorTo(SolidColorBrush brush, Color target, int milliseconds, bool immediate)
    {
        // Read before the animation is cleared, so start is the color currently on screen,
        // including a value mid-animation.
        var start = brush.Color;
        brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
        // The base value is set to the target first, and the animation uses FillBehavior.Stop, so
        // when it ends the property falls back to this value.
        brush.Color = target;
        if (immediate || start == target)
            return;
        Start(brush, SolidColorBrush.ColorProperty,
            new ColorAnimation(start, target, TimeSpan.FromMilliseconds(milliseconds)) { FillBehavior = FillBehavior.Stop });
    }

    /// <summary>
    /// Follows the same pattern as ColorTo, but a small tolerance instead of exact equality skips
    /// unchanged values.
    /// </summary>
    internal static void DoubleTo(Animatable target, DependencyProperty property, double value,
        int milliseconds, bool immediate)
    {
        var start = (double)target.GetValue(property);
        target.BeginAnimation(property, null);
        target.SetValue(property, value);
        if (immediate || Math.Abs(start - value) <= 0.00001)
            return;
        Start(target, property,
            new DoubleAnimation(start, value, TimeSpan.FromMilliseconds(milliseconds))
            {
                FillBehavior = FillBehavior.Stop,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
    }

    internal static void Start(Animatable target, DependencyProperty property, AnimationTimeline animation)
    {
        // A controllable clock lets the animation be begun and seeked directly rather than through
        // a storyboard.
        var clock = (AnimationClock)animation.CreateClock(true);
        target.ApplyAnimationClock(property, clock);
        clock.Controller!.Begin();
        // Seeking to zero, aligned to the last tick, starts the animation from its start value at
        // the current frame time.
        clock.Controller.SeekAlignedToLastTick(TimeSpan.Zero, TimeSeekOrigin.BeginTime);
    }
}
