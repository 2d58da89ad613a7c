/*
 * Keeps the desktop shell's current route in step with an onboarding coordinator. Route requests
 * are translated to the application route enum and passed to the coordinator. Route changes come
 * back in through Project, which closes any open overlay, stores the translated route and raises
 * NavigationChanged only when the route actually differs.
 */
namespace Mivatro.Desktop;

using System;
using System.Threading;
using System.Threading.Tasks;
using Mivatro.Application;

internal sealed class AppNavigationService : IAppNavigationService
{
    private readonly IOnboardingCoordinator _coordinator;
    private readonly IAppOverlayService _overlayService;

    public AppNavigationService(IOnboardingCoordinator coordinator, IAppOverlayService overlayService)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _overlayService = overlayService ?? throw new ArgumentNullException(nameof(overlayService));
    }

    public event EventHandler? NavigationChanged;

    public AppRoute Route
    {
        get;
        private set;
    }

    /// <summary>
    /// Route is not updated here and changes only through Project. An AppRoute outside the four
    /// mapped values throws before the coordinator is reached.
    /// </summary>
    public Task RequestAsync(AppRoute route, CancellationToken cancellationToken = default)
        => _coordinator.RequestRouteAsync(ToApplicationRoute(route), cancellationToken);

    internal void Project(AppMainRoute route)
    {
        // The overlay closes before the equality check, so projecting the route already shown
        // still dismisses an open overlay.
        _overlayService.Close();
        AppRoute desktopRoute = ToDesktopRoute(route);

        // A repeated route raises no event, so listeners are not notified twice for the same
        // route.
        if (Route == desktopRoute)
        {
            return;
        }

        Route = desktopRoute;
        NavigationChanged?.Invoke(this, EventArgs.Empty);
    }

    private static AppMainRoute ToApplicationRoute(AppRoute route) => route switch
    {
        AppRoute.Home => AppMainRoute.Home,
        AppRoute.History => AppMainRoute.History,
        AppRoute.Dictionary => AppMainRoute.Dictionary,
        AppRoute.Settings => AppMainRoute.Settings,
        _ => throw new ArgumentOutOfRangeException(nameof(route))
    };

    private static AppRoute ToDesktopRoute(AppMainRoute route) => route switch
    {
        AppMainRoute.Home => AppRoute.Home,
        AppMainRoute.History => AppRoute.History,
        AppMainRoute.Dictionary => AppRoute.Dictionary,
        AppMainRoute.Settings => AppRoute.Settings,
        _ => throw new ArgumentOutOfRangeException(nameof(route))
    };
}
