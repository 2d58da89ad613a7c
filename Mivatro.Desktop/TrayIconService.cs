/*
 * Hosted service that shows a notification-area icon with a context menu (Open, Settings,
 * separator, Quit) and opens the main window on double-click, passing each action to the window
 * controller. StartAsync builds the icon from an embedded resource, the menu and the NotifyIcon
 * once, and returns early if they already exist. StopAsync disposes everything, and disposal
 * happens only once, so a later StartAsync throws ObjectDisposedException. Menu labels come from
 * the generated localized strings, and the tooltip uses the application name, which defaults to
 * DesktopApplicationName.Default.
 */
using System.Drawing;
using System.IO;
using Mivatro.Desktop.Localization.Generated;
using Microsoft.Extensions.Hosting;
using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using WinFormsContextMenu = System.Windows.Forms.ContextMenuStrip;
using WinFormsSeparator = System.Windows.Forms.ToolStripSeparator;

namespace Mivatro.Desktop;

/// <summary>
/// Hosts the WinForms notification-area icon for the WPF shell. The host controls startup
/// and shutdown while WPF remains the rendering surface for the main window.
/// </summary>
internal sealed class TrayIconService(
    IDesktopWindowController windowController,
    DesktopApplicationName? applicationName = null) : IHostedService, IDisposable
{
    /// <summary>
    /// This must match the manifest resource name exactly; otherwise LoadIconStream throws
    /// InvalidOperationException when the service starts.
    /// </summary>
    internal const string IconResourceName = "Mivatro.Desktop.Assets.Icons.mivatro-app.ico";
    private readonly IDesktopWindowController _windowController =
        windowController ?? throw new ArgumentNullException(nameof(windowController));
    private readonly DesktopApplicationName _applicationName =
        applicationName ?? DesktopApplicationName.Default;
    /// <summary>
    /// The stream, icon, menu and NotifyIcon stay null until StartAsync and go back to null in
    /// Dispose.
    /// </summary>
    private MemoryStream? _iconStream;
    private Icon? _icon;
    private WinFormsContextMenu? _menu;
    private WinFormsNotifyIcon? _notifyIcon;
    /// <summary>
    /// The disposed flag is 0 or 1; it is set with Interlocked.Exchange and read with
    /// Volatile.Read.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// This is true only between a successful start and disposal.
    /// </summary>
    internal bool IsRunning => _notifyIcon?.Visible == true;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (_notifyIcon is not null)
        {
            return Task.CompletedTask;
        }

        _iconStream = LoadIconStream();
        _icon = new Icon(_iconStream);
        _menu = new WinFormsContextMenu();
        _menu.Items.Add(
            MivatroStrings.App.Desktop.AppChrome.OpenMivatro,
            image: null,
            (_, _) => OpenMivatro());
        _menu.Items.Add(
            MivatroStrings.App.Desktop.Shell.Settings,
            image: null,
            (_, _) => OpenSettings());
        _menu.Items.Add(new WinFormsSeparator());
        _menu.Items.Add(
            MivatroStrings.App.Desktop.AppChrome.QuitMivatro,
            image: null,
            (_, _) => ExitMivatro());

        // Object initializers assign in order, so Visible becomes true only after the menu, icon
        // and tooltip are in place.
        _notifyIcon = new WinFormsNotifyIcon
        {
            ContextMenuStrip = _menu,
            Icon = _icon,
            Text = _applicationName.Value,
            Visible = true
        };
        _notifyIcon.DoubleClick += OnNotifyIconDoubleClick;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Stopping disposes the service, so the same instance cannot be started again.
        Dispose();
        return Task.CompletedTask;
    }

    internal void ExitMivatro()
    {
        _windowController.RequestExit();
    }

    internal void OpenMivatro()
    {
        _windowController.ShowMainWindow();
    }

    internal void OpenSettings()
    {
        _windowController.OpenSettings();
    }

    public void Dispose()
    {
        // The atomic exchange lets only the first caller tear down, even when StopAsync and
        // Dispose both run or run at the same time.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        if (_notifyIcon is not null)
        {
            _notifyIcon.DoubleClick -= OnNotifyIconDoubleClick;
            // The icon is hidden before it is disposed so that it leaves the notification area.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }

        _menu?.Dispose();
        _icon?.Dispose();
        // The stream is disposed after the Icon built from it.
        _iconStream?.Dispose();
        _notifyIcon = null;
        _menu = null;
        _icon = null;
        _iconStream = null;
    }

    /// <summary>
    /// Copies the manifest stream into memory and rewinds it, so the resource stream can close at
    /// the end of the using while the caller owns the returned copy.
    /// </summary>
    private static MemoryStream LoadIconStream()
    {
        using var stream = typeof(TrayIconService).Assembly.GetManifestResourceStream(IconResourceName)
            ?? throw new InvalidOperationException($"Embedded tray icon was not found: {IconResourceName}");

        var memoryStream = new MemoryStream();
        stream.CopyTo(memoryStream);
        memoryStream.Position = 0;
        return memoryStream;
    }

    private void OnNotifyIconDoubleClick(object? sender, EventArgs e)
    {
        OpenMivatro();
    }
}
