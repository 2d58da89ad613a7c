/*
 * Carries the island's presentation mode with optional terminal and processing details, and
 * describes one action button by its text, automation id, capability identity, enabled flag and
 * layout values.
 */
using Mivatro.Application;
using System.Windows;

namespace Mivatro.Desktop;

internal readonly record struct VoiceIslandSemanticState(
    IslandPresentationMode Mode,
    IslandTerminalState? TerminalState = null,
    IslandProcessingStage? ProcessingStage = null);

internal sealed record VoiceIslandActionView(
    string Text,
    string AutomationId,
    IslandActionCapabilityIdentity Identity,
    bool IsEnabled)
{
    /// <summary>
    /// Defaults to Text but, unlike the layout values, can be reassigned after construction.
    /// </summary>
    public string AutomationName {
        get => field;
        set => field = value; } = Text;
    public bool IsPrimary {
        get => field;
        init => field = value; }
    public double Width {
        get => field;
        init => field = value; }
    public double Height {
        get => field;
        init => field = value; }
    public Thickness Margin {
        get => field;
        init => field = value; }
}
