/*
 * Scales a button's template surface down slightly while pressed and back up on release;
 * ModalMotion drives it by binding these two attached properties. Both properties run Update,
 * which ensures a centered ScaleTransform and animates both axes toward the target.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Mivatro.Desktop.Views;

internal static class OnboardingButtonMotion
{
    public static readonly DependencyProperty IsPressedProperty =
        DependencyProperty.RegisterAttached("IsPressed", typeof(bool), typeof(OnboardingButtonMotion),
            new PropertyMetadata(false, Update));

    public static readonly DependencyProperty ReduceMotionProperty =
        DependencyProperty.RegisterAttached("ReduceMotion", typeof(bool), typeof(OnboardingButtonMotion),
            new PropertyMetadata(false, Update));

    public static bool GetIsPressed(DependencyObject d) => (bool)d.GetValue(IsPressedProperty);
    public static void SetIsPressed(DependencyObject d, bool value) => d.SetValue(IsPressedProperty, value);
    public static bool GetReduceMotion(DependencyObject d) => (bool)d.GetValue(ReduceMotionProperty);
    public static void SetReduceMotion(DependencyObject d, bool value) => d.SetValue(ReduceMotionProperty, value);

    private static void Update(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
        {
            return;
        }

        // Any other RenderTransform on the element is replaced by the scale transform.
        if (element.RenderTransform is not ScaleTransform transform)
        {
            transform = new ScaleTransform(1, 1);
            element.RenderTransform = transform;
            element.RenderTransformOrigin = new Point(0.5, 0.5);
        }

        var reduced = GetReduceMotion(d);
        // Pressed and not reduced gives 0.985; released, or reduced, gives 1.0.
        var target = !reduced && GetIsPressed(d) ? 0.985 : 1.0;
        // Read before the animations are cleared, so a reversal mid-animation starts from the
        // current animated scale; releasing at 0.99 animates from 0.99 to 1.0.
        var from = transform.ScaleX;
        transform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        // The base value is set to the target, so when FillBehavior.Stop ends the animation the
        // scale stays there; reduced or hidden elements simply snap to it.
        transform.ScaleX = transform.ScaleY = target;
        if (reduced || !element.IsVisible)
        {
            return;
        }

        // 80 ms for pressing and 120 ms for releasing.
        var animation = new DoubleAnimation(from, target, TimeSpan.FromMilliseconds(GetIsPressed(d) ? 80 : 120))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };
        transform.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
    }
}
