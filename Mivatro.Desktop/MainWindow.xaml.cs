using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;
using Microsoft.Extensions.Logging;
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
    private readonly EnvironmentReadinessCoordinator _readiness;
    private readonly ILogger<MainWindow> _logger;

    public MainWindow(
        MainWindowViewModel viewModel,
        IDesktopWindowController windowController,
        IMainWindowTaskbarVisibilityController taskbarVisibility,
        IOnboardingCoordinator coordinator,
        EnvironmentReadinessCoordinator readiness,
        ILogger<MainWindow> logger)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _windowController = windowController ?? throw new ArgumentNullException(nameof(windowController));
        _readiness = readiness ?? throw new ArgumentNullException(nameof(readiness));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A culture applied before the window was built sets its language before any binding reads it.
        if (UiCultureState.Selected is { } selected) Language = XmlLanguage.GetLanguage(selected.UICulture.IetfLanguageTag);
        InitializeComponent();
        DataContext = viewModel;
        taskbarVisibility.Attach(this);
        // The window and app lifecycle is forwarded into onboarding (focus loss, settings return).
        System.Windows.Application.Current.Activated += (_, _) => coordinator.NotifyLifecycleAsync(OnboardingLifecycleEvent.ApplicationActivated);
        // Activation also rechecks readiness and, after a checkout in the browser, membership.
        System.Windows.Application.Current.Activated += OnApplicationActivated;
        System.Windows.Application.Current.Activated += async (_, _) => await viewModel.Shell.RefreshMembershipAfterExternalFlowAsync();
        Activated += (_, _) => coordinator.NotifyLifecycleAsync(OnboardingLifecycleEvent.WindowShownAndActivated);
        Deactivated += (_, _) => coordinator.NotifyLifecycleAsync(OnboardingLifecycleEvent.WindowDeactivated);
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) coordinator.NotifyLifecycleAsync(OnboardingLifecycleEvent.WindowMinimized); };
        IsVisibleChanged += (_, e) => { if (e.NewValue is false) coordinator.NotifyLifecycleAsync(OnboardingLifecycleEvent.WindowHidden); };
    }

    private async void OnApplicationActivated(object? sender, EventArgs e)
    {
        try
        {
            await _readiness.RequestPassiveRefreshAsync(ReadinessRefreshTrigger.ApplicationActivated, CancellationToken.None);
        }
        catch
        {
            _logger.LogWarning("Application activation readiness refresh failed unexpectedly.");
        }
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
