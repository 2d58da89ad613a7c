/*
 * Drives the login screen's motion and its related hooks. Load, visibility and window-activation
 * events feed Present, StopMotion and the Mascot motion calls, and report visibility to a
 * LoginViewModel when one is the DataContext. The effective ReduceMotion flag is recomputed from a
 * resource-bound scenario flag and two system settings. While it is true, entrance and checkbox
 * animations are skipped or cleared. The agreement checkbox animates parts looked up by name in
 * its template. The legal links open in the shell only for a fixed set of URIs.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Shapes;
using Mivatro.Desktop;

namespace Mivatro.Desktop.Views;

internal partial class LoginView : UserControl
{
    /// <summary>
    /// Filled through a resource reference in the constructor, so changing that resource re-runs
    /// UpdateMotionPreference through the change callback once the view is loaded.
    /// </summary>
    public static readonly DependencyProperty ScenarioReduceMotionProperty = DependencyProperty.Register(
        nameof(ScenarioReduceMotion), typeof(bool), typeof(LoginView), new PropertyMetadata(false, OnMotionPreferenceChanged));

    /// <summary>
    /// Derived value with a private setter: UpdateMotionPreference is the only writer, so setting
    /// it from outside the class is not possible.
    /// </summary>
    public static readonly DependencyProperty ReduceMotionProperty = DependencyProperty.Register(
        nameof(ReduceMotion), typeof(bool), typeof(LoginView), new PropertyMetadata(false));

    /// <summary>
    /// Set by the first Present call that runs while visible, so later visibility changes never
    /// replay the entrance.
    /// </summary>
    private bool _welcomePresented;
    /// <summary>
    /// Kept so the Activated and Deactivated handlers can be detached from the same window on
    /// unload.
    /// </summary>
    private Window? _hostWindow;

    public bool ScenarioReduceMotion
    {
        get => (bool)GetValue(ScenarioReduceMotionProperty);
        set => SetValue(ScenarioReduceMotionProperty, value);
    }

    public bool ReduceMotion
    {
        get => (bool)GetValue(ReduceMotionProperty);
        private set => SetValue(ReduceMotionProperty, value);
    }

    public LoginView()
    {
        InitializeComponent();
        SetResourceReference(ScenarioReduceMotionProperty, "Mivatro.Motion.IsReduced");
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        PreviewMouseDown += OnLoginInteraction;
        PreviewKeyDown += OnLoginInteraction;
        IsVisibleChanged += (_, _) =>
        {
            // Before Loaded, OnLoaded does its own Present and reporting, so early visibility
            // changes are ignored here.
            if (!IsLoaded)
            {
                return;
            }

            if (IsVisible)
            {
                Present();
            }
            else
            {
                StopMotion();
            }

            if (DataContext is LoginViewModel viewModel)
            {
                viewModel.NotifyAnalyticsVisible(IsVisible && _hostWindow?.IsActive == true, "disappeared");
            }
        };
    }

    /// <summary>
    /// Same elements that Present passes to Enter, so StopMotion can clear every entrance
    /// animation.
    /// </summary>
    private FrameworkElement[] EntranceLayers => [Mascot, WelcomeTitle, Subtitle, ProviderGroup, AgreementGroup];

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A static event holds a reference to this handler, so OnUnloaded must remove it or the
        // view stays referenced.
        SystemParameters.StaticPropertyChanged += OnSystemPreferenceChanged;
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow is not null)
        {
            _hostWindow.Activated += OnWindowActivated;
            _hostWindow.Deactivated += OnWindowDeactivated;
        }

        // The preference must be settled before Present, because Present checks ReduceMotion
        // before it starts the entrance.
        UpdateMotionPreference();
        Present();
        if (DataContext is LoginViewModel viewModel && IsVisible && _hostWindow?.IsActive == true)
        {
            viewModel.NotifyAnalyticsVisible(true, "disappeared");
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel viewModel)
        {
            viewModel.NotifyAnalyticsVisible(false, "replaced");
        }

        SystemParameters.StaticPropertyChanged -= OnSystemPreferenceChanged;
        if (_hostWindow is not null)
        {
            _hostWindow.Activated -= OnWindowActivated;
            _hostWindow.Deactivated -= OnWindowDeactivated;
            _hostWindow = null;
        }

        StopMotion();
    }

    /// <summary>
    /// Any mouse or key press anywhere in the view, seen in the preview phase before child controls
    /// handle it, defers the mascot's idle.
    /// </summary>
    private void OnLoginInteraction(object sender, RoutedEventArgs e) => Mascot.DeferIdle();

    private void OnProviderHover(object sender, System.Windows.Input.MouseEventArgs e) => Mascot.DeferIdle();

    private void OnWindowActivated(object? sender, EventArgs e)
    {
        if (IsVisible && DataContext is LoginViewModel viewModel)
        {
            viewModel.NotifyAnalyticsVisible(true, "disappeared");
        }

        Mascot.SetMotion(IsVisible, ReduceMotion);
        Mascot.DeferIdle();
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        if (DataContext is LoginViewModel viewModel)
        {
            viewModel.NotifyAnalyticsVisible(false, "backgrounded");
        }

        Mascot.SetMotion(false, ReduceMotion);
    }

    private void Present()
    {
        if (!IsVisible)
        {
            return;
        }

        Mascot.SetMotion(true, ReduceMotion);
        // True only once: when the welcome has not been presented and either there is no
        // LoginViewModel or it agrees through TryPresentWelcome. The flag is consumed even when
        // ReduceMotion then skips the animation.
        var first = !_welcomePresented
                    && (DataContext is not LoginViewModel viewModel || viewModel.TryPresentWelcome());
        _welcomePresented = true;
        if (!first || ReduceMotion)
        {
            return;
        }

        // Offsets stagger the layers: title at 0 ms, subtitle at 50, providers at 100 and
        // agreement at 150. Each fades over 300 ms after its offset.
        Enter(Mascot, 0);
        Enter(WelcomeTitle, 0, translate: true);
        Enter(Subtitle, 50, translate: true);
        Enter(ProviderGroup, 100, translate: true);
        Enter(AgreementGroup, 150, translate: false);
        Mascot.Welcome();
    }

    private static void Enter(FrameworkElement element, int delay, bool translate = true)
    {
        // FillBehavior.Stop means that when the animation ends, opacity falls back to its
        // non-animated value instead of holding the last keyframe.
        var fade = new DoubleAnimationUsingKeyFrames
        {
            FillBehavior = FillBehavior.Stop,
        };
        fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // Holds opacity at 0 until the delay. With delay 50 the element stays hidden to 50 ms,
        // then eases out to 1 at 350 ms.
        fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay))));
        fade.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay + 300)), new CubicEase { EasingMode = EasingMode.EaseOut }));
        element.BeginAnimation(OpacityProperty, fade);

        if (!translate)
        {
            return;
        }

        // A new transform replaces any existing RenderTransform. The Y offset follows the same
        // timing as the fade, holding at 8 until the delay and reaching 0 at delay + 300.
        var shift = new TranslateTransform();
        element.RenderTransform = shift;
        LoginMotion.Frames(
            shift,
            TranslateTransform.YProperty,
            (0, 8),
            (delay, 8),
            (delay + 300, 0));
    }

    private static void OnMotionPreferenceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is LoginView view && view.IsLoaded)
        {
            view.UpdateMotionPreference();
        }
    }

    private void OnSystemPreferenceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two settings feed ReduceMotion, so other system property changes are ignored.
        if (e.PropertyName is not (nameof(SystemParameters.ClientAreaAnimation) or nameof(SystemParameters.HighContrast)))
        {
            return;
        }

        // Queued on the view's dispatcher. IsLoaded is checked again because the view may unload
        // before the queued work runs.
        Dispatcher.InvokeAsync(() =>
        {
            if (IsLoaded)
            {
                UpdateMotionPreference();
            }
        });
    }

    private void UpdateMotionPreference()
    {
        // Any one of three sources is enough. For example, high contrast alone makes ReduceMotion
        // true even when the scenario flag is false.
        ReduceMotion = ScenarioReduceMotion || !SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast;
        if (ReduceMotion)
        {
            StopMotion();
        }

        // The mascot's motion runs only while the view is both loaded and visible.
        Mascot.SetMotion(IsLoaded && IsVisible, ReduceMotion);
    }

    private void StopMotion()
    {
        // Clearing an animation with BeginAnimation(null) brings back the property's base value.
        // This leaves every layer in its final, unanimated state.
        Mascot.SetMotion(false, reduceMotion: true);
        foreach (var element in EntranceLayers)
        {
            element.BeginAnimation(OpacityProperty, null);
            if (element.RenderTransform is TranslateTransform translate)
            {
                translate.BeginAnimation(TranslateTransform.YProperty, null);
            }
        }

        // FindName returns null until the checkbox template is applied, so each part is cleared
        // only if it exists.
        if (Agreement.Template.FindName("CheckMark", Agreement) is Path mark)
        {
            mark.BeginAnimation(OpacityProperty, null);
            if (mark.Clip is RectangleGeometry clip)
            {
                clip.BeginAnimation(RectangleGeometry.RectProperty, null);
            }
        }

        if (Agreement.Template.FindName("CheckFill", Agreement) is Ellipse fill)
        {
            fill.BeginAnimation(OpacityProperty, null);
            ClearScale(fill);
        }

        if (Agreement.Template.FindName("CheckGlyph", Agreement) is FrameworkElement glyph)
        {
            ClearScale(glyph);
        }

        if (Agreement.Template.FindName("CheckHalo", Agreement) is Ellipse halo)
        {
            halo.BeginAnimation(OpacityProperty, null);
        }
    }

    private void OnAgreementChanged(object sender, RoutedEventArgs e)
    {
        // Under reduced motion nothing animates here, and the template shows the checked state
        // without transitions.
        if (sender is not CheckBox box || !box.IsLoaded || ReduceMotion)
        {
            return;
        }

        if (box.Template.FindName("CheckMark", box) is not Path mark)
        {
            return;
        }

        // Checking uses slightly longer and fuller motion than unchecking. The fill goes 0 to 1
        // opacity over 100 ms and scales from 0.35 to 1 over 125 ms. Unchecking fades it out over
        // 90 ms and shrinks it to 0.55.
        var isChecked = box.IsChecked == true;
        if (box.Template.FindName("CheckFill", box) is Ellipse fill)
        {
            fill.BeginAnimation(
                OpacityProperty,
                new DoubleAnimation(isChecked ? 0 : 1, isChecked ? 1 : 0, TimeSpan.FromMilliseconds(isChecked ? 100 : 90))
                {
                    FillBehavior = FillBehavior.Stop,
                });
            var fillScale = WritableScale(fill);
            foreach (var property in new[] { ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty })
            {
                LoginMotion.Frames(
                    fillScale,
                    property,
                    (0, isChecked ? 0.35 : 1),
                    (isChecked ? 125 : 90, isChecked ? 1 : 0.55));
            }
        }

        if (box.Template.FindName("CheckGlyph", box) is FrameworkElement glyph)
        {
            var glyphScale = WritableScale(glyph);
            foreach (var property in new[] { ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty })
            {
                if (isChecked)
                {
                    // Checked: the glyph overshoots to 1.12 at 105 ms and settles at 1 by 180 ms.
                    // Unchecked: it dips to 0.88 at 65 ms and returns to 1 by 150 ms.
                    LoginMotion.Frames(glyphScale, property, (0, 0.86), (105, 1.12), (180, 1));
                }
                else
                {
                    LoginMotion.Frames(glyphScale, property, (0, 1), (65, 0.88), (150, 1));
                }
            }
        }

        // The clip's width grows from 0 to 11 when checking, so the mark is revealed left to
        // right. A new geometry is created on each change, replacing the previous clip.
        var shown = new Rect(-1, -1, 11, 9);
        var hidden = new Rect(-1, -1, 0, 9);
        var reveal = new RectangleGeometry(shown);
        mark.Clip = reveal;
        reveal.BeginAnimation(
            RectangleGeometry.RectProperty,
            new RectAnimation(isChecked ? hidden : shown, isChecked ? shown : hidden, TimeSpan.FromMilliseconds(isChecked ? 130 : 90))
            {
                FillBehavior = FillBehavior.Stop,
            });
        mark.BeginAnimation(
            OpacityProperty,
            new DoubleAnimation(isChecked ? 0 : 1, isChecked ? 1 : 0, TimeSpan.FromMilliseconds(isChecked ? 140 : 90))
            {
                FillBehavior = FillBehavior.Stop,
            });
    }

    /// <summary>
    /// Frozen transforms cannot be animated, so a frozen or non-scale RenderTransform is replaced
    /// with a fresh ScaleTransform.
    /// </summary>
    private static ScaleTransform WritableScale(FrameworkElement element)
    {
        if (element.RenderTransform is ScaleTransform scale && !scale.IsFrozen)
        {
            return scale;
        }

        var created = new ScaleTransform();
        element.RenderTransform = created;
        return created;
    }

    private static void ClearScale(FrameworkElement element)
    {
        // Only an unfrozen ScaleTransform could have had an animation started on it, so anything
        // else is left alone.
        if (element.RenderTransform is not ScaleTransform scale || scale.IsFrozen)
        {
            return;
        }

        scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
    }

    private void OnAgreementHover(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (sender is not CheckBox box || box.Template.FindName("CheckHalo", box) is not Ellipse halo)
        {
            return;
        }

        // No From value is given, so the fade starts from the halo's current opacity. With
        // ReduceMotion the 0 ms duration jumps straight to 0.5 or 0.
        halo.BeginAnimation(
            OpacityProperty,
            new DoubleAnimation(box.IsMouseOver ? 0.5 : 0, TimeSpan.FromMilliseconds(ReduceMotion ? 0 : 100)));
    }

    private void OpenLegalLink(object sender, RequestNavigateEventArgs e)
    {
        // Marked handled first, so the hyperlink never navigates by itself, even when the URI is
        // rejected.
        e.Handled = true;
        if (!IsOfficialLegalUri(e.Uri))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Launch failures are logged and not rethrown, so a failed open leaves the view
            // running.
            BootstrapLogger.TryWrite("legal_link_open_failed", ex, null);
        }
    }

    private static bool IsOfficialLegalUri(Uri uri)
    {
        // Requires https, one fixed host (case-insensitive) and an exact path of /terms/ or
        // /privacy/. The path match is case-sensitive.
        return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
               && string.Equals(uri.Host, "vendor.example", StringComparison.OrdinalIgnoreCase)
               && uri.AbsolutePath is "/terms/" or "/privacy/";
    }
}
