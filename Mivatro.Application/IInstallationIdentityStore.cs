/*
 * Returns the app instance id string and creates one when none exists yet.
 */
namespace Mivatro.Application;

public interface IInstallationIdentityStore
{
    Task<string> GetOrCreateAppInstanceIdAsync(
        CancellationToken cancellationToken);
}
