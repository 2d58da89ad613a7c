namespace Mivatro.Application;

/// <summary>Whether the focused field has a selection.</summary>
public enum ContextSelectionState
{
    Unknown,
    Empty,
    Nonempty
}
