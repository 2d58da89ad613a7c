/*
 * Declares the four top-level screens and the contracts for switching between them and for running
 * work behind a transition, each exposing its current state plus a change event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Mivatro.Desktop;

internal enum AppRoute
{
    Home,
    History,
    Dictionary,
    Settings
}

internal interface IAppNavigationService
{
    event EventHandler? NavigationChanged;

    AppRoute Route { get; }

    Task RequestAsync(AppRoute route, CancellationToken cancellationToken = default);
}

internal interface IAppTransitionService
{
    event EventHandler? VisibilityChanged;

    bool IsVisible { get; }

    Task RunAsync(Func<Task> operation, CancellationToken cancellationToken = default);
}
