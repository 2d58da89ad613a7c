using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Mivatro.Desktop.Views;

// A hover highlight at rest, a stronger overlay while the pointer is held. No size change and no
// focus ring is added; the highlight lives behind the existing content.
sealed class SelectionFeedbackBorder : Border, ISelectionMotion
{
    /// <summary>
    /// Drives the hover overlay. Changing it animates over 90 ms when turning on and 70 ms when
    /// turning off.
    /// </summary>
    public static readonly DependencyProperty HighlightedProperty =
        DependencyProperty.Register(nameof(Highlighted), typeof(bool), typeof(SelectionFeedbackBorder),
            new PropertyMetadata(false, Changed));
    /// <summary>
    /// An externally driven press. It shows the same overlay as a left-button press caught by this
    /// element, animating in over 60 ms and out over 100 ms.
    /// </summary>
    public static readonly DependencyProperty PressedProperty =
        DependencyProperty.Register(nameof(Pressed), typeof(bool), typeof(SelectionFeedbackBorder),
            new PropertyMetadata(false, Changed));
    private readonly SolidColorBrush _feedback = new(Colors.Transparent);
    /// <summary>
    /// Set by the pointer handler; it is kept apart from Pressed so a local press never overwrites
    /// a bound value.
    /// </summary>
    private bool _pointerPressed;

    public bool Highlighted
    {
        get => (bool)GetValue(HighlightedProperty);
        set => SetValue(HighlightedProperty, value);
    }

    public bool Pressed
    {
        get => (bool)GetValue(PressedProperty);
        set => SetValue(PressedProperty, value);
    }

    public SelectionFeedbackBorder()
    {
        SelectionMotion.Track(this, this);

        // This must work with the handler already marked handled.
        AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler((_, e) =>
        {
            if (e.ChangedButton != MouseButton.Left || !IsEnabled)
            {
                return;
            }

            // Subscribe only on the first press, so repeated presses never stack duplicate global
            // handlers that ClearPress would then have to remove one by one.
            if (!_pointerPressed)
            {
                InputManager.Current.PreProcessInput += ReleasePointer;
            }

            _pointerPressed = true;
            Update(60);
        }), handledEventsToo: true);
        // Drops the global input subscription when the element leaves the tree, so a detached
        // border is not kept alive by InputManager.
        Unloaded += (_, _) => ClearPress();
    }

    // Watch the global input stream so a release outside this element still clears the press.
    private void ReleasePointer(object sender, PreProcessInputEventArgs e)
    {
        // Any button release clears the press, not just the left one, so a press cannot stay stuck
        // after mixed-button input.
        if (e.StagingItem.Input is MouseButtonEventArgs pointer && pointer.ButtonState == MouseButtonState.Released)
        {
            ClearPress();
        }
    }

    private void ClearPress()
    {
        InputManager.Current.PreProcessInput -= ReleasePointer;
        _pointerPressed = false;
        Update(100);
    }

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var border = (SelectionFeedbackBorder)d;
        // Only the property that changed picks the timing. For example, Pressed turning false
        // gives 100 ms even though Highlighted may still be true.
        border.Update(ReferenceEquals(e.Property, PressedProperty) ? border.Pressed ? 60 : 100 : border.Highlighted ? 90 : 70);
    }

    /// <summary>
    /// Zero duration snaps to the current colour, which is used when the motion preference or
    /// system settings change.
    /// </summary>
    public void RefreshMotion() => Update(0);

    private void Update(int duration)
    {
        // Resource lookups before initialization could miss theme colours, so changes made during
        // construction are ignored.
        if (!IsInitialized)
        {
            return;
        }

        // Pressed wins over hover. Missing theme resources fall back to black at alpha 22 for
        // pressed and 10 for hover.
        var color = Pressed || _pointerPressed
            ? TryFindResource("Mivatro.Selection.PressedColor") as Color? ?? Color.FromArgb(22, 0, 0, 0)
            : Highlighted ? TryFindResource("Mivatro.Selection.HoverColor") as Color? ?? Color.FromArgb(10, 0, 0, 0) : Colors.Transparent;
        var from = _feedback.Color;
        // Clear the running animation after reading the colour shown on screen, so a new
        // transition starts from the partly animated colour rather than jumping.
        _feedback.BeginAnimation(SolidColorBrush.ColorProperty, null);
        _feedback.Color = color;

        // The base value is already set, so when no animation runs (unloaded, zero duration or
        // reduced motion) the overlay shows its final colour at once.
        if (IsLoaded && duration > 0 && !SelectionMotion.IsReduced(this))
        {
            SelectionMotion.Animate(_feedback, SolidColorBrush.ColorProperty, new ColorAnimation(from, color, new Duration(TimeSpan.FromMilliseconds(duration))) { FillBehavior = FillBehavior.Stop });
        }

        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Only the top-left corner radius is used for every corner.
        dc.DrawRoundedRectangle(_feedback, null, new Rect(RenderSize), CornerRadius.TopLeft, CornerRadius.TopLeft);
    }
}

// Entrance motion without changing menu content, hover states, placement or clipping.
sealed class SelectionPopup : Popup, ISelectionMotion
{
    public SelectionPopup()
    {
        SelectionMotion.Track(this, this);
        RefreshMotion();
    }

    /// <summary>
    /// SetCurrentValue keeps any binding or style on PopupAnimation in place while reduced motion
    /// switches the fade off.
    /// </summary>
    public void RefreshMotion() => SetCurrentValue(PopupAnimationProperty, SelectionMotion.IsReduced(this) ? PopupAnimation.None : PopupAnimation.Fade);
}

// Menu dismissal publishes and coerces a false IsOpen before the visual disappears. Capture the
// final rendered frame when that close request arrives, then normal fade machinery removes it.
sealed class SelectionContextMenu : ContextMenu
{
    static SelectionContextMenu()
    {
        // Chain to the base coercion, so whatever ContextMenu itself coerces still decides the
        // final IsOpen value.
        var previousCoercion = IsOpenProperty.GetMetadata(typeof(ContextMenu)).CoerceValueCallback;
        IsOpenProperty.OverrideMetadata(typeof(SelectionContextMenu), new FrameworkPropertyMetadata(false, null, (dependencyObject, value) =>
        {
            var menu = (SelectionContextMenu)dependencyObject;
            var coerced = previousCoercion?.Invoke(dependencyObject, value) ?? value;
            // Capture only on a real open-to-closed change. menu.IsOpen still holds the old value
            // here, so the frame is taken before any close visuals begin.
            if (coerced is false && menu.IsOpen && menu.Template.FindName("SelectionSurface", menu) is SelectionSurface surface)
            {
                surface.CaptureClose();
            }
            return coerced;
        }));
    }

    // The surface provides its own close fade, so the hosting popup does not animate.
    protected override void OnVisualParentChanged(DependencyObject oldParent)
    {
        base.OnVisualParentChanged(oldParent);
        if (Parent is Popup popup)
        {
            // Otherwise the popup's own fade would run alongside the snapshot fade.
            popup.PopupAnimation = PopupAnimation.None;
        }
    }
}

sealed class SelectionSurface : Border, ISelectionMotion
{
    /// <summary>
    /// Surfaces whose snapshot is still fading. This set is static so that opening any surface in a
    /// window can clear every leftover snapshot in that window.
    /// </summary>
    private static readonly HashSet<SelectionSurface> Closing = new();

    public static readonly DependencyProperty AnchorProperty = DependencyProperty.Register(nameof(Anchor), typeof(FrameworkElement), typeof(SelectionSurface));

    private FadePicture? _picture;
    private AdornerLayer? _layer;
    private FrameworkElement? _root;
    private FrameworkElement? _page;
    private double _closingOpacity;
    private bool _opened;

    internal BitmapSource? ClosingFrame => _picture?.Frame;

    public FrameworkElement? Anchor
    {
        get => (FrameworkElement?)GetValue(AnchorProperty);
        set => SetValue(AnchorProperty, value);
    }

    static SelectionSurface()
    {
        // Hiding through Visibility is another close path; capture before the change is applied,
        // while the content is still rendered.
        VisibilityProperty.OverrideMetadata(typeof(SelectionSurface), new FrameworkPropertyMetadata(Visibility.Visible, null, (dependencyObject, value) =>
        {
            if (value is Visibility visibility && visibility != Visibility.Visible)
            {
                ((SelectionSurface)dependencyObject).CaptureClose();
            }
            return value;
        }));
    }

    public SelectionSurface()
    {
        SelectionMotion.Track(this, this);
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                Open();
            }
            else
            {
                _opened = false;
            }
        };
        Loaded += (_, _) =>
        {
            if (IsVisible)
            {
                Open();
            }
        };
        Unloaded += (_, _) =>
        {
            _opened = false;
            BeginAnimation(OpacityProperty, null);
        };
    }

    public void RefreshMotion()
    {
        if (!SelectionMotion.IsReduced(this))
        {
            return;
        }

        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
        ClearPicture();
    }

    private void Open()
    {
        if (_opened)
        {
            return;
        }

        // If a rapid reopen happens, continue fading overlapping static copies relative to this surface
        // instead of resetting an entrance whose opacity cannot be recovered.
        var from = _picture is null ? 0 : _closingOpacity * _picture.Opacity;
        _opened = true;
        // Leftover snapshots would otherwise draw on top of, or behind, the reopened surface.
        ClearClosingPictures(Window.GetWindow(Anchor ?? this));
        if (SelectionMotion.IsReduced(this))
        {
            Opacity = 1;
            return;
        }

        SelectionMotion.Fade(this, from, 1, 140);
    }

    internal static void ClearClosingPictures(Window? window)
    {
        if (window is null)
        {
            return;
        }

        foreach (var surface in Closing.ToArray())
        {
            if (ReferenceEquals(Window.GetWindow(surface._root), window))
            {
                surface.ClearPicture();
            }
        }
    }

    internal void CaptureClose()
    {
        // Capture at most once per close, and only when there is a real, visible, sized surface on
        // screen to render.
        if (_picture is not null || !_opened || !IsVisible || SelectionMotion.IsReduced(this) || ActualWidth <= 0 || ActualHeight <= 0 || PresentationSource.FromVisual(this) is null)
        {
            return;
        }

        // Only an application window hosts this decorative copy. Headless or detached surfaces keep
        // the normal, instant disappearance instead of adding a popup or background visual sentinel.
        if (Window.GetWindow(Anchor ?? this)?.Content is not FrameworkElement root || AdornerLayer.GetAdornerLayer(root) is not { } layer)
        {
            return;
        }

        // An unloaded flyout or transient presenter is not proof that the same-window page is gone.
        var page = Anchor ?? root;
        // The nearest UserControl above the anchor stands in for the page. Its unloading or hiding
        // removes the snapshot, so the copy never outlives the page it belongs to.
        for (DependencyObject? owner = Anchor ?? this; owner is not null; owner = VisualTreeHelper.GetParent(owner))
        {
            if (owner is UserControl candidate)
            {
                page = candidate;
                break;
            }
        }
        if (!page.IsLoaded || !page.IsVisible)
        {
            return;
        }

        // A small transparent margin captures shadows. Capture before the close chain starts fading;
        // otherwise the snapshot would already contain the element's normal close animation.
        var bounds = new Rect(-20, -20, ActualWidth + 40, ActualHeight + 40);
        var frame = SelectionMotion.Snapshot(this, 20);
        // Maps the bleed corner into the root's coordinates, because the adorner draws relative to
        // the root even when the surface lives in a separate popup window.
        var origin = root.PointFromScreen(PointToScreen(new Point(-20, -20)));
        // Opacity at capture time, later used to blend a rapid reopen.
        _closingOpacity = Opacity;
        _root = root;
        _page = page;
        _layer = layer;
        _picture = new(root, frame, new(origin, new Size(bounds.Width, bounds.Height)))
        {
            IsHitTestVisible = false,
            Focusable = false
        };
        root.Unloaded += RootUnloaded;
        page.Unloaded += RootUnloaded;
        page.IsVisibleChanged += PageVisibilityChanged;
        layer.Add(_picture);
        Closing.Add(this);

        // The completion callback removes the adorner and unhooks the page handlers once the 90 ms
        // fade ends.
        SelectionMotion.Fade(_picture, 1, 0, 90, ClearPicture);
    }

    private void RootUnloaded(object sender, RoutedEventArgs e) => ClearPicture();
    private void PageVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is false)
        {
            ClearPicture();
        }
    }

    internal void ClearPicture()
    {
        if (_picture is not null)
        {
            // Stop the fade first so its Completed callback does not race with this removal.
            _picture.BeginAnimation(OpacityProperty, null);
            _layer?.Remove(_picture);
        }
        if (_root is not null)
        {
            _root.Unloaded -= RootUnloaded;
        }
        if (_page is not null)
        {
            _page.Unloaded -= RootUnloaded;
            _page.IsVisibleChanged -= PageVisibilityChanged;
        }
        _picture = null;
        _layer = null;
        _root = null;
        _page = null;
        // Safe to call more than once; every field is reset, so later calls do nothing.
        Closing.Remove(this);
    }

    // A snapshot copy lets the native presenter dismiss without waiting in a visible-but-empty state.
    // It owns no presenter and is not hit-testable; the owning popup remains the interaction authority.
    private sealed class FadePicture : Adorner
    {
        private readonly BitmapSource _bitmap;
        private readonly Rect _bounds;
        public FadePicture(UIElement root, BitmapSource bitmap, Rect bounds) : base(root) { _bitmap = bitmap; _bounds = bounds; }
        internal BitmapSource Frame => _bitmap;
        protected override void OnRender(DrawingContext dc) => dc.DrawImage(_bitmap, _bounds);
        protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters) => null;
    }
}
