/*
 * Reads a settings snapshot and applies an update that returns an update result, both with
 * cancellation.
 */
namespace Mivatro.Application;

public interface ISettingsService
{
    Task<SettingsSnapshot> GetAsync(CancellationToken cancellationToken);

    Task<SettingsUpdateResult> UpdateAsync(SettingsUpdate update, CancellationToken cancellationToken);
}
