/*
 * Handles an island action invocation. The token it receives is tied to the registration's
 * lifetime.
 */
namespace Mivatro.Application;

public interface IIslandActionHandler
{
    ValueTask HandleAsync(
        IslandActionInvocation invocation,
        CancellationToken registrationLifetimeCancellation);
}
