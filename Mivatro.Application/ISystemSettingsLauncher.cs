/*
 * Opens a system settings destination asynchronously and returns the open result.
 */
namespace Mivatro.Application;

public interface ISystemSettingsLauncher
{
    Task<OpenSystemSettingsResult> OpenAsync(
        SettingsDestination destination,
        CancellationToken cancellationToken);
}
