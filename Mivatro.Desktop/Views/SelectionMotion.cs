using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Mivatro.Desktop.Views;

interface ISelectionMotion
{
    void RefreshMotion();
}

static class SelectionMotion
{
    public static readonly DependencyProperty ReducedProperty = DependencyProperty.RegisterAttached(
        "Reduced", typeof(bool), typeof(SelectionMotion), new PropertyMetadata(false, PreferenceChanged));

    public static bool GetReduced(DependencyObject d) => (bool)d.GetValue(ReducedProperty);
    public static void SetReduced(DependencyObject d, bool value) => d.SetValue(ReducedProperty, value);

    /// <summary>
    /// Reduced when the app resource asks for it, when the system turns off client-area animation,
    /// or when high contrast is on.
    /// </summary>
    internal static bool IsReduced(FrameworkElement owner)
        => GetReduced(owner) || !SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast;

    private static void PreferenceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => (d as ISelectionMotion)?.RefreshMotion();

    internal static void Track(FrameworkElement owner, ISelectionMotion state)
    {
        // A dynamic resource reference, so changing "Mivatro.Motion.IsReduced" anywhere up the tree
        // calls RefreshMotion through PreferenceChanged.
        owner.SetResourceReference(ReducedProperty, "Mivatro.Motion.IsReduced");
        PropertyChangedEventHandler changed = (_, e) => state.RefreshMotion();
        // Subscribe to the static SystemParameters event only while loaded, so unloaded elements
        // are not kept alive by the static event.
        owner.Loaded += (_, _) =>
        {
            SystemParameters.StaticPropertyChanged += changed;
            state.RefreshMotion();
        };
        owner.Unloaded += (_, _) => SystemParameters.StaticPropertyChanged -= changed;
    }

    internal static void Animate(IAnimatable target, DependencyProperty property, AnimationTimeline animation)
    {
        // A controllable clock is needed so it can be seeked at once below.
        var clock = (AnimationClock)animation.CreateClock(hasControllableRoot: true);
        target.ApplyAnimationClock(property, clock);
        clock.Controller!.Begin();
        // Hit-testing is evaluated before the second render pass can attach the animation. Seek to the
        // first tick immediately, so a hover-only overlay cannot be missing at the moment it draws.
        clock.Controller.SeekAlignedToLastTick(TimeSpan.Zero, TimeSeekOrigin.BeginTime);
    }

    internal static void Fade(UIElement target, double from, double to, int milliseconds, Action? completed = null)
    {
        // This is a scoped renderer animation. FillBehavior.Stop lets the element's own authored
        // opacity semantics resume after the decorative presentation is complete.
        target.BeginAnimation(UIElement.OpacityProperty, null);
        // The base value is set to the target first, so once the animation stops
        // (FillBehavior.Stop) the element stays at its final opacity.
        target.Opacity = to;

        var opacity = new DoubleAnimation(from, to, new Duration(TimeSpan.FromMilliseconds(milliseconds))) { FillBehavior = FillBehavior.Stop };
        // Only entrances are eased; fades out stay linear.
        if (to > from)
        {
            opacity.EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        }
        if (completed is not null)
        {
            opacity.Completed += (_, _) => completed();
        }
        Animate(target, UIElement.OpacityProperty, opacity);
    }

    // Capture after measure/arrange at the display's physical pixel density.
    internal static BitmapSource Snapshot(FrameworkElement visual, double bleed = 0)
    {
        var dpi = VisualTreeHelper.GetDpi(visual);
        // The bleed is added on every side. For example, a 100×40 element with a bleed of 20 gives
        // a 140×80 image.
        var size = new Size(visual.ActualWidth + bleed * 2, visual.ActualHeight + bleed * 2);
        var snapshot = new DrawingVisual();
        using (var dc = snapshot.RenderOpen())
        {
            // A VisualBrush viewbox is in the element's own coordinates, so only the bleed moves
            // the viewbox outward from the element.
            dc.DrawRectangle(new VisualBrush(visual)
            {
                Stretch = Stretch.None,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(-bleed, -bleed, size.Width, size.Height)
            }, null, new Rect(size));
        }
        // Rounds up to whole device pixels. For example, 140 DIPs at a scale of 1.25 gives 175
        // pixels, and 141 DIPs gives 177.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width * dpi.DpiScaleX), (int)Math.Ceiling(size.Height * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(snapshot);
        // Frozen, so the bitmap can be shared with the adorner and rendered without thread
        // affinity.
        bitmap.Freeze();
        return bitmap;
    }
}
