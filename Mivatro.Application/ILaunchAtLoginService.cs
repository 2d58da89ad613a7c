/*
 * Reads the launch-at-login status and enables or disables it, both asynchronously with
 * cancellation.
 */
namespace Mivatro.Application;

public interface ILaunchAtLoginService
{
    Task<LaunchAtLoginStatus> GetStatusAsync(CancellationToken cancellationToken);

    Task<LaunchAtLoginUpdateResult> SetEnabledAsync(bool isEnabled, CancellationToken cancellationToken);
}
