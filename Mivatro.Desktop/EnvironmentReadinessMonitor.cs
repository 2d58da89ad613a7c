/*
 * Watches a stream of environment changes for as long as the host runs. For each change it asks
 * the coordinator for a passive readiness refresh that carries that change's trigger. Refreshes
 * are started without being awaited, and each one is handed to ObserveRefreshAsync so a failure is
 * logged as a warning rather than left unobserved. Cancellation at shutdown ends the watch
 * silently, and any other failure ends it with a warning.
 */
using Mivatro.Application;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Mivatro.Desktop;

/// <summary>
/// Observes normalized OS change sources and asks the readiness coordinator for a passive
/// recheck.
/// </summary>
internal sealed class EnvironmentReadinessMonitor : BackgroundService
{
    private readonly IEnvironmentChangeSource _changeSource;
    private readonly EnvironmentReadinessCoordinator _coordinator;
    private readonly ILogger<EnvironmentReadinessMonitor> _logger;

    public EnvironmentReadinessMonitor(
        IEnvironmentChangeSource changeSource,
        EnvironmentReadinessCoordinator coordinator,
        ILogger<EnvironmentReadinessMonitor> logger)
    {
        _changeSource = changeSource ?? throw new ArgumentNullException(nameof(changeSource));
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var change in _changeSource.WatchAsync(stoppingToken))
            {
                // The refresh task is not awaited here, so the loop goes straight back to reading
                // the next change while earlier refreshes may still be running.
                ObserveRefreshAsync(_coordinator.RequestPassiveRefreshAsync(
                    change.Trigger,
                    stoppingToken));
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch
        {
            _logger.LogWarning(
                "Environment readiness change monitoring stopped unexpectedly.");
        }
    }

    private async Task ObserveRefreshAsync(Task refresh)
    {
        try
        {
            await refresh.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            _logger.LogWarning(
                "An environment readiness refresh failed unexpectedly.");
        }
    }
}
