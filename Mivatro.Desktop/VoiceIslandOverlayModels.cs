/*
 * Declares the voice island's transition kinds and the fixed panel sizes used for its layout.
 * Several sizes are built from others at compile time, so changing a base constant shifts every
 * size derived from it.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Mivatro.Application;
using Mivatro.Desktop.Localization.Generated;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace Mivatro.Desktop;

internal enum VoiceIslandTransitionKind
{
    None,
    Enter,
    Morph,
    Exit
}

internal static class VoiceIslandPanelGeometry
{
    internal const double CompactWidth = 223;
    internal const double CompactHeight = 32;
    internal const double ExpandedWidth = 316 + 36;
    internal const double ExpandedHeight = 42 + 40;
    /// <summary>
    /// ExpandedWidth is 352, and this is 82 + 45 = 127.
    /// </summary>
    internal const double PermissionHeight = ExpandedHeight + 45;

    internal const double ManualRecordingActionsTop = 82;
    internal const double ManualRecordingActionsHeight = 28;
    internal const double ManualRecordingBottomInset = 14;
    /// <summary>
    /// Sums to 82 + 28 + 14 = 124, where 82 equals ExpandedHeight.
    /// </summary>
    internal const double ManualRecordingHeight = ManualRecordingActionsTop
                                                  + ManualRecordingActionsHeight
                                                  + ManualRecordingBottomInset;
    internal const double RecoveryTextHeight = 160;
    internal const double RecoveryMaximumHeight = 537;
}
