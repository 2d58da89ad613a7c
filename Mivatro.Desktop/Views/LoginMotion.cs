/*
 * Provides shared helpers that run double animations on transforms, plus a login button that
 * nudges its template's MotionVisual part on hover and press. To eases a property toward one
 * value, and Frames plays a sine-eased keyframe path that is dropped when it ends. Both replace
 * any animation already running on the property.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Mivatro.Desktop.Views;

internal static class LoginMotion {
    internal static void To(Animatable target, DependencyProperty property,
        double value, int milliseconds) {
        var animation = new DoubleAnimation(value, TimeSpan.FromMilliseconds(milliseconds)) {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        // SnapshotAndReplace starts from the value currently shown, so quick hover changes
        // continue smoothly instead of jumping.
        target.BeginAnimation(property, animation, HandoffBehavior.SnapshotAndReplace);
    }

    internal static void Frames(Animatable target, DependencyProperty property,
        params (int Ms, double Value)[] frames) {
        // FillBehavior.Stop makes the property return to its base value after the last frame
        // instead of holding that frame.
        var animation = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        foreach (var (ms, value) in frames)
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(value,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)),
                new SineEase { EasingMode = EasingMode.EaseInOut }));
        target.BeginAnimation(property, animation, HandoffBehavior.SnapshotAndReplace);
    }
}

internal sealed class LoginProviderButton : System.Windows.Controls.Button {
    public static readonly DependencyProperty ReduceMotionProperty =
        DependencyProperty.Register(nameof(ReduceMotion), typeof(bool),
            typeof(LoginProviderButton), new PropertyMetadata(false, OnPresentationChanged));
    public bool ReduceMotion {
        get => (bool)GetValue(ReduceMotionProperty);
        set => SetValue(ReduceMotionProperty, value);
    }
    readonly ScaleTransform _scale = new(1, 1);
    readonly TranslateTransform _offset = new();

    public LoginProviderButton() {
        Loaded += (_, _) => UpdateInteraction();
        Unloaded += (_, _) => StopMotion();
        IsVisibleChanged += (_, _) => UpdateInteraction();
    }

    public override void OnApplyTemplate() {
        StopMotion();
        base.OnApplyTemplate();
        // Only a template part named MotionVisual receives the scale and offset. Without that
        // part, the transforms animate but nothing shows them.
        if (GetTemplateChild("MotionVisual") is FrameworkElement visual) {
            visual.RenderTransformOrigin = new System.Windows.Point(.5, .5);
            visual.RenderTransform = new TransformGroup {
                Children = { _scale, _offset } };
        }
        UpdateInteraction();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e) {
        base.OnPropertyChanged(e);
        // Hover, press and enabled changes each retarget the motion.
        if (e.Property == IsPressedProperty || e.Property == IsMouseOverProperty ||
            e.Property == IsEnabledProperty) UpdateInteraction();
    }

    static void OnPresentationChanged(DependencyObject sender,
        DependencyPropertyChangedEventArgs e) =>
        ((LoginProviderButton)sender).UpdateInteraction();

    void UpdateInteraction() {
        // Motion stops when the button is not loaded, is hidden, or has reduced motion set, which
        // also puts both transforms back at rest.
        if (!IsLoaded || !IsVisible || ReduceMotion) {
            StopMotion();
            return;
        }
        // Hover lifts the button by 1.5 and a press shrinks it to 98.5%. A press settles in 80 ms
        // and every other change in 140 ms.
        int duration = IsPressed ? 80 : 140;
        LoginMotion.To(_offset, TranslateTransform.YProperty,
            IsEnabled && IsMouseOver && !IsPressed ? -1.5 : 0, duration);
        LoginMotion.To(_scale, ScaleTransform.ScaleXProperty,
            IsEnabled && IsPressed ? .985 : 1, duration);
        LoginMotion.To(_scale, ScaleTransform.ScaleYProperty,
            IsEnabled && IsPressed ? .985 : 1, duration);
    }

    void StopMotion() {
        _offset.BeginAnimation(TranslateTransform.YProperty, null);
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
    }
}
