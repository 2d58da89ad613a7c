using System.ComponentModel;
using System.Windows;
using Mivatro.Application;

namespace Mivatro.Desktop;

/// <summary>
/// The app's main window: it shows the root surface MainWindowViewModel projects, with the shell's
/// overlays, toast and transition above it. Closing it only hides it unless an exit was asked for.
/// </summary>
internal partial class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel;
    private readonly IDesktopWindowController _windowController;

    public MainWindow(
        MainWindowViewModel viewModel,
        IDesktopWindowController windowController,
        IMainWindowTaskbarVisibilityController taskbarVisibility,
        IOnboardingCoordinator coordinator)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _windowController = windowController ?? throw new ArgumentNullException(nameof(windowController));
        InitializeComponent();
        DataContext = viewModel;
        taskbarVisibility.Attach(this);
        // The window and app lifecycle is forwarded into onboarding (focus loss, settings return).
        System.Windows.Application.Current.Activated += (_, _) => coordinator.NotifyLifecycleAsync(OnboardingLifecycleEvent.ApplicationActivated);
        Activated += (_, _) => coordinator.NotifyLifecycleAsync(OnboardingLifecycleEvent.WindowShownAndActivated);
        Deactivated += (_, _) => coordinator.NotifyLifecycleAsync(OnboardingLifecycleEvent.WindowDeactivated);
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) coordinator.NotifyLifecycleAsync(OnboardingLifecycleEvent.WindowMinimized); };
        IsVisibleChanged += (_, e) => { if (e.NewValue is false) coordinator.NotifyLifecycleAsync(OnboardingLifecycleEvent.WindowHidden); };
    }

    private void OnContentRendered(object? sender, EventArgs e) => _viewModel.MarkInitialSurfaceShown();

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_windowController.IsExplicitExitRequested)
            return;

        e.Cancel = true;
        _windowController.HideMainWindow();
    }

    private async void OnLogoClick(object sender, RoutedEventArgs e) => await _viewModel.RegisterDiagnosticLogoTapAsync();
}
