using System.IO.Pipes;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mivatro.Application;
using Mivatro.Infrastructure;
using Mivatro.Windows.Platform;
using Velopack;

namespace Mivatro.Desktop;

/// <summary>
/// The app's start. The same exe also runs as the context worker, so its arguments go to
/// ContextWorkerHost first. One app runs per user: a later start (the browser's sign-in link
/// among them) hands its command line to the running app and ends. Closing the main window only
/// hides it; the app ends when IDesktopWindowController asks for an exit.
/// </summary>
internal partial class App : System.Windows.Application
{
    private static readonly string InstanceName = "Mivatro.App." + Environment.UserName;
    private IHost? _host;
    private DesktopHostLifetime? _lifetime;
    private DesktopAnalyticsLifecycle? _analytics;
    private int _exiting;

    [STAThread]
    public static int Main(string[] args)
    {
        if (ContextWorkerHost.TryRun(args, out var exitCode))
            return exitCode;

        // Velopack's install, update and uninstall hooks run here and may end the process.
        VelopackApp.Build().Run();
        using var instance = new Mutex(true, InstanceName, out var first);
        if (!first)
        {
            using var running = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            running.Connect(TimeSpan.FromSeconds(30));
            JsonSerializer.Serialize(running, Environment.GetCommandLineArgs());
            return 0;
        }

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            _host = DesktopHostFactory.Create();
        }
        catch (Exception exception)
        {
            BootstrapLogger.TryWrite("host_create_failed", exception);
            Shutdown(1);
            return;
        }

        var services = _host.Services;
        _analytics = services.GetRequiredService<DesktopAnalyticsLifecycle>();
        var callback = ReadProtocolActivation(Environment.GetCommandLineArgs(), services);
        _analytics.Open(callback is not null);
        _lifetime = new DesktopHostLifetime(
            _host,
            services.GetRequiredService<HostShutdownOrchestrator>(),
            services.GetRequiredService<HostShutdownOptions>(),
            services.GetRequiredService<TimeProvider>(),
            services.GetRequiredService<ILogger<DesktopHostLifetime>>());

        await services.GetRequiredService<IUiCultureBootstrapper>().InitializeAsync(CancellationToken.None);
        // Hosted services start in their registered order (the tray icon first of the UI ones).
        if (!await _lifetime.StartAsync(CancellationToken.None))
        {
            _analytics.StartupFailed();
            _lifetime.Dispose();
            Shutdown(1);
            return;
        }

        var windowController = services.GetRequiredService<IDesktopWindowController>();
        windowController.ExitRequested += OnExitRequested;
        var window = services.GetRequiredService<MainWindow>();
        MainWindow = window;
        window.Show();
        await services.GetRequiredService<MainWindowViewModel>().InitializeAsync(
            callback is null ? OnboardingEntrypoint.Startup : OnboardingEntrypoint.ExternalActivation);
        ListenForLaterStarts(services);
        await HandleCallbackAsync(callback, services);
    }

    private static async Task HandleCallbackAsync(AuthenticationCallback? callback, IServiceProvider services)
    {
        if (callback is not null &&
            await services.GetRequiredService<IAuthenticationCallbackHandler>().HandleAsync(callback, CancellationToken.None))
            await services.GetRequiredService<IOnboardingCoordinator>().NotifyAuthenticationCompletedAsync(callback.Session);
    }

    /// <summary>
    /// Each later start sends its command line; it shows the main window and, as at start, hands a
    /// sign-in callback on. The awaits resume on the UI thread.
    /// </summary>
    private static async void ListenForLaterStarts(IServiceProvider services)
    {
        while (true)
        {
            string[] commandLine;
            await using (var pipe = new NamedPipeServerStream(InstanceName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly))
            {
                await pipe.WaitForConnectionAsync();
                commandLine = await JsonSerializer.DeserializeAsync<string[]>(pipe) ?? [];
            }

            services.GetRequiredService<IDesktopWindowController>().ShowMainWindow();
            await HandleCallbackAsync(ReadProtocolActivation(commandLine, services), services);
        }
    }

    /// <summary>
    /// An OS protocol activation is the exe path and the callback URI. The development form names
    /// its scheme, which must be the configured callback scheme. The command line is this start's
    /// or a later start's.
    /// </summary>
    private static AuthenticationCallback? ReadProtocolActivation(string[] commandLine, IServiceProvider services)
    {
        var parser = services.GetRequiredService<IAuthenticationDeepLinkParser>();
        var scheme = DesktopAuthenticationConfiguration.From(services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()).CallbackScheme;
        if (DevelopmentProtocolActivation.TryExtract(commandLine[1..], out var developmentScheme, out var value))
            return string.Equals(developmentScheme, scheme, StringComparison.OrdinalIgnoreCase) &&
                   parser.TryParse(value, out var developmentCallback) ? developmentCallback : null;
        return AuthenticationProtocolActivation.TryParse(commandLine, parser, out var callback)
            ? callback
            : null;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) =>
        _host?.Services.GetRequiredService<ILogger<App>>().LogError(
            e.Exception, "A dispatcher exception was not handled. ExceptionType: {ExceptionType}", e.Exception.GetType().FullName);

    private async void OnExitRequested(object? sender, EventArgs e)
    {
        if (Interlocked.Exchange(ref _exiting, 1) != 0 || _lifetime is null)
            return;

        _analytics?.BeginShutdown("user_exit");
        await _host!.Services.GetRequiredService<IOnboardingCoordinator>().NotifyLifecycleAsync(OnboardingLifecycleEvent.ExitRequested);
        MainWindow?.Hide();
        var result = await _lifetime.StopAsync(report =>
            _analytics?.ShutdownPrepared(report.Succeeded ? "success"
                : report.Outcomes.Any(outcome => outcome.Status == HostShutdownStepStatus.TimedOut) ? "timeout" : "failed"));
        Shutdown(result == HostStopResult.Stopped ? 0 : 1);
    }
}
