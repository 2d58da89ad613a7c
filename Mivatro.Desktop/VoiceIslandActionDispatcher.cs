/*
 * Hands an island action's identity to the presentation coordinator, which claims it
 * asynchronously.
 */
using Mivatro.Application;

namespace Mivatro.Desktop;

internal sealed class VoiceIslandActionDispatcher(IslandPresentationCoordinator coordinator)
{
    /// <summary>
    /// A null coordinator is rejected here, so later calls never meet a missing one.
    /// </summary>
    private readonly IslandPresentationCoordinator coordinator = coordinator
        ?? throw new ArgumentNullException(nameof(coordinator));

    internal async Task InvokeAsync(IslandActionCapabilityIdentity identity)
    {
        await this.coordinator.ClaimActionAsync(identity).ConfigureAwait(false);
    }
}
