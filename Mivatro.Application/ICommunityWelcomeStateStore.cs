/*
 * Reads and sets one boolean shown flag asynchronously.
 */
namespace Mivatro.Application;

public interface ICommunityWelcomeStateStore
{
    Task<bool> IsShownAsync(CancellationToken cancellationToken);

    Task SetShownAsync(bool isShown, CancellationToken cancellationToken);
}
