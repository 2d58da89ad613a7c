namespace Mivatro.Application;

/// <summary>Page of the main workspace.</summary>
public enum AppMainRoute
{
    Home,
    History,
    Dictionary,
    Settings
}
