/*
 * Adds fade motion to overlay elements that set the Enabled attached property, and press motion to
 * the buttons inside them. Enabling creates a State for the element, which listens to load, unload
 * and visibility changes. When the element is shown, its opacity fades up from a value matched to
 * whatever overlay or ghost is already on screen. When it is hidden, a bitmap captured just before
 * the hide is added to the parent panel as a ghost Image and faded out. A static set of loaded
 * states lets overlays in one presentation source hand the transition to each other, and each
 * button's first template child is bound to OnboardingButtonMotion.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Mivatro.Desktop.Views;

internal static class ModalMotion
{
    /// <summary>
    /// Only a change to true on a FrameworkElement has an effect, because OnEnabled returns early
    /// for false and for other targets.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(ModalMotion), new PropertyMetadata(false, OnEnabled));

    /// <summary>
    /// Written only by State.UpdatePreference; it is true when the scenario resource asks for
    /// reduced motion, client-area animation is off, or high contrast is on.
    /// </summary>
    public static readonly DependencyProperty IsReducedProperty = DependencyProperty.RegisterAttached(
        "IsReduced", typeof(bool), typeof(ModalMotion), new PropertyMetadata(false));

    /// <summary>
    /// OnEnabled feeds this from a dynamic resource reference, so a change to that resource
    /// re-evaluates IsReduced through OnPreferenceChanged.
    /// </summary>
    public static readonly DependencyProperty ScenarioReduceMotionProperty = DependencyProperty.RegisterAttached(
        "ScenarioReduceMotion", typeof(bool), typeof(ModalMotion), new PropertyMetadata(false, OnPreferenceChanged));

    /// <summary>
    /// Changing the key while the owner is visible re-runs QueueOpen; because _visible is still
    /// true, this re-attaches buttons for the new content without a second fade.
    /// </summary>
    public static readonly DependencyProperty TransitionKeyProperty = DependencyProperty.RegisterAttached(
        "TransitionKey", typeof(object), typeof(ModalMotion), new PropertyMetadata(null, OnKeyChanged));

    /// <summary>
    /// A scrim overlay neither clears other overlays' ghosts nor joins start-opacity matching, and
    /// its ghost is kept or skipped depending on what sits inside its parent panel.
    /// </summary>
    public static readonly DependencyProperty IsScrimOnlyProperty = DependencyProperty.RegisterAttached(
        "IsScrimOnly", typeof(bool), typeof(ModalMotion), new PropertyMetadata(false));

    /// <summary>
    /// Ancestor walks look for this value to find the overlay that owns a button or a piece of
    /// content.
    /// </summary>
    private static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
        "State", typeof(State), typeof(ModalMotion));

    /// <summary>
    /// Holds states whose owner is currently loaded; QueueOpen and ShowClosingFrame scan it to
    /// coordinate overlays that share a presentation source.
    /// </summary>
    private static readonly HashSet<State> LoadedStates = [];

    static ModalMotion()
    {
        // Passing true means Loaded is handled for every Button even when the event is already
        // marked handled, so buttons added after an overlay opened also get press motion.
        EventManager.RegisterClassHandler(typeof(Button), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnButtonLoaded), true);
    }

    private static void OnButtonLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        // The walk stops at the nearest ancestor that has a State, so a button inside nested
        // overlays is bound to the innermost one.
        for (var parent = VisualTreeHelper.GetParent(button);
             parent is not null;
             parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent.GetValue(StateProperty) is State state)
            {
                button.Dispatcher.InvokeAsync(() =>
                {
                    // The check runs again because, by the time the Background operation runs, the
                    // button may have unloaded or moved out of the overlay.
                    if (button.IsLoaded && state.Owner.IsAncestorOf(button))
                    {
                        state.AttachButton(button);
                    }
                }, DispatcherPriority.Background);

                return;
            }
        }
    }

    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);
    public static bool GetIsReduced(DependencyObject d) => (bool)d.GetValue(IsReducedProperty);
    public static bool GetScenarioReduceMotion(DependencyObject d) => (bool)d.GetValue(ScenarioReduceMotionProperty);
    public static void SetScenarioReduceMotion(DependencyObject d, bool value) => d.SetValue(ScenarioReduceMotionProperty, value);
    public static object? GetTransitionKey(DependencyObject d) => d.GetValue(TransitionKeyProperty);
    public static void SetTransitionKey(DependencyObject d, object? value) => d.SetValue(TransitionKeyProperty, value);
    public static bool GetIsScrimOnly(DependencyObject d) => (bool)d.GetValue(IsScrimOnlyProperty);
    public static void SetIsScrimOnly(DependencyObject d, bool value) => d.SetValue(IsScrimOnlyProperty, value);

    /// <summary>
    /// Visibility coercion runs before the new value is applied, so the overlay is still rendered
    /// when CaptureClosingFrame takes its snapshot. The base type's coerce callback runs first, and
    /// its result decides whether a capture happens.
    /// </summary>
    internal static void RegisterVisibilityCapture(Type type, Type baseType)
    {
        var previous = UIElement.VisibilityProperty.GetMetadata(baseType).CoerceValueCallback;
        UIElement.VisibilityProperty.OverrideMetadata(type, new FrameworkPropertyMetadata(
            Visibility.Visible,
            null,
            (d, value) =>
            {
                var result = previous?.Invoke(d, value) ?? value;
                if (result is Visibility visibility && visibility != Visibility.Visible)
                {
                    (d.GetValue(StateProperty) as State)?.CaptureClosingFrame();
                }

                return result;
            }));
    }

    /// <summary>
    /// Content that is about to hide calls this so the enclosing overlay is captured while the
    /// content is still drawn; only the nearest overlay is affected.
    /// </summary>
    internal static void CaptureBeforeContentHide(DependencyObject content)
    {
        for (var parent = VisualTreeHelper.GetParent(content);
             parent is not null;
             parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent.GetValue(StateProperty) is State state)
            {
                state.CaptureBeforeContentHide();
                return;
            }
        }
    }

    /// <summary>
    /// FillBehavior.Stop returns Opacity to its base value when the fade ends, so the element
    /// settles at its normal opacity.
    /// </summary>
    internal static DoubleAnimation CreateOpeningFade(double from) => new(from, 1, TimeSpan.FromMilliseconds(120))
    {
        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        FillBehavior = FillBehavior.Stop
    };

    /// <summary>
    /// The ghost's base opacity is 0, so it stays invisible even in the moment between the clock
    /// stopping and the Completed cleanup.
    /// </summary>
    internal static DoubleAnimation CreateClosingFade() => new(1, 0, TimeSpan.FromMilliseconds(40))
    {
        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
        FillBehavior = FillBehavior.Stop
    };

    private static void OnEnabled(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element || e.NewValue is not true)
        {
            return;
        }

        var state = new State(element);
        element.SetValue(StateProperty, state);
        // The key resolves through normal resource lookup, so any resource scope above the element
        // can switch reduced motion on.
        element.SetResourceReference(ScenarioReduceMotionProperty, "Mivatro.Motion.IsReduced");
        element.Loaded += state.Loaded;
        element.Unloaded += state.Unloaded;
        element.IsVisibleChanged += state.VisibilityChanged;
    }

    private static void OnPreferenceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d.GetValue(StateProperty) is State state)
        {
            state.UpdatePreference();
        }
    }

    private static void OnKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Hidden owners are skipped here because VisibilityChanged runs QueueOpen when they are
        // shown.
        if (d.GetValue(StateProperty) is State { Owner.IsVisible: true } state)
        {
            state.QueueOpen();
        }
    }

    /// <summary>
    /// Per-overlay state: the captured closing bitmap, the ghost Image and the panel holding it,
    /// the pending button-attach operation, and the expiry of a pre-hide capture. _visible records
    /// that the opening fade has already run for the current showing.
    /// </summary>
    private sealed class State(FrameworkElement owner)
    {
        private BitmapSource? _closingFrame;
        private Image? _ghost;
        private Panel? _ghostParent;
        private DispatcherOperation? _pending;
        private DispatcherOperation? _contentFrameExpiry;
        private bool _visible;
        /// <summary>
        /// The owner's opacity at capture time. Multiplied by the ghost's current opacity, it gives
        /// the ghost's visible strength; for example 0.9 × 0.5 = 0.45.
        /// </summary>
        private double _closingOpacity;
        internal FrameworkElement Owner { get; } = owner;

        internal void Loaded(object sender, RoutedEventArgs e)
        {
            // Add returns false when this state is already loaded, so a repeated Loaded does not
            // subscribe to the static event twice.
            if (!ReferenceEquals(e.OriginalSource, Owner) || !LoadedStates.Add(this))
            {
                return;
            }

            // Unloaded removes this handler, so the static event does not keep unloaded states
            // reachable.
            SystemParameters.StaticPropertyChanged += SystemChanged;
            UpdatePreference();
            if (Owner.IsVisible)
            {
                QueueOpen();
            }
        }

        internal void Unloaded(object sender, RoutedEventArgs e)
        {
            if (!ReferenceEquals(e.OriginalSource, Owner))
            {
                return;
            }

            LoadedStates.Remove(this);
            SystemParameters.StaticPropertyChanged -= SystemChanged;
            // Stopping the fade returns Opacity to its base value, so a later load starts clean.
            _pending?.Abort();
            _visible = false;
            Owner.BeginAnimation(UIElement.OpacityProperty, null);
            ClearGhost();
        }

        private void SystemChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(SystemParameters.ClientAreaAnimation) or nameof(SystemParameters.HighContrast))
            {
                UpdatePreference();
            }
        }

        internal void UpdatePreference()
        {
            // Any one source is enough: scenario false, animation on, high contrast on still gives
            // reduced = true.
            var reduced = ModalMotion.GetScenarioReduceMotion(Owner)
                || !SystemParameters.ClientAreaAnimation
                || SystemParameters.HighContrast;
            Owner.SetValue(ModalMotion.IsReducedProperty, reduced);
            if (!reduced)
            {
                return;
            }

            // When reduced, in-flight motion ends at once: the pending attach is aborted, the fade
            // is removed and any ghost disappears.
            _pending?.Abort();
            Owner.BeginAnimation(UIElement.OpacityProperty, null);
            ClearGhost();
        }

        internal void AttachButton(Button button)
        {
            // Buttons that can neither take focus nor be a tab stop are skipped.
            if (!button.Focusable && !button.IsTabStop)
            {
                return;
            }

            // ApplyTemplate makes the template root available as child 0 before layout has run;
            // that root is the surface that scales.
            button.ApplyTemplate();
            if (VisualTreeHelper.GetChildrenCount(button) == 0 ||
                VisualTreeHelper.GetChild(button, 0) is not FrameworkElement surface)
            {
                return;
            }

            // These are bindings rather than one-time values, so later presses and reduced-motion
            // changes reach OnboardingButtonMotion.Update. Attaching the same button again
            // replaces the earlier bindings.
            BindingOperations.SetBinding(surface, OnboardingButtonMotion.IsPressedProperty,
                new Binding(nameof(Button.IsPressed)) { Source = button });
            BindingOperations.SetBinding(surface, OnboardingButtonMotion.ReduceMotionProperty,
                new Binding { Source = Owner, Path = new PropertyPath(ModalMotion.IsReducedProperty) });
        }

        internal void VisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // Changes before load are ignored, because Loaded handles the first show.
            if (!Owner.IsLoaded)
            {
                return;
            }

            if (Owner.IsVisible)
            {
                QueueOpen();
                return;
            }

            _visible = false;
            _pending?.Abort();
            Owner.BeginAnimation(UIElement.OpacityProperty, null);
            // With no captured frame, or with reduced motion, the overlay disappears without a
            // ghost.
            if (_closingFrame is null || ModalMotion.GetIsReduced(Owner))
            {
                ClearGhost();
                return;
            }

            ShowClosingFrame();
        }

        internal void QueueOpen()
        {
            if (!Owner.IsLoaded || !Owner.IsVisible)
            {
                return;
            }

            if (!ModalMotion.GetIsScrimOnly(Owner))
            {
                SelectionSurface.ClearClosingPictures(Window.GetWindow(Owner));
            }

            _pending?.Abort();
            // The fade runs once per showing; later calls while visible only re-queue the button
            // pass.
            if (!_visible)
            {
                UpdatePreference();
                // Reopening over its own ghost starts from the ghost's visible strength. For
                // example, a frame captured at 1.0 with the ghost faded to 0.3 gives a fade from
                // 0.3 rather than from 0.
                var startOpacity = _ghost is null ? 0 : _closingOpacity * _ghost.Opacity;
                var presentationSource = PresentationSource.FromVisual(Owner);
                if (!ModalMotion.GetIsScrimOnly(Owner))
                {
                    // Takes the highest opacity among the other full overlays in this presentation
                    // source, so swapping one modal for another does not dip. If another overlay
                    // is visible at 1, this fade starts at 1 and shows no change.
                    foreach (var other in LoadedStates)
                    {
                        if (!ReferenceEquals(other, this) && !ModalMotion.GetIsScrimOnly(other.Owner)
                            && PresentationSource.FromVisual(other.Owner) == presentationSource)
                        {
                            if (other.Owner.IsVisible)
                            {
                                startOpacity = Math.Max(startOpacity, other.Owner.Opacity);
                            }
                            else if (other._ghost is not null)
                            {
                                startOpacity = Math.Max(startOpacity, other._closingOpacity * other._ghost.Opacity);
                            }
                        }
                    }

                    // Exactly one overlay in the presentation source fades, including a closing ghost.
                    // A child scrim ghost remains the owner of its enclosing overlay's transition.
                    foreach (var other in LoadedStates)
                    {
                        if (PresentationSource.FromVisual(other.Owner) != presentationSource)
                        {
                            continue;
                        }

                        if (ModalMotion.GetIsScrimOnly(other.Owner))
                        {
                            if (other._ghostParent is { } otherGhostParent && otherGhostParent.IsAncestorOf(Owner))
                            {
                                continue;
                            }
                        }

                        other.ClearGhost();
                    }
                }
                else
                {
                    // A scrim clears only its own ghost and leaves the other overlays' transitions
                    // running.
                    ClearGhost();
                }

                _visible = true;
                if (!ModalMotion.GetIsReduced(Owner))
                {
                    // When motion is reduced there is no fade, and Opacity stays at its base
                    // value.
                    BeginAtCurrentFrame(Owner, ModalMotion.CreateOpeningFade(startOpacity));
                }
            }

            // Background priority runs after higher-priority layout and render work, so the
            // template children of newly shown content exist when the walk runs.
            _pending = Owner.Dispatcher.InvokeAsync(() =>
            {
                if (Owner.IsVisible)
                {
                    AttachButtons(Owner);
                }
            }, DispatcherPriority.Background);
        }

        private void AttachButtons(DependencyObject parent)
        {
            // Recursion stops at a Button, so buttons inside another button's visual tree are not
            // attached on their own.
            if (parent is Button button)
            {
                AttachButton(button);
                return;
            }

            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            {
                AttachButtons(VisualTreeHelper.GetChild(parent, index));
            }
        }

        internal void CaptureBeforeContentHide()
        {
            CaptureClosingFrame();
            // An expiry that is already scheduled means a pre-hide frame is held, and it must not
            // be replaced or rescheduled.
            if (_closingFrame is null || _contentFrameExpiry is not null)
            {
                return;
            }

            // If the owner does not hide before the next Render-priority work runs, the picture is
            // dropped, so an old picture of the content is not faded out later.
            _contentFrameExpiry = Owner.Dispatcher.InvokeAsync(() =>
            {
                _closingFrame = null;
                _contentFrameExpiry = null;
            }, DispatcherPriority.Render);
        }

        internal void CaptureClosingFrame()
        {
            // While a pre-hide picture is held, the later coerce-time capture would show the
            // content already gone, so it is skipped.
            if (_contentFrameExpiry is not null)
            {
                return;
            }

            // Nothing is captured while closed or reduced, or at zero size, because the bitmap
            // needs a positive pixel size.
            if (!_visible || !Owner.IsVisible || ModalMotion.GetIsReduced(Owner) || Owner.ActualWidth <= 0
                || Owner.ActualHeight <= 0)
            {
                return;
            }

            var dpi = VisualTreeHelper.GetDpi(Owner);
            // Size is in device pixels, rounded up. For example, 400.3 DIPs at a scale of 1.25
            // gives 500.375, which becomes 501 pixels.
            var bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(Owner.ActualWidth * dpi.DpiScaleX),
                (int)Math.Ceiling(Owner.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX,
                dpi.PixelsPerInchY,
                PixelFormats.Pbgra32);
            bitmap.Render(Owner);
            // Freezing makes the bitmap immutable, so it can sit in the state and later become the
            // ghost's Source.
            bitmap.Freeze();
            _closingFrame = bitmap;
            _closingOpacity = Owner.Opacity;
        }

        private void ShowClosingFrame()
        {
            // A ghost is not shown while another full overlay in this presentation source is
            // visible, because that overlay carries the transition. For a scrim, only full
            // overlays outside its parent panel count.
            if (Owner.IsVisible || _closingFrame is null ||
                VisualTreeHelper.GetParent(Owner) is not Panel parent ||
                ModalMotion.LoadedStates.Any(state => !ModalMotion.GetIsScrimOnly(state.Owner) &&
                    state.Owner.IsVisible &&
                    PresentationSource.FromVisual(state.Owner) == PresentationSource.FromVisual(Owner) &&
                    (!ModalMotion.GetIsScrimOnly(Owner) || !parent.IsAncestorOf(state.Owner))))
            {
                ClearGhost();
                return;
            }

            // A local copy is kept because ClearGhost sets _closingFrame to null.
            var source = _closingFrame;
            ClearGhost();
            // BitmapSource.Width and Height are in DIPs; 501 pixels at 120 DPI gives 400.8, so the
            // ghost matches the owner's size. It copies the owner's layout so it lands on the same
            // spot.
            _ghost = new Image
            {
                Source = source,
                IsHitTestVisible = false,
                Focusable = false,
                Stretch = Stretch.Fill,
                Opacity = 0,
                Width = source.Width,
                Height = source.Height,
                Margin = Owner.Margin,
                HorizontalAlignment = Owner.HorizontalAlignment,
                VerticalAlignment = Owner.VerticalAlignment,
                FlowDirection = Owner.FlowDirection
            };
            // Grid position and ZIndex are copied so the ghost covers the owner's cell above the
            // same siblings; a Panel that is not a Grid ignores the Grid values.
            Grid.SetRow(_ghost, Grid.GetRow(Owner));
            Grid.SetColumn(_ghost, Grid.GetColumn(Owner));
            Grid.SetRowSpan(_ghost, Grid.GetRowSpan(Owner));
            Grid.SetColumnSpan(_ghost, Grid.GetColumnSpan(Owner));
            Panel.SetZIndex(_ghost, Panel.GetZIndex(Owner));
            _ghostParent = parent;
            parent.Children.Add(_ghost);

            // The Completed handler compares against this copy, so an older fade finishing cannot
            // remove a newer ghost.
            var ghost = _ghost;
            var animation = ModalMotion.CreateClosingFade();
            animation.Completed += (_, _) =>
            {
                if (ReferenceEquals(_ghost, ghost))
                {
                    ClearGhost();
                }
            };
            BeginAtCurrentFrame(_ghost, animation);
        }

        private static void BeginAtCurrentFrame(UIElement visual, DoubleAnimation animation)
        {
            // The seek is applied on the current frame, so the first rendered frame already shows
            // the From value instead of one frame at the base opacity.
            var clock = (AnimationClock)animation.CreateClock(true);
            visual.ApplyAnimationClock(UIElement.OpacityProperty, clock);
            clock.Controller!.Begin();
            clock.Controller.SeekAlignedToLastTick(TimeSpan.Zero, TimeSeekOrigin.BeginTime);
        }

        private void ClearGhost()
        {
            // Also cancels a pending expiry and drops the captured frame, so afterwards no picture
            // is held.
            _contentFrameExpiry?.Abort();
            _contentFrameExpiry = null;
            if (_ghost is not null)
            {
                _ghost.BeginAnimation(UIElement.OpacityProperty, null);
                _ghostParent?.Children.Remove(_ghost);
                // Clearing Source lets go of the bitmap reference held by the removed Image.
                _ghost.Source = null;
            }

            _ghost = null;
            _ghostParent = null;
            _closingFrame = null;
        }
    }
}
