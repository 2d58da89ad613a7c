/*
 * Immutable view model for the voice island, holding the scene snapshot, semantic state, message
 * text, panel size, layout flags and action views in one value. Positional parameters carry the
 * main layout, while init-only properties add the finish-control and voice-recovery details.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using Mivatro.Application;

namespace Mivatro.Desktop;

internal sealed record VoiceIslandProjection(
    IslandSceneSnapshot Scene,
    VoiceIslandSemanticState SemanticState,
    string AutomationName,
    string Message,
    FlowDirection MessageFlowDirection,
    double NormalizedVoiceLevel,
    string FigureSource,
    Uri AnimatedFigureSource,
    double PanelWidth,
    double PanelHeight,
    bool IsCompact,
    bool IsExpanded,
    bool IsListeningLayout,
    bool IsRecordingLayout,
    bool IsRecordingTranscriptLayout,
    bool IsRewriteStatusLayout,
    bool IsCopiedToClipboardLayout,
    bool IsShortcutReminderLayout,
    bool IsDictionaryAutoAddedLayout,
    bool IsDictionaryUndoSucceededLayout,
    bool IsUpdateLayout,
    bool IsGenericStatusLayout,
    bool IsCancellationLayout,
    bool IsPermissionLayout,
    bool UseAnimatedFigure,
    bool ReduceMotion,
    VoiceIslandActionView PrimaryAction,
    VoiceIslandActionView SecondaryAction,
    VoiceIslandActionView RecordingCancelAction)
{
    /// <summary>
    /// Default state: a 0×0 hidden scene and a 223×32 compact panel. Every layout flag is false,
    /// motion is reduced, and there are no figure or actions.
    /// </summary>
    internal static VoiceIslandProjection Hidden { get; } = new(
        IslandSceneSnapshot.Hidden(0, 0),
        new VoiceIslandSemanticState(IslandPresentationMode.Hidden, null, null),
        string.Empty,
        string.Empty,
        FlowDirection.LeftToRight,
        0,
        null,
        null,
        223,
        32,
        true,
        false,
        false,
        false,
        false,
        false,
        false,
        false,
        false,
        false,
        false,
        false,
        false,
        false,
        false,
        true,
        null,
        null,
        null);

    internal bool ShowsFinishControl { get; init; }

    /// <summary>
    /// The null-conditional makes a missing secondary action compare as null, so this is false
    /// unless the permission layout shows the close action.
    /// </summary>
    internal bool HasPermissionClose => IsPermissionLayout
        && SecondaryAction?.AutomationId == "VoiceIsland.Action.Close";

    internal bool IsVoiceRecoveryLayout { get; init; }

    internal VoiceIslandRecoveryLayout RecoveryLayout { get; init; }

    internal string? RecoveryDetail { get; init; }

    internal string? RecoveryText { get; init; }

    internal FlowDirection RecoveryTextFlowDirection { get; init; }

    internal bool IsRecoveryProcessing { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, so projections like Hidden that never set recovery data
    /// still give an empty string and an empty action list.
    /// </summary>
    internal string RecoveryProcessingText { get; init; } = string.Empty;

    internal IReadOnlyList<VoiceIslandActionView> RecoveryActions { get; init; } = Array.Empty<VoiceIslandActionView>();

    internal VoiceIslandActionView? RecoveryCloseAction { get; init; }
}
