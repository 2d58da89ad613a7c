/*
 * Environment contracts: readiness as a current value plus a watch stream, external navigation
 * returning a MembershipOperationResult, and a stream of environment changes.
 */
namespace Mivatro.Application;

public interface IEnvironmentReadinessStateSource
{
    EnvironmentReadinessState Current { get; }

    IAsyncEnumerable<EnvironmentReadinessState> WatchAsync(CancellationToken cancellationToken);
}

public interface IExternalNavigationService
{
    Task<MembershipOperationResult> OpenAsync(
        ExternalDestination destination,
        CancellationToken cancellationToken);
}

public interface IEnvironmentChangeSource
{
    IAsyncEnumerable<EnvironmentChange> WatchAsync(CancellationToken cancellationToken);
}
