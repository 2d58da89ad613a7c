namespace Mivatro.Application;

public sealed partial class OnboardingCoordinator : IOnboardingCoordinator, IAsyncDisposable
{
}
