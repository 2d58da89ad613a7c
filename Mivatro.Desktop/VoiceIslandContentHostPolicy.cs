/*
 * Checks that exactly the content bucket matching the compact flag is Visible and the other
 * Collapsed, so Hidden in either bucket fails.
 */
using System.Windows;

namespace Mivatro.Desktop;

internal static class VoiceIslandContentHostPolicy
{
    internal static bool IsSingleActiveBucket(
        bool isCompact,
        Visibility compactVisibility,
        Visibility expandedVisibility) =>
        isCompact
            ? compactVisibility == Visibility.Visible && expandedVisibility == Visibility.Collapsed
            : compactVisibility == Visibility.Collapsed && expandedVisibility == Visibility.Visible;
}
