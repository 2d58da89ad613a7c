/*
 * Builds the desktop host without default providers. Configuration comes from an in-memory
 * application name followed by the required appsettings.json under the content root. File
 * diagnostics and Serilog are set up next, then the app's services are registered.
 * CreateApplicationConfiguration yields the same configuration sources without a host. If logging
 * setup throws, the host still builds with debug logging and no diagnostics registrations.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mivatro.Application;
using Mivatro.Infrastructure;
using Serilog;

namespace Mivatro.Desktop;

internal static class DesktopHostFactory
{
    internal static IHost Create(
        string? contentRootPath = null,
        string? logDirectoryPath = null,
        bool enableUiScenarioTestPort = false)
    {
        var builderSettings = new HostApplicationBuilderSettings
        {
            ApplicationName = typeof(App).Assembly.GetName().Name,
            ContentRootPath = contentRootPath ?? AppContext.BaseDirectory,
            DisableDefaults = true,
            EnvironmentName = Environments.Production
        };

        var builder = Host.CreateEmptyApplicationBuilder(builderSettings);
        AddApplicationConfiguration(builder.Configuration, builderSettings.ContentRootPath);
        ConfigureLogging(builder, ResolveLogDirectory(logDirectoryPath));
        builder.Services.AddMivatroDesktop(builder.Configuration, enableUiScenarioTestPort);
        var host = builder.Build();
        // Resolves the diagnostics singleton right after building; GetService returns null instead
        // of throwing when the logging fallback left it unregistered.
        host.Services.GetService<FileLocalDiagnostics>();
        return host;
    }

    internal static IConfigurationRoot CreateApplicationConfiguration(string? contentRootPath = null)
    {
        var configuration = new ConfigurationBuilder();
        AddApplicationConfiguration(configuration, contentRootPath ?? AppContext.BaseDirectory);
        return configuration.Build();
    }

    private static void AddApplicationConfiguration(IConfigurationBuilder builder, string contentRootPath)
    {
        builder.SetBasePath(contentRootPath);
        // Added before the JSON file, so an ApplicationName in appsettings.json overrides this
        // default; a missing appsettings.json throws because it is not optional.
        builder.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Mivatro:ApplicationName"] = "Mivatro"
        });
        builder.AddJsonFile("appsettings.json", optional: false, reloadOnChange: false);
    }

    private static string? ResolveLogDirectory(string? configuredPath) => configuredPath;

    private static void ConfigureLogging(HostApplicationBuilder builder, string? logDirectoryPath)
    {
        try
        {
            var logDirectory = LocalDiagnosticPaths.Resolve(logDirectoryPath);
            var diagnostics = new FileLocalDiagnostics(new LocalDiagnosticOptions
            {
                DirectoryPath = logDirectory,
                AppVersion = typeof(DesktopHostFactory).Assembly.GetName().Version?.ToString() ?? "unknown"
            });
            // The factory returns the instance created above, and ILocalDiagnostics forwards to
            // it, so both service types share the object that recorded the bootstrap event.
            builder.Services.AddSingleton(_ => diagnostics);
            builder.Services.AddSingleton<ILocalDiagnostics>(provider => provider.GetRequiredService<FileLocalDiagnostics>());
            diagnostics.Record(new LocalDiagnosticEvent(
                DiagnosticFeature.Application,
                DiagnosticStage.BootstrapLogger,
                DiagnosticKind.Installed,
                new DiagnosticContext(diagnostics.SessionId),
                Level: LocalDiagnosticLevel.Information));
            // Serilog's internal errors are reported through BootstrapLogger to the resolved
            // directory as a fixed event name; Serilog's message text is not passed on.
            Serilog.Debugging.SelfLog.Enable(_ => BootstrapLogger.TryWrite("serilog_self_log", null, logDirectory));
            var logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .MinimumLevel.Override("Microsoft.Extensions.Hosting", Serilog.Events.LogEventLevel.Warning)
                .MinimumLevel.Override("Microsoft.Hosting.Lifetime", Serilog.Events.LogEventLevel.Warning)
                .Enrich.FromLogContext()
                .WriteTo.Sink(
                    new LocalDiagnosticSerilogSink(diagnostics, diagnostics.SessionId),
                    Serilog.Events.LogEventLevel.Verbose)
                .CreateLogger();
            SharedLocalizationCatalog.SetDiagnosticLogger(logger);
            // With dispose set to true, the logger is disposed along with the host's logging
            // services.
            builder.Services.AddSerilog(logger, dispose: true);
        }
        catch (Exception exception)
        {
            BootstrapLogger.TryWrite("logging_initialization_failed", exception);
            builder.Logging.AddDebug();
        }
    }
}
