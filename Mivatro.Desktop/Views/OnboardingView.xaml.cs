/*
 * Code-behind for an onboarding control that keeps focus, step transitions and a spinner in step
 * with its view model and host window. OnLoaded subscribes to the window's activation events and
 * the view model's PropertyChanging and PropertyChanged events, and OnUnloaded removes those
 * subscriptions and stops all motion. Just before Step changes, PageSurface is captured into
 * OutgoingPage. After the change, PresentStep fades the new surface in under that capture. A
 * reduce-motion flag, built from a resource-driven scenario flag and system settings, turns off
 * both the fade and the spinner. Focus moves are queued on the dispatcher at Input priority so
 * they run after layout has caught up.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Mivatro.Application;
using WpfWindow = System.Windows.Window;

namespace Mivatro.Desktop.Views;

internal partial class OnboardingView : UserControl
{
    /// <summary>
    /// Set in OnLoaded only when DataContext is an OnboardingViewModel, and cleared in OnUnloaded
    /// once its handlers are removed.
    /// </summary>
    private OnboardingViewModel? _viewModel;
    /// <summary>
    /// Its Activated and Deactivated events are hooked. OnLoaded swaps it when the control is
    /// re-hosted, and DetachHostWindow releases it.
    /// </summary>
    private WpfWindow? _hostWindow;

    #region Motion
    /// <summary>
    /// Last shown visual step, with ShortcutFailure folded into ShortcutRecord. PresentStep
    /// compares against it, so a change that maps to the same visual step does not fade.
    /// </summary>
    private OnboardingStep? _presentedStep;
    /// <summary>
    /// Stops a second subscription to SystemParameters.StaticPropertyChanged when Loaded fires more
    /// than once. StopPageMotion resets it.
    /// </summary>
    private bool _motionAttached;

    /// <summary>
    /// Written only by UpdateMotionPreference. Its change callback cancels a running fade and
    /// restarts or stops the spinner.
    /// </summary>
    public static readonly DependencyProperty ReduceMotionProperty =
        DependencyProperty.Register(nameof(ReduceMotion), typeof(bool), typeof(OnboardingView),
            new PropertyMetadata(false, OnMotionPreferenceChanged));

    /// <summary>
    /// Fed through a resource reference. Each change recomputes ReduceMotion.
    /// </summary>
    public static readonly DependencyProperty ScenarioReduceMotionProperty =
        DependencyProperty.Register(nameof(ScenarioReduceMotion), typeof(bool), typeof(OnboardingView),
            new PropertyMetadata(false, OnScenarioMotionChanged));

    public bool ReduceMotion
    {
        get => (bool)GetValue(ReduceMotionProperty);
        private set => SetValue(ReduceMotionProperty, value);
    }

    public bool ScenarioReduceMotion
    {
        get => (bool)GetValue(ScenarioReduceMotionProperty);
        set => SetValue(ScenarioReduceMotionProperty, value);
    }

    private void InitializeMotion()
    {
        // A resource reference lets the scenario flag follow the "Mivatro.Motion.IsReduced"
        // resource whenever that resource is replaced.
        SetResourceReference(ScenarioReduceMotionProperty, "Mivatro.Motion.IsReduced");
        // Hiding drops any pending fade capture, and showing presents the current step. Either way
        // the spinner is re-evaluated. Before load this does nothing, because OnLoaded does the
        // same setup.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsLoaded) return;
            if (!IsVisible) ClearFade(); else PresentStep();
            UpdateProcessingMotion();
        };
    }

    private void StartPageMotion()
    {
        if (!_motionAttached)
        {
            // SystemParameters raises this event statically, so the handler keeps the control
            // reachable until StopPageMotion removes it.
            SystemParameters.StaticPropertyChanged += OnSystemMotionChanged;
            _motionAttached = true;
        }
        UpdateMotionPreference();
        PresentStep();
        UpdateProcessingMotion();
    }

    private void StopPageMotion()
    {
        // Removing a handler that was never added has no effect, so no check of _motionAttached is
        // needed.
        SystemParameters.StaticPropertyChanged -= OnSystemMotionChanged;
        _motionAttached = false;
        ClearFade();
        ProcessingRotation.BeginAnimation(RotateTransform.AngleProperty, null);
    }

    private void OnSystemMotionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the two system settings that feed ReduceMotion trigger a recompute.
        if (e.PropertyName is nameof(SystemParameters.ClientAreaAnimation) or nameof(SystemParameters.HighContrast))
            UpdateMotionPreference();
    }

    private static void OnScenarioMotionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((OnboardingView)d).UpdateMotionPreference();

    private void UpdateMotionPreference()
    {
        // Motion is reduced if any one source asks for it. Scenario false, client-area animation
        // on and high contrast on still give true.
        ReduceMotion = ScenarioReduceMotion || !SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast;
    }

    private static void OnMotionPreferenceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (OnboardingView)d;
        // Skips work while the named elements are not yet connected.
        if (view.PageSurface is null) return;
        if (view.ReduceMotion) view.ClearFade();
        view.UpdateProcessingMotion();
    }

    /// <summary>
    /// ShortcutFailure shares the ShortcutRecord page, so moving between those two is not a page
    /// change and produces no fade.
    /// </summary>
    private static OnboardingStep VisualStep(OnboardingStep step)
        => step == OnboardingStep.ShortcutFailure ? OnboardingStep.ShortcutRecord : step;

    private void OnMotionPropertyChanging(object? sender, System.ComponentModel.PropertyChangingEventArgs e)
    {
        // Runs before Step changes, while the surface still shows the old step, so this is the
        // only point where it can be captured.
        if (e.PropertyName != nameof(OnboardingViewModel.Step) || !IsVisible || ReduceMotion) return;
        ClearFade();
        // A bitmap needs a positive pixel size. With no capture, PresentStep skips the outgoing
        // fade.
        if (PageSurface.ActualWidth <= 0 || PageSurface.ActualHeight <= 0) return;
        var dpi = VisualTreeHelper.GetDpi(PageSurface);
        // Pixel size is the layout size times the DPI scale, rounded up. A surface 400.5 wide at
        // 150% gives ceil(600.75) = 601 pixels, matching screen density.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(PageSurface.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(PageSurface.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(PageSurface);
        // Freezing makes the capture read-only before it is handed to OutgoingPage.
        bitmap.Freeze();
        OutgoingPage.Source = bitmap;
    }

    private void PresentStep()
    {
        if (!IsLoaded || !IsVisible || _viewModel is null) return;
        var visual = VisualStep(_viewModel.Step);
        // Same visual step, so any capture taken in OnMotionPropertyChanging is discarded without
        // animating.
        if (_presentedStep == visual) { OutgoingPage.Source = null; return; }
        _presentedStep = visual;
        if (ReduceMotion)
        {
            ClearFade();
            return;
        }
        var duration = TimeSpan.FromMilliseconds(180);
        // FillBehavior.Stop hands Opacity back to its base value at the end. The new page fades in
        // from 0 while any capture above it fades out.
        PageSurface.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration) { FillBehavior = FillBehavior.Stop });
        if (OutgoingPage.Source is not null)
        {
            var fade = new DoubleAnimation(1, 0, duration) { FillBehavior = FillBehavior.Stop };
            // Releases the capture once its fade has finished.
            fade.Completed += (_, _) => OutgoingPage.Source = null;
            OutgoingPage.BeginAnimation(OpacityProperty, fade);
        }
    }

    private void ClearFade()
    {
        // Passing null removes running animations, so both opacities return to their base values.
        PageSurface.BeginAnimation(OpacityProperty, null);
        OutgoingPage.BeginAnimation(OpacityProperty, null);
        OutgoingPage.Source = null;
    }

    private void OnProcessingVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) => UpdateProcessingMotion();

    private void UpdateProcessingMotion()
    {
        if (ProcessingRotation is null) return;
        // The current spin always stops first, so a restart begins again at 0 and a hidden or
        // reduced icon stays still.
        ProcessingRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        if (!IsLoaded || !ShortcutTutorialProcessingIcon.IsVisible || ReduceMotion) return;
        // One full turn every 900 ms, repeated until the next call stops it.
        ProcessingRotation.BeginAnimation(RotateTransform.AngleProperty,
            new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(900)) { RepeatBehavior = RepeatBehavior.Forever });
    }
    #endregion

    public OnboardingView()
    {
        InitializeComponent();
        // Comes after InitializeComponent because the motion handlers use named elements such as
        // PageSurface.
        InitializeMotion();
    }

    private void OnTriggerModePickerClick(object sender, RoutedEventArgs e)
    {
        // Opens the button's context menu on a plain click, anchored to the button. A button
        // without a menu does nothing.
        if (sender is not Button button || button.ContextMenu is not { } menu) return;
        menu.PlacementTarget = button;
        menu.IsOpen = true;
    }

    private void OnTriggerModePickerClosed(object sender, RoutedEventArgs e) => FocusShortcutEditor();

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var hostWindow = WpfWindow.GetWindow(this);
        // Loaded can fire again after the control moves. Only a different window causes the old
        // handlers to be removed and new ones added.
        if (!ReferenceEquals(_hostWindow, hostWindow))
        {
            DetachHostWindow();
            _hostWindow = hostWindow;
            if (_hostWindow is not null)
            {
                _hostWindow.Activated += OnHostWindowActivated;
                _hostWindow.Deactivated += OnHostWindowDeactivated;
            }
        }

        // Without an OnboardingViewModel the rest of the setup, motion included, is skipped.
        if (DataContext is not OnboardingViewModel vm) return;
        if (!ReferenceEquals(_viewModel, vm))
        {
            if (_viewModel is not null)
            {
                // Unhooks the previous view model so it no longer drives this control.
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel.PropertyChanging -= OnMotionPropertyChanging;
            }
            _viewModel = vm;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.PropertyChanging += OnMotionPropertyChanging;
        }
        StartPageMotion();
        if (IsVisible)
        {
            // Reports visibility only when the host window is active.
            if (_hostWindow?.IsActive == true)
                _viewModel.NotifyAnalyticsVisible(true, "disappeared");
        }
        // Restores dialog focus when the control reloads with the dialog still open.
        if (_viewModel.IsShortcutDialogOpen)
            FocusShortcutDialog();
        // Existing editor text gets its caret placed at the end instead of the start.
        if (!string.IsNullOrEmpty(vm.ShortcutTutorialEditorText))
            MoveShortcutEditorCaretToEnd();
        FocusShortcutEditor();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        StopPageMotion();
        DetachHostWindow();
        if (_viewModel is not null)
        {
            // Reports hidden before the view model's handlers are removed.
            _viewModel.NotifyAnalyticsVisible(false, "disappeared");
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.PropertyChanging -= OnMotionPropertyChanging;
            // The replacement notice is awaited synchronously, and only when
            // ShouldNotifyPageReplaced allows it.
            if (ShouldNotifyPageReplaced())
                _viewModel.NotifyPageReplacedAsync().GetAwaiter().GetResult();
            _viewModel = null;
        }
    }

    private void DetachHostWindow()
    {
        if (_hostWindow is null) return;
        _hostWindow.Activated -= OnHostWindowActivated;
        _hostWindow.Deactivated -= OnHostWindowDeactivated;
        _hostWindow = null;
    }

    private void OnHostWindowActivated(object? sender, EventArgs e)
    {
        if (IsVisible) _viewModel?.NotifyAnalyticsVisible(true, "disappeared");
        FocusShortcutEditor();
    }

    private void OnHostWindowDeactivated(object? sender, EventArgs e) =>
        _viewModel?.NotifyAnalyticsVisible(false, "backgrounded");

    private void OnShortcutEditorIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool isVisible && isVisible) FocusShortcutEditor();
    }

    private bool ShouldNotifyPageReplaced()
    {
        var window = WpfWindow.GetWindow(this);
        // True when there is no window, or when the window is shown and not minimized.
        return window is null || window is { IsVisible: true, WindowState: not WindowState.Minimized };
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys are handled only while the shortcut dialog is open. Otherwise they pass through
        // untouched.
        if (DataContext is not OnboardingViewModel { IsShortcutDialogOpen: true } vm) return;
        if (e.Key == Key.Tab)
        {
            // Shift+Tab walks the dialog buttons backwards.
            var reverse = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            MoveShortcutDialogFocus(reverse);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && vm.CloseShortcutDialogCommand.CanExecute(null))
        {
            vm.CloseShortcutDialogCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void MoveShortcutDialogFocus(bool reverse)
    {
        var targets = new List<FrameworkElement>();
        AddShortcutDialogFocusTarget(targets, ShortcutDialogCloseButton);
        AddShortcutDialogFocusTarget(targets, ShortcutDialogCancelButton);
        AddShortcutDialogFocusTarget(targets, ShortcutDialogChangeButton);
        if (targets.Count == 0) return;

        // With three targets and focus on index 1, Tab gives (1+1+3)%3 = 2 and Shift+Tab gives
        // (1-1+3)%3 = 0. From index 0, Shift+Tab wraps to (0-1+3)%3 = 2. With no target focused,
        // Tab starts at the first target and Shift+Tab at the last.
        var currentIndex = targets.FindIndex(target => target.IsKeyboardFocusWithin);
        var nextIndex = currentIndex < 0
            ? reverse ? targets.Count - 1 : 0
            : (currentIndex + (reverse ? -1 : 1) + targets.Count) % targets.Count;
        var next = targets[nextIndex];
        next.Focus();
        Keyboard.Focus(next);
    }

    private static void AddShortcutDialogFocusTarget(ICollection<FrameworkElement> targets, FrameworkElement target)
    {
        // Disabled or hidden buttons are left out, so Tab never lands on them.
        if (target.IsEnabled && target.IsVisible)
            targets.Add(target);
    }

    private void OnShortcutDialogLayerIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool isVisible && isVisible) SetShortcutDialogFocus();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not OnboardingViewModel vm) return;
        if (e.PropertyName == nameof(OnboardingViewModel.Step))
        {
            PresentStep();
            // Reports visibility for the new step only when shown in an active window.
            if (IsVisible && _hostWindow?.IsActive == true)
                vm.NotifyAnalyticsVisible(true, "replaced");
        }
        if (e.PropertyName == nameof(OnboardingViewModel.IsShortcutDialogOpen))
        {
            // Opening or closing the dialog cancels any step fade in progress.
            ClearFade();
            if (vm.IsShortcutDialogOpen)
            {
                FocusShortcutDialog();
            }
            else
            {
                // Closing the dialog returns focus to the shortcut editor.
                RestoreShortcutChangeFocus();
            }
        }
        else if (e.PropertyName == nameof(OnboardingViewModel.ShortcutTutorialEditorTextRevision))
        {
            // A new editor text revision refocuses the editor and puts the caret at the end.
            FocusShortcutEditor();
            MoveShortcutEditorCaretToEnd();
        }
    }

    private void FocusShortcutDialog()
    {
        // Deferred to Input priority so the dialog layer is laid out before focus is set.
        _ = Dispatcher.InvokeAsync(SetShortcutDialogFocus, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void SetShortcutDialogFocus()
    {
        // Forces pending layout so the button can take focus, then sets it as both the scope's
        // logical focus and keyboard focus.
        ShortcutDialogCloseButton.UpdateLayout();
        FocusManager.SetFocusedElement(FocusManager.GetFocusScope(ShortcutDialogCloseButton), ShortcutDialogCloseButton);
        ShortcutDialogCloseButton.Focus();
        Keyboard.Focus(ShortcutDialogCloseButton);
    }
    private void RestoreShortcutChangeFocus() => FocusShortcutEditor();

    private void MoveShortcutEditorCaretToEnd()
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            // The text box may be hidden by the time the queued call runs, and then nothing
            // changes.
            if (!ShortcutEditorInput.IsVisible) return;
            ShortcutEditorInput.UpdateLayout();
            // Null text counts as length 0. The caret and an empty selection go to the end.
            var length = ShortcutEditorInput.Text?.Length ?? 0;
            ShortcutEditorInput.CaretIndex = length;
            ShortcutEditorInput.SelectionStart = length;
            ShortcutEditorInput.SelectionLength = 0;
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void FocusShortcutEditor()
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            // Checked when the queued call runs, not when it was queued. The editor takes focus
            // only in a loaded view whose active window is shown and not minimized, with the
            // dialog closed and the editor visible and enabled.
            if (!IsLoaded || _hostWindow?.IsActive != true || _hostWindow is not { IsVisible: true, WindowState: not WindowState.Minimized }
                || _viewModel is null || _viewModel.IsShortcutDialogOpen
                || !ShortcutEditorInput.IsVisible || !ShortcutEditorInput.IsEnabled)
            {
                return;
            }

            ShortcutEditorInput.UpdateLayout();
            ShortcutEditorInput.Focus();
            Keyboard.Focus(ShortcutEditorInput);
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
}
