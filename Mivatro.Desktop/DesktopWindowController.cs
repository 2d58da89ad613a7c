using System.Windows;
using System.Windows.Threading;

namespace Mivatro.Desktop;

/// <summary>
/// Shows, hides and ends the app's main window. Closing the window only hides it; an exit or
/// restart is marked first so the app's close handling can tell them apart.
/// </summary>
internal sealed class DesktopWindowController(IAppNavigationService navigation) : IDesktopWindowController
{
    private readonly IAppNavigationService _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
    private int _exitRequested;

    public event EventHandler? ExitRequested;

    public bool IsExplicitExitRequested => Volatile.Read(ref _exitRequested) != 0;

    public bool IsRestartRequested { get; private set; }

    public void HideMainWindow() => OnUiThread(window => window.Hide());

    public void OpenSettings()
    {
        ShowMainWindow();
        _ = _navigation.RequestAsync(AppRoute.Settings);
    }

    public void RequestExit()
    {
        // Only the first request raises the event; later ones find the exit already under way. It is
        // raised on the app's dispatcher, since its handler hides the main window.
        if (Interlocked.Exchange(ref _exitRequested, 1) == 0)
        {
            _ = System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => ExitRequested?.Invoke(this, EventArgs.Empty));
        }
    }

    public void RequestRestart()
    {
        IsRestartRequested = true;
        RequestExit();
    }

    public void ShowMainWindow() => OnUiThread(window =>
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    });

    private static void OnUiThread(Action<Window> action)
    {
        if (System.Windows.Application.Current is not { } application)
        {
            return;
        }

        void Run()
        {
            if (application.MainWindow is { } window)
            {
                action(window);
            }
        }

        if (application.Dispatcher.CheckAccess())
        {
            Run();
        }
        else
        {
            _ = application.Dispatcher.InvokeAsync(Run, DispatcherPriority.Normal);
        }
    }
}
