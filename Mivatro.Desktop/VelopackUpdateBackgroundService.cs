/*
 * Asks the update coordinator to check and download once when the host starts the service, and
 * again every five minutes until the stopping token is cancelled. Checks run one after another and
 * never overlap. If a check outlasts the interval, the next one starts right after it, because the
 * timer keeps at most one missed tick. An exception from a check ends the loop.
 */
using Velopack;
using Microsoft.Extensions.Hosting;

using Mivatro.Application;

namespace Mivatro.Desktop;

internal sealed class VelopackUpdateBackgroundService : BackgroundService
{
    internal static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(5);

    private readonly IUpdateBackgroundCoordinator _coordinator;

    public VelopackUpdateBackgroundService(IUpdateBackgroundCoordinator coordinator)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // #meta(surface="AppShell.DesktopUpdates", state="recovering", truth="app.updates.check_interval", pheno="appcast_discovery_retried_without_update_prompt", platform="windows")
        await _coordinator.CheckAndDownloadAsync(stoppingToken).ConfigureAwait(false);
        using var timer = new PeriodicTimer(CheckInterval);
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            await _coordinator.CheckAndDownloadAsync(stoppingToken).ConfigureAwait(false);
        }
    }
}
