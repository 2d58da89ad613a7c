/*
 * Exposes the onboarding completion state as a current value and an async stream, with an explicit
 * load and a mark-completed commit.
 */
namespace Mivatro.Application;

public interface IDeviceOnboardingCompletionStore
{
    DeviceOnboardingCompletionState Current { get; }

    IAsyncEnumerable<DeviceOnboardingCompletionState> WatchAsync(CancellationToken cancellationToken);

    Task LoadAsync(CancellationToken cancellationToken);

    Task<DeviceOnboardingCompletionCommitResult> MarkCompletedAsync(CancellationToken cancellationToken);
}
