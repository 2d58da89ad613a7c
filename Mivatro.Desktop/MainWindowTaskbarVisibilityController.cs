using Mivatro.Infrastructure;

namespace Mivatro.Desktop;

/// <summary>
/// Keeps the main window's taskbar button in line with the stored preference. A value applied
/// before the window is attached is kept and set on it when it attaches; attaching also applies
/// the stored value, so the window starts as the preference says.
/// </summary>
internal sealed class MainWindowTaskbarVisibilityController(ISettingsPreferencesStore preferencesStore) : IMainWindowTaskbarVisibilityController
{
    private MainWindow? _window;

    public bool ShowInTaskbar { get; private set; } = true;

    public void Apply(bool showInTaskbar)
    {
        ShowInTaskbar = showInTaskbar;
        Update();
    }

    public void Attach(MainWindow mainWindow)
    {
        _window = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
        Update();
        _ = ApplyStoredAsync();
    }

    private async Task ApplyStoredAsync() =>
        Apply((await preferencesStore.LoadAsync(CancellationToken.None)).Preferences.ShowInTaskbar);

    private void Update()
    {
        if (_window is not { } window)
        {
            return;
        }

        var show = ShowInTaskbar;
        if (window.Dispatcher.CheckAccess())
        {
            window.ShowInTaskbar = show;
        }
        else
        {
            _ = window.Dispatcher.InvokeAsync(() => window.ShowInTaskbar = show);
        }
    }
}
