/*
 * Animates a double dependency property toward a target with a quadratic ease-out, or sets it at
 * once. To removes any running animation and stores the target as the base value, so the property
 * stays there after the clock ends. Start then runs the animation from the previous value.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
namespace Mivatro.Desktop.Views;
/// <summary>Tweens a dependency property without coupling motion to a visual owner.</summary>
internal static class HomeMotionTween
{
    internal static void To(
        Animatable target,
        DependencyProperty property,
        double value,
        int duration,
        bool immediate,
        System.Action? completed = null)
    {
        // Read before clearing, so an interrupted tween restarts from its on-screen value.
        var current = (double)target.GetValue(property);
        target.BeginAnimation(property, null);
        target.SetValue(property, value);
        // An immediate or zero-length change calls the completion synchronously, before To
        // returns.
        if (immediate || Math.Abs(current - value) < 0.00001)
        {
            completed?.Invoke();
            return;
        }
        var animation = new DoubleAnimation(current, value, TimeSpan.FromMilliseconds(duration))
        {
            FillBehavior = FillBehavior.HoldEnd,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        if (completed != null)
        {
            animation.Completed += (_, _) => completed();
        }
        Start(target, property, animation);
    }
    internal static void Start(Animatable target, DependencyProperty property, AnimationTimeline animation)
    {
        var clock = (AnimationClock)animation.CreateClock(true);
        target.ApplyAnimationClock(property, clock);
        clock.Controller.Begin();
        // Seeking to zero at the last tick starts the clock on the current frame.
        clock.Controller.SeekAlignedToLastTick(TimeSpan.Zero, TimeSeekOrigin.BeginTime);
    }
}
