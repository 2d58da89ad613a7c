namespace Mivatro.Windows.Platform;

/// <summary>
/// Whether the overlay can be interacted with now, and why.
/// </summary>
public readonly record struct IslandDesktopInteractionState(bool IsInteractive, IslandDesktopInteractionReason Reason)
{
    public static IslandDesktopInteractionState From(IslandDesktopInteractionReason reason) =>
        new(reason == IslandDesktopInteractionReason.DefaultDesktop, reason);
}
