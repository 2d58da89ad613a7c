/*
 * Records app startup and shutdown as paired analytics operations. Open or BeginShutdown starts an
 * operation through AnalyticsTelemetry.Begin, and Ready, StartupFailed or ShutdownPrepared finish
 * it with a result. Each operation is created at most once per instance, under a lock, so repeated
 * calls keep the first context. EnvironmentSnapshot separately gathers the version, OS, UI culture
 * and a fresh identifier.
 */
using System.Globalization;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Mivatro.Application;
using Velopack;

namespace Mivatro.Desktop;

internal sealed class DesktopAnalyticsLifecycle
{
    private readonly IAnalyticsClient analytics;
    /// <summary>
    /// Guards only the creation of the startup and shutdown contexts; the finishing methods read
    /// the fields without it.
    /// </summary>
    private readonly object gate = new();
    private AnalyticsOperationContext? startup;
    private AnalyticsOperationContext? shutdown;

    public DesktopAnalyticsLifecycle(IAnalyticsClient analytics) => this.analytics = analytics;

    internal static AnalyticsEnvironmentSnapshot EnvironmentSnapshot()
    {
        // Drops anything after '+', so 1.2.3+abc becomes 1.2.3; without the attribute, the
        // assembly version and then "unknown" are used.
        var information = typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0];
        return new AnalyticsEnvironmentSnapshot(
            information ?? typeof(App).Assembly.GetName().Version?.ToString() ?? "unknown", "release",
            Environment.OSVersion.VersionString, CultureInfo.CurrentUICulture.Name, Guid.NewGuid().ToString("D"))
        {
            BuildNumber = typeof(App).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "unknown"
        };
    }

    public void Open(bool protocol)
    {
        lock (gate) startup ??= AnalyticsTelemetry.Begin(
            analytics, "mivatro.app.opened", AnalyticsProperties.Strings(("entrypoint", protocol ? "protocol" : "normal")));
    }

    public void Ready(AppRootState root)
    {
        var destination = root switch { Login => "login", Onboarding => "onboarding", Main main => main.Route.ToString().ToLowerInvariant(), RootResolutionFailed => "recovery", _ => "unknown" };
        // Only the four known root states finish startup; RootResolutionFailed finishes it as
        // failed, and any other state leaves the operation open.
        if (root is Login or Onboarding or Main or RootResolutionFailed && startup is { } value)
            _ = value.Finish("mivatro.app.startup_finished", root is RootResolutionFailed ? "failed" : "success", AnalyticsProperties.Strings(("initial_route", destination)));
    }

    public void StartupFailed() => _ = startup?.Finish("mivatro.app.startup_finished", "failed", AnalyticsTelemetry.Failure(null, "startup"));

    public void BeginShutdown(string reason = "unknown")
    {
        lock (gate) shutdown ??= AnalyticsTelemetry.Begin(analytics, "mivatro.app.shutdown_started", AnalyticsProperties.Strings(("reason", reason)));
    }

    public void ShutdownPrepared(string result) => _ = shutdown?.Finish("mivatro.app.shutdown_prepared", result);
}
