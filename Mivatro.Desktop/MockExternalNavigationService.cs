/*
 * Records the destination of each open request and returns the settable NextResult without opening
 * anything, so a caller can check both the requested destination and its own handling of the
 * result.
 */
using System.Threading.Tasks;
using Mivatro.Application;

namespace Mivatro.Desktop;

internal sealed class MockExternalNavigationService : IExternalNavigationService
{
    internal ExternalDestination? LastDestination { get; private set; }
    internal MembershipOperationResult NextResult { get; set; } = MembershipOperationResult.Success();

    public Task<MembershipOperationResult> OpenAsync(ExternalDestination destination, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        LastDestination = destination;
        return Task.FromResult(NextResult);
    }
}
