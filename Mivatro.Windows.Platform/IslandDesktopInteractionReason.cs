/*
 * Reasons why desktop interaction is or is not available to the island.
 */
namespace Mivatro.Windows.Platform;

public enum IslandDesktopInteractionReason
{
    DefaultDesktop = 0,
    InputDesktopUnavailable = 1,
    SessionLocked = 2,
    SessionDisconnected = 3,
    Suspended = 4,
}
