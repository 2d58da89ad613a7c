/*
 * Keyboard subsystem lifecycle with start, demand reconciliation and stop, each asynchronous and
 * cancellable.
 */
namespace Mivatro.Application;

public interface IKeyboardSubsystemLifecycle
{
    Task StartAsync(CancellationToken cancellationToken);

    Task ReconcileDemandAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
